/*
 * Counts outstanding callbacks through paired increment and decrement calls, and raises a bool
 * event when the all-returned state changes. Every increment therefore needs a matching decrement.
 */
using System;

namespace QuaveRia.Core.Contracts
{
    public interface ICallbacksMonitor
    {
        void IncrementCallbackCalls();
        void DecrementCallbackCalls();
        bool IsTerminatedCalled { get; set; }
        bool HaveAllCallbacksReturned { get; }
        event EventHandler<bool> AllCallbacksReturnedChanged;
    }
}
