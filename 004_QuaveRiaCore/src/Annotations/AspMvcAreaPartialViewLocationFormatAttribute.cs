/*
 * A repeatable assembly-level attribute; the constructor's format argument is accepted but stored
 * in no member.
 */
using System;

namespace QuaveRia.Core.Annotations
{
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class AspMvcAreaPartialViewLocationFormatAttribute : Attribute
  {
    public AspMvcAreaPartialViewLocationFormatAttribute(string format)
    {
    }
  }
}
