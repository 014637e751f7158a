using System;
using System.Xml.Serialization;

namespace Server.XML
{
    /// <summary>
    ///Класс представлющий таблицу "OrdersTable" в распарсенном xml файле
    /// </summary>
    public class OrdersTable
    {
        /// <summary>
        /// Массив строк заказа
        /// </summary>
        [XmlElement("String")]
        public OrderString[] Strings { set; get; }
        /// <summary>
        /// Массив строк принятого заказа
        /// </summary>
        [XmlElement("StringAccept")]
        public OrderString[] StringsAccept
        {
            // XmlSerializer fills only public properties that have both a getter and a setter, so
            // this setter must stay public or accepted rows are never read. There is no XmlArray
            // wrapper, so every <StringAccept> child sits directly inside <OrdersTable> beside the
            // <String> children, and each one becomes one array item. Element names are matched
            // case-sensitively. Unknown elements are skipped without an error, so renaming this
            // element makes existing files lose these rows with no warning.
            set;
            // On serialization, a null array and an empty array both write no <StringAccept>
            // elements. An order with no accepted rows therefore gives the same XML either way.
            // Code reading this property should handle both null and empty.
            get;
        }

    }
    /// <summary>
    /// Класс представлющий таблицу заказ в распарсенном xml файле
    /// </summary>
    [Serializable]
    public class XMLOrder
    {
        /// <summary>
        /// Номер заказа
        /// </summary>
        [XmlAttribute("ID")]
        public string ID { get; set; }
        /// <summary>
        /// Код диструбьютора
        /// </summary>
        [XmlAttribute("Distributor")]
        public string Distributor { get; set; }
        /// <summary>
        /// Серийный номер устройства
        /// </summary>
        [XmlAttribute("Device")]
        public string Serial { get; set; }
        /// <summary>
        /// Дата заказа
        /// </summary>
        [XmlAttribute("DateOfOrder")]
        public string DateOfOrder { get; set; }
        /// <summary>
        /// Дата доставки
        /// </summary>
        [XmlAttribute("DeliveryDate")]
        public string DeliveryDate { get; set; }
        /// <summary>
        /// ФИО клиента
        /// </summary>
        [XmlAttribute("Client")]
        public string Client { get; set; }
        /// <summary>
        /// Адрес доставки
        /// </summary>
        [XmlAttribute("AddressOfDelivery")]
        public string AddressOfDelivery { get; set; }
        /// <summary>
        /// Название компании
        /// </summary>
        [XmlAttribute("Company")]
        public string Company { get; set; }
        /// <summary>
        /// Место хранения
        /// </summary>
        [XmlAttribute("PlaceOfStorage")]
        public string PlaceOfStorage { get; set; }
        /// <summary>
        /// Цена
        /// </summary>
        [XmlAttribute("Price")]
        public string Price { get; set; }
        /// <summary>
        /// Тип заказа
        /// </summary>
        [XmlAttribute("TypeOfOrder")]
        public string TypeOfOrder { get; set; }
        /// <summary>
        /// Тип оплаты
        /// </summary>
        [XmlAttribute("TypeOfPayment")]
        public string TypeOfPayment { set; get; }
        /// <summary>
        /// Дата обновления цены
        /// </summary>
        [XmlAttribute("DateOfUpdatePrice")]
        public string DateOfUpdatePrice { get; set; }
        /// <summary>
        /// ID заказа в центральной системе
        /// </summary>
        [XmlAttribute("OrdersKey")]
        public string OrdersKey { get; set; }
        /// <summary>
        /// Содержит строки заказа
        /// </summary>
        [XmlElement("OrdersTable")]
        public OrdersTable OrdersTable { get; set; }
        /// <summary>
        /// Широта положения
        /// </summary>
        [XmlAttribute("Latitude")]
        public string Latitude { get; set; }
        /// <summary>
        /// Долгота положения
        /// </summary>
        [XmlAttribute("Longitude")]
        public string Longitude { get; set; }
        /// <summary>
        /// Погрешность положения
        /// </summary>
        [XmlAttribute("Accuracy")]
        public string Accuracy { get; set; }
        /// <summary>
        /// Источник информации о положении
        /// </summary>
        [XmlAttribute("Provider")]
        public string Provider { get; set; }
        /// <summary>
        /// Время полученного с сервера положения
        /// </summary>
        public DateTime ServerTimestamp { get; set; }

    }
    /// <summary>
    /// Класс, представляющий строку товаров в распарсенном xml файла
    /// </summary>
    [Serializable]
    public class OrderString
    {
        /// <summary>
        /// Порядковый номер
        /// </summary>
        [XmlAttribute("ID")]
        public string ID { get; set; }
        /// <summary>
        /// Номенклатурный штрихкод
        /// </summary>
        [XmlAttribute("Barcode")]
        public string Barcode { get; set; }
        /// <summary>
        /// Код номенклатуры
        /// </summary>
        [XmlAttribute("Item")]
        public string Item { get; set; }
        /// <summary>
        /// Цена 
        /// </summary>
        [XmlAttribute("Cost")]
        public string Cost { get; set; }
        /// <summary>
        /// Кол-во 
        /// </summary>
        [XmlAttribute("Quantity")]
        public string Quantity { get; set; }
        /// <summary>
        /// Сумма 
        /// </summary>
        [XmlAttribute("Amount")]
        public string Amount { get; set; }
        /// <summary>
        /// Скидка 
        /// </summary>
        [XmlAttribute("Discount")]
        public string Discount { get; set; }
        /// <summary>
        /// Итоговая сумма 
        /// </summary>
        [XmlAttribute("Total")]
        public string Total { get; set; }
        /// <summary>
        /// Код дистрибьютора 
        /// </summary>
        [XmlAttribute("Distributor")]
        public string Distributor { get; set; }
        
    }
}
