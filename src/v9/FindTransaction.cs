/*
 * A dialog that looks up a POS transaction ID from a chosen type, store number and transaction
 * number, and hands it back with a type prefix. On load it fills the type list with three entries
 * and selects the first. Typing a number enables Search, which sends the query to one of three
 * mapper objects according to the type and writes the result into the read-only ID box. A
 * non-empty ID then enables OK and makes Enter confirm. The caller reads TransactionId after the
 * dialog closes.
 */
using System;
using System.Windows.Forms;
using Intuit.QBPOS.AddonContracts;

namespace QBPOSHooks.v9
{
    public partial class FindTransaction : Form
    {
        /// <summary>
        /// Each mapper is built from this service the first time its type is searched. It is then
        /// reused for the rest of the form's life.
        /// </summary>
        private IRequestProcessor _posService;
        private SalesTransMapper _salesTransMapper;
        private InvTransMapper _invTransMapper;
        private XferTransMapper _xferTransMapper;

        public FindTransaction(IRequestProcessor service)
        {
            InitializeComponent();
            _posService = service;
        }

        protected SalesTransMapper SalesTransMapper
        {
            get
            {
                if (_salesTransMapper == null)
                {
                    _salesTransMapper = new SalesTransMapper(_posService);
                }
                return _salesTransMapper;
            }
        }

        protected InvTransMapper InvTransMapper
        {
            get
            {
                if (_invTransMapper == null)
                {
                    _invTransMapper = new InvTransMapper(_posService);
                }
                return _invTransMapper;
            }
        }

        protected XferTransMapper XferTransMapper
        {
            get
            {
                if (_xferTransMapper == null)
                {
                    _xferTransMapper = new XferTransMapper(_posService);
                }
                return _xferTransMapper;
            }
        }

        /// <summary>
        /// Tags the found ID with its type: for example, Transfer with ID 123 gives "InvTrans/123".
        /// Any other selected item gives "". A selection must exist, which Load ensures.
        /// </summary>
        public string TransactionId
        {
            get
            {
                switch (transactionTypeComboBox.SelectedItem.ToString())
                {
                    case "Sale":
                        return "Sale/" + transactionIdTextBox.Text;
                    case "Transfer":
                        return "InvTrans/" + transactionIdTextBox.Text;
                    case "Adjustment":
                        return "InvAdj/" + transactionIdTextBox.Text;
                }
                return "";
            }
        }

        private void transactionNumberTextBox_TextChanged(object sender, EventArgs e)
        {
            // Only the transaction number is checked here; the store number may still be empty
            // when searching.
            searchButton.Enabled = (transactionNumberTextBox.Text.Length > 0);
            // A new number is searched for first.
            AcceptButton = searchButton;
        }

        private void transactionIdTextBox_TextChanged(object sender, EventArgs e)
        {
            // Once an ID is present, Enter confirms with OK instead of searching again; without
            // one it searches.
            okButton.Enabled = (transactionIdTextBox.Text.Length > 0);
            if (okButton.Enabled)
            {
                AcceptButton = okButton;
            }
            else
            {
                AcceptButton = searchButton;
            }
        }

        private void searchButton_Click(object sender, EventArgs e)
        {
            switch (transactionTypeComboBox.SelectedItem.ToString())
            {
                case "Sale":
                    transactionIdTextBox.Text = SalesTransMapper.FindQBSalesTxnId(storeNumberTextBox.Text,
                        transactionNumberTextBox.Text);
                    break;
                case "Transfer":
                    // A transfer has one store box, so the checkbox decides its role. When
                    // checked, store "2" is passed as the destination and the source is null; when
                    // unchecked, the roles swap.
                    var toStoreNumber = toCheckBox.Checked ? storeNumberTextBox.Text : null;
                    var fromStoreNumber = toCheckBox.Checked ? null : storeNumberTextBox.Text;
                    transactionIdTextBox.Text = XferTransMapper.FindQBInventoryTxnId(fromStoreNumber, toStoreNumber,
                        transactionNumberTextBox.Text);
                    break;
                case "Adjustment":
                    transactionIdTextBox.Text = InvTransMapper.FindQBInventoryTxnId(storeNumberTextBox.Text,
                        transactionNumberTextBox.Text);
                    break;
            }
        }

        private void FindTransaction_Load(object sender, EventArgs e)
        {
            transactionTypeComboBox.Items.Add("Sale");
            transactionTypeComboBox.Items.Add("Transfer");
            transactionTypeComboBox.Items.Add("Adjustment");
            // The items must exist before this line. Setting the index raises
            // SelectedIndexChanged, which disables the checkbox for Sale from the start.
            transactionTypeComboBox.SelectedIndex = 0;
        }

        private void transactionTypeComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The checkbox keeps its checked state while disabled. Only the Transfer branch of the
            // search reads it.
            toCheckBox.Enabled = (transactionTypeComboBox.SelectedItem.ToString() == "Transfer");
        }
    }
}
