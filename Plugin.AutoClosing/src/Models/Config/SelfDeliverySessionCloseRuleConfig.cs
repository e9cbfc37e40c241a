/*
 * Same shape as the delivery rules, with cooking and cooked flags for self-delivery orders; the
 * time rule's Time reaches the XML only through TimeString.
 */
using System;
using System.Xml.Serialization;

namespace Plugin.AutoClosing.App.Models.Config
{
    public class SelfDeliverySessionCloseRuleConfig : BaseRuleConfig
    {
        public bool IsClosingCookingStatus { get; set; }

        public bool IsClosingCookedStatus { get; set; }
    }

    public class SelfDeliveryStatusCloseRuleConfig : SelfDeliverySessionCloseRuleConfig
    {

    }

    public class SelfDeliveryTimeCloseRuleConfig : SelfDeliverySessionCloseRuleConfig
    {
        [XmlIgnore]
        public TimeSpan Time { get; set; }

        [System.ComponentModel.Browsable(false), XmlElement(DataType = "duration", ElementName = "Time")]
        public string TimeString
        {
            get
            {
                return Time.ToString();
            }
            set
            {
                // An empty or missing value gives TimeSpan.Zero; text that TimeSpan.Parse rejects
                // makes deserialization fail.
                Time = string.IsNullOrEmpty(value) ? TimeSpan.Zero : TimeSpan.Parse(value);
            }
        }
    }
}
