/*
 * A config version entry tagged by VersionType, serializable as V1 or V2.
 */
using System.Xml.Serialization;

namespace Plugin.AutoClosing.App.Models.Config
{
    [XmlInclude(typeof(V1))]
    [XmlInclude(typeof(V2))]
    public interface IVersion
    {
        string VersionType { get; set; }
    }
}
