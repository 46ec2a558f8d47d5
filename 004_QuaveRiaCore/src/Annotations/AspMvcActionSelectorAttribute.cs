/*
 * Memberless marker attribute that can only be applied to properties and parameters.
 */
using System;

namespace QuaveRia.Core.Annotations
{
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
  public sealed class AspMvcActionSelectorAttribute : Attribute
  {
  }
}
