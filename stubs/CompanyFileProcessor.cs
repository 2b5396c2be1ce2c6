// Stand-in for the point of sale's request processor: it answers QBPOSXML requests from a company
// file, an XML file whose root holds the records as the responses carry them (CompanyRet,
// CustomerRet, ItemInventoryRet, ...), does the work on that data and writes every change back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Intuit.QBPOS.AddonContracts;

namespace Stubs
{
    public class CompanyFileProcessor : IRequestProcessor
    {
        static readonly string[] Transactions = { "SalesReceipt", "TransferSlip", "InventoryQtyAdjustment" };
        readonly string _path;
        readonly XElement _company;
        readonly Dictionary<string, List<XElement>> _iterators = new Dictionary<string, List<XElement>>();

        public CompanyFileProcessor(string path)
        {
            _path = path;
            _company = XElement.Load(path);
        }

        public string ProcessRequest(string request)
        {
            var responses = new XElement("QBPOSXMLMsgsRs");
            foreach (var rq in XDocument.Parse(request).Root.Element("QBPOSXMLMsgsRq").Elements())
            {
                var name = rq.Name.LocalName;
                var rs = new XElement(name.Substring(0, name.Length - 2) + "Rs", new XAttribute("requestID", (string)rq.Attribute("requestID") ?? ""));
                try
                {
                    Answer(rq, name, rs);
                }
                catch (Exception e)
                {
                    SetStatus(rs, 3120, "Error", e.Message);
                }
                responses.Add(rs);
            }
            return "<?xml version=\"1.0\" ?>" + new XElement("QBPOSXML", responses);
        }

        void Answer(XElement rq, string name, XElement rs)
        {
            if (name.EndsWith("QueryRq"))
            {
                Query(rq, name.Substring(0, name.Length - 7), rs);
                return;
            }
            var now = DateTime.Now.ToString("s");
            XElement record;
            if (name == "DataExtModRq")
            {
                var mod = rq.Element("DataExtMod");
                record = Find((string)mod.Element("ListDataExtType"), (string)mod.Element("ListObjRef").Element("ListID"));
                record.Elements("DataExtRet").Where(e => (string)e.Element("OwnerID") == (string)mod.Element("OwnerID")
                    && (string)e.Element("DataExtName") == (string)mod.Element("DataExtName")).Remove();
                var ext = new XElement("DataExtRet", mod.Element("OwnerID"), mod.Element("DataExtName"), mod.Element("DataExtType"), mod.Element("DataExtValue"));
                record.Add(ext);
                record = ext;
            }
            else if (name.EndsWith("AddRq"))
            {
                var type = name.Substring(0, name.Length - 5);
                var add = rq.Element(type + "Add");
                record = new XElement(type + "Ret",
                    new XElement(Transactions.Contains(type) ? "TxnID" : "ListID", Next("ListID", "TxnID")),
                    new XElement("TimeCreated", now), new XElement("TimeModified", now));
                if (type == "ItemInventory")
                {
                    record.Add(new XElement("ItemNumber", Next("ItemNumber")));
                }
                record.Add(add.Elements());
                foreach (var item in add.Elements("InventoryQtyAdjustmentItemAdd"))
                {
                    Find("ItemInventory", (string)item.Element("ListID")).SetElementValue(
                        "OnHandStore" + ((int)add.Element("StoreNumber")).ToString("00"), (string)item.Element("NewQuantity"));
                }
                _company.Add(record);
            }
            else if (name.EndsWith("ModRq"))
            {
                var type = name.Substring(0, name.Length - 5);
                var mod = rq.Element(type + "Mod");
                record = Find(type, (string)mod.Element("ListID"));
                foreach (var field in mod.Elements().Where(e => e.Name != "ListID"))
                {
                    record.Elements(field.Name).Remove();
                    record.Add(field);
                }
                record.SetElementValue("TimeModified", now);
            }
            else
            {
                throw new InvalidOperationException("The request " + name + " is not supported.");
            }
            var department = _company.Elements("DepartmentRet").FirstOrDefault(d => (string)d.Element("ListID") == (string)record.Element("DepartmentListID"));
            if (department != null)
            {
                record.SetElementValue("DepartmentCode", (string)department.Element("DepartmentCode"));
            }
            _company.Save(_path);
            rs.Add(new XElement(record));
            SetStatus(rs, 0, "Info", "Status OK");
        }

