/*
 * Builds QBPOSXML request documents for adding, modifying and querying customers, sends each as
 * one string through the inherited Service's ProcessRequest, and reads the status and customer
 * data out of the XML reply. Every request wraps a single message in QBPOSXML/QBPOSXMLMsgsRq with
 * onError stopOnError and requestID 1, and is sent with an XML declaration and qbposxml processing
 * instruction in front. A statusCode other than "0" makes a method return 0 or null instead of
 * throwing. A listId of 0 means no existing record, so SaveCustomer adds rather than modifies.
 * LoadQBCustomer works in the other direction, turning a customer element into a Customer, with
 * two helpers mapping price-level and type strings to enums.
 */
using System;
using System.Xml.Linq;
using LorlaVel.VSFramework.DataSync;
using Intuit.QBPOS.AddonContracts;

namespace QBPOSHooks.v9
{
	public class CustomerMapper : QBEntityMapper
	{
		public CustomerMapper(IRequestProcessor service)
			: base(service)
		{
		}

		/// <summary>
		/// A listId of 0 selects CustomerAddRq and a CustomerAdd body; any other value selects
		/// CustomerModRq and CustomerMod carrying that ListID. For example, SaveCustomer(0, c)
		/// sends an add and, on statusCode "0", returns the ListID read from
		/// CustomerAddRs/CustomerRet.
		/// </summary>
		public long SaveCustomer(long listId, LorlaVel.VSFramework.OrderProcessing.Customer customer)
		{
			var msgs = new XElement("QBPOSXML");
			var rq = new XElement("QBPOSXMLMsgsRq");
			msgs.Add(rq);
			rq.Add(new XAttribute("onError", "stopOnError"));

			XElement list;
			if (listId == 0)
				list = new XElement("CustomerAddRq");
			else
				list = new XElement("CustomerModRq");
			rq.Add(list);
			list.Add(new XAttribute("requestID", "1"));
			list.Add(this.CreateCustomerElement(listId, customer));

			// XElement.ToString emits no XML declaration, so the declaration and processing
			// instruction are prepended as text.
			string request = @"<?xml version=""1.0"" ?><?qbposxml version=""3.0""?>" + msgs.ToString();
			string response = this.Service.ProcessRequest(request);

			XElement rs = XElement.Parse(response, LoadOptions.PreserveWhitespace);
			rs = rs.Element("QBPOSXMLMsgsRs");

			// The same listId branch picks the reply element, so it matches the request that was
			// sent; if the element is absent, Element returns null and the next line throws
			// NullReferenceException.
			if (listId == 0)
				rs = rs.Element("CustomerAddRs");
			else
				rs = rs.Element("CustomerModRs");

			// The status is compared as a string, and 0 is the failure value that CustomerChanged
			// checks for.
			if (rs.Attribute("statusCode").Value != "0")
			{
				return 0;
			}

			return rs.Element("CustomerRet").GetQBInt64("ListID");
		}

		/// <summary>
		/// Builds the add or modify body; in the modify case ListID is the first child. A null
		/// Customer property becomes an empty element here rather than being left out.
		/// </summary>
		private XElement CreateCustomerElement(long listId, LorlaVel.VSFramework.OrderProcessing.Customer customer)
		{
			XElement rq;

			if (listId == 0)
				rq = new XElement("CustomerAdd");
			else
			{
				rq = new XElement("CustomerMod");
				rq.Add(new XElement("ListID", listId));
			}

			rq.Add(new XElement("CustomerID", customer.AccountNumber));

			// CustomerAddress block
			XElement addr = new XElement("BillAddress");
			addr.Add(new XElement("Street", customer.Address1));
			addr.Add(new XElement("City", customer.City));
			addr.Add(new XElement("State", customer.State));
			addr.Add(new XElement("PostalCode", customer.ZipCode));
			addr.Add(new XElement("Country", customer.Country));
			rq.Add(addr);

			rq.Add(new XElement("CompanyName", customer.CompanyName));
			rq.Add(new XElement("EMail", customer.EmailAddress));
			// The fax goes into Phone4 and the mobile number into Phone3, the same slots
			// LoadQBCustomer reads them back from, so values survive a save and load.
			rq.Add(new XElement("Phone4", customer.FaxNumber));
			rq.Add(new XElement("FirstName", customer.FirstName));

			rq.Add(new XElement("LastName", customer.LastName));
			rq.Add(new XElement("Phone3", customer.MobilePhone));
			rq.Add(new XElement("Phone", customer.Phone1));
			rq.Add(new XElement("Phone2", customer.Phone2));
			rq.Add(new XElement("Salutation", customer.Title));

			return rq;
		}

