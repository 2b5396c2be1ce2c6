/*
 * Adds a general desktop access point, exported through MEF, that opens the synchronization form.
 * Execute builds SyncForm with the imported request processor and shows it modally, owned by the
 * current process's main window, then disposes the form.
 */
namespace QBPOSHooks.v9
{
    using System;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.Windows.Forms;
    using Intuit.QBPOS.AddonContracts;

    [Export(typeof(IAccessPoint))]
    [AccessPointMetadata(AccessPoint = POSAccessPoint.Desktop, Area = POSArea.General)]
    internal class SyncButton : AccessPointImpl
    {
        [Import]
        public IRequestProcessor Service { get; set; }

        public SyncButton()
        {
            CaptionProperty = "lorlaVel Synchronization";
            ImageFileNameProperty = "lorlavel.bmp";
        }

        public override void Execute(object parameter)
        {
            SyncForm form = null;
            try
            {
                form = new SyncForm(Service);
                DisplayDialog(form);
            }
            finally
            {
                // Dispose runs once the modal dialog closes, and also if it throws.
                if (form != null) form.Dispose();
            }
        }


        static IntPtr FindQBPOSParentWindow()
        {
            return Process.GetCurrentProcess().MainWindowHandle;
        }

        static DialogResult DisplayDialog(Form frm)
        {
            IntPtr hwnd = FindQBPOSParentWindow();
            NativeWindow wnd = null;
            try
            {
                wnd = new NativeWindow();
                // Wrapping the existing handle lets it be passed as the IWin32Window owner,
                // keeping the dialog above that window.
                wnd.AssignHandle(hwnd);
                return frm.ShowDialog(wnd);
            }
            finally
            {
                if (wnd != null)
                {
                    // ReleaseHandle detaches the wrapper without destroying the window it was
                    // given.
                    wnd.ReleaseHandle();
                }
            }
        }
    }
}
