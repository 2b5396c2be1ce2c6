/*
 * Sends inventory quantity adjustments to QuickBooks POS and looks them up again, by building
 * qbposxml request documents and passing them through the inherited request processor.
 * AddQBInventoryAdjustment resolves each product to a QuickBooks list ID through ProductMapper,
 * sets a resulting quantity per item and returns the new TxnID. The two find methods query
 * adjustments by TxnID, or by adjustment number and store number. Every method returns null when
 * the response status code is not zero.
 */
namespace QBPOSHooks.v9
{
    using System.Xml.Linq;

    using LorlaVel.VSFramework.DataSync;
    using Intuit.QBPOS.AddonContracts;

    public class InvTransMapper : QBEntityMapper
    {
        public InvTransMapper(IRequestProcessor service)
            : base(service)
        {
            ProductMapper = new ProductMapper(service);
        }

        protected ProductMapper ProductMapper { get; set; }

        /// <summary>
        /// Returns null without sending anything if any product lacks a lookup code or has no
        /// QuickBooks match, so no request goes out for a transaction with an unresolved product.
        /// </summary>
        public string AddQBInventoryAdjustment(TraceLog log, int storeNumber, InventoryTransactionEx trans)
        {
            var root = new XElement("QBPOSXML");
            var message = new XElement("QBPOSXMLMsgsRq");
            root.Add(message);
            // stopOnError asks QuickBooks POS to stop at the first failing request in the message.
            message.Add(new XAttribute("onError", "stopOnError"));

            var add = new XElement("InventoryQtyAdjustmentAdd");
            message.Add(new XElement("InventoryQtyAdjustmentAddRq",
                new XAttribute("requestID", "1"),
                add
                ));

            add.Add(new XElement("InventoryAdjustmentSource", "Manual"));
            add.Add(new XElement("Reason", "External"));
            add.Add(new XElement("StoreNumber", storeNumber));
            add.Add(new XElement("TxnDate", trans.TransactionDate.Date.ToString("yyyy-MM-dd")));
            add.Add(new XElement("TxnState", "Normal"));

            foreach (InventoryTransactionProduct transProd in trans.Products)
            {
                XElement item = new XElement("InventoryQtyAdjustmentItemAdd");
                if (string.IsNullOrEmpty(transProd.LookupCode))
                {
                    log.TraceMessage(TraceLevel.Warning, "Product was not specified in the inventory transaction.");
                    return null;
                }

                string qbListId = ProductMapper.FindQBProductId(transProd.LookupCode);
                if (qbListId == null)
                {
                    log.TraceMessage(TraceLevel.Warning, "Product {0} was not found.  Unable to add inventory transaction", transProd.LookupCode);
                    return null;
                }

                item.Add(new XElement("ListID", qbListId));

                decimal newQty;
                // The request carries the resulting level, not a change. For normal movements the
                // transaction quantity is added to the current store quantity, e.g. 10 on hand
                // plus -3 gives NewQuantity 7. For Adjustment_Ignore the transaction quantity
                // itself becomes the new level.
                if (trans.Movement != InventoryMovementType.Adjustment_Ignore)
                {
                    newQty = ProductMapper.GetQBProductQuantity(storeNumber, qbListId);
                    newQty = newQty + transProd.Quantity;
                }
                else
                {
                    newQty = transProd.Quantity;
                }
                item.Add(new XElement("NewQuantity", newQty));
                add.Add(item);
            }

            // XElement.ToString emits neither an XML declaration nor processing instructions, so
            // both headers, including the qbposxml 3.0 version, are prepended by hand.
            var response = Service.ProcessRequest(@"<?xml version=""1.0"" ?><?qbposxml version=""3.0""?>" + root.ToString());
            if (response == null)
            {
                return null;
            }
            // Only the single add response is read; its statusCode must be "0" for success.
            var responseXml = XElement.Parse(response, LoadOptions.PreserveWhitespace);
            var addResult = responseXml.Element("QBPOSXMLMsgsRs").Element("InventoryQtyAdjustmentAddRs");
            if (addResult.Attribute("statusCode").Value != "0")
            {
                return null;
            }
            return addResult.Element("InventoryQtyAdjustmentRet").GetQBString("TxnID");
        }

        /// <summary>
        /// Returns the first adjustment with that TxnID, or null on a nonzero status.
        /// </summary>
        public XElement FindQBInventory(string txnId)
        {
            var root = new XElement("QBPOSXML");
            var message = new XElement("QBPOSXMLMsgsRq");
            root.Add(message);
            message.Add(new XAttribute("onError", "stopOnError"));

            var query = new XElement("InventoryQtyAdjustmentQueryRq");
            message.Add(query);

            // The iterator starts a fresh query capped at 100 records per batch, and only the
            // first returned element is read below.
            query.Add(new XAttribute("requestID", "1"));
            query.Add(new XAttribute("iterator", "Start"));
            query.Add(new XElement("MaxReturned", "100"));
            query.Add(new XElement("TxnID", txnId));

            var response = Service.ProcessRequest("<?xml version=\"1.0\" ?><?qbposxml version=\"3.0\"?>" + root.ToString());
            var responseXml = XElement.Parse(response, LoadOptions.PreserveWhitespace);
            var queryResult = responseXml.Element("QBPOSXMLMsgsRs").Element("InventoryQtyAdjustmentQueryRs");
            if (queryResult.Attribute("statusCode").Value != "0")
            {
                return null;
            }
            return queryResult.Element("InventoryQtyAdjustmentRet");
        }

        public string FindQBInventoryTxnId(string storeNumber, string transactionNumber)
        {
            var root = new XElement("QBPOSXML");
            var message = new XElement("QBPOSXMLMsgsRq");
            root.Add(message);
            message.Add(new XAttribute("onError", "stopOnError"));

            var query = new XElement("InventoryQtyAdjustmentQueryRq");
            message.Add(query);

            query.Add(new XAttribute("requestID", "1"));
            query.Add(new XAttribute("iterator", "Start"));
            query.Add(new XElement("MaxReturned", "100"));
            // Both filters use Equal matching, so a result must have exactly this adjustment
            // number in exactly this store.
            query.Add(new XElement("InventoryAdjustmentFilter",
                new XElement("MatchNumericCriterion", "Equal"),
                new XElement("InventoryAdjustmentNumber", transactionNumber)
                ));
            query.Add(new XElement("StoreNumberFilter",
                new XElement("MatchNumericCriterion", "Equal"),
                new XElement("StoreNumber", storeNumber)
                ));

            var response = Service.ProcessRequest("<?xml version=\"1.0\" ?><?qbposxml version=\"3.0\"?>" + root.ToString());
            var responseXml = XElement.Parse(response, LoadOptions.PreserveWhitespace);
            var queryResult = responseXml.Element("QBPOSXMLMsgsRs").Element("InventoryQtyAdjustmentQueryRs");
            // A zero status with several matches still yields only the first TxnID.
            if (queryResult.Attribute("statusCode").Value != "0")
            {
                return null;
            }
            return queryResult.Element("InventoryQtyAdjustmentRet").GetQBString("TxnID");
        }
    }
}
