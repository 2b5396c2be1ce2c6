// Stand-in for the point of sale's add-on contracts (Intuit.QBPOS.AddonContracts): the host
// program is not rebuilt; these are only the members that the add-on uses, so that it builds and
// runs under the example host.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Intuit.QBPOS.AddonContracts
{
    public interface IRequestProcessor
    {
        string ProcessRequest(string request);
    }

    public interface IPOSApplication
    {
    }

    public interface IAccessPoint
    {
        string CaptionProperty { get; }
        string ImageFileNameProperty { get; }
        void Execute(object parameter);
    }

    public abstract class AccessPointImpl : IAccessPoint
    {
        public string CaptionProperty { get; protected set; }
        public string ImageFileNameProperty { get; protected set; }
        public abstract void Execute(object parameter);
    }

    public enum POSAccessPoint { Desktop, Legacy, Home, Button }

    public enum POSArea { General, Customer, Inventory, OrderAdjust }

    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class)]
    public class AccessPointMetadataAttribute : Attribute
    {
        public POSAccessPoint AccessPoint { get; set; }
        public POSArea Area { get; set; }
    }

    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class)]
    public class EditStateMetadataAttribute : Attribute
    {
        public POSArea Area { get; set; }
    }

    public interface IEditState
    {
        EntityWriter EntityWriter { get; set; }
    }

    public class EditStateImpl : IEditState
    {
        public EntityWriter EntityWriter { get; set; }
    }

    /// <summary>
    /// Writes fields of the entity being edited; the host reads Fields when the edit ends.
    /// </summary>
    public class EntityWriter
    {
        public readonly Dictionary<string, object> Fields = new Dictionary<string, object>();

        public void SetFieldValue<T>(string field, T value)
        {
            Fields[field] = value;
        }
    }
}
