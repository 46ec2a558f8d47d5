/*
 * An assembly-level attribute that may be repeated; its constructor takes a format string but
 * stores it in no field or property.
 */
using System;

namespace QuaveRia.Core.Annotations
{
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class AspMvcAreaMasterLocationFormatAttribute : Attribute
  {
    public AspMvcAreaMasterLocationFormatAttribute(string format)
    {
    }
  }
}
