/*
 * Base for the mappers that talk to QuickBooks POS. It holds the request processor they send
 * qbposxml through and offers static helpers for trimming strings, finding mapped property names
 * and reading custom data extension values, plus methods that write such values. Custom fields are
 * read and written under OwnerID 0, so values set by SetCustomData are the ones the getters find.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace QBPOSHooks.v9
{
    using LorlaVel.VSFramework.DataSync;
    using Intuit.QBPOS.AddonContracts;

    public abstract class QBEntityMapper
    {
        protected IRequestProcessor Service { get; set; }

        protected QBEntityMapper(IRequestProcessor service)
        {
            Service = service;
        }

        /// <summary>
        /// Truncates to at most length characters; a null value stays null.
        /// </summary>
        protected static string EnforceStringSize(string value, int length)
        {
            // E.g. "abcdef" with length 4 becomes "abcd"; shorter strings come back unchanged.
            if (value != null && value.Length > length)
            {
                value = value.Substring(0, length);
            }
            return value;
        }

        /// <summary>
        /// Returns the external name of the first map whose lorlaVel name matches, or null when none
        /// does; entity is not consulted.
        /// </summary>
        protected static string GetExternalPropertyName(SyncProfile profile, SyncEntityName entity, string lorlavelName)
        {
            foreach (SyncPropertyMap propMap in profile.PropertyMaps)
            {
                if (propMap.LorlaVelProperty == lorlavelName)
                {
                    return propMap.ExternalProperty;
                }
            }
            return null;
        }

        protected static decimal? GetCustomDataDecimal(XElement element, string extName)
        {
            // Extensions with any OwnerID other than 0 are skipped; the first with a matching
            // DataExtName wins, and null means none matched.
            var customFields = element.Elements("DataExtRet");
            foreach (var field in customFields)
            {
                if (field.GetQBString("OwnerID") != "0")
                    continue;

                if (field.GetQBString("DataExtName") == extName)
                {
                    return field.GetQBDecimal("DataExtValue");
                }
            }

            return null;
        }

        protected static string GetCustomDataString(XElement element, string extName)
        {
            // Same scan as GetCustomDataDecimal, but the value comes back as text.
            var customFields = element.Elements("DataExtRet");
            foreach (var field in customFields)
            {
                if (field.GetQBString("OwnerID") != "0")
                    continue;

                if (field.GetQBString("DataExtName") == extName)
                {
                    return field.GetQBString("DataExtValue");
                }
            }

            return null;
        }

        protected bool SetCustomData(string entityType, string listId, string propertyName, string propertyValue)
        {
            var root = new XElement("QBPOSXML");
            var message = new XElement("QBPOSXMLMsgsRq");
            root.Add(message);
            message.Add(new XAttribute("onError", "stopOnError"));

            var mod = new XElement("DataExtMod");
            message.Add(new XElement("DataExtModRq",
                new XAttribute("requestID", "1"),
                mod
                ));

            // Every value is written as a STR255 extension, cut to 255 characters first so it fits
            // that type.
            mod.Add(new XElement("OwnerID", "0"));
            mod.Add(new XElement("ListDataExtType", entityType));
            mod.Add(new XElement("DataExtName", propertyName));
            mod.Add(new XElement("ListObjRef", new XElement("ListID", listId)));
            mod.Add(new XElement("DataExtType", "STR255"));
            mod.Add(new XElement("DataExtValue", EnforceStringSize(propertyValue, 255)));

            var response = Service.ProcessRequest("<?xml version=\"1.0\" ?><?qbposxml version=\"3.0\"?>" + root.ToString());

            // Returns true only when the DataExtMod response reports statusCode "0".
            var responseXml = XElement.Parse(response, LoadOptions.PreserveWhitespace);
            var modResult = responseXml.Element("QBPOSXMLMsgsRs").Element("DataExtModRs");
            if (modResult.Attribute("statusCode").Value != "0")
            {
                return false;
            }

            return true;
        }

        protected bool SetCustomFields(string entityType, string listId, Dictionary<string, string> fields)
        {
            // Each field is a separate request, so on the first failure the loop stops and fields
            // already written keep their new values; dictionary order decides which fields those
            // are.
            foreach (var propName in fields.Keys)
            {
                if (!SetCustomData(entityType, listId, propName, fields[propName]))
                    return false;
            }
            return true;
        }
    }
}
