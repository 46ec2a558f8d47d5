using System;

namespace QuaveRia.Core.Annotations
{
  /// <summary>
  /// Memberless marker attribute for parameters or methods, declared with Inherited set to true.
  /// </summary>
  [AttributeUsage(
    AttributeTargets.Parameter | AttributeTargets.Method,
    Inherited = true)]
  public sealed class RazorSectionAttribute : Attribute
  {
  }
}
