/*
 * End-to-end tests that run the Synchronization dialog through Scratch.Sync or Ui.Drive over a
 * company file and a Director data file, then inspect the log lines and both files. Each test
 * builds the Director's starting data with NewDirector and a Profile for the entity under test; in
 * these tests Import carries point-of-sale records to the Director, and Export carries Director
 * records into the company file. The tests check the counts in the status lines, the links kept
 * through ExternalId and ListID, and the profile dates left behind. The last two tests cover a
 * Director file that cannot be read and an access key that the Director never issued.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using LorlaVel.VSFramework.DataSync;
using Xunit;
using static Tests.Scratch;

namespace Tests
{
    public class SyncTests
    {
        [Fact]
        public void CustomersAreSavedOrLinkedInTheDirector()
        {
            // With the point of sale as Slave and C100 already in the Director, the company's C100
            // should be linked to it, not duplicated, while C101 is new.
            var director = NewDirector(Profile(SyncEntityName.Customer, SyncEntityDirection.Import, SyncMaster.Slave));
            director.Customers.Add(new Customer { Id = 1, AccountNumber = "C100", LastName = "Lee" });
            var scratch = new Scratch(
                "<CustomerRet><ListID>20</ListID><TimeModified>2026-12-02T12:00:00</TimeModified><CustomerID>C100</CustomerID><LastName>Lee</LastName></CustomerRet>"
                + "<CustomerRet><ListID>21</ListID><TimeModified>2026-12-03T12:00:00</TimeModified><CustomerID>C101</CustomerID><FirstName>Bob</FirstName></CustomerRet>",
                director);

            var log = scratch.Sync("syncCustomerCheckBox");

            // Both customers are processed, only one is counted as an update, and nothing fails.
            Assert.Contains("Status: Customer sync complete: Processed: 2, Updates: 1, Errors: 0", log);
            var customers = scratch.Director.Customers;
            // The existing Director customer now carries ListID 20 as its ExternalId.
            Assert.Equal("20", customers.Single(c => c.AccountNumber == "C100").ExternalId);
            // C101 was saved as a new Director customer linked to ListID 21.
            Assert.Equal("Bob", customers.Single(c => c.ExternalId == "21").FirstName);
            // LastImportDate becomes the latest TimeModified among the customers read (that of
            // ListID 21), not the time the sync ran.
            Assert.Equal(new DateTime(2026, 12, 3, 12, 0, 0), scratch.Director.Profiles[0].LastImportDate);
        }

        [Fact]
        public void WhenThePointOfSaleIsMasterACustomerLinkedByListIdIsSavedUnderItsNewAccountNumber()
        {
            // With the point of sale as Master, the link by ExternalId 21 decides which customer
            // is saved, though the company record has C102 where the Director has C101.
            var director = NewDirector(Profile(SyncEntityName.Customer, SyncEntityDirection.Import, SyncMaster.Master));
            director.Customers.Add(new Customer { Id = 9, AccountNumber = "C101", ExternalId = "21" });
            var scratch = new Scratch(
                "<CustomerRet><ListID>21</ListID><TimeModified>2026-12-03T12:00:00</TimeModified><CustomerID>C102</CustomerID></CustomerRet>", director);

            scratch.Sync("syncCustomerCheckBox");

            // Still a single customer with Id 9, so it was overwritten rather than added;
            // SaveCustomer replaces the customer with the same Id.
            var customer = scratch.Director.Customers.Single();
            Assert.Equal(9, customer.Id);
            Assert.Equal("C102", customer.AccountNumber);
        }
    
        [Fact]
        public void ProductsAndDeletesGoToTheDirectorWhenThePointOfSaleIsMaster()
        {
            // Director product 8 is linked to ListID 13, which the company file lists as deleted.
            var director = NewDirector(Profile(SyncEntityName.Product, SyncEntityDirection.Import, SyncMaster.Master));
            director.Products.Add(new Product { Id = 8, LookupCode = "OLD", ExternalId = "13" });
            var scratch = new Scratch(
                "<ItemInventoryRet><ListID>12</ListID><TimeModified>2026-12-01T10:00:00</TimeModified><ItemNumber>1003</ItemNumber><ALU>40012</ALU>"
                + "<Desc1>Gift Wrap</Desc1><Price1>1</Price1></ItemInventoryRet>"
                + "<ListDeletedRet><ListDelType>ItemInventory</ListDelType><ListID>13</ListID><TimeDeleted>2026-12-05T10:00:00</TimeDeleted></ListDeletedRet>",
                director);

            var log = scratch.Sync("syncProductsCheckBox");

            // Two items are processed, the shared KITE item 10 and item 12, and the one
            // ListDeletedRet gives one delete.
            Assert.Contains("Status: Product sync to director complete: Processed: 2, Updates: 2, Errors: 0", log);
            Assert.Contains("Status: Product deletes to director complete: Processed: 1, Deletes: 1, Errors: 0", log);
            var products = scratch.Director.Products;
            // Product 8 was removed through DeleteProduct, and only the two company items remain,
            // linked by their ListIDs.
            Assert.Equal(new[] { "10", "12" }, products.Select(p => p.ExternalId).OrderBy(id => id));
            // The all-digit ALU of item 12 gives way to its ItemNumber as the lookup code.
            Assert.Equal("1003", products.Single(p => p.ExternalId == "12").LookupCode);
            // The shared item's Desc1 becomes the product name.
            Assert.Equal("Kite", products.Single(p => p.ExternalId == "10").CoreContent.Name);
        }

        [Fact]
        public void ProductsFromTheDirectorAreAddedOrUpdatedAndLinked()
        {
            // Both products have change entries later than the profile's LastExportDate, so
            // GetProductChangeList returns both.
            var director = NewDirector(Profile(SyncEntityName.Product, SyncEntityDirection.Export, SyncMaster.Master));
            director.Products.Add(new Product
            {
                Id = 3, LookupCode = "KITE",
                CoreContent = new ProductCoreContent { Name = "Box Kite with a long ribbon tail", Description = "Blue" },
                CoreData = new ProductCoreData { BasePrice = 25 },
            });
            director.Products.Add(new Product
            {
                Id = 5, LookupCode = "BALL",
                CoreContent = new ProductCoreContent { Name = "Ball", Description = "Green" },
                CoreData = new ProductCoreData { BasePrice = 3.25m, NoDiscounts = true },
            });
            director.ProductChanges.Add(new ProductChange { Id = 3, ChangeDate = new DateTime(2026, 12, 1) });
            director.ProductChanges.Add(new ProductChange { Id = 5, ChangeDate = new DateTime(2026, 12, 2) });
            // A second department, TOYS with ListID 2, is present, yet the new item still lands in
            // department 1.
            var scratch = new Scratch("<DepartmentRet><ListID>2</ListID><DepartmentCode>TOYS</DepartmentCode></DepartmentRet>", director);

            var log = scratch.Sync("syncProductsCheckBox");

            Assert.Contains("Status: Product sync from director complete: Processed: 2, Updates: 2, Errors: 0", log);
            var items = scratch.Company.Elements("ItemInventoryRet").ToList();
            // KITE matches the existing item 10 by ALU and is updated there; its 32-character name
            // is cut to its first 30 characters.
            Assert.Equal("Box Kite with a long ribbon ta", (string)items.Single(i => (string)i.Element("ListID") == "10").Element("Desc1"));
            var ball = items.Single(i => (string)i.Element("ALU") == "BALL");
            // NoDiscounts true becomes IsEligibleForRewards false, the reverse of the mapping that
            // MapperTests checks.
            Assert.Equal("false", (string)ball.Element("IsEligibleForRewards"));
            Assert.Equal("1", (string)ball.Element("DepartmentListID"));
            var products = scratch.Director.Products;
            // Both products are linked back: product 3 to the existing ListID 10, and product 5 to
            // the ListID the new item was given.
            Assert.Equal("10", products.Single(p => p.Id == 3).ExternalId);
            Assert.Equal((string)ball.Element("ListID"), products.Single(p => p.Id == 5).ExternalId);
            // LastExportDate moves to the later of the two ChangeDates, that of product 5.
            Assert.Equal(new DateTime(2026, 12, 2), scratch.Director.Profiles[0].LastExportDate);
        }

        [Fact]
        public void SalesReceiptsGoToTheDirectorAsTransactions()
        {
            var profile = Profile(SyncEntityName.SalesTransaction, SyncEntityDirection.Import, SyncMaster.Slave);
            // Set far earlier than the receipts, so both fall after it.
            profile.LastImportDate = new DateTime(2000, 1, 1);
            // {0} fills TxnID and SalesReceiptNumber, {1} fills Workstation; each receipt is 2
            // kites at 20 plus 3.20 tax, paid with 43.20 in cash.
            const string Receipt = "<SalesReceiptRet><TxnID>{0}</TxnID><TimeCreated>2026-12-10T14:05:00</TimeCreated><TimeModified>2026-12-10T14:05:00</TimeModified>"
                + "<SalesReceiptNumber>{0}</SalesReceiptNumber><SalesReceiptType>Sales</SalesReceiptType><StoreNumber>1</StoreNumber><Workstation>{1}</Workstation>"
                + "<TxnState>Normal</TxnState><CustomerListID>20</CustomerListID><Subtotal>40</Subtotal><TaxAmount>3.20</TaxAmount>"
                + "<SalesReceiptItemRet><ALU>KITE</ALU><Qty>2</Qty><Price>20</Price><ExtendedTax>3.20</ExtendedTax></SalesReceiptItemRet>"
                + "<TenderCashRet><TenderAmount>43.20</TenderAmount></TenderCashRet></SalesReceiptRet>";
            // Receipt 30 comes from workstation 1, which matches the Director's register 1;
            // receipt 31 comes from workstation 9, which has no device.
            var scratch = new Scratch(
                "<CustomerRet><ListID>20</ListID><CustomerID>C100</CustomerID><EMail>ann@example.com</EMail></CustomerRet>"
                + string.Format(Receipt, 30, 1) + string.Format(Receipt, 31, 9),
                NewDirector(profile));

            var log = scratch.Sync("syncSalesTransCheckBox");

            // Both receipts are processed and one is sent; the one without a device is logged as a
            // message but not counted under Errors.
            Assert.Contains("Status: Sales transaction sync complete: Processed: 2, Updates: 1, Errors: 0", log);
            Assert.Contains(log, line => line.Contains("Unable to get Veltrix device for register number 9"));
            var transaction = scratch.Director.Transactions.Single();
            // The external id joins store number 1 and receipt number 30.
            Assert.Equal("1.30", transaction.ExternalTransactionId);
            // The account number and e-mail come from the company customer whose ListID the
            // receipt names.
            Assert.Equal("C100", transaction.AccountNumber);
            Assert.Equal("ann@example.com", transaction.EmailAddress);
            Assert.Equal(1, transaction.DeviceId);
            Assert.Equal("KITE", transaction.TransactionLines.Single().LookupCode);
            Assert.Equal(43.20m, transaction.TransactionPayments.Single().Amount);
        }

        [Fact]
        public void InventoryComesFromTheDirectorAndOnHandCountsGoBack()
        {
            // Import and Export together make both steps run: Director transactions come into the
            // company file, and the on-hand counts go back.
            var profile = Profile(SyncEntityName.Inventory, SyncEntityDirection.Import | SyncEntityDirection.Export, SyncMaster.Slave);
            var director = NewDirector(profile);
            // KITE must exist in the Director, since SubmitInventoryTransactionEx rejects any
            // product whose lookup code it doesn't know; ExternalId 10 links it to the shared
            // item.
            director.Products.Add(new Product { Id = 3, LookupCode = "KITE", ExternalId = "10" });
            director.InventoryTransactions.Add(new InventoryTransactionEx
            {
                Id = 6, LocationCode = "MAIN-STOCK", SourceStoreCode = "WH", Movement = InventoryMovementType.ExternalCount,
                LastChange = new DateTime(2026, 12, 1), Products = new[] { new InventoryTransactionProduct { LookupCode = "KITE", Quantity = 6 } },
            });
            // Its product is not in the point of sale, so it fails and is read again next time.
            director.InventoryTransactions.Add(new InventoryTransactionEx
            {
                Id = 7, LocationCode = "MAIN-STOCK", SourceStoreCode = "WH", Movement = InventoryMovementType.ExternalCount,
                LastChange = new DateTime(2026, 12, 2), Products = new[] { new InventoryTransactionProduct { LookupCode = "NONE", Quantity = 1 } },
            });
            var scratch = new Scratch("", director);

            var log = scratch.Sync("syncInventoryTransCheckBox");

            // One of the two transactions is applied, and the one naming NONE fails.
            Assert.Contains("Status: Inventory transaction sync from director complete: Processed: 2, Updates: 1, Errors: 1", log);
            // profile is the object that was written into the file before the sync, so it still
            // holds the starting date; equality shows the failure kept LastExportDate from moving.
            Assert.Equal(profile.LastExportDate, scratch.Director.Profiles[0].LastExportDate);
            // One reset is sent, for the one product the store holds.
            Assert.Contains("Status: Inventory reset complete: Processed: 1, Updates: 1, Errors: 0", log);
            var company = scratch.Company;
            // On hand goes from the shared 12 to 18 after the count of 6.
            Assert.Equal("18", (string)company.Element("ItemInventoryRet").Element("OnHandStore01"));
            var adjustment = company.Element("InventoryQtyAdjustmentRet");
            var transactions = scratch.Director.InventoryTransactions;
            // The applied Director transaction is linked to the company's quantity adjustment by
            // the prefix InvAdj/ and the adjustment's TxnID.
            Assert.Equal("InvAdj/" + (string)adjustment.Element("TxnID"), transactions[0].ExternalId);
            // Index 2 is the transaction the reset submitted, added after the two from the setup.
            var reset = transactions[2];
            Assert.Equal(InventoryMovementType.ExternalCount, reset.Movement);
            Assert.Equal("MAIN", reset.SourceStoreCode);
            // The reset reports store MAIN's on-hand count of 18 for its one product, as an
            // ExternalCount.
            Assert.Equal(18, reset.Products.Single().Quantity);
        }

        [Fact]
        public void AfterRegistrationThrowsTheDialogCanSyncAgainOrClose()
        {
            var scratch = new Scratch("");
            // The Director file is overwritten with malformed XML after Scratch wrote it, so the
            // DataSyncWse constructor fails as it deserializes, and XmlSerializer reports that as
            // an InvalidOperationException.
            System.IO.File.WriteAllText(Environment.GetEnvironmentVariable("DIRECTOR_DATA"), "<broken");

            Ui.Drive(() => scratch.Host.AccessPoint("lorlaVel Synchronization").Execute(null),
                form =>
                {
                    // The exception reaches PerformClick rather than being shown in a message box,
                    // which Drive would treat as an unexpected dialog.
                    Assert.ThrowsAny<InvalidOperationException>(() => form.Get<Button>("syncButton").PerformClick());
                    // After the failure the button is enabled again, so the sync can be tried once
                    // more.
                    Assert.True(form.Get<Button>("syncButton").Enabled);
                    form.Get<Button>("cancelButton").PerformClick();
                    // Cancel still closes the dialog, with DialogResult.Cancel.
                    Assert.Equal(DialogResult.Cancel, form.DialogResult);
                });
        }

        [Fact]
        public void ARejectedKeyIsRetriedBlankAndAStepWithoutProfileIsNotEnabled()
        {
            // Set before Scratch builds its Host. The Director from NewDirector() has no access
            // keys, so this key is rejected, and it has no sync profiles at all.
            LorlaVel.POSConnector.Core.QBConnectorSettings.Current.AccessKey = "stale";
            var scratch = new Scratch("", NewDirector());

            string[] log = null;
            Ui.Drive(() => scratch.Host.AccessPoint("lorlaVel Synchronization").Execute(null),
                form =>
                {
                    form.Get<CheckBox>("syncSalesTransCheckBox").Checked = false;
                    form.Get<CheckBox>("syncInventoryTransCheckBox").Checked = false;
                    form.Get<CheckBox>("syncCustomerCheckBox").Checked = true;
                    // The click opens one message box, which the second step just closes.
                    form.Get<Button>("syncButton").PerformClick();
                    // The sync still completes, though both the rejected key and the disabled step
                    // logged warnings.
                    Assert.StartsWith("Status: Complete", form.Get<Label>("statusLabel").Text);
                    form.Get<Button>("logButton").PerformClick();
                    form.Get<Button>("cancelButton").PerformClick();
                },
                messageBox => messageBox.Close(),
                logViewer =>
                {
                    log = logViewer.Get<ListBox>("logListBox").Items.Cast<string>().ToArray();
                    logViewer.Close();
                });

            // The first registration returns InvalidConnectorKey, and the retry with an empty key
            // gets a fresh key.
            Assert.Contains("Warning: Access key was rejected - will retry blank key.", log);
            Assert.Contains("Warning: Customer synchronization is not enabled in Veltrix for this store.", log);
            var key = LorlaVel.POSConnector.Core.QBConnectorSettings.Current.AccessKey;
            // The key held in settings after the sync is the one key the Director issued, so the
            // fresh key replaced "stale" and no other key was registered.
            Assert.Equal(new[] { key }, scratch.Director.AccessKeys);
        }
    }
}
