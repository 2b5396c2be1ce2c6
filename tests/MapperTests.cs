/*
 * Unit tests for the mappers and the trace log, each run against a Host built by a Scratch whose
 * company file holds the shared store records plus a few records of its own. The SalesTransMapper
 * tests check how a receipt's order discount, tax and line discounts are split over its lines and
 * which values a return negates. The ProductMapper and CustomerMapper tests check lookup codes,
 * rewards eligibility, base price, and lookups and writes of company records.
 */
using System.Linq;
using System.Xml.Linq;
using LorlaVel.POSConnector.Core;
using LorlaVel.VSFramework.DataSync;
using QBPOSHooks.v9;
using Xunit;

namespace Tests
{
    public class MapperTests
    {
        [Theory]
        [InlineData("Sales", 1)]
        [InlineData("Return", -1)]
        public void TransactionDiscountAndTaxAreSpreadWithTheRemainderOnTheFirstLine(string type, int sign)
        {
            // Three equal lines of qty 1 at 10. Their ExtendedTax adds up to only 0.30, yet the
            // asserted line taxes add up to the receipt's TaxAmount of 0.40, so the receipt total
            // is what gets spread.
            var line = "<SalesReceiptItemRet><ALU>KITE</ALU><Qty>1</Qty><Price>10</Price><ExtendedTax>0.10</ExtendedTax></SalesReceiptItemRet>";
            var receipt = XElement.Parse("<SalesReceiptRet><SalesReceiptType>" + type + "</SalesReceiptType><Subtotal>30</Subtotal><Discount>10</Discount>"
                + "<TaxAmount>0.40</TaxAmount>" + line + line + line + "<TenderCashRet><TenderAmount>20.40</TenderAmount></TenderCashRet></SalesReceiptRet>");

            var transaction = new SalesTransMapper(new Scratch("").Host.Processor).LoadQBTransaction(1, 1, "1.30", receipt);

            var lines = transaction.TransactionLines;
            // A Return negates quantity, discount and tax on every line.
            Assert.Equal(new[] { 1m, 1m, 1m }.Select(q => q * sign), lines.Select(l => l.Quantity));
            // The discount of 10 over three lines is 3.33 each (9.99 in all), and the leftover
            // 0.01 goes on the first line, giving 3.34; tax 0.40 likewise gives 0.13 each (0.39)
            // plus 0.01 on the first line, 0.14.
            Assert.Equal(new[] { 3.34m, 3.33m, 3.33m }.Select(d => d * sign), lines.Select(l => l.TransactionDiscount));
            Assert.Equal(new[] { 0.14m, 0.13m, 0.13m }.Select(t => t * sign), lines.Select(l => l.Tax));
            Assert.Equal(lines.Select(l => l.Tax), lines.Select(l => l.TaxDetails.Single().Tax));
            // The payment keeps its sign for both types: the tender of 20.40, which is subtotal 30
            // less discount 10 plus tax 0.40.
            Assert.Equal(20.40m, transaction.TransactionPayments.Single().Amount);
        }

        [Theory]
        [InlineData("Sales", 1)]
        [InlineData("Return", -1)]
        public void ALineDiscountIsSpreadPerUnitOnTopOfThePrice(string type, int sign)
        {
            // Qty 2 at a net price of 8.50, with a line discount of 3.00.
            var receipt = XElement.Parse("<SalesReceiptRet><SalesReceiptType>" + type + "</SalesReceiptType>"
                + "<SalesReceiptItemRet><ALU>KITE</ALU><Qty>2</Qty><Price>8.50</Price><Discount>3.00</Discount></SalesReceiptItemRet></SalesReceiptRet>");

            var line = new SalesTransMapper(new Scratch("").Host.Processor).LoadQBTransaction(1, 1, "1.30", receipt).TransactionLines.Single();

            Assert.Equal(2 * sign, line.Quantity);
            // Per unit the discount is 3.00 / 2 = 1.50, and the price reported is the net 8.50
            // plus that 1.50, i.e. 10.00; only the quantity takes the Return sign.
            Assert.Equal(1.50m, line.Discount);
            Assert.Equal(10.00m, line.Price);
        }

