/*
 * Translates between QuickBooks POS inventory item XML and the sync framework's Product, and sends
 * the add, modify and query requests that keep the two in step. LoadQBProduct reads a returned
 * item element into a Product. AddQBProduct and UpdateQBProduct build an ItemInventoryAdd or
 * ItemInventoryMod request from a Product and send it through the base class's Service. After
 * that, a second call pushes any profile-mapped custom fields once the item's ListID is known. The
 * Find methods send item and department queries and return the first match or null. One
 * lookup-code rule ties these together: an all-digit code is treated as the item number and any
 * other code as the ALU, so reads, searches and writes agree on which field identifies a product.
 */
using System;
using System.Collections.Generic;
using LorlaVel.VSFramework.DataSync;
using System.Xml.Linq;
using Intuit.QBPOS.AddonContracts;
using System.Text.RegularExpressions;

namespace QBPOSHooks.v9
{
    public class ProductMapper : QBEntityMapper
    {
        /// <summary>
        /// Builds the fixed set of built-in item field names once for the type. A profile field
        /// name found in this set is read and written as a plain element of the item XML. Any other
        /// name is treated as custom and goes through the base class's custom data helpers.
        /// </summary>
        static ProductMapper()
        {
            var systemProductMapFields = new[]
                                         {
                                             "ListID",
                                             "TimeCreated",
                                             "TimeModified",
                                             "ALU",
                                             "Attribute",
                                             "COGSAccount",
                                             "Cost",
                                             "DepartmentCode",
                                             "Desc1",
                                             "Desc2",
                                             "IncomeAccount",
                                             "IsBelowReorder",
                                             "IsEligibleForCommission",
                                             "IsPrintingTags",
                                             "IsUlorlavelble",
                                             "HasPictures",
                                             "IsEligibleForRewards",
                                             "IsWebItem",
                                             "ItemNumber",
                                             "ItemType",
                                             "LastReceived",
                                             "MarginPercent",
                                             "MarkupPercent",
                                             "MSRP",
                                             "OnHandStore01",
                                             "OnHandStore02",
                                             "OnHandStore03",
                                             "OnHandStore04",
                                             "OnHandStore05",
                                             "OnHandStore06",
                                             "OnHandStore07",
                                             "OnHandStore08",
                                             "OnHandStore09",
                                             "OnHandStore10",
                                             "OnHandStore11",
                                             "OnHandStore12",
                                             "OnHandStore13",
                                             "OnHandStore14",
                                             "OnHandStore15",
                                             "OnHandStore16",
                                             "OnHandStore17",
                                             "OnHandStore18",
                                             "OnHandStore19",
                                             "OnHandStore20",
                                             "ReorderPointStore01",
                                             "ReorderPointStore02",
                                             "ReorderPointStore03",
                                             "ReorderPointStore04",
                                             "ReorderPointStore05",
                                             "ReorderPointStore06",
                                             "ReorderPointStore07",
                                             "ReorderPointStore08",
                                             "ReorderPointStore09",
                                             "ReorderPointStore10",
                                             "ReorderPointStore11",
                                             "ReorderPointStore12",
                                             "ReorderPointStore13",
                                             "ReorderPointStore14",
                                             "ReorderPointStore15",
                                             "ReorderPointStore16",
                                             "ReorderPointStore17",
                                             "ReorderPointStore18",
                                             "ReorderPointStore19",
                                             "ReorderPointStore20",
                                             "OrderByUnit",
                                             "OrderCost",
                                             "Price1",
                                             "Price2",
                                             "Price3",
                                             "Price4",
                                             "Price5",
                                             "QuantityOnCustomerOrder",
                                             "QuantityOnHand",
                                             "QuantityOnOrder",
                                             "QuantityOnPendingOrder",
                                             "AvailableQty",
                                             "ReorderPoint",
                                             "SellByUnit",
                                             "SerialFlag",
                                             "Size",
                                             "StoreExchangeStatus",
                                             "TaxCode",
                                             "UnitOfMeasure",
                                             "UPC",
                                             "VendorCode",
                                             "VendorListID",
                                             "WebDesc",
                                             "WebPrice",
                                             "Manufacturer",
                                             "Weight",
                                             "WebSKU",
                                             "Keywords",
                                             "WebCategories",
                                             "UnitOfMeasure1",
                                             "UnitOfMeasure2",
                                             "UnitOfMeasure3",
                                             "VendorInfo2",
                                             "VendorInfo3",
                                             "VendorInfo4",
                                             "VendorInfo5",
                                             "DataExtRet",
                                         };

            // Uses the default string comparer, so membership is case-sensitive: "Weight" is a
            // built-in field but "weight" would be classed as custom.
            _productFields = new HashSet<string>(systemProductMapFields);
        }

