using System;
using System.Collections.Generic;
using System.Xml.Linq;

using Intuit.QBPOS.AddonContracts;
using LorlaVel.VSFramework.DataSync;

namespace QBPOSHooks.v9
{
    /// <summary>
    /// Maps QuickBooks sales receipts into loyalty-platform transactions and runs receipt queries
    /// through the request processor held by the base class. The customer and product mappers share
    /// that same processor.
    /// </summary>
    public class SalesTransMapper : QBEntityMapper
    {
        public SalesTransMapper(IRequestProcessor service)
            : base(service)
        {
            CustomerMapper = new CustomerMapper(service);
            ProductMapper = new ProductMapper(service);
        }

        protected CustomerMapper CustomerMapper { get; set; }
        protected ProductMapper ProductMapper { get; set; }

        /// <summary>
        /// Convert a QuickBooks SalesReceiptRet element into a lorlaVel Transaction structure.
        /// </summary>
        /// <param name="storeId">The store number where the transaction was conducted. Must not be
        /// the QB store guid.</param>
        /// <param name="deviceId">The register number where the transaction was conducted. Must not
        /// be the QB register guid.</param>
        /// <param name="externalId">The ext_doc_ids value from the SalesReceiptRet element.</param>
        /// <param name="receiptEl">The SalesReceiptRet XML element.</param>
        /// <returns>The converted lorlaVel transaction.</returns>
        public Transaction LoadQBTransaction(int storeId, int deviceId, String externalId, XElement receiptEl)
        {
            // Returns are detected from the receipt type. For a return, line quantities, line
            // taxes, the transaction discount, the subtotal and the tax total are negated below,
            // but payment amounts are not.
            var isReturn = receiptEl.GetQBString("SalesReceiptType") == "Return";
            // Both customer lookups use the same CustomerListID, and ExternalBatchId is always
            // "1". Created falls back to the current local time when TimeCreated is missing or
            // unparseable.
            var txn = new Transaction()
            {
                AccountNumber = CustomerMapper.GetCustomerAccountNumber(receiptEl.GetQBString("CustomerListID")),

                ExternalBatchId = "1",

                CashierCode = receiptEl.GetQBString("CashierCode"),
                Channel = TransactionChannels.POS,
                Comment = receiptEl.GetQBString("Comments"),
                Created = receiptEl.GetQBTime("TimeCreated") ?? DateTime.Now,
                DeviceId = deviceId,
                EmailAddress = CustomerMapper.GetCustomerEmail(receiptEl.GetQBString("CustomerListID")),

                ExternalTransactionId = externalId,
                StoreId = storeId,
                TransactionLines = LoadQBTransactionLines(receiptEl, isReturn),
                TransactionPayments = LoadQBTransactionPayments(receiptEl),
            };
            // Updated falls back to Created, so it is always set even when TimeModified is absent.
            txn.Updated = receiptEl.GetQBTime("TimeModified") ?? txn.Created;

            // Billing details are optional. Without them the name, address and phone fields stay
            // unset.
            var billInfo = receiptEl.Element("BillingInformation");
            if (billInfo != null)
            {
                txn.FirstName = billInfo.GetQBString("FirstName");
                txn.LastName = billInfo.GetQBString("LastName");
                txn.CompanyName = billInfo.GetQBString("CompanyName");
                txn.Address1 = billInfo.GetQBString("Street");
                txn.City = billInfo.GetQBString("City");
                txn.State = billInfo.GetQBString("State");
                txn.ZipCode = billInfo.GetQBString("PostalCode");
                txn.Country = billInfo.GetQBString("Country");
                txn.Phone1 = billInfo.GetQBString("Phone1");
                txn.Phone2 = billInfo.GetQBString("Phone2");
            }
            return txn;
        }