        [Fact]
        public void AnAllDigitOrEmptyAluGivesTheItemNumberAsLookupCode()
        {
            // Besides the shared KITE item 10, the company holds item 12 with ItemNumber 1003 and
            // an all-digit ALU.
            var mapper = new ProductMapper(new Scratch(
                "<ItemInventoryRet><ListID>12</ListID><ItemNumber>1003</ItemNumber><ALU>40012</ALU><Price1>1</Price1></ItemInventoryRet>").Host.Processor);

            foreach (var alu in new[] { "40012", "" })
            {
                var item = XElement.Parse("<ItemInventoryRet><ItemNumber>1003</ItemNumber><ALU>" + alu + "</ALU><Price1>1</Price1></ItemInventoryRet>");
                // For both an all-digit ALU and an empty one, the lookup code is the ItemNumber.
                Assert.Equal("1003", mapper.LoadQBProduct(new SyncProfile(), item).LookupCode);
            }
            // FindQBProductId resolves codes the same way: ItemNumber 1003 finds ListID 12 and ALU
            // KITE finds 10, but the digit ALU 40012 finds nothing.
            Assert.Equal("12", mapper.FindQBProductId("1003"));
            Assert.Equal("10", mapper.FindQBProductId("KITE"));
            Assert.Null(mapper.FindQBProductId("40012"));
        }

        [Fact]
        public void AProductNotEligibleForRewardsLoadsWithNoDiscounts()
        {
            var item = XElement.Parse("<ItemInventoryRet><ALU>KITE</ALU><Price1>1</Price1><IsEligibleForRewards>false</IsEligibleForRewards></ItemInventoryRet>");

            var product = new ProductMapper(new Scratch("").Host.Processor).LoadQBProduct(new SyncProfile(), item);

            // IsEligibleForRewards false maps onto NoDiscounts true.
            Assert.True(product.CoreData.NoDiscounts);
        }

        [Fact]
        public void AnItemWithoutPrice1LoadsWithABasePriceOfZero()
        {
            var item = XElement.Parse("<ItemInventoryRet><ALU>KITE</ALU><Price2>5</Price2></ItemInventoryRet>");

            var product = new ProductMapper(new Scratch("").Host.Processor).LoadQBProduct(new SyncProfile(), item);

            // Only Price1 feeds BasePrice: Price2 is not used, and a missing Price1 gives 0 rather
            // than an error.
            Assert.Equal(0m, product.CoreData.BasePrice);
        }

        [Fact]
        public void TraceLogKeepsMessagesAtOrBelowTheTracingLevelWhichIsAtLeastStatus()
        {
            // QBConnectorSettings.Current is shared by every test in the process, so whatever
            // level this leaves in place persists after the test.
            QBConnectorSettings.Current.TracingLevel = TraceLevel.Error;
            var log = new TraceLog();

            // Detail lies beyond Status and is dropped, while Warning and Status are kept.
            log.TraceMessage(TraceLevel.Detail, "dropped");
            log.TraceMessage(TraceLevel.Warning, 2, "kept {0}", 1);
            log.TraceMessage(TraceLevel.Status, "{0} {1} {2}", "a", "b", "c");

            // The Error level set above has been raised to Status.
            Assert.Equal(TraceLevel.Status, QBConnectorSettings.Current.TracingLevel);
            // The 2 passed with the warning matches the two spaces that lead its line, and the
            // arguments are filled into the {0}-style placeholders of the message.
            Assert.Equal(new[] { "  Warning: kept 1", "Status: a b c" }, log.GetLogs());
        }

        [Fact]
        public void SavingAKnownCustomerChangesThatCustomer()
        {
            var scratch = new Scratch("<CustomerRet><ListID>20</ListID><CustomerID>C100</CustomerID><LastName>Lee</LastName></CustomerRet>");
            var customer = new LorlaVel.VSFramework.OrderProcessing.Customer { AccountNumber = "C100", LastName = "Lee-Park" };

            // Saving under ListID 20 returns that ListID and rewrites the existing record: the
            // file still holds one CustomerRet, now with the new last name.
            Assert.Equal(20, new CustomerMapper(scratch.Host.Processor).SaveCustomer(20, customer));

            Assert.Equal("Lee-Park", (string)scratch.Company.Elements("CustomerRet").Single().Element("LastName"));
        }

        [Fact]
        public void ListIdByFullNameFindsTheCustomerOfThatName()
        {
            var scratch = new Scratch("<CustomerRet><ListID>20</ListID><FullName>Ann Lee</FullName></CustomerRet>"
                + "<CustomerRet><ListID>21</ListID><FullName>Bob Diaz</FullName></CustomerRet>");

            // The ListID is returned as the number 21, though the file holds it as text.
            Assert.Equal(21, new CustomerMapper(scratch.Host.Processor).ListIdByFullName("Bob Diaz"));
        }
    }
}
