/*
 * A read-only contract that exposes a single System.Version value.
 */
using System;

namespace QuaveRia.Core.Contracts
{
    public interface IApplicationInformation
    {
        Version Version { get; }
    }
}