		// lookup ListID by AccountNumber
		public long ListIdByAccountNumber(string accountNumber)
		{
			// Queries with CustomerIDFilter Equal on the account number, iterator Start and at
			// most 100 results. It returns the ListID of the first CustomerRet only, and 0 when
			// the status is not "0" or retCount is 0.
			var msgs = new XElement("QBPOSXML");
			var rq = new XElement("QBPOSXMLMsgsRq");
			msgs.Add(rq);
			rq.Add(new XAttribute("onError", "stopOnError"));

			var list = new XElement("CustomerQueryRq");
			rq.Add(list);
			list.Add(new XAttribute("requestID", "1"));
			list.Add(new XAttribute("iterator", "Start"));

			list.Add(new XElement("MaxReturned", "100"));
			//  <CustomerIDFilter>
			list.Add(new XElement("CustomerIDFilter",
				new XElement("MatchStringCriterion", "Equal"),
				new XElement("CustomerID", accountNumber))
			);
			// </CustomerIDFilter>

			string request = @"<?xml version=""1.0"" ?><?qbposxml version=""3.0""?>" + msgs.ToString();
			string response = this.Service.ProcessRequest(request);

			XElement rs = XElement.Parse(response, LoadOptions.PreserveWhitespace);
			rs = rs.Element("QBPOSXMLMsgsRs").Element("CustomerQueryRs");

			if (rs.Attribute("statusCode").Value != "0")
			{
				return 0;
			}
			// retCount is checked before CustomerRet is read, so an empty result returns 0 instead
			// of dereferencing a missing element.
			int count = int.Parse(rs.Attribute("retCount").Value);

			if (count == 0)
				return 0;

			XElement cust = rs.Element("CustomerRet");
			return long.Parse(cust.Element("ListID").Value);
		}

		// lookup ListID by FullName
		public long ListIdByFullName(string fullName)
		{
			// Same request and reply handling as ListIdByAccountNumber, except the match is an
			// exact FullNameFilter on the full name.
			var msgs = new XElement("QBPOSXML");
			var rq = new XElement("QBPOSXMLMsgsRq");
			msgs.Add(rq);
			rq.Add(new XAttribute("onError", "stopOnError"));

			var list = new XElement("CustomerQueryRq");
			rq.Add(list);
			list.Add(new XAttribute("requestID", "1"));
			list.Add(new XAttribute("iterator", "Start"));

			list.Add(new XElement("MaxReturned", "100"));
			list.Add(new XElement("FullNameFilter",
				new XElement("MatchStringCriterion", "Equal"),
				new XElement("FullName", fullName))
			);

			string request = @"<?xml version=""1.0"" ?><?qbposxml version=""3.0""?>" + msgs.ToString();
			string response = this.Service.ProcessRequest(request);

			XElement rs = XElement.Parse(response, LoadOptions.PreserveWhitespace);
			rs = rs.Element("QBPOSXMLMsgsRs").Element("CustomerQueryRs");

			if (rs.Attribute("statusCode").Value != "0")
			{
				return 0;
			}
			int count = int.Parse(rs.Attribute("retCount").Value);

			if (count == 0)
				return 0;

			XElement cust = rs.Element("CustomerRet");
			return long.Parse(cust.Element("ListID").Value);
		}

		// get the customer by ListID
		public string GetCustomerAccountNumber(string listId)
		{
			// Filters by a ListID element passed through as a string. Instead of reading retCount,
			// it treats a missing CustomerRet as no match and returns null, as it also does for an
			// error status.
			var msgs = new XElement("QBPOSXML");
			var rq = new XElement("QBPOSXMLMsgsRq");
			msgs.Add(rq);
			rq.Add(new XAttribute("onError", "stopOnError"));

			var list = new XElement("CustomerQueryRq");
			rq.Add(list);
			list.Add(new XAttribute("requestID", "1"));
			list.Add(new XAttribute("iterator", "Start"));

			list.Add(new XElement("MaxReturned", "100"));

			list.Add(new XElement("ListID", listId));

			string request = @"<?xml version=""1.0"" ?><?qbposxml version=""3.0""?>" + msgs.ToString();
			string response = this.Service.ProcessRequest(request);

			XElement rs = XElement.Parse(response, LoadOptions.PreserveWhitespace);
			rs = rs.Element("QBPOSXMLMsgsRs").Element("CustomerQueryRs");

			if (rs.Attribute("statusCode").Value != "0")
			{
				return null;
			}

			XElement cust = rs.Element("CustomerRet");
			if (cust == null)
				return null;
			return cust.GetQBString("CustomerID");
		}

