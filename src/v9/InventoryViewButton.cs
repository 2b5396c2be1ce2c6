/*
 * Adds a "lorlaVel Inventory View" button to the POS Inventory home area, exported through MEF as
 * an IAccessPoint. When the button is executed, it builds an InventoryView form over the imported
 * request processor. The form is shown modally, owned by the POS main window, and is always
 * disposed afterwards.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows.Forms;
using System.Diagnostics;

using Intuit.QBPOS.AddonContracts;


namespace QBPOSHooks.v9
{
    [Export(typeof(IAccessPoint))]
    [AccessPointMetadata(AccessPoint = POSAccessPoint.Home, Area = POSArea.Inventory)]
    public class InventoryViewButton : AccessPointImpl 
    {
        [Import]
        public IRequestProcessor Service { get; set; }
        [Import]
        public IPOSApplication App { get; set; }

        private Int64 _customerId;

        private CustomerMapper _mapper;

        [Import]
        CustomerReceipt Receipt { get; set; }

        /// <summary>
        /// Built on first read from Service and cached, so it keeps whatever processor Service held
        /// at that moment.
        /// </summary>
        private CustomerMapper Mapper
        {
            get
            {
                if (_mapper == null)
                {
                    _mapper = new CustomerMapper(this.Service);
                }
                return _mapper;
            }
        }

        public InventoryViewButton()
        {
            this.CaptionProperty = "lorlaVel Inventory View";
            this.ImageFileNameProperty = "lorlavel.bmp";
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// The parameter is ignored. The finally block disposes the form even if its constructor
        /// succeeded but ShowDialog threw.
        /// </summary>
        public override void Execute(object parameter)
        {
            InventoryView form = null;

            try
            {
                form = new InventoryView(this.Service);
                DisplayDialog(form);
            }
            finally
            {
                if (form != null)
                {
                    form.Dispose();
                }
            }
        }

        /// <summary>
        /// The main QBPOS window should always be the current process which executed this code.
        /// </summary>
        /// <returns>The handle of the main POS window.</returns>
        private static IntPtr FindQBPOSParentWindow()
        {
            return Process.GetCurrentProcess().MainWindowHandle;
        }

        /// <summary>
        /// Displays a dialog in modal mode with respect to the main QBPOS window.
        /// </summary>
        /// <param name="frm">Form to display as a modal dialog.</param>
        private static DialogResult DisplayDialog(Form frm)
        {
            // ShowDialog needs an IWin32Window owner, so the raw handle is wrapped in a
            // NativeWindow to keep the dialog modal over the POS window.
            IntPtr parentWindow = FindQBPOSParentWindow();
            NativeWindow nw = null;
            try
            {
                nw = new NativeWindow();
                nw.AssignHandle(parentWindow);
                return frm.ShowDialog(nw);
            }
            finally
            {
                if (nw != null)
                {
                    // ReleaseHandle only detaches the wrapper, leaving the POS window itself
                    // untouched, and runs whether or not ShowDialog succeeded.
                    nw.ReleaseHandle();
                }
            }
        }
    }
}
