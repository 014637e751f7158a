/*
 * Deserializes a GPS XML document, with a Device attribute and repeated String elements, into one
 * object that holds an array of position rows. Every field is kept as text.
 */
using System;
using System.Xml.Serialization;
using System.IO;

namespace Server.XML
{
    [Serializable]
    [XmlRoot("GPS")]
    public class XMLGPSData
    {
        [XmlAttribute("Device")]
        public String Serial = "";
        /// <summary>
        /// Each String element under the root becomes one row, with no wrapping container.
        /// </summary>
        [XmlElement("String")]
        public XMLGpsString[] rows { get; set; }
        public static XMLGPSData Загрузить(Byte[] Данные)
        {
            XmlSerializer SerializerObj = new XmlSerializer(typeof(XMLGPSData));
            Stream поток = new MemoryStream(Данные);
            // If the root is not GPS or the XML is malformed, Deserialize throws
            // InvalidOperationException.
            return (XMLGPSData)SerializerObj.Deserialize(поток);
        }        
    }
    [Serializable]

    public class XMLGpsString
    {
        /// <summary>
        /// Coordinates, accuracy, speed and time stay as the raw attribute text, so any numeric
        /// conversion and its culture handling is left to the caller.
        /// </summary>
        [XmlAttribute("Latitude")]
        public String Latitude { get; set; }
        [XmlAttribute("Longitude")]
        public String Longitude { get; set; }
        [XmlAttribute("Accuracy")]
        public String Accuracy { get; set; }
        [XmlAttribute("Altitude")]
        public String Altitude { get; set; }
        [XmlAttribute("Bearing")]
        public String Bearing { get; set; }
        [XmlAttribute("Speed")]
        public String Speed { get; set; }
        [XmlAttribute("Provider")]
        public String Provider { get; set; }
        [XmlAttribute("Time")]
        public String Time { get; set; }
    }
}
