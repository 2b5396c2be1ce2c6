using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Windows.Forms;
using Intuit.QBPOS.AddonContracts;

namespace QBPOSHooks
{
    public abstract class ButtonBase : IDisposable
    {
        private bool _disposed;
        private EventHandler _canExecuteChanged;

        #region Imported Properties

        /// <summary>
        /// Set by MEF composition; null until the host composes this button.
        /// </summary>
        [Import]
        public IRequestProcessor Service { get; set; }

        #endregion

        /// <summary>
        /// Only records disposal; repeated calls have no further effect.
        /// </summary>
        public void Dispose(bool disposing)
        {
            // Note disposing has been done.
            if (!_disposed)
            {
                _disposed = true;
            }
        }

        public event EventHandler CanExecuteChanged
        {
            add
            {
                // If another thread swapped the delegate between the read and the exchange, the
                // loop retries so no subscriber is lost.
                EventHandler handler = _canExecuteChanged;
                EventHandler handler2;
                do
                {
                    handler2 = handler;
                    EventHandler handler3 =
                        (EventHandler) Delegate.Combine(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref _canExecuteChanged,
                        handler3, handler2);
                } while (handler != handler2);
            }
            remove
            {
                EventHandler handler = _canExecuteChanged;
                EventHandler handler2;
                do
                {
                    handler2 = handler;
                    EventHandler handler3 =
                        (EventHandler) Delegate.Remove(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref _canExecuteChanged,
                        handler3, handler2);
                } while (handler != handler2);
            }
        }


        #region Destructor

        ~ButtonBase()
        {
            Dispose(false);
        }

        #endregion

        /// <summary>
        /// The add-on runs inside the host process, so this is the host window; it is IntPtr.Zero
        /// when there is none.
        /// </summary>
        protected static IntPtr FindQBPOSParentWindow()
        {
            // Get our QBPOS parent window so that we can tell
            // our dialog who the parent is.
            var parent = Process.GetCurrentProcess().MainWindowHandle;

            return parent;
        }

        protected static DialogResult DisplayDialog(Form frm)
        {
            var mainWindow = FindQBPOSParentWindow();

            NativeWindow window = null;
            try
            {
                // Wrapping the raw handle gives ShowDialog an owner, keeping the dialog above the
                // host.
                window = new NativeWindow();
                window.AssignHandle(mainWindow);


                var dlgResult = frm.ShowDialog(window);
                return dlgResult;
            }
            finally
            {
                if (window != null)
                {
                    // Detached even if ShowDialog throws, so the wrapper does not keep the host's
                    // handle.
                    window.ReleaseHandle();
                }
            }
        }

        #region Framework methods

        void IDisposable.Dispose()
        {
            // Take yourself off the Finalization queue 
            // to prevent finalization code for this object
            // from executing a second time.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
