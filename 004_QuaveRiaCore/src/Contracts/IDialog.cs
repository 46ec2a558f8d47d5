/*
 * Message and confirmation dialogs, with overloads that add a title and up to two extra message
 * strings. A confirmation returns nothing; the bool choice arrives only through the callback.
 */
using System;

namespace QuaveRia.Core.Contracts
{
    public interface IDialog
    {
        void ShowMessage(string message);
        void ShowMessage(string message, string title);
        void ShowMessage(string message, string title, string message2);
        void ShowMessage(string message, string title, string message2, string message3);
        /// <summary>
        /// Code that depends on the answer must run inside the callback, because the call itself
        /// gives no result.
        /// </summary>
        void ShowConfirm(string message, string title, Action<bool> callback);
        void ShowConfirm(string message, string title, Action<bool> callback, string message2);
        void ShowConfirm(string message, string title, Action<bool> callback, string message2, string message3);
    }
}
