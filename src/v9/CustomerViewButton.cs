/*
 * Adds a QuickBooks POS customer-area button that opens a customer picker and puts the chosen
 * customer into the customer edit state. Execute registers a connector when no client exists, then
 * shows CustomerView modally over the POS main window. CustomerChanged maps the picked customer to
 * a local list ID, saving the customer when no ID exists. It then sets that ID through
 * CustomerReceipt's entity writer, or keeps it in a field.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Windows.Forms;
using LorlaVel.POSConnector.Core;
using Intuit.QBPOS.AddonContracts;

namespace QBPOSHooks.v9
{
    [AccessPointMetadata(AccessPoint = POSAccessPoint.Legacy, Area = POSArea.Customer)]
    [Export(typeof(IAccessPoint))]
    public class CustomerViewButton : AccessPointImpl
    {
        public CustomerViewButton()
        {
            //the caption that you want to show on the button in QuickBooks POS
            CaptionProperty = "lorlaVel QuickLink™";
            //The image that you want to show on the button in QuickBooks POS
            ImageFileNameProperty = "lorlavel.bmp";
        }

        [Import]
        public IRequestProcessor Service { get; set; }

        [Import]
        public IPOSApplication App { get; set; }

        /// <summary>
        /// Imported by concrete type, which is why CustomerReceipt carries a plain Export as well
        /// as its IEditState export.
        /// </summary>
        [Import]
        CustomerReceipt Receipt { get; set; }

        public event EventHandler CanExecuteChanged;

        long _customerId;
        CustomerMapper _mapper;

        /// <summary>
        /// Built lazily on first use because MEF sets the Service import only after the constructor
        /// has run.
        /// </summary>
        CustomerMapper Mapper
        {
            get
            {
                if (_mapper == null)
                {
                    _mapper = new CustomerMapper(Service);
                }
                return _mapper;
            }
        }

        public override void Execute(Object parameter)
        {
            // Registration runs only when no client exists yet; a registration that does not end
            // in OK leaves without showing the dialog.
            if (CustomerView.CurrentClient == null)
            {
                var diag = CustomerView.RegisterConnector();
                if (diag != DialogResult.OK)
                {
                    return;
                }
            }

            using (var frm = new CustomerView())
            {
                frm.BeforeSelectCustomer += BeforeSelectCustomer;
                frm.CustomerChanged += CustomerChanged;

                DisplayDialog(frm);
            }
        }

        static IntPtr FindQBPOSParentWindow()
        {
            return System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
        }

        /// <summary>
        /// A NativeWindow wraps the POS main window handle so it can own the dialog; finally
        /// releases the handle even if ShowDialog throws.
        /// </summary>
        static DialogResult DisplayDialog(Form frm)
        {
            var hWndParent = FindQBPOSParentWindow();
            NativeWindow nw = null;
            try
            {
                nw = new NativeWindow();
                nw.AssignHandle(hWndParent);
                return frm.ShowDialog(nw);
            }
            finally
            {
                if (nw != null)
                {
                    nw.ReleaseHandle();
                }
            }
        }

        void CustomerChanged(object sender, CustomerChangedEventArgs e)
        {
            var listId = Mapper.ListIdByAccountNumber(e.Customer.AccountNumber);

            // Zero means no local customer matches the account number, so the customer is saved
            // with that zero ID; a zero back from the save means it failed.
            if (listId == 0)
            {
                listId = Mapper.SaveCustomer(listId, e.Customer);
                if (listId == 0)
                {
                    MessageBox.Show("Unable to save customer locally.", "QuickLink for QuickBooks POS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            if (Receipt != null && Receipt.EntityWriter != null)
            {
                Receipt.EntityWriter.SetFieldValue("CustomerListID", listId);
            }
            else
            {
                _customerId = listId;
            }
        }

        void BeforeSelectCustomer(object sender, CancelEventArgs e)
        {
        }
    }
}
