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

        public event EventHandler CanExecuteChanged;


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
            return Process.GetCurrentProcess().MainWindowHandle;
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


                return frm.ShowDialog(window);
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
