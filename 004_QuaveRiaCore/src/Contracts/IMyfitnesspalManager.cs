/*
 * Two callback-based calls that check and disconnect an email's Mfp link.
 */
using System;

namespace QuaveRia.Core.Contracts
{
    public interface IMyfitnesspalManager
    {
        void IsEmailConnectedToMfp(string email, Action<bool> callback);
        void DisconnectEmailToMfp(string email, Action callback);

    }
}