        void Query(XElement rq, string type, XElement rs)
        {
            List<XElement> found;
            var iteratorId = (string)rq.Attribute("iteratorID");
            if ((string)rq.Attribute("iterator") == "Continue")
            {
                if (!_iterators.TryGetValue(iteratorId ?? "", out found))
                {
                    throw new InvalidOperationException("The iterator " + iteratorId + " is not known.");
                }
                _iterators.Remove(iteratorId);
            }
            else
            {
                found = _company.Elements(type + "Ret").Where(r => rq.Elements().All(f => Matches(r, f))).ToList();
                iteratorId = Guid.NewGuid().ToString();
            }
            var max = (int?)rq.Element("MaxReturned") ?? found.Count;
            if (found.Count > max)
            {
                _iterators[iteratorId] = found.Skip(max).ToList();
            }
            var page = found.Take(max).ToList();
            rs.Add(new XAttribute("retCount", page.Count), new XAttribute("iteratorRemainingCount", found.Count - page.Count),
                new XAttribute("iteratorID", iteratorId));
            rs.Add(page.Select(r => new XElement(r)));
            if (page.Count > 0)
            {
                SetStatus(rs, 0, "Info", "Status OK");
            }
            else
            {
                SetStatus(rs, 1, "Info", "A query request did not find a matching object");
            }
        }

        /// <summary>
        /// A plain child (ListID, TxnID, ListDelType) matches the field of its name; a ...Filter
        /// child compares the field named like its value child by its Match...Criterion.
        /// </summary>
        static bool Matches(XElement record, XElement filter)
        {
            var name = filter.Name.LocalName;
            // OwnerID filters nothing in this stub, so every DataExtRet stored on a record comes
            // back with it. The point of sale instead returns data extensions only for the OwnerID
            // that a query names.
            if (name == "MaxReturned" || name == "OwnerID")
            {
                return true;
            }
            if (name == "DeletedDateRangeFilter")
            {
                var deleted = (string)record.Element("TimeDeleted") ?? "";
                return Compare(deleted, (string)filter.Element("FromDeletedDate")) >= 0
                    && Compare(deleted, (string)filter.Element("ToDeletedDate")) <= 0;
            }
            if (!name.EndsWith("Filter"))
            {
                return (string)record.Element(name) == filter.Value;
            }
            var criterion = filter.Elements().First(e => e.Name.LocalName.StartsWith("Match"));
            var value = filter.Elements().First(e => e != criterion);
            var field = (string)record.Element(value.Name);
            if (field == null)
            {
                return false;
            }
            var order = Compare(field, value.Value);
            switch (criterion.Value)
            {
                case "Equal": return order == 0;
                case "NotEqual": return order != 0;
                case "GreaterThan": return order > 0;
                case "GreaterThanEqual": return order >= 0;
                case "LessThan": return order < 0;
                case "LessThanEqual": return order <= 0;
                case "StartsWith": return field.StartsWith(value.Value);
                case "Contains": return field.Contains(value.Value);
                case "EndsWith": return field.EndsWith(value.Value);
            }
            return false;
        }

        /// <summary>
        /// Numbers compare as numbers, times as times, anything else as text.
        /// </summary>
        static int Compare(string a, string b)
        {
            decimal x, y;
            DateTimeOffset s, t;
            if (decimal.TryParse(a, NumberStyles.Number, CultureInfo.InvariantCulture, out x)
                && decimal.TryParse(b, NumberStyles.Number, CultureInfo.InvariantCulture, out y))
            {
                return x.CompareTo(y);
            }
            if (DateTimeOffset.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out s)
                && DateTimeOffset.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out t))
            {
                return s.CompareTo(t);
            }
            return string.CompareOrdinal(a, b);
        }

        XElement Find(string type, string listId)
        {
            return _company.Elements(type + "Ret").FirstOrDefault(r => (string)r.Element("ListID") == listId)
                ?? throw new InvalidOperationException("No " + type + " has the ListID " + listId + ".");
        }

        long Next(params string[] fields)
        {
            long id, max = 0;
            foreach (var e in _company.Descendants().Where(e => fields.Contains(e.Name.LocalName)))
            {
                if (long.TryParse(e.Value, out id) && id > max)
                {
                    max = id;
                }
            }
            return max + 1;
        }

        static void SetStatus(XElement rs, int code, string severity, string message)
        {
            rs.Add(new XAttribute("statusCode", code), new XAttribute("statusSeverity", severity), new XAttribute("statusMessage", message));
        }
    }
}
