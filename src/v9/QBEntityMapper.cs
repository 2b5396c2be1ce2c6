using System;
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
            SyncPropertyMapCollection propMaps = profile.PropertyMaps;
            foreach (SyncPropertyMap propMap in propMaps)
            {
                if (propMap.LorlaVelProperty == lorlavelName)
                {
                    return propMap.ExternalProperty;
                }
            }
            return null;
        }

        /// <summary>
        /// Only extensions with OwnerID "0" count; the first one whose name matches supplies the
        /// value, and null means no such field.
        /// </summary>
        protected static decimal? GetCustomDataDecimal(System.Xml.Linq.XElement element, string extName)
        {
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

        protected static string GetCustomDataString(System.Xml.Linq.XElement element, string extName)
        {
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

        /// <summary>
        /// Sends one DataExtMod as a 255-character string field; the value is cut to 255 characters
        /// to fit that type.
        /// </summary>
        protected bool SetCustomData(string entityType, string listId, string propertyName, string propertyValue)
        {
            var root1 = new XElement("QBPOSXML");
            var req1 = new XElement("QBPOSXMLMsgsRq");
            root1.Add(req1);
            req1.Add(new XAttribute("onError", "stopOnError"));

            var add = new XElement("DataExtMod");
            req1.Add(new XElement("DataExtModRq",
                new XAttribute("requestID", "1"),
                add
                ));

            add.Add(new XElement("OwnerID", "0"));
            add.Add(new XElement("ListDataExtType", entityType));
            add.Add(new XElement("DataExtName", propertyName));
            add.Add(new XElement("ListObjRef", new XElement("ListID", listId)));
            add.Add(new XElement("DataExtType", "STR255"));
            add.Add(new XElement("DataExtValue", EnforceStringSize(propertyValue, 255)));

            var res1 = Service.ProcessRequest("<?xml version=\"1.0\" ?><?qbposxml version=\"3.0\"?>" + root1.ToString());

            var XML1 = XElement.Parse(res1, LoadOptions.PreserveWhitespace);
            var res21 = XML1.Element("QBPOSXMLMsgsRs").Element("DataExtModRs");
            // Any status code other than "0" is treated as failure.
            if (res21.Attribute("statusCode").Value != "0")
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stops at the first field that fails, so fields already written stay set.
        /// </summary>
        protected bool SetCustomFields(string entityType, string listId, Dictionary<string, string> fields)
        {
            foreach (var propName in fields.Keys)
            {
                if (!SetCustomData(entityType, listId, propName, fields[propName]))
                    return false;
            }
            return true;
        }
    }
}
