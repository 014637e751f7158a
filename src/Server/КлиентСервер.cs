/*
 * Exchanges data between the local SQL Server database and a remote server, using packets built
 * with Соединение and Пакет. Авторизация sends a LOGIN packet and stores the session ID from the
 * reply. Every later UNLOAD, DOWNLOAD and DOWNLOAD_CONFIRM packet carries that ID, so login has to
 * come first. Uploading reads orders and money orders that have not been exchanged yet, sends each
 * as its own XML document, and records the exchange time only after the server answers OK.
 * Downloading fetches a file list, processes each file, and confirms it to the server only when
 * processing succeeds; both directions run on background threads and log failures instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Data.SqlClient;
using Server.XML;

namespace Server
{
    partial class КлиентСервер
    {
        public String АдресСервера;
        public Int32 Порт;
        public String Программа;
        public String КодУстройства;
        public String DistributorID;
        /// <summary>
        /// Stays empty until Авторизация stores the session from the server's reply; it is sent as
        /// Session in every packet except LOGIN.
        /// </summary>
        public String SessionID = "";
        /// <summary>
        /// Read from Настройки once, in the constructor; every database method opens its own
        /// connection with this string.
        /// </summary>
        public String СтрокаПодключения;

        /// <summary>
        /// Only stores the settings; no server or database connection is opened here.
        /// </summary>
        public КлиентСервер(String DistributorID,String Программа,String КодУстройства, String АдресСервера, Int32 Порт)
        {
            СтрокаПодключения = Настройки.СтрокаПодключения;
            this.DistributorID = DistributorID;
            this.Программа = Программа;
            this.КодУстройства = КодУстройства;
            this.АдресСервера = АдресСервера;
            this.Порт = Порт;
            
        }

        /// <summary>
        /// Returns true only when the command ran, the reply ID is SESSION_ID and the first line of
        /// the reply text contains "1". SessionID is stored from the reply before that check, so it
        /// is set even when the login is refused. A refused login is logged with the whole reply
        /// text; a failed command or any other reply ID gives false with no log entry.
        /// </summary>
        public Boolean Авторизация()
        {
            
            Boolean Возврат = false;
            Соединение соединение = new Соединение(АдресСервера, Порт);

            соединение.ПакетЗапроса = new Пакет();
            соединение.ПакетЗапроса.ID = "LOGIN";
            соединение.ПакетЗапроса.Session = "";

            соединение.ПакетЗапроса.IDКоманды = Guid.NewGuid().ToString();

            // The payload is the program name and the device code joined by
            // Соединение.КонецСтроки, the same separator the reply is split on below.
            String данные = Программа + Соединение.КонецСтроки + КодУстройства;

            соединение.ПакетЗапроса.УпаковатьСтрокуВМассив(данные);

            if (соединение.ВыполнитьКоманду())
            {

                if (соединение.ОтветныйПакет != null && соединение.ОтветныйПакет.ID.Equals("SESSION_ID"))
                {
                    SessionID = соединение.ОтветныйПакет.Session;

                    String СообщениеОтвета = соединение.ОтветныйПакет.ПолучитьДанныеВВидеСтрокиW();
                    // Only the first part is checked, and Contains matches any first line holding
                    // the digit 1: "1" passes, and so does "10".
                    String[] разделитьСтро = СообщениеОтвета.Split(new String[] { Соединение.КонецСтроки }, StringSplitOptions.None);


                    if (разделитьСтро[0].Contains("1"))
                    {
                        Возврат = true;
                    }
                    else
                    {
                        LOG.NEW(1, DistributorID, АдресСервера, Порт.ToString(), "ПолучитьДанные", true, false, СообщениеОтвета, "");
                        Возврат = false;
                    }

                }

            }
            else
            {
                Возврат = false;
            }
            return Возврат;
        }

        /// <summary>
        /// Starts the download on a new thread and returns at once; the caller gets no result, and
        /// failures are only logged inside _ПолучитьДанные.
        /// </summary>
        public void ПолучитьДанные()
        {
            System.Threading.Thread поток = new System.Threading.Thread(_ПолучитьДанные);
            поток.Start();
        }

        /// <summary>
        /// Runs the upload on a new thread in the same way; Параметр is passed as an object and
        /// cast back to string. An empty string sends every pending document, while a document ID
        /// sends only that one.
        /// </summary>
        public void ПередатьДанные(String Параметр)
        {
            System.Threading.Thread поток = new System.Threading.Thread(_ПередатьДанные);
            поток.Start(Параметр);
        }

        public void _ПередатьДанные(Object Par)
        {
            try
            {
                String Параметр = (String)Par;
                // Holding the shared lock object from Server.Данные.common keeps this upload from
                // overlapping any other code that locks the same object. Orders are sent before
                // money orders, and an exception while sending orders skips the money orders.
                lock (Server.Данные.common.ФлагБлокировкиДокументов)
                {
                    ПередатьЗаказы(Параметр);
                    ПередатьПКО(Параметр);
                   
                }
            }
            catch (Exception Ошибка)
            {
                // An exception ends the whole upload for this call; documents already sent and
                // recorded stay recorded.
                LOG.NEW(1, DistributorID, АдресСервера, Порт.ToString(), "ПередатьДанные", true, false, Ошибка.Message, "");
            }



        }

        /// <summary>
        /// Sends each pending money order as a separate Orders document holding exactly one entry.
        /// The exchange is recorded only when ОтправитьДокумент reports OK, so a failed send leaves
        /// the document selectable on the next call.
        /// </summary>
        private void ПередатьПКО(String Параметр)
        {
            System.Collections.ArrayList списокПКОДляОтправки = ПолучитьСписокПКОДляОтправки(Параметр);

            foreach (Object объект in списокПКОДляОтправки)
            {
                XMLOrderOfMoney XO = (XMLOrderOfMoney)объект;
                XML.Orders xml = new XML.Orders();
                xml.OrdersOfMoney = new XMLOrderOfMoney[1] { XO };

                if (ОтправитьДокумент(xml.ПолучитьМассивБайт(), XO.ID))
                {
                    ЗаписатьИнформациюОбОбменеПКО(XO);
                }

            }

        }

        /// <summary>
        /// Selects money orders of this distributor that have Processing = 0 and either no exchange
        /// row for table OrderOfMoney or one whose Updated is older than the document's Updated.
        /// </summary>
        private System.Collections.ArrayList ПолучитьСписокПКОДляОтправки(String Параметр)
        {
            System.Collections.ArrayList Возврат = new System.Collections.ArrayList();

            String ПолучитьПКО = @"
            SELECT o.[id]
                  ,o.[Distributor]
                  ,o.[Serial]
                  ,o.[DateOfOrder]
                  ,o.[Client]
                  ,o.[AddressOfDelivery]
                  ,o.[Company]
                  ,o.[TypeOfPayment]
                  ,o.[Summ]
                  ,o.[Latitude]
                  ,o.[Longitude]
                  ,o.[Accuracy]
                  ,o.[Provider]
              FROM [OrderOfMoney] o
            Left Join exchange e ON e._ID = o.ID AND e.dataTable = @dataTable
            Where o.Distributor = @Distributor AND Processing = 0 AND (e.Updated IS NULL OR e.Updated < o.Updated)
            ";

            // Taken before the query and later saved as the exchange's Updated value. A document
            // edited after this moment gets a later Updated and is selected again: read at 10:00
            // and edited at 10:05, 10:00 < 10:05 holds on the next run.
            DateTime serverTimestamp = DateTime.Now;

            using (SqlConnection Соединение = new SqlConnection(СтрокаПодключения))
            {
                Соединение.Open();
                SqlCommand команда = Соединение.CreateCommand();
                команда.CommandType = System.Data.CommandType.Text;
                команда.Parameters.Clear();
                команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                команда.Parameters.Add(new SqlParameter("dataTable", "OrderOfMoney"));

                // An empty Параметр keeps all pending rows; otherwise the condition is appended
                // after the WHERE clause, restricting the result to one ID.
                if (Параметр != "")
                {
                    ПолучитьПКО += " AND o.ID = @Параметр";
                    команда.Parameters.Add(new SqlParameter("Параметр", Параметр));
                }

                команда.CommandText = ПолучитьПКО;

                using (SqlDataReader Результат = команда.ExecuteReader())
                {
                    if (Результат != null && !Результат.IsClosed)
                    {

                        while (Результат.Read())
                        {


                            XMLOrderOfMoney XO = new XMLOrderOfMoney();
                            XO.ServerTimestamp = serverTimestamp;
                            // Columns are read by ordinal, so this sequence must match the SELECT
                            // list order exactly. Convert.ToString turns a DBNull value into an
                            // empty string.
                            int Счетчик = 0;

                            XO.ID = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XO.Distributor = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XO.Serial = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XO.DateOfOrder = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XO.Client = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XO.AddressOfDelivery = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XO.Company = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XO.TypeOfPayment = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XO.Summ = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XO.Latitude = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XO.Longitude = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XO.Accuracy = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XO.Provider = Convert.ToString(Результат.GetValue(Счетчик)); 

                            Возврат.Add(XO);
                        }

                        Результат.Close();
                    }

                }

                Соединение.Close();
            }

            return Возврат;

        }

        /// <summary>
        /// Marks a money order as exchanged through the Update_Exchange_Status procedure, passing
        /// the document's own Distributor as DeviceID and the timestamp taken at read time. The
        /// dataTable value OrderOfMoney is the same one the selecting query joins on.
        /// </summary>
        private void ЗаписатьИнформациюОбОбменеПКО(XMLOrderOfMoney xo)
        {
            using (SqlConnection Соединение = new SqlConnection(СтрокаПодключения))
            {
                Соединение.Open();
                SqlCommand команда = Соединение.CreateCommand();
                команда.CommandType = System.Data.CommandType.StoredProcedure;
                команда.CommandText = "[Update_Exchange_Status]";
                команда.Parameters.Clear();
                команда.Parameters.Add(new SqlParameter("id", xo.ID));
                команда.Parameters.Add(new SqlParameter("DeviceID", xo.Distributor));
                команда.Parameters.Add(new SqlParameter("dataTable", "OrderOfMoney"));
                команда.Parameters.Add(new SqlParameter("Updated", xo.ServerTimestamp));
                команда.ExecuteNonQuery();
                Соединение.Close();
            }

        }

        /// <summary>
        /// Follows the same flow as ПередатьПКО for order headers and their lines; each send
        /// carries one XMLOrder in OrdersList.
        /// </summary>
        private void ПередатьЗаказы(String Параметр)
        {
            System.Collections.ArrayList списокЗаказовДляОтправки = ПолучитьСписокЗаказовДляОтправки(Параметр);

            foreach (Object объект in списокЗаказовДляОтправки)
            {
                XMLOrder XO = (XMLOrder)объект;
                XML.Orders xml = new XML.Orders();
                xml.OrdersList = new XMLOrder[1] { XO };

                if (ОтправитьДокумент(xml.ПолучитьМассивБайт(), XO.ID))
                {
                    ЗаписатьИнформациюОбОбмене(XO);
                }

            }
        }

        /// <summary>
        /// Records the exchange for an order under dataTable OrderCap, the value the join in
        /// ПолучитьСписокЗаказовДляОтправки filters on.
        /// </summary>
        private void ЗаписатьИнформациюОбОбмене(XMLOrder xo)
        {
            using (SqlConnection Соединение = new SqlConnection(СтрокаПодключения))
            {
                Соединение.Open();
                SqlCommand команда = Соединение.CreateCommand();
                команда.CommandType = System.Data.CommandType.StoredProcedure;
                команда.CommandText = "[Update_Exchange_Status]";
                команда.Parameters.Clear();
                команда.Parameters.Add(new SqlParameter("id", xo.ID));
                команда.Parameters.Add(new SqlParameter("DeviceID", xo.Distributor));
                команда.Parameters.Add(new SqlParameter("dataTable", "OrderCap"));
                команда.Parameters.Add(new SqlParameter("Updated", xo.ServerTimestamp));
                команда.ExecuteNonQuery();
                Соединение.Close();
            }

        }

        /// <summary>
        /// Sends one UNLOAD packet whose data is a 48-byte header holding the document ID, followed
        /// by the document bytes. Returns true only for an OK reply. SESSION_ERROR, any other
        /// reply, no reply or a failed command all give false, and the callers then skip recording
        /// the exchange.
        /// </summary>
        private Boolean ОтправитьДокумент(byte[] Документ, String ID)
        {
            Соединение соединение = new Соединение(АдресСервера, Порт);
            соединение.ПакетЗапроса = new Пакет();
            соединение.ПакетЗапроса.ID = "UNLOAD";
            соединение.ПакетЗапроса.Session = SessionID;

            соединение.ПакетЗапроса.IDКоманды = Guid.NewGuid().ToString();

            // Header bytes not filled by the ID stay zero. For example, a 36-character ASCII ID
            // fills bytes 0 to 35, leaves 36 to 47 as zeros, and the document starts at byte 48.
            соединение.ПакетЗапроса.data = new byte[48 + Документ.Length];

            System.Text.Encoding encoding = System.Text.Encoding.Default;

            byte[] data = encoding.GetBytes(ID);
            for (int i = 0; i < data.Length; i++)
            {
                соединение.ПакетЗапроса.data[i] = data[i];
            }

            int J = 48;

            for (int i = 0; i < Документ.Length; i++)
            {
                соединение.ПакетЗапроса.data[J] = Документ[i];
                J++;
            }

            соединение.ПакетЗапроса.Упаковать();

            if (соединение.ВыполнитьКоманду())
            {

                if (соединение.ОтветныйПакет != null)
                {

                    if ("OK".Equals(соединение.ОтветныйПакет.ID))
                    {
                        return true;
                    }
                    else if ("SESSION_ERROR".Equals(соединение.ОтветныйПакет.ID))
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Reads pending order headers with the same selection rule as money orders, but against
        /// OrderCap. It then loads each order's lines with a second query on the same connection.
        /// </summary>
        private System.Collections.ArrayList ПолучитьСписокЗаказовДляОтправки(String Параметр)
        {
            System.Collections.ArrayList Возврат = new System.Collections.ArrayList();

            String ПолучитьЗаказы = @"
            SELECT o.[id]
                  ,o.[Distributor]
                  ,o.[Serial]
                  ,o.[DateOfOrder]
                  ,o.[DeliveryDate]
                  ,o.[Client]
                  ,o.[AddressOfDelivery]
                  ,o.[Company]
                  ,o.[PlaceOfStorage]
                  ,o.[Price]
                  ,o.[TypeOfOrder]
                  ,o.[TypeOfPayment]
                  ,o.[DateOfUpdatePrice]
                  ,o.[OrdersKey]
                  ,o.[Latitude]
                  ,o.[Longitude]
                  ,o.[Accuracy]
                  ,o.[Provider]
              FROM [OrderCap] o
            Left Join exchange e ON e._ID = o.ID AND e.dataTable = @dataTable
            Where o.Distributor = @Distributor AND Processing = 0 AND (e.Updated IS NULL OR e.Updated < o.Updated)
            ";

            String ПолучитьТЧ = @"
                                        SELECT
                                           OS.[id]
                                          ,OS.[Barcode]
                                          ,OS.[Item]
                                          ,OS.[Cost]
                                          ,OS.[Quantity]
                                          ,OS.[Amount]
                                          ,OS.[Discount]
                                          ,OS.[Total]
                                      FROM [OrderString] OS
                                        INNER JOIN OrderCap o ON o.id = OS.OwnerId AND o.Distributor = OS.Distributor
                                      Where OS.OwnerId = @OwnerId
            ";

            using (SqlConnection Соединение = new SqlConnection(СтрокаПодключения))
            {
				// Taken before the header query and stored on every order read in this call, with
				// the same role as in the money-order read.
				DateTime serverTimestamp = DateTime.Now;
                Соединение.Open();
                SqlCommand команда = Соединение.CreateCommand();
                команда.CommandType = System.Data.CommandType.Text;
                команда.Parameters.Clear();
                команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                команда.Parameters.Add(new SqlParameter("dataTable", "OrderCap"));

                if (Параметр != "")
                {
                    ПолучитьЗаказы += " AND o.ID = @Параметр";
                    команда.Parameters.Add(new SqlParameter("Параметр", Параметр));
                }


                команда.CommandText = ПолучитьЗаказы;

                using (SqlDataReader Результат = команда.ExecuteReader())
                {
                    if (Результат != null && !Результат.IsClosed)
                    {

                        while (Результат.Read())
                        {

                            XMLOrder XOs = new XMLOrder();
                            XOs.ServerTimestamp = serverTimestamp;
                            // Ordinal reads follow the SELECT list. The three date columns use
                            // GetDateTime, which throws on DBNull, so they must hold values; they
                            // are formatted as two-digit day and month, four-digit year and
                            // 24-hour time.
                            int Счетчик = 0;

                            XOs.ID = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XOs.Distributor = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XOs.Serial = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XOs.DateOfOrder = Результат.GetDateTime(Счетчик).ToString("dd'.'MM'.'yyyy HH':'mm':'ss"); Счетчик = Счетчик + 1;
                            XOs.DeliveryDate = Результат.GetDateTime(Счетчик).ToString("dd'.'MM'.'yyyy HH':'mm':'ss"); Счетчик = Счетчик + 1;
                            XOs.Client = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XOs.AddressOfDelivery = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XOs.Company = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XOs.PlaceOfStorage = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XOs.Price = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XOs.TypeOfOrder = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XOs.TypeOfPayment = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XOs.DateOfUpdatePrice = Результат.GetDateTime(Счетчик).ToString("dd'.'MM'.'yyyy HH':'mm':'ss"); Счетчик = Счетчик + 1;
                            XOs.OrdersKey = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XOs.Latitude = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XOs.Longitude = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XOs.Accuracy = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                            XOs.Provider = Convert.ToString(Результат.GetValue(Счетчик));

                            Возврат.Add(XOs);
                        }

                        Результат.Close();
                    }

                }

                // The line query runs only after the header reader is disposed, because a
                // connection without multiple active result sets allows one open reader at a time.
                // The same command object is reused with its text swapped.
                команда.CommandText = ПолучитьТЧ;

                foreach (Object объект in Возврат)
                {
                    XMLOrder XOs = (XMLOrder)объект;
                    ЗагрузитьСтрокиЗаказа(XOs, команда);

                }

                Соединение.Close();
            }

            return Возврат;

        }

        /// <summary>
        /// Fills XOs.OrdersTable from the line rows of one order, using the caller's command whose
        /// text is already the line query. Clearing the parameters first drops the Distributor,
        /// dataTable and Параметр bindings left from the header query. Each line takes the order's
        /// Distributor rather than a column value. When an order has no lines, OrdersTable is not
        /// assigned.
        /// </summary>
        private void ЗагрузитьСтрокиЗаказа(XML.XMLOrder XOs, SqlCommand команда)
        {
            команда.Parameters.Clear();
            команда.Parameters.Add(new SqlParameter("OwnerId", XOs.ID));


            System.Collections.ArrayList Таблица = new System.Collections.ArrayList();
            using (SqlDataReader Результат = команда.ExecuteReader())
            {
                if (Результат != null && !Результат.IsClosed)
                {

                    while (Результат.Read())
                    {

                        OrderString XS = new OrderString();

                        int Счетчик = 0;

                        XS.Distributor = XOs.Distributor;
                        XS.ID = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                        XS.Barcode = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                        XS.Item = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                        XS.Cost = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                        XS.Quantity = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                        XS.Amount = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                        XS.Discount = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;
                        XS.Total = Convert.ToString(Результат.GetValue(Счетчик)); Счетчик = Счетчик + 1;


                        Таблица.Add(XS);

                    }

                    Результат.Close();
                }

            }


            // Copies the ArrayList into a typed array sized to the row count; for example, three
            // rows fill Strings[0] to Strings[2].
            if (Таблица.Count > 0)
            {
                XOs.OrdersTable = new OrdersTable();
                XOs.OrdersTable.Strings = new OrderString[Таблица.Count];
                int J = 0;
                foreach (Object Объект in Таблица)
                {
                    XOs.OrdersTable.Strings[J] = (OrderString)Объект;
                    J = J + 1;
                }
            }

        }

        /// <summary>
        /// Downloads every file the server lists, processes each one and confirms it. A file is
        /// confirmed only when ОбработатьФайл reports success, and a file whose download returns
        /// null is skipped without confirmation. Any exception outside the per-file processing ends
        /// the loop and is logged; this includes exceptions from the file list or from a
        /// confirmation.
        /// </summary>
        public void _ПолучитьДанные(Object Par)
        {
            try
            {
                String[] ФС = ПолучитьСписокФайловДляЗагрузки();
                

                foreach (String ИмяФайла in ФС)
                {
               
                    // Names shorter than 5 characters after trimming are skipped, since the code
                    // below cuts a 3-character type and a 4-character suffix.
                    if (ИмяФайла.Trim()=="") continue;
                    if (ИмяФайла.Trim().Length < 5) continue;
                    // For example, "clients.txt" gives type "txt" and load name "clients". For
                    // .txt files the confirmation uses the name without the extension, and for any
                    // other type the full name, so "data.xml" is confirmed as "data.xml".
                    String ТипФайла = ИмяФайла.Substring(ИмяФайла.Length - 3, 3);
                    String ИмяФайлаЗагрузки = ИмяФайла.Substring(0, ИмяФайла.Length - 4);
                    String ИмяФайлаПодтверждения = ИмяФайла;
                    if (ТипФайла.ToLower().Trim()=="txt") ИмяФайлаПодтверждения=ИмяФайлаЗагрузки;

                    // The full listed name, extension included, is what gets requested from the
                    // server.
                    Byte[] Файл = _ПолучитьДанные(ИмяФайла);

                    if (Файл != null)
                    {
                        РезультатВыполнения РВ;
                        РВ = new РезультатВыполнения();
                        // When the processor throws, the content is decoded with the system
                        // default encoding and retried through the '#' header route. Errors from
                        // that retry are ignored, and the result stays failed with the first
                        // exception's message, so the file is not confirmed even if the retry
                        // stored data.
                        try
                        {
                            РВ = Данные.ОбработкаФайла.ОбработатьФайл(ИмяФайла, Файл, DistributorID, СтрокаПодключения);
                        }
                        catch (Exception Ошибка)
                        {

                            try
                            {
                                String Строка = System.Text.Encoding.Default.GetString(Файл);
                                ОбработатьСодержимоеФайла(Строка);
                            }
                            catch 
                            {
                            }

                            РВ.РезультатЛогика = false;
                            РВ.РезультатСтрока = Ошибка.Message;

                        }


                        if (РВ.РезультатЛогика)
                        {
                            ПодтвердитьЗагрузку(ИмяФайлаПодтверждения);
                        }

                    }
                
                }

            }
            catch (Exception Ошибка)
            {
                LOG.NEW(1, DistributorID, АдресСервера, Порт.ToString(), "ПолучитьДанные", true, false, Ошибка.Message, "");
            }


        }

        /// <summary>
        /// Sends a DOWNLOAD request with the name getfiles to fetch a newline-separated list of
        /// file names. A null reply gives an empty array, and RemoveEmptyEntries drops blank lines;
        /// the names themselves are not trimmed here.
        /// </summary>
        String[] ПолучитьСписокФайловДляЗагрузки()
        {
            Byte[] Данные = _ПолучитьДанные("getfiles");
            if (Данные == null) return new String[0];
            
            String Строка = System.Text.Encoding.Default.GetString(Данные);
 


            String[] msgParts = Строка.Split(new String[] { Environment.NewLine },StringSplitOptions.RemoveEmptyEntries);

            return msgParts;

        }

        /// <summary>
        /// Downloads the table named by the statuses handler, lets the handler process the bytes,
        /// and confirms under the same name only on success. A null download returns without
        /// confirming. The other Загрузить methods below repeat this pattern, each with its own
        /// handler class.
        /// </summary>
        void ЗагрузитьСтатусы()
        {
            Server.Данные.statuses статусы = new Данные.statuses(DistributorID, СтрокаПодключения);
            Byte[] Данные = _ПолучитьДанные(статусы.НаименованиеТаблицы);
            if (Данные == null) return;

            if (статусы.Обработать(Данные))
            {
                ПодтвердитьЗагрузку(статусы.НаименованиеТаблицы);
            }
        }

        void ЗагрузитьЕдиницы()
        {
            Server.Данные.units единицы = new Данные.units(DistributorID, СтрокаПодключения);
            Byte[] Данные = _ПолучитьДанные(единицы.НаименованиеТаблицы);
            if (Данные == null) return;

            if (единицы.Обработать(Данные))
            {
                ПодтвердитьЗагрузку(единицы.НаименованиеТаблицы);
            }

        }

        void ЗагрузитьОстатки()
        {
            Server.Данные.stocks остатки = new Данные.stocks(DistributorID, СтрокаПодключения);
            Byte[] Данные = _ПолучитьДанные(остатки.НаименованиеТаблицы);
            if (Данные == null) return;

            if (остатки.Обработать(Данные))
            {
                ПодтвердитьЗагрузку(остатки.НаименованиеТаблицы);
            }
        }

        void ЗагрузитьЦены()
        {
            Server.Данные.rates цены = new Данные.rates(DistributorID, СтрокаПодключения);
            Byte[] Данные = _ПолучитьДанные(цены.НаименованиеТаблицы);
            if (Данные == null) return;

            if (цены.Обработать(Данные))
            {
                ПодтвердитьЗагрузку(цены.НаименованиеТаблицы);
            }
        }

        void ЗагрузитьПрайсы()
        {
            Server.Данные.prices прайсы = new Данные.prices(DistributorID, СтрокаПодключения);
            Byte[] Данные = _ПолучитьДанные(прайсы.НаименованиеТаблицы);
            if (Данные == null) return;

            if (прайсы.Обработать(Данные))
            {
                ПодтвердитьЗагрузку(прайсы.НаименованиеТаблицы);
            }
        }

        void ЗагрузитьЕдиницыИзмерений()
        {
            Server.Данные.units_of_measurement едУзм = new Данные.units_of_measurement(DistributorID, СтрокаПодключения);
            Byte[] Данные = _ПолучитьДанные(едУзм.НаименованиеТаблицы);
            if (Данные == null) return;

            if (едУзм.Обработать(Данные))
            {
                ПодтвердитьЗагрузку(едУзм.НаименованиеТаблицы);
            }
        }

        void ЗагрузитьТипыЗаказов()
        {
            Server.Данные.types_of_order типыЗаказов = new Данные.types_of_order(DistributorID, СтрокаПодключения);
            Byte[] Данные = _ПолучитьДанные(типыЗаказов.НаименованиеТаблицы);
            if (Данные == null) return;

            if (типыЗаказов.Обработать(Данные))
            {
                ПодтвердитьЗагрузку(типыЗаказов.НаименованиеТаблицы);
            }
        }

        void ЗагрузитьСклады()
        {
            Server.Данные.storages склады = new Данные.storages(DistributorID, СтрокаПодключения);
            Byte[] Данные = _ПолучитьДанные(склады.НаименованиеТаблицы);
            if (Данные == null) return;

            if (склады.Обработать(Данные))
            {
                ПодтвердитьЗагрузку(склады.НаименованиеТаблицы);
            }
        }

        void ЗагрузитьТипыОплат()
        {
            Server.Данные.paymenttypes типыопл = new Данные.paymenttypes(DistributorID, СтрокаПодключения);
            Byte[] Данные = _ПолучитьДанные(типыопл.НаименованиеТаблицы);
            if (Данные == null) return;

            if (типыопл.Обработать(Данные))
            {
                ПодтвердитьЗагрузку(типыопл.НаименованиеТаблицы);
            }
        }

        void ЗагрузитьПроизводителей()
        {
            Server.Данные.manufacturers производители = new Данные.manufacturers(DistributorID, СтрокаПодключения);
            Byte[] Данные = _ПолучитьДанные(производители.НаименованиеТаблицы);
            if (Данные == null) return;

            if (производители.Обработать(Данные))
            {
                ПодтвердитьЗагрузку(производители.НаименованиеТаблицы);
            }
        }

        void ЗагрузитьГруппыТоваров()
        {
            Server.Данные.goodsgroups гт = new Данные.goodsgroups(DistributorID, СтрокаПодключения);
            Byte[] Данные = _ПолучитьДанные(гт.НаименованиеТаблицы);
            if (Данные == null) return;

            if (гт.Обработать(Данные))
            {
                ПодтвердитьЗагрузку(гт.НаименованиеТаблицы);
            }
        }

        void ЗагрузитьТовары()
        {
            Server.Данные.goods товары = new Данные.goods(DistributorID, СтрокаПодключения);
            Byte[] Данные = _ПолучитьДанные(товары.НаименованиеТаблицы);
            if (Данные == null) return;

            if (товары.Обработать(Данные))
            {
                ПодтвердитьЗагрузку(товары.НаименованиеТаблицы);
            }

        }

        void ЗагрузитьКомпании()
        {
            Server.Данные.companies компании = new Данные.companies(DistributorID, СтрокаПодключения);
            Byte[] Данные = _ПолучитьДанные(компании.НаименованиеТаблицы);
            if (Данные == null) return;

            if (компании.Обработать(Данные))
            {
                ПодтвердитьЗагрузку(компании.НаименованиеТаблицы);
            }

        }

        void ЗагрузитьАдресаКлиентов()
        {
            Server.Данные.addresses адресаклиентов = new Данные.addresses(DistributorID, СтрокаПодключения);
            Byte[] Данные = _ПолучитьДанные(адресаклиентов.НаименованиеТаблицы);
            if (Данные == null) return;

            if (адресаклиентов.Обработать(Данные))
            {
                ПодтвердитьЗагрузку(адресаклиентов.НаименованиеТаблицы);
            }
            
        }

        void ЗагрузитьКлиентов()
        {
            Server.Данные.clients клиенты = new Данные.clients(DistributorID, СтрокаПодключения);
            Byte[] Данные = _ПолучитьДанные(клиенты.НаименованиеТаблицы);
            if (Данные == null) return;

            if (клиенты.Обработать(Данные))
            {
                ПодтвердитьЗагрузку(клиенты.НаименованиеТаблицы);
            }

        }
        
        /// <summary>
        /// Обработать текст файла как файл таблицы, указанной в его заголовке (#таблица)
        /// </summary>
        void ОбработатьСодержимоеФайла(String Содержимое)
        {
            // Splits on "\n" only; Trim strips a trailing "\r" and spaces before the '#' check.
            // The first header line names the table, so "#clients" becomes "clients.txt". The
            // whole content is then re-encoded as windows-1251 and passed on, including any lines
            // before the header. Only the first header is used, and content with no header does
            // nothing.
            foreach (String Строка in Содержимое.Split(new String[] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (Строка.Trim().StartsWith("#"))
                {
                    Byte[] Данные = System.Text.Encoding.GetEncoding("windows-1251").GetBytes(Содержимое);
                    Server.Данные.ОбработкаФайла.ОбработатьТекстовыйФайл(DistributorID, Строка.Trim().Substring(1) + ".txt", Данные, СтрокаПодключения);
                    return;
                }
            }
        }

        /// <summary>
        /// Sends DOWNLOAD_CONFIRM with the table or file name and returns true only for an OK
        /// reply. SESSION_ERROR, ERROR, any other reply or a failed command give false.
        /// </summary>
        Boolean ПодтвердитьЗагрузку(String Таблица)
        {
            Boolean Возврат = false;
            
            String Сообщение = "";

            Соединение соединение = new Соединение(АдресСервера, Порт);
            соединение.ПакетЗапроса = new Пакет();
            соединение.ПакетЗапроса.ID = "DOWNLOAD_CONFIRM";
            соединение.ПакетЗапроса.Session = SessionID;

            соединение.ПакетЗапроса.IDКоманды = Guid.NewGuid().ToString();

            соединение.ПакетЗапроса.УпаковатьСтрокуВМассив(Таблица);

            if (соединение.ВыполнитьКоманду())
            {

                if (соединение.ОтветныйПакет != null)
                {

                    if (соединение.ОтветныйПакет.ID.Equals("OK"))
                    {
                        Сообщение = соединение.ОтветныйПакет.ПолучитьДанныеВВидеСтрокиW();
                        Возврат = true;
                    }
                    else if (соединение.ОтветныйПакет.ID.Equals("SESSION_ERROR"))
                    {
                    }
                    else if (соединение.ОтветныйПакет.ID.Equals("ERROR"))
                    {
                        Сообщение = соединение.ОтветныйПакет.ПолучитьДанныеВВидеСтрокиW();
                    }
                }

            }



            // Почистить runs on every path once the exchange is over, whatever the reply was.
            соединение.Почистить();

            return Возврат;
        }

        /// <summary>
        /// Sends DOWNLOAD with the requested name; it is used both for table and file names and for
        /// the getfiles list. Returns a new array copied from the reply data on OK. It returns null
        /// on a failed command, no reply, any other reply ID, or an OK without data, and callers
        /// treat null as nothing to process.
        /// </summary>
        public Byte[] _ПолучитьДанные(String Таблица)
        {
            Byte[] Возврат = null;
            
            Соединение соединение = new Соединение(АдресСервера, Порт);
            соединение.ПакетЗапроса = new Пакет();
            соединение.ПакетЗапроса.ID = "DOWNLOAD";
            соединение.ПакетЗапроса.Session = SessionID;

            соединение.ПакетЗапроса.IDКоманды = Guid.NewGuid().ToString();

            соединение.ПакетЗапроса.УпаковатьСтрокуВМассив(Таблица);


            if (соединение.ВыполнитьКоманду())
            {

                if (соединение.ОтветныйПакет != null)
                {

                    if (соединение.ОтветныйПакет.ID.Equals("OK"))
                    {
                       
                            if (соединение.ОтветныйПакет.data != null)
                            {
                                // The separate array is filled before Почистить is called on the
                                // connection.
                                Возврат = new Byte[соединение.ОтветныйПакет.data.Length];
                                соединение.ОтветныйПакет.data.CopyTo(Возврат, 0);
                            }
                        
                        
                    }
                }

            }

            соединение.Почистить();

            return Возврат;
        }

    }
}