        /// <summary>
        /// Convert the transaction lines from a QuickBooks SalesReceiptRet element
        /// into an array of lorlaVel TransactionLine structures.
        /// </summary>
        /// <param name="receiptEl">The SalesReceiptRet XML element.</param>
        /// <returns>The converted lorlaVel transaction lines.</returns>
        private TransactionLine[] LoadQBTransactionLines(XElement receiptEl, Boolean isReturn)
        {
            var result = new List<TransactionLine>();
            Decimal tax = 0;
            // One line is built per SalesReceiptItemRet, in document order. The first line later
            // absorbs all rounding remainders.
            foreach (var itemElement in receiptEl.Elements("SalesReceiptItemRet"))
            {
                var line = new TransactionLine();

                // ALU is preferred as the lookup code. ItemNumber is used only when ALU is missing
                // or empty.
                line.LookupCode = itemElement.GetQBString("ALU");
                if (String.IsNullOrEmpty(line.LookupCode))
                    line.LookupCode = itemElement.GetQBString("ItemNumber");
                line.Cost = itemElement.GetQBDecimal("Cost") ?? 0M;
                line.Description = itemElement.GetQBString("Desc1");
                line.Quantity = itemElement.GetQBDecimal("Qty") ?? 0M;
                if (isReturn) line.Quantity = -line.Quantity;
                // The line Discount is treated as a line total and spread per unit, with a
                // quantity of 0 divided by 1 instead. Example: Discount 3.00 on Qty 2 gives 1.50
                // per unit, and a post-discount Price of 8.50 becomes 10.00 pre-discount. A
                // return's negated quantity divides as its size, so the same holds for returns.
                line.Discount = (itemElement.GetQBDecimal("Discount") ?? 0M) / (line.Quantity != 0 ? Math.Abs(line.Quantity) : 1);
                line.Price = (itemElement.GetQBDecimal("Price") ?? 0M) + line.Discount; // QB is post discount price, we use pre discount price
                line.FullPrice = line.Price;
                // Line taxes are summed into tax so the header TaxAmount can be reconciled after
                // the loop.
                line.Tax = itemElement.GetQBDecimal("ExtendedTax") ?? 0M;
                if (isReturn) line.Tax = -line.Tax;
                tax += line.Tax;
                var taxDetail = new TaxDetail()
                {
                    Tax = line.Tax,
                    TaxCode = itemElement.GetQBString("TaxCode"),
                    TaxRate = itemElement.GetQBDecimal("TaxPercentage") ?? 0M,
                };
                // Each line gets exactly one tax detail. The reconciliation below adjusts
                // TaxDetails[0] and relies on that.
                line.TaxDetails = new TaxDetail[1] { taxDetail };
                
                result.Add(line);
            }

            Decimal txnDiscount;
            // The transaction discount is spread by each line's share of the subtotal and rounded
            // to cents away from zero. The rounding remainder goes to the first line, so the parts
            // add up to the header discount exactly. Example: 10.00 over three equal lines gives
            // 3.33 each, 9.99 in total, and the first line ends at 3.34.
            if ((txnDiscount = receiptEl.GetQBDecimal("Discount") ?? 0M) != 0M)
            {
                //  Distribute the transaction-level discount to the line items.
                if (isReturn) txnDiscount = -txnDiscount;
                Decimal subtotal = receiptEl.GetQBDecimal("Subtotal") ?? 0M;
                if (isReturn) subtotal = -subtotal;
                var discountAllocated = 0M;
                foreach (var line in result)
                {
                    var weight = (line.Quantity * line.Price) / subtotal;
                    line.TransactionDiscount = Math.Round(txnDiscount * weight, 2, System.MidpointRounding.AwayFromZero);
                    discountAllocated += line.TransactionDiscount;
                }
                if (discountAllocated != txnDiscount && result.Count > 0)
                {
                    result[0].TransactionDiscount += txnDiscount - discountAllocated;
                }
            }

            {
                //  Distribute the remaining transaction tax over the line items by their tax share
                Decimal txnTax = receiptEl.GetQBDecimal("TaxAmount") ?? 0M;
                if (isReturn) txnTax = -txnTax;
                // Only the gap between the header TaxAmount and the summed line taxes is spread,
                // in proportion to each line's tax, using the same cent rounding and first-line
                // remainder. Example: lines taxed 0.60 and 0.40 against a header of 1.05 get 0.03
                // and 0.02 more.
                Decimal txnTaxExtra = txnTax - tax;
                var txnTaxAllocated = 0M;
                if (txnTax != tax)
                {
                    foreach (var line in result)
                    {
                        // A divisor of 1 when the line taxes sum to zero avoids division by zero.
                        // In that case the weights are the raw line taxes.
                        var taxWeight = line.Tax / (tax != 0 ? tax : 1); // don't divide by 0
                        var extraTax = Math.Round(txnTaxExtra * taxWeight, 2, System.MidpointRounding.AwayFromZero);
                        line.Tax += extraTax;
                        // The single tax detail is kept equal to the adjusted line tax.
                        line.TaxDetails[0].Tax = line.Tax;
                        txnTaxAllocated += extraTax;
                    }
                    if (txnTaxExtra != txnTaxAllocated && result.Count > 0)
                    {
                        result[0].Tax += txnTaxExtra - txnTaxAllocated;
                        result[0].TaxDetails[0].Tax += txnTaxExtra - txnTaxAllocated;
                    }
                }

                return result.ToArray();
            }
        }

