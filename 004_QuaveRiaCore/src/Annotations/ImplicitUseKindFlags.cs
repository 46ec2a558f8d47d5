using System;

// ReSharper disable once CheckNamespace
namespace QuaveRia.Core.Annotations
{
  /// <summary>
  /// Flags enum, so members combine with bitwise OR and each named bit must stay a distinct power
  /// of two.
  /// </summary>
  [Flags]
  public enum ImplicitUseKindFlags
  {
    /// <summary>
    /// Default combines bits 1, 2 and 4 into 7, leaving out the no-fixed-constructor bit 8.
    /// </summary>
    Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
    /// <summary>Only entity marked with attribute considered used</summary>
    Access = 1,
    /// <summary>Indicates implicit assignment to a member</summary>
    Assign = 2,
    /// <summary>
    /// Indicates implicit instantiation of a type with fixed constructor signature.
    /// E.g. attribute constructor usage.
    /// </summary>
    InstantiatedWithFixedConstructorSignature = 4,
    /// <summary>
    /// Indicates implicit instantiation of a type.
    /// </summary>
    InstantiatedNoFixedConstructorSignature = 8,
  }
}
