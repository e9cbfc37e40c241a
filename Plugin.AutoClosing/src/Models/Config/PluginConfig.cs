/*
 * Describes the XML shape of the plugin configuration: a root with an enable flag, a version
 * selector and a list of version-specific rule sets. Version serializes its mixed list by hand,
 * because XmlSerializer cannot map an interface-typed list by itself. It tags each item with its
 * assembly-qualified type name so that reading can rebuild the V1 and V2 objects.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Plugin.AutoClosing.App.Models.Config
{
    public class ClosedTypes
    {
        public ClosedType ClosedType { get; set; }
    }

    public class ClosedType
    {
        public string IsUsedVersion { get; set; }

        public bool UseOrderStatus()
        {
            // Null-safe and case-insensitive: " V2 " and "v2" give true, while "V1" or a missing
            // value give false.
            return (IsUsedVersion?.Trim()?.ToLower() == "v2");
        }
    }


    public class V1 : IVersion
    {
        public string VersionType { get; set; }

        public DeliverySessionCloseRuleConfig DeliverySessionCloseRule { get; set; }

        public DeliveryStatusCloseRuleConfig DeliveryStatusCloseRule { get; set; }

        public DeliveryTimeCloseRuleConfig DeliveryTimeCloseRule { get; set; }

        public SelfDeliverySessionCloseRuleConfig SelfDeliverySessionCloseRule { get; set; }

        public SelfDeliveryStatusCloseRuleConfig SelfDeliveryStatusCloseRule { get; set; }

        public SelfDeliveryTimeCloseRuleConfig SelfDeliveryTimeCloseRule { get; set; }
    }

    public class V2 : IVersion
    {
        public List<OrderSource> OrderSources { get; set; }

        public String VersionType {get;set;}

        /// <summary>
        /// These are nullable so that a file without these elements leaves them null rather than
        /// setting a default.
        /// </summary>
        public int? MaxCloseAttemptsCount { get; set; }

        public bool CloseOnClear { get; set; }

        public bool? CloseOrdersOnOpenSession { get; set; }

        public bool? SendErrorNotification { get; set; }
    }

    public class OrderSource
    {
        public string Name { get; set; }

        public CloseCommonOrders CloseCommonOrders { get; set; }

        public CloseCommonOrders CloseDeliveryPickUpOrders { get; set; }

        public CloseCommonOrders CloseDeliveryByCourierOrders { get; set; }

        public CloseStorageLimitOrders CloseStorageLimitOrders { get; set; }
    }

    public class CloseCommonOrders : BaseRuleConfig
    {
        public bool IsUseBalancerStatuses { get; set; }
        public String ClosureOrderState { get; set; }
    }

    public class CloseStorageLimitOrders: BaseRuleConfig
    {
        public string OrderTypes { get; set; }
        /// <summary>
        /// The initializer applies when the file omits StorageLimit, because XmlSerializer builds
        /// the object with its constructor first.
        /// </summary>
        public int StorageLimit { get; set; } = 120;
    }

    public class Version : List<IVersion>, IXmlSerializable
    {
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // Expects the wrapper element named after PluginConfig.Versions; WriteXml does not
            // write that element, because XmlSerializer emits it itself.
            reader.ReadStartElement("Versions");
            while (reader.IsStartElement("Version"))
            {
                // The attribute must name a type that Type.GetType can load; each item is read
                // from inside its own Version element.
                var typeStr = reader.GetAttribute("AssemblyQualifiedName");
                var serializer = new XmlSerializer(Type.GetType(typeStr));
                reader.ReadStartElement("Version");
                Add((IVersion)serializer.Deserialize(reader));
                reader.ReadEndElement();
            }
            reader.ReadEndElement();
        }


        public void WriteXml(XmlWriter writer)
        {
            foreach (var item in this)
            {
                writer.WriteStartElement("Version");
                // Records the runtime type, such as V1 or V2, so that ReadXml can choose the
                // matching serializer.
                writer.WriteAttributeString("AssemblyQualifiedName", item.GetType().AssemblyQualifiedName);
                var serializer = new XmlSerializer(item.GetType());
                serializer.Serialize(writer, item);
                writer.WriteEndElement();
            }
        }
    }

    /// <summary>
    /// The JsonIgnore on UserPin keeps it out of JSON only; XmlSerializer still reads and writes it
    /// along with the rest of the config.
    /// </summary>
    public class PluginConfig: IPluginConfig
    {
        public bool? IsEnabled { get; set; }

        public ClosedTypes ClosedTypes { get; set; }

        public Version Versions { get; set; }

        /// <summary>
        /// Left out of the config written to the log.
        /// </summary>
        [JsonIgnore]
        public string UserPin { get; set; }
    }

}