        /// <summary>
        /// Shared by all instances and created on the first read of AllDigitsRegex, so later
        /// lookup-code checks reuse one Regex object.
        /// </summary>
        private static Regex _allDigitsRegex;
        private Regex AllDigitsRegex
        {
            get
            {
                if (_allDigitsRegex == null)
                {
                    // Anchored at both ends with a one-or-more quantifier. "10023" matches, while
                    // "A10023" and "10023B" do not. An empty string does not match because at
                    // least one digit is required.
                    _allDigitsRegex = new Regex(@"^\d+$");
                }
                return _allDigitsRegex;
            }
        }

        private static readonly HashSet<string> _productFields;
        /// <summary>
        /// Returns true for any name absent from _productFields, including a built-in name written
        /// in a different case. Callers use the result to choose between direct element access and
        /// the custom data helpers.
        /// </summary>
        private static bool IsFieldCustom(string field)
        {
            if (_productFields.Contains(field))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// The service handed to the base class carries every request made here. Each Find, Add and
        /// Update call makes at least one round trip through it.
        /// </summary>
        public ProductMapper(IRequestProcessor service)
            : base(service)
        { }

        /// <summary>
        /// Maps one item element from a query response into a new Product. Fields absent from the
        /// element are left null or fall back to the defaults noted below. Optional fields are
        /// filled only where the sync profile maps them.
        /// </summary>
        public Product LoadQBProduct(SyncProfile profile, XElement productEl)
        {
            Product newProduct = new Product();

            /* MAP QUICKBOOKS XML TO POS PRODUCT */
            newProduct.LookupCode = productEl.GetQBString("ALU");
            // Prefers the ALU, but an empty or all-digit ALU is replaced by ItemNumber. For
            // example, ALU "SHIRT-RED" is kept, while ALU "4411" or "" gives the item number
            // instead. FindQBProductCode applies the same rule, and FindQBProductId searches
            // ItemNumber for all-digit codes, so a code produced here can be looked up again. The
            // IsNullOrEmpty test runs first, so a null ALU never reaches the regex.
            if (String.IsNullOrEmpty(newProduct.LookupCode) || IsLookupCodeAllDigits(newProduct.LookupCode))
            {
                newProduct.LookupCode = productEl.GetQBString("ItemNumber");
            }
            // ListID becomes ExternalId; it is the key that UpdateQBProduct, FindQBProductElement
            // and GetQBProductQuantity take as listId.
            newProduct.ExternalId = productEl.GetQBString("ListID");

            newProduct.CoreContent = new ProductCoreContent();
            // Desc1, Desc2 and WebDesc fill Name, Description and WebAlias. The add and update
            // methods write the same pairs back, with Name and Description passed through
            // EnforceStringSize.
            newProduct.CoreContent.Name = productEl.GetQBString("Desc1");
            newProduct.CoreContent.Description = productEl.GetQBString("Desc2");
            newProduct.CoreContent.WebAlias = productEl.GetQBString("WebDesc");

            newProduct.CoreData = new ProductCoreData();
            // A missing price falls back to 0.
            newProduct.CoreData.BasePrice = productEl.GetQBDecimal("Price1") ?? 0;
            newProduct.CoreData.PriceLevelA = productEl.GetQBDecimal("Price2") ?? 0;
            newProduct.CoreData.PriceLevelB = productEl.GetQBDecimal("Price3") ?? 0;
            newProduct.CoreData.PriceLevelC = productEl.GetQBDecimal("Price4") ?? 0;
            newProduct.CoreData.MSRP = productEl.GetQBDecimal("MSRP") ?? 0;
            // IsEligibleForRewards is inverted into NoDiscounts, and a missing value counts as
            // eligible. Absent gives NoDiscounts false, false gives true, and true gives false.
            // The add and update methods invert it back when writing.
            newProduct.CoreData.NoDiscounts = !(productEl.GetQBBool("IsEligibleForRewards") ?? true);
            newProduct.CoreData.PrimarySupplier = productEl.GetQBString("VendorCode");
            newProduct.CoreData.ReorderPoint = productEl.GetQBDecimal("ReorderPoint") ?? 0;
            // Folds the ItemType string into the product type enum; see GetQBItemType for the
            // table.
            newProduct.CoreData.Type = GetQBItemType(productEl.GetQBString("ItemType"));
            newProduct.CoreData.DepartmentCode = productEl.GetQBString("DepartmentCode");

            #region Additional mapped fields .. don't change anything above this line
            // Each optional field is read only when the profile maps the product property to an
            // external field name. A null name means no mapping, and the property keeps its
            // default.
            var weightField = GetExternalPropertyName(profile, SyncEntityName.Product, "Weight");
            if (weightField != null)
            {
                decimal? value;
                if (IsFieldCustom(weightField))
                {
                    // A name outside the built-in set is read from the item's custom data rather
                    // than as a direct child element.
                    value = GetCustomDataDecimal(productEl, weightField);
                }
                else
                {
                    value = productEl.GetQBDecimal(weightField);
                }
                // Weight is assigned only when a value comes back, so an absent field leaves the
                // Product's default instead of writing zero.
                if (value.HasValue)
                {
                    newProduct.CoreContent.Weight = value.Value;
                }
            }

            var subDescription1Field = GetExternalPropertyName(profile, SyncEntityName.Product, "SubDescription1");
            if (subDescription1Field != null)
            {
                if (IsFieldCustom(subDescription1Field))
                {
                    // Uses the same built-in versus custom split as Weight, but the string result
                    // is assigned without a value check.
                    newProduct.CoreContent.SubDescription1 = GetCustomDataString(productEl, subDescription1Field);
                }
                else
                {
                    newProduct.CoreContent.SubDescription1 = productEl.GetQBString(subDescription1Field);
                }
            }

            var subDescription2Field = GetExternalPropertyName(profile, SyncEntityName.Product, "SubDescription2");
            if (subDescription2Field != null)
            {
                if (IsFieldCustom(subDescription2Field))
                {
                    newProduct.CoreContent.SubDescription2 = GetCustomDataString(productEl, subDescription2Field);
                }
                else
                {
                    newProduct.CoreContent.SubDescription2 = productEl.GetQBString(subDescription2Field);
                }
            }

            var subDescription3Field = GetExternalPropertyName(profile, SyncEntityName.Product, "SubDescription3");
            if (subDescription3Field != null)
            {
                if (IsFieldCustom(subDescription3Field))
                {
                    newProduct.CoreContent.SubDescription3 = GetCustomDataString(productEl, subDescription3Field);
                }
                else
                {
                    newProduct.CoreContent.SubDescription3 = productEl.GetQBString(subDescription3Field);
                }
            }
            #endregion

            return newProduct;
        }

        /// <summary>
        /// Inventory, null and any unrecognised string become Merchandise. Service, NonInventory,
        /// Group and SpecialOrder become NoStock, and Assembly becomes Kit. The match is exact and
        /// case-sensitive, so "inventory" falls to the default branch and still yields Merchandise.
        /// </summary>
        private ProductTypes GetQBItemType(string type)
        {
            if (type != null)
            {
                switch (type)
                {
                    case "Inventory":
                        return ProductTypes.Merchandise;
                    case "Service":
                    case "NonInventory":
                    case "Group":
                    case "SpecialOrder":
                        return ProductTypes.NoStock;
                    case "Assembly":
                        return ProductTypes.Kit;
                    default:
                        return ProductTypes.Merchandise;
                }
            }
            return ProductTypes.Merchandise;
        }

        /// <summary>
        /// Maps the product type back for writing, but it is not an exact inverse of GetQBItemType.
        /// A Kit is sent as "Group", which GetQBItemType reads back as NoStock. GiftCard and Fee
        /// are sent as "NonInventory", which also reads back as NoStock. Only Merchandise and
        /// NoStock survive a write followed by a read unchanged.
        /// </summary>
        private string MapQBItemType(ProductTypes type)
        {
            switch (type)
            {
                case ProductTypes.NoStock:
                case ProductTypes.GiftCard:
                case ProductTypes.Fee:
                    return "NonInventory";
                case ProductTypes.Kit:
                    return "Group";
                case ProductTypes.Merchandise:
                default:
                    return "Inventory";
            }
        }

        /// <summary>
        /// Creates a new inventory item and returns its ListID. It returns null when the lookup
        /// code is all digits, when the add status is not "0", or when the response carries no
        /// ListID. Custom fields are set only after the add, because SetCustomFields needs the
        /// ListID that the add response provides. A failure there is logged as a warning, and the
        /// ListID is still returned.
        /// </summary>
        public string AddQBProduct(SyncProfile profile, Product product, TraceLog log)
        {
            // Every request in this class has the same shape: a QBPOSXML root holding one message
            // set marked stopOnError, which contains a single request with requestID "1". The item
            // element is kept in a variable so fields can be appended after it is attached.
            var request = new XElement("QBPOSXML");
            var rqMsgsEl = new XElement("QBPOSXMLMsgsRq");
            request.Add(rqMsgsEl);
            rqMsgsEl.Add(new XAttribute("onError", "stopOnError"));
            var itemInventoryAddEl = new XElement("ItemInventoryAdd");
            rqMsgsEl.Add(new XElement("ItemInventoryAddRq", new XAttribute("requestID", "1"), itemInventoryAddEl));

            /* MAP POS PRODUCT TO QUICKBOOKS XML */
            if (IsLookupCodeAllDigits(product.LookupCode))
            {
                // The request is refused before anything is sent. LoadQBProduct reads all-digit
                // codes back from ItemNumber, and FindQBProductId searches them by ItemNumber, so
                // an item created with an all-digit ALU could not be found by its own code.
                // LookupCode must not be null here, since Regex.IsMatch throws
                // ArgumentNullException on null input.
                log.TraceMessage(TraceLevel.Error, "Product lookup code ({0}) is all numeric - which is not allowed on a new product. Cannot create product.", product.LookupCode);
                return null;
            }
            // Lookup code for a QB25 POS Product must be unique. We returned all digits
            // will not pass that test, and we don't want to have to worry about mapping ItemNumber from here
            // so just don't let that happen.
            itemInventoryAddEl.Add(new XElement("ALU", product.LookupCode));

            //
            // From QB API docs:
            // 		
            // 		QBPOS customers enter descriptions in several ways. Descriptions may combine 
            // 		sales terms, marketing information, and other useful data. QBPOS breaks these 
            // 		blocks of descriptions into two text blocks called Primary Description and 
            // 		Secondary Description. WebDesc fields are provided for symmetry: QBPOS offers 
            // 		function and display for Web Alias as well.
            //
            //

            itemInventoryAddEl.Add(new XElement("Desc1", EnforceStringSize(product.CoreContent.Name, 30)));
            // Name and Description each pass through the base class's EnforceStringSize with a
            // limit of 30 before becoming Desc1 and Desc2, while WebAlias is sent as given. A null
            // value produces an empty element, because XElement treats null content as no content.
            itemInventoryAddEl.Add(new XElement("Desc2", EnforceStringSize(product.CoreContent.Description, 30)));
            itemInventoryAddEl.Add(new XElement("WebDesc", product.CoreContent.WebAlias));

            // LoadQBProduct does not read IsWebItem, so WebEnabled flows only from Product to
            // QuickBooks.
            itemInventoryAddEl.Add(new XElement("IsWebItem", product.CoreContent.WebEnabled));

            // Price1 to Price4 carry the base price and three price levels in the order
            // LoadQBProduct reads them, so a loaded product writes back to the same slots.
            itemInventoryAddEl.Add(new XElement("Price1", product.CoreData.BasePrice));
            itemInventoryAddEl.Add(new XElement("Price2", product.CoreData.PriceLevelA));
            itemInventoryAddEl.Add(new XElement("Price3", product.CoreData.PriceLevelB));
            itemInventoryAddEl.Add(new XElement("Price4", product.CoreData.PriceLevelC));

            itemInventoryAddEl.Add(new XElement("MSRP", product.CoreData.MSRP));
            // NoDiscounts is inverted back into IsEligibleForRewards. When NoDiscounts has no
            // value, the bool? cast gives null and the element is written empty.
            itemInventoryAddEl.Add(new XElement("IsEligibleForRewards", product.CoreData.NoDiscounts.HasValue ? !product.CoreData.NoDiscounts.Value : (bool?)null));
            itemInventoryAddEl.Add(new XElement("ReorderPoint", product.CoreData.ReorderPoint));
            // A null product type is written as Merchandise, which is sent as "Inventory".
            itemInventoryAddEl.Add(new XElement("ItemType", MapQBItemType(product.CoreData.Type ?? ProductTypes.Merchandise)));

            // Looks the department up by code. When the code is empty or unknown, the department
            // with code "Und" is used instead. If that also cannot be found, DepartmentListID is
            // written with no content.
            var departmentId = FindQBDepartmentId(product.CoreData.DepartmentCode);
            if (departmentId == null)
            {
                departmentId = FindQBDepartmentId("Und");
            }
            itemInventoryAddEl.Add(new XElement("DepartmentListID", departmentId));

            // Collects mapped properties whose external names are custom; these are kept out of
            // the add request and applied by SetCustomFields once the ListID exists. Keys are
            // external field names, so two properties mapped to the same custom name leave only
            // the later value.
            var customFields = new Dictionary<string, string>();

            #region Additional mapped fields .. don't change anything above this line
            // Weight is sent whenever it is mapped, even at its default value. The three
            // sub-descriptions below are skipped when null, so an unset sub-description adds
            // nothing to the request.
            var weightField = GetExternalPropertyName(profile, SyncEntityName.Product, "Weight");
            if (weightField != null)
            {
                if (!IsFieldCustom(weightField))
                {
                    // A built-in external name is used directly as the child element name inside
                    // ItemInventoryAdd.
                    itemInventoryAddEl.Add(new XElement(weightField, product.CoreContent.Weight));
                }
                else
                {
                    customFields[weightField] = product.CoreContent.Weight.ToString();
                }
            }

            if (product.CoreContent.SubDescription1 != null)
            {
                var subDescription1Field = GetExternalPropertyName(profile, SyncEntityName.Product, "SubDescription1");
                if (subDescription1Field != null)
                {
                    if (!IsFieldCustom(subDescription1Field))
                    {
                        itemInventoryAddEl.Add(new XElement(subDescription1Field, product.CoreContent.SubDescription1));
                    }
                    else
                    {
                        customFields[subDescription1Field] = product.CoreContent.SubDescription1;
                    }
                }
            }

            if (product.CoreContent.SubDescription2 != null)
            {
                var subDescription2Field = GetExternalPropertyName(profile, SyncEntityName.Product, "SubDescription2");
                if (subDescription2Field != null)
                {
                    if (!IsFieldCustom(subDescription2Field))
                    {
                        itemInventoryAddEl.Add(new XElement(subDescription2Field, product.CoreContent.SubDescription2));
                    }
                    else
                    {
                        customFields[subDescription2Field] = product.CoreContent.SubDescription2;
                    }
                }
            }

            if (product.CoreContent.SubDescription3 != null)
            {
                var subDescription3Field = GetExternalPropertyName(profile, SyncEntityName.Product, "SubDescription3");
                if (subDescription3Field != null)
                {
                    if (!IsFieldCustom(subDescription3Field))
                    {
                        itemInventoryAddEl.Add(new XElement(subDescription3Field, product.CoreContent.SubDescription3));
                    }
                    else
                    {
                        customFields[subDescription3Field] = product.CoreContent.SubDescription3;
                    }
                }
            }
            #endregion



            // XElement.ToString emits no XML declaration, so the declaration and the qbposxml 3.0
            // processing instruction are prepended as text before sending.
            string output = Service.ProcessRequest(@"<?xml version=""1.0"" ?><?qbposxml version=""3.0""?>" + request.ToString());

            var outDoc = XElement.Parse(output, LoadOptions.PreserveWhitespace);
            var rsMsgsEl = outDoc.Element("QBPOSXMLMsgsRs");
            var addResult = rsMsgsEl.Element("ItemInventoryAddRs");
            // A statusCode of "0" means success, and any other value is failure. The code expects
            // the response to contain QBPOSXMLMsgsRs and ItemInventoryAddRs.
            if (addResult.Attribute("statusCode").Value != "0")
            {
                log.TraceMessage(TraceLevel.Error, "Add product ({0}) failed.", product.LookupCode);
                return null;
            }

            // Reads the new item's ListID from the ItemInventoryRet returned in the add response.
            var productId = addResult.Element("ItemInventoryRet").GetQBString("ListID");
            if (productId == null)
            {
                log.TraceMessage(TraceLevel.Error, "Add product ({0}) failed.", product.LookupCode);
                return null;
            }

            // Runs even when no custom fields were collected; the base class decides what an empty
            // dictionary means.
            if (!SetCustomFields("ItemInventory", productId, customFields))
            {
                log.TraceMessage(TraceLevel.Warning, "Unable to set custom fields for product {0}.", product.LookupCode);
            }
            return productId;
        }

        /// <summary>
        /// Modifies the item with the given ListID from the Product and returns true when the
        /// modify status is "0". Unlike AddQBProduct, an all-digit lookup code is accepted if it
        /// equals the stored ItemNumber; in that case ALU is left out of the request. A failure to
        /// set custom fields only logs a warning, and the method still returns true.
        /// </summary>
        public bool UpdateQBProduct(SyncProfile profile, string listId, Product product, TraceLog log)
        {
            var request = new XElement("QBPOSXML");
            var rqMsgsEl = new XElement("QBPOSXMLMsgsRq");
            request.Add(rqMsgsEl);
            rqMsgsEl.Add(new XAttribute("onError", "stopOnError"));
            var itemInventoryModEl = new XElement("ItemInventoryMod");
            rqMsgsEl.Add(new XElement("ItemInventoryModRq", new XAttribute("requestID", "1"), itemInventoryModEl));

            // The ListID selects the item to modify; every element appended after it is a field
            // value to send.
            itemInventoryModEl.Add(new XElement("ListID", listId));

            /* MAP POS PRODUCT TO QUICKBOOKS XML */
            if (IsLookupCodeAllDigits(product.LookupCode))
            {
                // An all-digit code costs an extra query, because the stored item is fetched so
                // its ItemNumber can be compared. For example, code "10023" with stored ItemNumber
                // "10023" continues without sending ALU. A stored "10024", or no item at all,
                // returns false before the modify is sent. The comparison is exact, so "010023"
                // does not equal "10023".
                var qbProductEl = FindQBProductElement(listId);
                if (qbProductEl == null)
                {
                    log.TraceMessage(TraceLevel.Error, "Product ({0}) was not found. Update failed.", listId);
                    return false;
                }
                if (!String.Equals(qbProductEl.GetQBString("ItemNumber"), product.LookupCode))
                {
                    log.TraceMessage(TraceLevel.Error, "Product lookup code ({0}) is all numeric, but does not match the item number. Update failed.", listId);
                    return false;
                }
                // We won't be updating the lookup code, since it is a match of the item number
                // so we only update the other properties. There's no reason to double check here that
                // the lookup code is back at the server.
            }
            else
            {
                // Lookup code for a QB25 POS Product must be unique. We returned all digits
                // will not pass that test, and we don't want to have to worry about mapping ItemNumber from here
                // so just don't let that happen.
                itemInventoryModEl.Add(new XElement("ALU", product.LookupCode));
            }

            //
            // From QB API docs:
            //
            // 		QBPOS customers enter descriptions in several ways. Descriptions may combine 
            // 		sales terms, marketing information, and other useful data. QBPOS breaks these 
            // 		blocks of descriptions into two text blocks called Primary Description and 
            // 		Secondary Description. WebDesc fields are provided for symmetry: QBPOS offers 
            // 		function and display for Web Alias as well.

            itemInventoryModEl.Add(new XElement("Desc1", EnforceStringSize(product.CoreContent.Name, 30)));
            // Descriptions map the same way as in AddQBProduct: Name and Description go through
            // EnforceStringSize with 30, and WebAlias is sent as given.
            itemInventoryModEl.Add(new XElement("Desc2", EnforceStringSize(product.CoreContent.Description, 30)));
            itemInventoryModEl.Add(new XElement("WebDesc", product.CoreContent.WebAlias));

            itemInventoryModEl.Add(new XElement("IsWebItem", product.CoreContent.WebEnabled));

            itemInventoryModEl.Add(new XElement("Price1", product.CoreData.BasePrice));
            itemInventoryModEl.Add(new XElement("Price2", product.CoreData.PriceLevelA));
            itemInventoryModEl.Add(new XElement("Price3", product.CoreData.PriceLevelB));
            itemInventoryModEl.Add(new XElement("Price4", product.CoreData.PriceLevelC));

            itemInventoryModEl.Add(new XElement("MSRP", product.CoreData.MSRP));
            itemInventoryModEl.Add(new XElement("IsEligibleForRewards", product.CoreData.NoDiscounts.HasValue ? !product.CoreData.NoDiscounts.Value : (bool?)null));
            // PrimarySupplier is written to VendorCode, the field LoadQBProduct reads it from.
            itemInventoryModEl.Add(new XElement("VendorCode", product.CoreData.PrimarySupplier));
            itemInventoryModEl.Add(new XElement("ReorderPoint", product.CoreData.ReorderPoint));
            itemInventoryModEl.Add(new XElement("ItemType", MapQBItemType(product.CoreData.Type ?? ProductTypes.Merchandise)));

            // There is no fallback department here. When the code is empty or not found,
            // DepartmentListID is left out of the modify request.
            var departmentId = FindQBDepartmentId(product.CoreData.DepartmentCode);
            if (departmentId != null)
            {
                itemInventoryModEl.Add(new XElement("DepartmentListID", departmentId));
            }

            // Serves the same role as in AddQBProduct, except the ListID is already known, so the
            // collected fields go to listId after a successful modify.
            var customFields = new Dictionary<string,string>();
            #region Additional mapped fields .. don't change anything above this line
            var weightField = GetExternalPropertyName(profile, SyncEntityName.Product, "Weight");
            if (weightField != null)
            {
                if (!IsFieldCustom(weightField))
                {
                    itemInventoryModEl.Add(new XElement(weightField, product.CoreContent.Weight));
                }
                else
                {
                    customFields[weightField] = product.CoreContent.Weight.ToString();
                }
            }

            if (product.CoreContent.SubDescription1 != null)
            {
                var subDescription1Field = GetExternalPropertyName(profile, SyncEntityName.Product, "SubDescription1");
                if (subDescription1Field != null)
                {
                    if (!IsFieldCustom(subDescription1Field))
                    {
                        itemInventoryModEl.Add(new XElement(subDescription1Field, product.CoreContent.SubDescription1));
                    }
                    else
                    {
                        customFields[subDescription1Field] = product.CoreContent.SubDescription1;
                    }
                }
            }

            if (product.CoreContent.SubDescription2 != null)
            {
                var subDescription2Field = GetExternalPropertyName(profile, SyncEntityName.Product, "SubDescription2");
                if (subDescription2Field != null)
                {
                    if (!IsFieldCustom(subDescription2Field))
                    {
                        itemInventoryModEl.Add(new XElement(subDescription2Field, product.CoreContent.SubDescription2));
                    }
                    else
                    {
                        customFields[subDescription2Field] = product.CoreContent.SubDescription2;
                    }
                }
            }

            if (product.CoreContent.SubDescription3 != null)
            {
                var subDescription3Field = GetExternalPropertyName(profile, SyncEntityName.Product, "SubDescription3");
                if (subDescription3Field != null)
                {
                    if (!IsFieldCustom(subDescription3Field))
                    {
                        itemInventoryModEl.Add(new XElement(subDescription3Field, product.CoreContent.SubDescription3));
                    }
                    else
                    {
                        customFields[subDescription3Field] = product.CoreContent.SubDescription3;
                    }
                }
            }
            #endregion

            string output = Service.ProcessRequest(@"<?xml version=""1.0"" ?><?qbposxml version=""3.0""?>" + request.ToString());
            var outDoc = XElement.Parse(output, LoadOptions.PreserveWhitespace);
            var rsMsgsEl = outDoc.Element("QBPOSXMLMsgsRs");
            var modResult = rsMsgsEl.Element("ItemInventoryModRs");
            // On any status other than "0", the method returns before the custom fields are
            // touched.
            if (modResult.Attribute("statusCode").Value != "0")
            {
                log.TraceMessage(TraceLevel.Error, "Unable to update product {0}.", product.LookupCode);
                return false;
            }

            if (!SetCustomFields("ItemInventory", listId, customFields))
            {
                log.TraceMessage(TraceLevel.Warning, "Warning: Unable to set custom fields for product {0}.", product.LookupCode);
            }
            return true;
        }

        /// <summary>
        /// Searches for an item by lookup code and returns the first match's ListID. It returns
        /// null when the query status is not "0" or nothing matches. The code must not be null,
        /// since the regex test runs before the filter is chosen.
        /// </summary>
        public string FindQBProductId(string lookupCode)
        {
            var request = new XElement("QBPOSXML");
            var rqMsgsEl = new XElement("QBPOSXMLMsgsRq");
            request.Add(rqMsgsEl);
            rqMsgsEl.Add(new XAttribute("onError", "stopOnError"));
            var queryEl = new XElement("ItemInventoryQueryRq", new XAttribute("requestID", "1"), new XAttribute("iterator", "Start"));
            rqMsgsEl.Add(queryEl);
            // Asks only for the first batch of at most 10 items, and only the first
            // ItemInventoryRet is used, so among several equal matches the first one wins.
            queryEl.Add(new XElement("MaxReturned", 10));

            // As of R11 - view allow ALU and ItemNumber
            // For customer 21 they have found that ItemNumber is never defined, but
            // SKU codes come in.
            //
            // This is just their cleanliness issues, and this adaptation to the 
            // newer version of QuickBooks POS will replicate their prior functionality.
            // Better cleanliness of their data is the correct route to go, but 
            // we can't change that at the moment
            if (IsLookupCodeAllDigits(lookupCode))
            {
                // All-digit codes are matched numerically against ItemNumber, mirroring
                // LoadQBProduct's use of ItemNumber as the lookup code. For example, "4411"
                // searches ItemNumber 4411, while "SHIRT-RED" searches ALU.
                queryEl.Add(new XElement("ItemNumberFilter",
                    new XElement("MatchNumericCriterion", "Equal"),
                    new XElement("ItemNumber", lookupCode)));
            }
            else
            {
                queryEl.Add(new XElement("ALUFilter",
                    new XElement("MatchStringCriterion", "Equal"),
                    new XElement("ALU", lookupCode)));

            }

            string output = Service.ProcessRequest(@"<?xml version=""1.0"" ?><?qbposxml version=""3.0""?>" + request.ToString());
            var outDoc = XElement.Parse(output, LoadOptions.PreserveWhitespace);
            var rsMsgsEl = outDoc.Element("QBPOSXMLMsgsRs");
            var queryResult = rsMsgsEl.Element("ItemInventoryQueryRs");
            if (queryResult.Attribute("statusCode").Value != "0")
            {
                return null;
            }

            // Element returns the first matching child or null, so a successful query with no
            // items ends here as null rather than as an error.
            var productEl = queryResult.Element("ItemInventoryRet");
            if (productEl == null)
            {
                return null;
            }

            return productEl.GetQBString("ListID");
        }

        /// <summary>
        /// Resolves a ListID to its lookup code with the same ALU-then-ItemNumber rule as
        /// LoadQBProduct, so it agrees with what a load would produce. Returns null when the item
        /// cannot be fetched.
        /// </summary>
        public string FindQBProductCode(string listId)
        {
            var productEl = FindQBProductElement(listId);
            if (productEl == null)
            {
                return null;
            }

            var returnString = productEl.GetQBString("ALU");
            if (String.IsNullOrEmpty(returnString) || IsLookupCodeAllDigits(returnString))
            {
                returnString = productEl.GetQBString("ItemNumber");
            }
            return returnString;
        }

        /// <summary>
        /// Fetches the raw item element for a ListID. Returns null on a status other than "0" or
        /// when no item comes back. UpdateQBProduct and FindQBProductCode both build on this
        /// result.
        /// </summary>
        public XElement FindQBProductElement(string listId)
        {
            var request = new XElement("QBPOSXML");
            var rqMsgsEl = new XElement("QBPOSXMLMsgsRq");
            request.Add(rqMsgsEl);
            rqMsgsEl.Add(new XAttribute("onError", "stopOnError"));
            var queryEl = new XElement("ItemInventoryQueryRq", new XAttribute("requestID", "1"), new XAttribute("iterator", "Start"));
            rqMsgsEl.Add(queryEl);
            queryEl.Add(new XElement("MaxReturned", 10));
            queryEl.Add(new XElement("ListID", listId));

            string output = Service.ProcessRequest(@"<?xml version=""1.0"" ?><?qbposxml version=""3.0""?>" + request.ToString());
            var outDoc = XElement.Parse(output, LoadOptions.PreserveWhitespace);
            var rsMsgsEl = outDoc.Element("QBPOSXMLMsgsRs");
            var queryResult = rsMsgsEl.Element("ItemInventoryQueryRs");
            if (queryResult.Attribute("statusCode").Value != "0")
            {
                return null;
            }

            // Returns only the first ItemInventoryRet; when the query succeeds but returns
            // nothing, the result is null.
            return queryResult.Element("ItemInventoryRet");
        }

        /// <summary>
        /// Reverse of FindQBDepartmentId: resolves a department ListID to its DepartmentCode. Empty
        /// input returns null without sending a request.
        /// </summary>
        private string FindQBDepartmentCode(string departmentId)
        {
            if (String.IsNullOrEmpty(departmentId))
            {
                return null;
            }

            var request = new XElement("QBPOSXML");
            var rqMsgsEl = new XElement("QBPOSXMLMsgsRq");
            request.Add(rqMsgsEl);
            rqMsgsEl.Add(new XAttribute("onError", "stopOnError"));
            var queryEl = new XElement("DepartmentQueryRq", new XAttribute("requestID", "1"), new XAttribute("iterator", "Start"));
            rqMsgsEl.Add(queryEl);
            queryEl.Add(new XElement("MaxReturned", 10));
            queryEl.Add(new XElement("ListID", departmentId));

            string output = Service.ProcessRequest(@"<?xml version=""1.0"" ?><?qbposxml version=""3.0""?>" + request.ToString());
            var outDoc = XElement.Parse(output, LoadOptions.PreserveWhitespace);
            var rsMsgsEl = outDoc.Element("QBPOSXMLMsgsRs");
            var queryResult = rsMsgsEl.Element("DepartmentQueryRs");
            if (queryResult.Attribute("statusCode").Value != "0")
            {
                return null;
            }

            var departmentEl = queryResult.Element("DepartmentRet");
            if (departmentEl == null)
            {
                return null;
            }

            return departmentEl.GetQBString("DepartmentCode");
        }

        /// <summary>
        /// Resolves a department code to its ListID by exact string match. Returns null for empty
        /// input, a status other than "0", or no match. AddQBProduct uses the null result to fall
        /// back to "Und", while UpdateQBProduct omits the department on null.
        /// </summary>
        private string FindQBDepartmentId(string departmentCode)
        {
            if (String.IsNullOrEmpty(departmentCode))
            {
                return null;
            }

            var request = new XElement("QBPOSXML");
            var rqMsgsEl = new XElement("QBPOSXMLMsgsRq");
            request.Add(rqMsgsEl);
            rqMsgsEl.Add(new XAttribute("onError", "stopOnError"));
            var queryEl = new XElement("DepartmentQueryRq", new XAttribute("requestID", "1"), new XAttribute("iterator", "Start"));
            rqMsgsEl.Add(queryEl);
            queryEl.Add(new XElement("MaxReturned", 10));
            queryEl.Add(new XElement("DepartmentCodeFilter",
                new XElement("MatchStringCriterion", "Equal"),
                new XElement("DepartmentCode", departmentCode)));

            string output = Service.ProcessRequest(@"<?xml version=""1.0"" ?><?qbposxml version=""3.0""?>" + request.ToString());
            var outDoc = XElement.Parse(output, LoadOptions.PreserveWhitespace);
            var rsMsgsEl = outDoc.Element("QBPOSXMLMsgsRs");
            var queryResult = rsMsgsEl.Element("DepartmentQueryRs");
            if (queryResult.Attribute("statusCode").Value != "0")
            {
                return null;
            }

            var departmentEl = queryResult.Element("DepartmentRet");
            if (departmentEl == null)
            {
                return null;
            }

            return departmentEl.GetQBString("ListID");
        }

        public decimal GetQBProductQuantity(int storeNumber, string listId)
        {
            // Builds the field name from a two-digit store number: 3 gives "OnHandStore03" and 12
            // gives "OnHandStore12". A number of 100 or more keeps all its digits, so 123 gives
            // "OnHandStore123".
            var storeField = String.Format("OnHandStore{0}", storeNumber.ToString("00"));

            var request = new XElement("QBPOSXML");
            var rqMsgsEl = new XElement("QBPOSXMLMsgsRq");
            request.Add(rqMsgsEl);
            rqMsgsEl.Add(new XAttribute("onError", "stopOnError"));
            var queryEl = new XElement("ItemInventoryQueryRq");
            rqMsgsEl.Add(queryEl);
            queryEl.Add(new XAttribute("requestID", "1"));
            queryEl.Add(new XAttribute("iterator", "Start"));
            queryEl.Add(new XElement("MaxReturned", 10));
            queryEl.Add(new XElement("ListID", listId));

            string output = Service.ProcessRequest(@"<?xml version=""1.0"" ?><?qbposxml version=""3.0""?>" + request.ToString());
            var outDoc = XElement.Parse(output, LoadOptions.PreserveWhitespace);
            var rsMsgsEl = outDoc.Element("QBPOSXMLMsgsRs");
            var queryResult = rsMsgsEl.Element("ItemInventoryQueryRs");
            // A failed query returns 0, the same result as a store with nothing on hand.
            if (queryResult.Attribute("statusCode").Value != "0")
            {
                return 0;
            }

            var productEl = queryResult.Element("ItemInventoryRet");
            // When the store's field is absent from the returned item, the fallback also reports
            // 0.
            return productEl.GetQBDecimal(storeField) ?? 0;
        }

        /// <summary>
        /// True only for a non-empty string made up entirely of digits. This test decides,
        /// throughout the class, whether a lookup code is handled as an ItemNumber or an ALU.
        /// Regex.IsMatch throws ArgumentNullException on null, which is why LoadQBProduct and
        /// FindQBProductCode check for null or empty first.
        /// </summary>
        public bool IsLookupCodeAllDigits(string code)
        {
            return AllDigitsRegex.IsMatch(code);
        }
    }
}