        /// <summary>
        /// Convert the transaction payments from a QuickBooks SalesReceiptRet element
        /// into an array of lorlaVel TransactionPayment structures.
        /// </summary>
        /// <param name="receiptEl">The SalesReceiptRet XML element.</param>
        /// <returns>The converted lorlaVel transaction payments.</returns>
        private TransactionPayment[] LoadQBTransactionPayments(XElement receiptEl)
        {
            // Each tender type yields at most one payment. Payments are added in the fixed order
            // account, cash, check, credit card, gift, gift card. Missing or self-closing tender
            // elements are skipped, and a missing amount becomes 0.
            var result = new List<TransactionPayment>();

            var accountEl = receiptEl.Element("TenderAccountRet");
            if (accountEl != null && !accountEl.IsEmpty)
            {
                var payment = new TransactionPayment()
                {
                    Amount = accountEl.GetQBDecimal("TenderAmount") ?? 0M,
                    TenderCode = "ACCOUNT",
                };
                result.Add(payment);
            }

            var cashEl = receiptEl.Element("TenderCashRet");
            if (cashEl != null && !cashEl.IsEmpty)
            {
                var payment = new TransactionPayment()
                {
                    Amount = cashEl.GetQBDecimal("TenderAmount") ?? 0M,
                    TenderCode = "CASH",
                };
                result.Add(payment);
            }

            var checkEl = receiptEl.Element("TenderCheckRet");
            if (checkEl != null && !checkEl.IsEmpty)
            {
                var payment = new TransactionPayment()
                {
                    Amount = checkEl.GetQBDecimal("TenderAmount") ?? 0M,
                    TenderCode = "CHECK",
                };
                result.Add(payment);
            }

            var ccEl = receiptEl.Element("TenderCreditCardRet");
            if (ccEl != null && !ccEl.IsEmpty)
            {
                var payment = new TransactionPayment()
                {
                    Amount = ccEl.GetQBDecimal("TenderAmount") ?? 0M,
                    TenderCode = "CREDIT",
                };
                result.Add(payment);
            }

            // Gift and gift card tenders both map to EGIFT, so one receipt can carry two payments
            // with the same code.
            var giftEl = receiptEl.Element("TenderGiftRet");
            if (giftEl != null && !giftEl.IsEmpty)
            {
                var payment = new TransactionPayment()
                {
                    Amount = giftEl.GetQBDecimal("TenderAmount") ?? 0M,
                    TenderCode = "EGIFT", // legacy code for now
                };
                result.Add(payment);
            }

            var giftCardEl = receiptEl.Element("TenderGiftCardRet");
            if (giftCardEl != null && !giftCardEl.IsEmpty)
            {
                var payment = new TransactionPayment()
                {
                    Amount = giftCardEl.GetQBDecimal("TenderAmount") ?? 0M,
                    TenderCode = "EGIFT", // legacy code for now
                };
                result.Add(payment);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Retrieve a SalesReceiptRet element for the specified QB transaction.
        /// </summary>
        /// <param name="txnId">The TxnID of the transaction in question.</param>
        /// <returns>The SalesReceiptRet element, or null if no transaction matched.</returns>
        public XElement FindQBTransaction(String txnId)
        {
            // build the request document
            XElement doc = new XElement("QBPOSXML");

            // The query asks for up to 100 rows, but only the first SalesReceiptRet in the
            // response is read.
            XElement rqs = new XElement("QBPOSXMLMsgsRq");
            doc.Add(rqs);
            rqs.Add(new XAttribute("onError", "stopOnError"));

            XElement query = new XElement("SalesReceiptQueryRq");
            rqs.Add(query);
            query.Add(new XAttribute("requestID", "1"));
            query.Add(new XAttribute("iterator", "Start"));
            query.Add(new XElement("MaxReturned", "100"));

            // txn id filter
            query.Add(new XElement("TxnID", txnId));

            // process the query request
            var inputXML = "<?xml version=\"1.0\" ?><?qbposxml version=\"3.0\"?>" + doc.ToString();
            // The XML declaration and qbposxml processing instruction are prepended as text
            // because XElement.ToString emits neither.
            var resultXml = this.Service.ProcessRequest(inputXML);

            // process the results
            var resultDoc = XElement.Parse(resultXml, LoadOptions.PreserveWhitespace);
            var rss = resultDoc.Element("QBPOSXMLMsgsRs");
            var rs = rss.Element("SalesReceiptQueryRs");
            // Any non-zero statusCode is treated as no match and returns null. With status 0 and
            // no SalesReceiptRet, Element also yields null.
            if (rs.Attribute("statusCode").Value != "0") return null;

            // query the returned set
            return rs.Element("SalesReceiptRet");
        }

        /// <summary>
        /// Find a QuickBooks sales receipt ID based on the store and transaction number.
        /// </summary>
        /// <param name="storeNumber">The store number of the transaction.</param>
        /// <param name="transactionNumber">The transaction number.</param>
        /// <returns>The TxnID element of the found transaction, or null if no matching transaction is found.</returns>
        public String FindQBSalesTxnId(String storeNumber, String transactionNumber)
        {
            // build the request document
            XElement doc = new XElement("QBPOSXML");

            XElement rqs = new XElement("QBPOSXMLMsgsRq");
            doc.Add(rqs);
            rqs.Add(new XAttribute("onError", "stopOnError"));

            // Receipts must match the receipt number exactly. The store filter is added only when
            // a store number is given; without it, receipts from any store can match and the first
            // one returned is used.
            XElement query = new XElement("SalesReceiptQueryRq");
            rqs.Add(query);
            query.Add(new XAttribute("requestID", "1"));
            query.Add(new XAttribute("iterator", "Start"));
            query.Add(new XElement("MaxReturned", "100"));

            // txn number filter
            query.Add(new XElement("SalesReceiptNumberFilter",
                new XElement("MatchNumericCriterion", "Equal"),
                new XElement("SalesReceiptNumber", transactionNumber)));

            // store number filter (if requested)
            if (!String.IsNullOrEmpty(storeNumber))
            {
                query.Add(new XElement("StoreNumberFilter",
                    new XElement("MatchNumericCriterion", "Equal"),
                    new XElement("StoreNumber", storeNumber)));
            }

            // process the query request
            var inputXML = "<?xml version=\"1.0\" ?><?qbposxml version=\"3.0\"?>" + doc.ToString();
            var resultXml = this.Service.ProcessRequest(inputXML);

            // process the results
            var resultDoc = XElement.Parse(resultXml, LoadOptions.PreserveWhitespace);
            var rss = resultDoc.Element("QBPOSXMLMsgsRs");
            var rs = rss.Element("SalesReceiptQueryRs");
            // A non-zero status returns null. Otherwise the TxnID of the first returned receipt is
            // read.
            if (rs.Attribute("statusCode").Value != "0") return null;

            // query the returned set
            // expect 1 transaction returned
            var txn = rs.Element("SalesReceiptRet");
            return txn.GetQBString("TxnID");
        }
    }
}
