/*
 * Helpers that turn objects into JSON or XML text and back. Enum helpers parse a string into a
 * nullable enum value and log an enum's members through PluginContext.Logger.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

using Newtonsoft.Json;

using Plugin.AutoClosing.App.Extensions.Order;

using Resto.Front.Api;

namespace Plugin.AutoClosing.App.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// A null source gives an empty string rather than the JSON literal null. Reference loops
        /// are skipped instead of throwing, and null members are still written out.
        /// </summary>
        public static string ToJson(this object source, Newtonsoft.Json.Formatting formatting = Newtonsoft.Json.Formatting.Indented)
        {
            var settings = new JsonSerializerSettings
            {
                Formatting = formatting,
                NullValueHandling = NullValueHandling.Include,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                PreserveReferencesHandling = PreserveReferencesHandling.None,
                ObjectCreationHandling = ObjectCreationHandling.Replace
            };
            return source != null ? JsonConvert.SerializeObject(source, settings) : string.Empty;
        }


        public static string ToXml<T>(this T source) where T : class
        {
            // The serializer is built for T, the static type at the call site, not the runtime
            // type of source.
            var serializer = new XmlSerializer(typeof(T));
            using (var stringWriter = new StringWriter(new StringBuilder()))
            {
                serializer.Serialize(stringWriter, source);
                return stringWriter.ToString();
            }
        }
    }

    public static class StringExtensions
    {
        public static T FromJson<T>(this string source) where T : class
        {
            return JsonConvert.DeserializeObject<T>(source);
        }

        public static T FromXml<T>(this string value)
        {
            using (TextReader reader = new StringReader(value))
            {
                var s = new XmlSerializer(typeof(T));
                // With XmlResolver set to null, the reader does not fetch external resources that
                // the XML refers to.
                var settings = new XmlReaderSettings
                {
                    XmlResolver = null
                };
                var xmlReader = XmlReader.Create(reader, settings);
                return (T)s.Deserialize(xmlReader);
            }
        }
    }

    namespace Order
    {
        public static class EnumExtensions
        {
            /// <summary>
            /// Returns null for blank input, for text that Enum.Parse rejects (the exception is
            /// swallowed), and for a number that names no member. Results whose text contains a
            /// comma pass, so flag combinations are kept. Example: "7" on an enum with members 0 to
            /// 2 parses to 7, IsDefined is false and ToString gives "7", so null is returned.
            /// </summary>
            public static T? ParseToEnum<T>(this string value) where T : struct
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(value))
                        return null;

                    var enumValue = (T)Enum.Parse(typeof(T), value);
                    if (!Enum.IsDefined(typeof(T), enumValue) && !enumValue.ToString().Contains(","))
                    {
                        PluginContext.Logger.Warn($"{value} is not an underlying value of the T enumeration.");
                        return null;
                    }
                    return enumValue;
                }
                catch
                {
                    return null;
                }
            }

            public static void PrintEnum<T>() where T : struct
            {
                try
                {
                    var logMessage = new StringBuilder($"Type {typeof(T)} contains: ");
                    logMessage.AppendLine(string.Empty);
                    var iter = 0;
                    foreach (var item in Enum.GetValues(typeof(T)))
                    {
                        // Key is the position in Enum.GetValues order, not the member's numeric
                        // value, so an enum with values 10 and 20 logs Keys 0 and 1.
                        logMessage.AppendLine($"Key: {iter}, Value: {item};");
                        iter++;
                    }
                    PluginContext.Logger.Info(logMessage.ToString());
                }
                catch { }
            }
        }
    }
}
