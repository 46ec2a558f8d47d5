/*
 * Implements IDialog by sending each message or confirmation prompt through the shared
 * PelderaMessageBox view model held by the application's ViewModelLocator resource, then opening a
 * fresh PelderaMessageBox window as a modal dialog on the UI dispatcher. Every overload repeats
 * the same three steps: look up the locator, hand the texts (and for confirms the callback) to the
 * view model, and queue the window. The window is built with only its Owner set, so the texts
 * reach it solely through that shared view model.
 */
using QuaveRia.Core.Contracts;
using QuaveRia.Wpf.Windows;

namespace QuaveRia.Wpf.Helpers
{
    /// <summary>
    /// Peldera Message Box Helper class.
    /// </summary>
    public class PelderaMessageBoxHelper : IDialog
    {
        /// <summary>
        /// Fills the shared PelderaMessageBox view model first, then queues a new modal
        /// PelderaMessageBox, so the message is already set when the window is built. The same order
        /// holds in every overload below.
        /// </summary>
        public void ShowMessage( string message )
        {
            // The as cast yields null when the locator resource is missing or of another type; the
            // method then returns without touching the view model or opening any window, so the
            // message is silently dropped.
            var viewModelLocator = System.Windows.Application.Current.Resources[ "ViewModelLocator" ] as ViewModels.ViewModelLocator;
            if ( viewModelLocator == null )
                return;
            viewModelLocator.PelderaMessageBox.ShowMessage( message );
            if (System.Windows.Application.Current == null)
            {
                return;
            }
            // InvokeAsync only queues the work, so this method returns at once and the caller
            // never waits for the dialog; ShowDialog then blocks inside the queued delegate until
            // the user closes it. Owner is read from AppManager.CurrentWindow when the delegate
            // runs, not when this method was called.
            System.Windows.Application.Current.Dispatcher.InvokeAsync(
                () => new PelderaMessageBox { Owner = viewModelLocator.AppManager.CurrentWindow }.ShowDialog() );
        }

        /// <summary>
        /// Same steps as the single-argument overload, with the title forwarded to the view model
        /// alongside the message.
        /// </summary>
        public void ShowMessage(string message, string title)
        {
            var viewModelLocator = System.Windows.Application.Current.Resources[ "ViewModelLocator" ] as ViewModels.ViewModelLocator;
            if ( viewModelLocator == null )
                return;
            viewModelLocator.PelderaMessageBox.ShowMessage(message, title);
            if (System.Windows.Application.Current == null)
            {
                return;
            }
            System.Windows.Application.Current.Dispatcher.InvokeAsync(
                () => new PelderaMessageBox { Owner = viewModelLocator.AppManager.CurrentWindow }.ShowDialog()
                );
        }

        /// <summary>
        /// Forwards a second message text as well; the helper only passes the three strings through
        /// in the order received.
        /// </summary>
        public void ShowMessage( string message, string title, string message2 )
        {
            var viewModelLocator = System.Windows.Application.Current.Resources[ "ViewModelLocator" ] as ViewModels.ViewModelLocator;
            if ( viewModelLocator == null )
                return;
            viewModelLocator.PelderaMessageBox.ShowMessage( message, title, message2 );
            if (System.Windows.Application.Current == null)
            {
                return;
            }
            System.Windows.Application.Current.Dispatcher.InvokeAsync(
                () =>new PelderaMessageBox { Owner = viewModelLocator.AppManager.CurrentWindow }.ShowDialog()
                );
        }

        /// <summary>
        /// Four-string variant: message, title, message2 and message3 reach the view model in the
        /// same order as they arrive here.
        /// </summary>
        public void ShowMessage(string message, string title, string message2, string message3)
        {
            var viewModelLocator = System.Windows.Application.Current.Resources[ "ViewModelLocator" ] as ViewModels.ViewModelLocator;
            if ( viewModelLocator == null )
                return;
            viewModelLocator.PelderaMessageBox.ShowMessage(message, title, message2, message3);
            if (System.Windows.Application.Current == null)
            {
                return;
            }
            System.Windows.Application.Current.Dispatcher.InvokeAsync(
                () => new PelderaMessageBox { Owner = viewModelLocator.AppManager.CurrentWindow }.ShowDialog()
                );
        }

        /// <summary>
        /// The callback is given to the view model and never invoked here; since the dialog opens
        /// asynchronously, the answer can reach the caller only through that callback, after this
        /// method has already returned.
        /// </summary>
        public void ShowConfirm(string message, string title, System.Action<bool> callback)
        {
            var viewModelLocator = System.Windows.Application.Current.Resources[ "ViewModelLocator" ] as ViewModels.ViewModelLocator;
            if ( viewModelLocator == null )
                return;
            viewModelLocator.PelderaMessageBox.ShowConfirm(message, title, callback);
            if (System.Windows.Application.Current == null)
            {
                return;
            }
            System.Windows.Application.Current.Dispatcher.InvokeAsync(
                () => new PelderaMessageBox { Owner = viewModelLocator.AppManager.CurrentWindow }.ShowDialog()
                );
        }

        /// <summary>
        /// Confirm variant with one extra text; the callback stays in third position, before
        /// message2, matching the order passed to the view model.
        /// </summary>
        public void ShowConfirm(string message, string title, System.Action<bool> callback, string message2 )
        {
            var viewModelLocator = System.Windows.Application.Current.Resources[ "ViewModelLocator" ] as ViewModels.ViewModelLocator;
            if ( viewModelLocator == null )
                return;
            viewModelLocator.PelderaMessageBox.ShowConfirm(message, title, callback, message2);
            if (System.Windows.Application.Current == null)
            {
                return;
            }
            System.Windows.Application.Current.Dispatcher.InvokeAsync(
                () => new PelderaMessageBox { Owner = viewModelLocator.AppManager.CurrentWindow }.ShowDialog()
                );
        }

        /// <summary>
        /// Confirm variant with two extra texts, forwarded with the callback in the same order;
        /// nothing about the user's answer is returned from this method.
        /// </summary>
        public void ShowConfirm( string message, string title, System.Action<bool> callback, string message2, string message3 )
        {
            var viewModelLocator = System.Windows.Application.Current.Resources[ "ViewModelLocator" ] as ViewModels.ViewModelLocator;
            if ( viewModelLocator == null )
                return;
            viewModelLocator.PelderaMessageBox.ShowConfirm(message, title, callback, message2, message3);
            if (System.Windows.Application.Current == null)
            {
                return;
            }
            System.Windows.Application.Current.Dispatcher.InvokeAsync(
                () => new PelderaMessageBox { Owner = viewModelLocator.AppManager.CurrentWindow }.ShowDialog()
                );
        }
    }
}
