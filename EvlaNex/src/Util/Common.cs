/*
 * Small shared helpers: lenient integer parsing, end-of-line code parsing, and XML conversion of
 * the configuration and latest-version documents through XmlSerializer. Both readers go through
 * the one generic Deserialize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using EvlaNex.Containers;

namespace _1TouchUtil
{
    public static class Common
    {
        public static bool IsNullOrEmpty(string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Text that is not a whole number gives 0.
        /// </summary>
        public static int ToInt(string value)
        {
            int number;
            // TryParse rejects null, blanks and decimals, so "12" gives 12 while "1.5" and null
            // give 0.
            return int.TryParse(value, out number) ? number : 0;
        }

        /// <summary>
        /// Character codes separated by commas, such as "10" or "13,10". Parts that are not codes
        /// are skipped, so nothing usable gives an empty array.
        /// </summary>
        public static char[] ParseEOLChars(string eolCharacters)
        {
            var chars = new List<char>();
            // A null argument is read as empty text, and "13, 10" gives carriage return then line
            // feed because each part is trimmed.
            foreach (var part in (eolCharacters ?? "").Split(','))
            {
                int code;
                // Codes below zero or above char.MaxValue, 65535, are skipped rather than wrapped.
                if (int.TryParse(part.Trim(), out code) && code >= 0 && code <= char.MaxValue)
                {
                    chars.Add((char)code);
                }
            }
            return chars.ToArray();
        }

        public static ClientConfiguration DeserializeXMLString(string xmlText)
        {
            return Deserialize<ClientConfiguration>(xmlText);
        }

        public static LatestVersion DeserializeLatestVersionXML(string xmlText)
        {
            return Deserialize<LatestVersion>(xmlText);
        }

        public static string SerializeClientConfiguration(ClientConfiguration clientConfiguration)
        {
            using (var writer = new StringWriter())
            {
                // Writing to a StringWriter makes the XML declaration name UTF-16, the writer's
                // encoding.
                new XmlSerializer(typeof(ClientConfiguration)).Serialize(writer, clientConfiguration);
                return writer.ToString();
            }
        }

        private static T Deserialize<T>(string xmlText)
        {
            using (var reader = new StringReader(xmlText))
            {
                // XmlSerializer throws InvalidOperationException when the text does not match the
                // type.
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
