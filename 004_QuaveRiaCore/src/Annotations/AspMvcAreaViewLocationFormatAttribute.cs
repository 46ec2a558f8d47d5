/*
 * An assembly-level attribute that can appear many times; it takes a format string in its
 * constructor and keeps it nowhere.
 */
using System;

namespace QuaveRia.Core.Annotations
{
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class AspMvcAreaViewLocationFormatAttribute : Attribute
  {
    public AspMvcAreaViewLocationFormatAttribute(string format)
    {
    }
  }
}
