/*
 * Memberless marker attribute that can only be applied to parameters.
 */
using System;

namespace QuaveRia.Core.Annotations
{
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcMasterAttribute : Attribute
  {
  }
}
