/*
 * Drives the connector's Windows Forms views and the transaction finder from tests, using
 * `Scratch` for a company and host and `Ui.Drive` to act on each form as it opens. Each `Ui.Drive`
 * call takes the action that opens the UI, followed by one handler per form, in the order the
 * forms appear. Those handlers type into controls found by name, click buttons and copy out what
 * is shown. The asserts then run after the forms close.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using LorlaVel.POSConnector.Core;
using LorlaVel.VSFramework.DataSync;
using QBPOSHooks.v9;
using Xunit;
using static Tests.Scratch;

namespace Tests
{
    public class ViewTests
    {
        /// <summary>
        /// Holds one receipt, one transfer slip and one adjustment, with `TxnID`s 30, 31 and 32.
        /// Only the slip carries both a from store and a to store.
        /// </summary>
        const string Transactions = "<SalesReceiptRet><TxnID>30</TxnID><SalesReceiptNumber>1</SalesReceiptNumber><StoreNumber>1</StoreNumber></SalesReceiptRet>"
            + "<TransferSlipRet><TxnID>31</TxnID><SlipNumber>7</SlipNumber><FromStoreNumber>1</FromStoreNumber><ToStoreNumber>2</ToStoreNumber></TransferSlipRet>"
            + "<InventoryQtyAdjustmentRet><TxnID>32</TxnID><InventoryAdjustmentNumber>5</InventoryAdjustmentNumber><StoreNumber>1</StoreNumber></InventoryQtyAdjustmentRet>";

        [Fact]
        public void QuickLinkPutsTheDirectorsCustomerOnTheReceipt()
        {
            // Settings are shared through `Current`, so each test sets the key it relies on before
            // building its host.
            QBConnectorSettings.Current.AccessKey = "";
            var director = NewDirector();
            director.Customers.Add(new Customer { Id = 1, AccountNumber = "C100", LastName = "Lee" });
            director.Customers.Add(new Customer { Id = 2, AccountNumber = "C200", FirstName = "Cara", LastName = "Wong", City = "Springfield" });
            // The company starts with only `C100`, at `ListID` 20, so `C200` exists only in the
            // director's list.
            var scratch = new Scratch("<CustomerRet><ListID>20</ListID><CustomerID>C100</CustomerID></CustomerRet>", director);
            var quickLink = scratch.Host.AccessPoint("lorlaVel QuickLink™");
            var shown = "";
            // Builds one form handler per account number. The handler writes the label it read
            // into the captured `shown` before clicking OK, so the assert can see it after the
            // form has closed.
            Action<Form> choose(string accountNumber) => view =>
            {
                view.Get<TextBox>("accountNumberTextBox").Text = accountNumber;
                view.Get<Button>("findButton").PerformClick();
                shown = view.Get<Label>("customerLabel").Text;
                view.Get<Button>("okButton").PerformClick();
            };

            // This first run gets two handlers: one clicks OK on the registration form, and the
            // next then drives the customer lookup.
            Ui.Drive(() => quickLink.Execute(null), registration => registration.Get<Button>("okButton").PerformClick(), choose("C200"));

            Assert.Equal("Cara Wong", shown);
            // `Single` fails if choosing `C200` added no company record or added more than one.
            var added = scratch.Company.Elements("CustomerRet").Single(c => (string)c.Element("CustomerID") == "C200");
            Assert.Equal("Springfield", (string)added.Element("BillAddress").Element("City"));
            // The receipt must point at the `ListID` the company gave the new record, which is not
            // known in advance.
            Assert.Equal(long.Parse((string)added.Element("ListID")), scratch.Host.Receipt.Fields["CustomerListID"]);

            // This second run has only the lookup handler, so no registration form may open this
            // time.
            Ui.Drive(() => quickLink.Execute(null), choose("C100"));

            Assert.Equal(20L, scratch.Host.Receipt.Fields["CustomerListID"]);
            // Choosing the existing `C100` must reuse `ListID` 20. The count stays at 2, the
            // seeded record plus the one added for `C200`.
            Assert.Equal(2, scratch.Company.Elements("CustomerRet").Count());
        }

        [Fact]
        public void RegistrationWithAKeyTheDirectorDidNotIssueSaysWhyAndRegistersNothing()
        {
            QBConnectorSettings.Current.AccessKey = "stale";
            new Scratch("");
            var client = CustomerView.CurrentClient;
            var said = "";
            var result = DialogResult.None;

            // The handler clicks OK, reads the status text and then cancels. The dialog's result
            // must therefore come from the cancel click.
            Ui.Drive(() => result = CustomerView.RegisterConnector(), registration =>
            {
                registration.Get<Button>("okButton").PerformClick();
                said = registration.Get<Label>("statusLabel").Text;
                registration.Get<Button>("cancelButton").PerformClick();
            });

            Assert.Equal(DialogResult.Cancel, result);
            Assert.Contains("InvalidConnectorKey", said);
            // `Assert.Same` checks reference identity, so the failed registration may not replace
            // the current client at all.
            Assert.Same(client, CustomerView.CurrentClient);
        }

        [Fact]
        public void InventoryViewShowsTheOnHandQuantityAtEachStore()
        {
            var scratch = new Scratch("");
            string description = null, unknown = null;
            string[] quantities = null;

            Ui.Drive(() => scratch.Host.AccessPoint("lorlaVel Inventory View").Execute(null), view =>
            {
                view.Get<TextBox>("lookupCodeTextBox").Text = "KITE";
                view.Get<Button>("findButton").PerformClick();
                description = view.Get<Label>("descriptionLabel").Text;
                quantities = view.Get<ListBox>("quantityListBox").Items.Cast<string>().ToArray();
                // A second lookup on the same open form checks that an unknown code replaces the
                // earlier description.
                view.Get<TextBox>("lookupCodeTextBox").Text = "NONE";
                view.Get<Button>("findButton").PerformClick();
                unknown = view.Get<Label>("descriptionLabel").Text;
                view.Close();
            });

            Assert.Equal("Kite", description);
            Assert.Equal(new[] { "Store 1: 12" }, quantities);
            Assert.Equal("No item has the lookup code NONE.", unknown);
        }

        [Fact]
        public void ProductViewShowsTheItemAsAProduct()
        {
            var scratch = new Scratch("");
            string[] lines = null;

            Ui.Drive(() => scratch.Host.AccessPoint("lorlaVel Product View").Execute(null), view =>
            {
                view.Get<TextBox>("lookupCodeTextBox").Text = "KITE";
                view.Get<Button>("findButton").PerformClick();
                lines = view.Get<TextBox>("productTextBox").Lines;
                view.Close();
            });

            Assert.Contains("Name: Kite", lines);
            Assert.Contains("Description: Red", lines);
            Assert.Contains("Price: 20", lines);
        }

        /// <summary>
        /// Each row expects a prefix for the type joined to its `TxnID`. For example, transfer slip
        /// 7 to store 2 gives `InvTrans/31`.
        /// </summary>
        [Theory]
        [InlineData("Sale", false, "1", "Sale/30")]
        [InlineData("Transfer", true, "7", "InvTrans/31")]
        [InlineData("Adjustment", false, "5", "InvAdj/32")]
        public void FindTransactionFindsEachTypeByNumberAndStore(string type, bool toStore, string number, string expected)
        {
            var scratch = new Scratch(Transactions);
            var result = DialogResult.None;

            using (var dialog = new FindTransaction(scratch.Host.Processor))
            {
                Ui.Drive(() => result = dialog.ShowDialog(), form =>
                {
                    form.Get<ComboBox>("transactionTypeComboBox").SelectedItem = type;
                    // A transfer is searched by its destination store, so store 2 is entered and
                    // `toCheckBox` is ticked. The other types use store 1.
                    form.Get<TextBox>("storeNumberTextBox").Text = toStore ? "2" : "1";
                    form.Get<CheckBox>("toCheckBox").Checked = toStore;
                    form.Get<TextBox>("transactionNumberTextBox").Text = number;
                    form.Get<Button>("searchButton").PerformClick();
                    // Searching alone must leave the dialog open with no result. Only the OK click
                    // closes it.
                    Assert.Equal(DialogResult.None, form.DialogResult);
                    form.Get<Button>("okButton").PerformClick();
                });

                Assert.Equal(DialogResult.OK, result);
                Assert.Equal(expected, dialog.TransactionId);
            }
        }
    }
}
