using System;

namespace QuaveRia.Core.Annotations
{
  /// <summary>
  /// Indicates that the marked parameter is a path to a file or folder; base of the ASP.NET MVC
  /// view attributes.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter)]
  public class PathReferenceAttribute : Attribute
  {
  }
}
