/*
 * Holds the on/off flag shared by all rules and the delivery rule settings. The time rule stores
 * its TimeSpan through a string property, because XmlSerializer reads and writes TimeString, not
 * Time.
 */
using System;
using System.Xml.Serialization;

namespace Plugin.AutoClosing.App.Models.Config
{
    public class BaseRuleConfig
    {
        public bool IsActive { get; set; }
    }

    public class DeliverySessionCloseRuleConfig : BaseRuleConfig
    {
        public bool IsClosingOnWayStatus { get; set; }

        public bool IsClosingDeliveredStatus { get; set; }
    }

    public class DeliveryStatusCloseRuleConfig : DeliverySessionCloseRuleConfig
    {

    }

    public class DeliveryTimeCloseRuleConfig : DeliverySessionCloseRuleConfig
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
                // Empty text gives zero; any other text goes through TimeSpan.Parse, so
                // "1.00:00:00" becomes 24 hours.
                Time = string.IsNullOrEmpty(value) ? TimeSpan.Zero : TimeSpan.Parse(value);
            }
        }
    }
}