		// get the customer by ListID
		public string GetCustomerEmail(string listId)
		{
			// Same query as GetCustomerAccountNumber, but it returns the EMail field of the first
			// match.
			var msgs = new XElement("QBPOSXML");
			var rq = new XElement("QBPOSXMLMsgsRq");
			msgs.Add(rq);
			rq.Add(new XAttribute("onError", "stopOnError"));

			var list = new XElement("CustomerQueryRq");
			rq.Add(list);
			list.Add(new XAttribute("requestID", "1"));
			list.Add(new XAttribute("iterator", "Start"));

			list.Add(new XElement("MaxReturned", "100"));

			list.Add(new XElement("ListID", listId));

			string request = @"<?xml version=""1.0"" ?><?qbposxml version=""3.0""?>" + msgs.ToString();
			string response = this.Service.ProcessRequest(request);

			XElement rs = XElement.Parse(response, LoadOptions.PreserveWhitespace);
			rs = rs.Element("QBPOSXMLMsgsRs").Element("CustomerQueryRs");

			if (rs.Attribute("statusCode").Value != "0")
			{
				return null;
			}

			XElement cust = rs.Element("CustomerRet");
			if (cust == null)
				return null;
			return cust.GetQBString("EMail");
		}

		/// <summary>
		/// Reads fields by name from the given element; a missing BillAddress leaves all address
		/// fields unset.
		/// </summary>
		public Customer LoadQBCustomer(XElement customerEl)
		{
			Customer c = new Customer();
			c.AccountNumber = customerEl.GetQBString("CustomerID");
			c.ExternalId = customerEl.GetQBString("ListID");

			XElement billEl = customerEl.Element("BillAddress");
			if (billEl != null)
			{
				c.Address1 = billEl.GetQBString("Street");
				c.City = billEl.GetQBString("City");
				c.State = billEl.GetQBString("State");
				c.ZipCode = billEl.GetQBString("PostalCode");
				c.Country = billEl.GetQBString("Country");
			}

			c.CompanyName = customerEl.GetQBString("CompanyName");
			// Without TimeCreated, Created falls back to the current time and Updated to Created,
			// so Updated is never earlier than Created when both timestamps are absent.
			c.Created = customerEl.GetQBTime("TimeCreated") ?? DateTime.Now;
			c.Updated = customerEl.GetQBTime("TimeModified") ?? c.Created;

			// Missing amounts default to 0m, and a missing LastSale becomes DateTime.MinValue.
			c.CreditBalance = customerEl.GetQBDecimal("AccountBalance") ?? 0m;
			c.CreditLimit = customerEl.GetQBDecimal("AccountLimit") ?? 0m;
			c.EmailAddress = customerEl.GetQBString("EMail");

			c.FaxNumber = customerEl.GetQBString("Phone4");
			c.FirstName = customerEl.GetQBString("FirstName");
			string taxCode = customerEl.GetQBString("TaxCategory");
			c.IsTaxExempt = string.IsNullOrEmpty(taxCode);
			c.LastName = customerEl.GetQBString("LastName");
			c.LastPurchase = customerEl.GetQBTime("LastSale") ?? DateTime.MinValue;
			c.MobilePhone = customerEl.GetQBString("Phone3");
			c.Phone1 = customerEl.GetQBString("Phone");
			c.Phone2 = customerEl.GetQBString("Phone2");
			c.PriceLevel = GetQBPriceLevel(customerEl.GetQBString("PriceLevel"));
			c.Title = customerEl.GetQBString("Salutation");
			// An empty or unrecognised CustomerType falls back to CustomerTypes.Custom.
			c.Type = GetQBCustomerType(customerEl.GetQBString("CustomerType")) ?? CustomerTypes.Custom;

			return c;
		}

		/// <summary>
		/// Only the exact strings "1" to "5" map to Level1 to Level5; "6", " 1" or an empty value
		/// return null, leaving PriceLevel without a level.
		/// </summary>
		private static CustomerPriceLevels? GetQBPriceLevel(string value)
		{
			if (string.IsNullOrEmpty(value))
				return null;
			switch (value)
			{
				case "1":
					return CustomerPriceLevels.Level1;
				case "2":
					return CustomerPriceLevels.Level2;
				case "3":
					return CustomerPriceLevels.Level3;
				case "4":
					return CustomerPriceLevels.Level4;
				case "5":
					return CustomerPriceLevels.Level5;
			}
			return null;
		}

		/// <summary>
		/// Enum.Parse is case-sensitive here and also accepts numeric strings, so "3" becomes the
		/// value 3 even when no member defines it; any parse exception becomes null.
		/// </summary>
		private CustomerTypes? GetQBCustomerType(string value)
		{
			if (string.IsNullOrEmpty(value))
				return null;
			try
			{
				return (CustomerTypes)Enum.Parse(typeof(CustomerTypes), value);
			}
			catch
			{
				return null;
			}
		}
	}
}
