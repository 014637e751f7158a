/*
 * Maps one money-receipt order from the parsed XML file onto properties through XmlSerializer.
 * Every attribute value stays a string with no parsing or checks, so date, sum and coordinate
 * formats are left to whoever reads the object. ServerTimestamp has no XmlAttribute mark, so
 * XmlSerializer treats it as a child element rather than an attribute.
 */
using System;
using System.Xml.Serialization;

namespace Server.XML
{
    /// <summary>
    /// Класс представлющий приходный кассовый ордер в распарсенном xml файле
    /// </summary>
    [Serializable]
    public class XMLOrderOfMoney
    {
        [XmlAttribute("ID")]
        public string ID { get; set; }
        [XmlAttribute("Distributor")]
        public string Distributor { get; set; }
        /// <summary>
        /// The XML attribute is named Device, but its value lands in the Serial property.
        /// </summary>
        [XmlAttribute("Device")]
        public string Serial { get; set; }
        [XmlAttribute("DateOfOrder")]
        public string DateOfOrder { get; set; }
        [XmlAttribute("Client")]
        public string Client { get; set; }
        [XmlAttribute("AddressOfDelivery")]
        public string AddressOfDelivery { get; set; }
        [XmlAttribute("Company")]
        public string Company { get; set; }
        [XmlAttribute("TypeOfPayment")]
        public string TypeOfPayment { get; set; }
        [XmlAttribute("Summ")]
        public string Summ { get; set; }
        [XmlAttribute("Latitude")]
        public string Latitude { get; set; }
        [XmlAttribute("Longitude")]
        public string Longitude { get; set; }
        [XmlAttribute("Accuracy")]
        public string Accuracy { get; set; }
        [XmlAttribute("Provider")]
        public string Provider { get; set; }
        /// <summary>
        /// Время полученного с сервера положения
        /// </summary>
        public DateTime ServerTimestamp { get; set; }
    }
}
