/*
 * Maps an XML document with root Orders onto three flat arrays of order, money-order and status
 * records, and turns it into and out of a byte array with XmlSerializer. Загрузить and
 * ПолучитьМассивБайт use the same element names, so changing an XmlElement name changes both
 * reading and writing.
 */
using System;
using System.Xml.Serialization;
using System.IO;

namespace Server.XML
{
    [Serializable]
    [XmlRoot("Orders")]
    public class Orders
    {        
        /// <summary>
        /// Each repeated Order element directly under the root becomes one array entry, with no
        /// wrapping container element.
        /// </summary>
        [XmlElement("Order")]
        public XMLOrder[] OrdersList;
        [XmlElement("OrderOfMoney")]
        public XMLOrderOfMoney[] OrdersOfMoney; 
        [XmlElement("Status")]
        public OrderStatus[] OrderStatuses;
        public static Orders Загрузить(Byte[] Данные)
        {
            XmlSerializer SerializerObj = new XmlSerializer(typeof(Orders));
            Stream поток = new MemoryStream(Данные);
            // Malformed XML or a root other than Orders makes Deserialize throw
            // InvalidOperationException to the caller.
            return (Orders)SerializerObj.Deserialize(поток);
        }
        public byte[] ПолучитьМассивБайт()
        {
            XmlSerializer SerializerObj = new XmlSerializer(typeof(Orders));
            MemoryStream st = new MemoryStream();
            SerializerObj.Serialize(st, this);
            // ToArray returns only the bytes written, not the stream's unused buffer capacity.
            return st.ToArray();
        }
    }    
    [Serializable]
    public class OrderStatus
    {
        /// <summary>
        /// All four values stay as raw attribute strings, and DateOfStatus is not parsed here.
        /// </summary>
        [XmlAttribute("Id")]
        public String ID { get; set; }
        [XmlAttribute("Status")]
        public String Status { get; set; }
        [XmlAttribute("DateOfStatus")]
        public String DateOfStatus { get; set; }
        [XmlAttribute("Comment")]
        public String Comment { get; set; }
    }
}
