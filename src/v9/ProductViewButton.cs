/*
 * Exported through MEF as a button in the POS order-adjust area; Execute opens a ProductView
 * modally over the host's main window and disposes it afterwards. CustomerChanged uses a lazily
 * created CustomerMapper to find a customer's ListID by account number, adding the customer when
 * none is found. It then writes the ListID to the receipt's entity writer, or keeps it in
 * _customerId.
 */
using System;
using LorlaVel.POSConnector.Core;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Windows.Forms;
using Intuit.QBPOS.AddonContracts;

namespace QBPOSHooks.v9
{
	[Export(typeof(IAccessPoint))]
	[AccessPointMetadata(
		Area = POSArea.OrderAdjust,
		AccessPoint = POSAccessPoint.Button)]
	public class ProductViewButton : AccessPointImpl
	{
		public ProductViewButton()
		{
			this.CaptionProperty = "lorlaVel Product View";
			this.ImageFileNameProperty = "lorlavel.bmp";
		}

		[Import]
		public IRequestProcessor Service { get; set; }

		[Import]
		public IPOSApplication App { get; set; }

		[Import]
		CustomerReceipt Receipt { get; set; }

		private long _customerId;

		CustomerMapper _mapper;

		/// <summary>
		/// The mapper is created on first use because the imported Service is not yet set while the
		/// constructor runs.
		/// </summary>
		private CustomerMapper Mapper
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

		public event System.EventHandler CanExecuteChanged;

		public override void Execute(object parameter)
		{
			ProductView dialog = null;
			try
			{
				dialog = new ProductView(this.Service);
				DisplayDialog(dialog);
			}
			finally
			{
				if (dialog != null)
				{
					dialog.Dispose();
				}
			}
		}

		private static IntPtr FindQBPOSParentWindow()
		{
			return Process.GetCurrentProcess().MainWindowHandle;
		}

		/// <summary>
		/// Wraps the host's main window handle in a NativeWindow so ShowDialog has an owner;
		/// ReleaseHandle detaches the wrapper without destroying the host window.
		/// </summary>
		private static DialogResult DisplayDialog(Form frm)
		{
			NativeWindow window = null;
			DialogResult result;
			try
			{
				window = new NativeWindow();
				window.AssignHandle(FindQBPOSParentWindow());
				result = frm.ShowDialog(window);
			}
			finally
			{
				if (window != null)
				{
					window.ReleaseHandle();
				}
			}
			return result;
		}

		/// <summary>
		/// A lookup result of 0 triggers SaveCustomer with listId 0, which adds the customer, and a
		/// second 0 stops with a warning.
		/// </summary>
		private void CustomerChanged(object sender, CustomerChangedEventArgs e)
		{
			long listId = Mapper.ListIdByAccountNumber(e.Customer.AccountNumber);
			if (listId == 0)
			{
				listId = Mapper.SaveCustomer(listId, e.Customer);

				if (listId == 0)
				{
					MessageBox.Show("Unable to save customer locally.", "QuickLink for QuickBooks POS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
			}

			// The ListID goes to the receipt when it has an entity writer; otherwise it is held in
			// _customerId.
			if (this.Receipt != null && this.Receipt.EntityWriter != null)
			{
				Receipt.EntityWriter.SetFieldValue<long>("CustomerListID", listId);
				return;
			}

			_customerId = listId;
		}

		private void BeforeSelectCustomer(object sender, System.ComponentModel.CancelEventArgs e)
		{
		}
	}
}
