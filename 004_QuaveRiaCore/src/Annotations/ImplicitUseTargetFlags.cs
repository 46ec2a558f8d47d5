using System;

// ReSharper disable once CheckNamespace
namespace QuaveRia.Core.Annotations
{
  /// <summary>
  /// Flags enum, so members combine with bitwise OR.
  /// </summary>
  [Flags]
  public enum ImplicitUseTargetFlags
  {
    /// <summary>
    /// Default equals Itself (1), so members are not covered unless WithMembers (3) is used.
    /// </summary>
    Default = Itself,
    Itself = 1,
    /// <summary>Members of entity marked with attribute are considered used</summary>
    Members = 2,
    /// <summary> Entity marked with attribute and all its members considered used </summary>
    WithMembers = Itself | Members,
  }
}
