using System;
using System.Xml.Linq;

using Intuit.QBPOS.AddonContracts;

namespace QBPOSHooks.v9
{
    /// <summary>
    /// Looks up QuickBooks transfer slips through the request processor held by the base class.
    /// </summary>
    public class XferTransMapper : QBEntityMapper
    {
        public XferTransMapper(IRequestProcessor service)
            : base(service)
        {
        }

        /// <summary>
        /// Retrieve a TransferSlipRet element for the specified QB transaction.
        /// </summary>
        /// <param name="txnId">The TxnID of the transaction in question.</param>
        /// <returns>The TransferSlipRet element, or null if no transaction matched.</returns>
        public XElement FindQBTransfer(String txnId)
        {
            // build the request document
            XElement doc = new XElement("QBPOSXML");

            XElement rqs = new XElement("QBPOSXMLMsgsRq");
            doc.Add(rqs);
            rqs.Add(new XAttribute("onError", "stopOnError"));

            // Transfer slips are queried by TxnID. Up to 100 rows are requested, but only the
            // first TransferSlipRet is returned.
            XElement query = new XElement("TransferSlipQueryRq");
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
            var rs = rss.Element("TransferSlipQueryRs");
            // A non-zero statusCode returns null, as does a successful response with no
            // TransferSlipRet.
            if (rs.Attribute("statusCode").Value != "0") return null;

            // query the returned set
            return rs.Element("TransferSlipRet");
        }

        /// <summary>
        /// Find a QuickBooks inventory transfer ID based on the store and transaction number.
        /// </summary>
        /// <param name="fromStoreNumber">The FromStoreNumber of the transaction.</param>
        /// <param name="toStoreNumber">The ToStoreNumber of the transaction.</param>
        /// <param name="transactionNumber">The transaction number.</param>
        /// <returns>The TxnID element of the found transaction, or null if no matching transaction is found.</returns>
        public String FindQBInventoryTxnId(String fromStoreNumber, String toStoreNumber, String transactionNumber)
        {
            // build the request document
            XElement doc = new XElement("QBPOSXML");

            XElement rqs = new XElement("QBPOSXMLMsgsRq");
            doc.Add(rqs);
            rqs.Add(new XAttribute("onError", "stopOnError"));

            // The slip number must match exactly. Each store filter is added only when its store
            // number is non-empty, so either store can be left open.
            XElement query = new XElement("TransferSlipQueryRq");
            rqs.Add(query);
            query.Add(new XAttribute("requestID", "1"));
            query.Add(new XAttribute("iterator", "Start"));
            query.Add(new XElement("MaxReturned", "100"));

            // txn number filter
            query.Add(new XElement("SlipNumberFilter",
                new XElement("MatchNumericCriterion", "Equal"),
                new XElement("SlipNumber", transactionNumber)));

            // from store number filter (if requested)
            if (!String.IsNullOrEmpty(fromStoreNumber))
            {
                query.Add(new XElement("FromStoreNumberFilter",
                    new XElement("MatchNumericCriterion", "Equal"),
                    new XElement("FromStoreNumber", fromStoreNumber)));
            }

            // to store number filter (if requested)
            if (!String.IsNullOrEmpty(toStoreNumber))
            {
                query.Add(new XElement("ToStoreNumberFilter",
                    new XElement("MatchNumericCriterion", "Equal"),
                    new XElement("ToStoreNumber", toStoreNumber)));
            }

            // process the query request
            var inputXML = "<?xml version=\"1.0\" ?><?qbposxml version=\"3.0\"?>" + doc.ToString();
            var resultXml = this.Service.ProcessRequest(inputXML);

            // process the results
            var resultDoc = XElement.Parse(resultXml, LoadOptions.PreserveWhitespace);
            var rss = resultDoc.Element("QBPOSXMLMsgsRs");
            var rs = rss.Element("TransferSlipQueryRs");
            // A non-zero status returns null. Otherwise the TxnID of the first returned slip is
            // read, even when more than one slip matched.
            if (rs.Attribute("statusCode").Value != "0") return null;

            // query the returned set
            // expect 1 transaction returned
            var txn = rs.Element("TransferSlipRet");
            return txn.GetQBString("TxnID");
        }
    }
}
