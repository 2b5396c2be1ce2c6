namespace QBPOSHooks.v9
{
    using System;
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
        /// Builds one adjustment holding every product and returns the new TxnID, or null if any
        /// product is unusable or the request fails.
        /// </summary>
        public string AddQBInventoryAdjustment(TraceLog log, int storeNumber, InventoryTransactionEx trans)
        {
            var root1 = new XElement("QBPOSXML");
            var req1 = new XElement("QBPOSXMLMsgsRq");
            root1.Add(req1);
            req1.Add(new XAttribute("onError", "stopOnError"));

            var add = new XElement("InventoryQtyAdjustmentAdd");
            req1.Add(new XElement("InventoryQtyAdjustmentAddRq",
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
                // A single product without a lookup code cancels the whole adjustment before
                // anything is sent.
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
                // NewQuantity is an absolute level, so the delta is added to the current on-hand
                // amount, e.g. 10 on hand plus -3 gives 7. Under Adjustment_Ignore the quantity is
                // sent as given.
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

            // Unlike the query methods, this one checks for a null response before parsing.
            var res = Service.ProcessRequest(@"<?xml version=""1.0"" ?><?qbposxml version=""3.0""?>" + root1.ToString());
            if (res == null)
            {
                return null;
            }
            var XML = XElement.Parse(res, LoadOptions.PreserveWhitespace);
            var res2 = XML.Element("QBPOSXMLMsgsRs").Element("InventoryQtyAdjustmentAddRs");
            if (res2.Attribute("statusCode").Value != "0")
            {
                return null;
            }
            var res3 = res2.Element("InventoryQtyAdjustmentRet");
            var txnId = res3.GetQBString("TxnID");
            return txnId;
        }

        /// <summary>
        /// Despite the parameter name, the value is sent as a TxnID; returns the first matching
        /// adjustment, or null on a nonzero status.
        /// </summary>
        public XElement FindQBInventory(string listId)
        {
            var root1 = new XElement("QBPOSXML");
            var req1 = new XElement("QBPOSXMLMsgsRq");
            root1.Add(req1);
            req1.Add(new XAttribute("onError", "stopOnError"));

            var query = new XElement("InventoryQtyAdjustmentQueryRq");
            req1.Add(query);

            query.Add(new XAttribute("requestID", "1"));
            query.Add(new XAttribute("iterator", "Start"));
            query.Add(new XElement("MaxReturned", "100"));
            query.Add(new XElement("TxnID", listId));

            var payload1 = "<?xml version=\"1.0\" ?><?qbposxml version=\"3.0\"?>" + root1.ToString();
            var result = Service.ProcessRequest(payload1);
            var xml = XElement.Parse(result, LoadOptions.PreserveWhitespace);
            var qRS = xml.Element("QBPOSXMLMsgsRs").Element("InventoryQtyAdjustmentQueryRs");
            if (qRS.Attribute("statusCode").Value != "0")
            {
                return null;
            }
            var qRet = qRS.Element("InventoryQtyAdjustmentRet");
            return qRet;
        }

        /// <summary>
        /// Filters by both adjustment number and store; only the first returned adjustment's TxnID
        /// is used.
        /// </summary>
        public string FindQBInventoryTxnId(string storeNumber, string transactionNumber)
        {
            var root1 = new XElement("QBPOSXML");
            var req1 = new XElement("QBPOSXMLMsgsRq");
            root1.Add(req1);
            req1.Add(new XAttribute("onError", "stopOnError"));

            var query = new XElement("InventoryQtyAdjustmentQueryRq");
            req1.Add(query);

            query.Add(new XAttribute("requestID", "1"));
            query.Add(new XAttribute("iterator", "Start"));
            query.Add(new XElement("MaxReturned", "100"));
            query.Add(new XElement("InventoryAdjustmentFilter",
                new XElement("MatchNumericCriterion", "Equal"),
                new XElement("InventoryAdjustmentNumber", transactionNumber)
                ));
            query.Add(new XElement("StoreNumberFilter",
                new XElement("MatchNumericCriterion", "Equal"),
                new XElement("StoreNumber", storeNumber)
                ));

            var payload1 = "<?xml version=\"1.0\" ?><?qbposxml version=\"3.0\"?>" + root1.ToString();
            var result = Service.ProcessRequest(payload1);
            var xml = XElement.Parse(result, LoadOptions.PreserveWhitespace);
            var qRS = xml.Element("QBPOSXMLMsgsRs").Element("InventoryQtyAdjustmentQueryRs");
            if (qRS.Attribute("statusCode").Value != "0")
            {
                return null;
            }
            var qRet = qRS.Element("InventoryQtyAdjustmentRet");
            return qRet.GetQBString("TxnID");
        }
    }
}
