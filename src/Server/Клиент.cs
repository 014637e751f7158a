/*
 * Moves one distributor's data between the local SQL Server database and a remote server, using
 * request and reply packets sent through Соединение. Авторизация sends a LOGIN packet with the
 * program and device code and keeps the returned session id, which every later UNLOAD and DOWNLOAD
 * packet carries. ПередатьДанные starts a background thread that selects orders (OrderCap headers
 * with their OrderString lines) and OrderOfMoney rows that are new or changed since their last
 * exchange. It sends each row as its own packet and records the exchange through a stored
 * procedure only when the server answers OK. ПолучитьДанные starts a background thread that
 * downloads fifteen tables by name in a fixed order and passes each reply to the matching Данные
 * handler for processing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Data.SqlClient;
using Server.XML;
using System.Collections;

namespace Server
{
    /// <summary>
    /// Keeps the connection settings and session of one distributor. Both upload and download run
    /// on their own threads, and they share the session id and connection string held here.
    /// </summary>
    class Клиент
    {
        /// <summary>
        /// Адрес удаленного сервера
        /// </summary>
        public string АдресСервера;
        /// <summary>
        /// Filters every SELECT, is passed to each Данные handler, and is written to the log on
        /// failure.
        /// </summary>
        public string DistributorID;
        public int Порт;
        public string Программа;
        public string КодУстройства;
        public string СтрокаПодключения;
        /// <summary>
        /// Lock held while orders are sent. Two overlapping ПередатьДанные calls therefore send
        /// orders one after the other, and the second call's query sees the exchange rows the first
        /// call has already written.
        /// </summary>
        public object ФлагБлокировкиЗаявок = new object();
        /// <summary>
        /// Separate lock for the OrderOfMoney upload, so sending orders on one thread does not
        /// block sending ПКО on another.
        /// </summary>
        public object ФлагБлокировкиПКО = new object();
        /// <summary>
        /// Empty until Авторизация receives a SESSION_ID reply. Packets sent before that carry an
        /// empty session.
        /// </summary>
        public string SessionID = "";

        /// <summary>
        /// The connection string is read from Настройки once, here. A later change to the setting
        /// does not reach an instance that already exists.
        /// </summary>
        public Клиент(string DistributorID, string Программа, string КодУстройства, string АдресСервера, int Порт)
        {
            СтрокаПодключения = Настройки.СтрокаПодключения;
            this.DistributorID = DistributorID;
            this.Программа = Программа;
            this.КодУстройства = КодУстройства;
            this.АдресСервера = АдресСервера;
            this.Порт = Порт;
        }

        /// <summary>
        /// Returns true only if the command runs, a reply arrives, its ID is SESSION_ID, and the
        /// first line of its data contains "1". The session id is stored for any SESSION_ID reply,
        /// even when that flag is missing, so SessionID can change while the method returns false.
        /// </summary>
        public bool Авторизация()
        {
            bool bRet = false;
            Соединение соединение = new Соединение(АдресСервера,Порт);
            соединение.ПакетЗапроса = new Пакет();
            соединение.ПакетЗапроса.ID = "LOGIN";
            соединение.ПакетЗапроса.Session = "";
            соединение.ПакетЗапроса.IDКоманды = Guid.NewGuid().ToString();
            // Program and device code travel as one string joined by the connection's line
            // separator, which the server splits apart again.
            string args = Программа + Соединение.КонецСтроки + КодУстройства;
            соединение.ПакетЗапроса.УпаковатьСтрокуВМассив(args);
            string result;
            if (соединение.ВыполнитьКоманду())
            {
                if (соединение.ОтветныйПакет != null)
                {
                    if (соединение.ОтветныйПакет.ID.Equals("SESSION_ID"))
                    {
                        SessionID = соединение.ОтветныйПакет.Session;
                        result = соединение.ОтветныйПакет.ПолучитьДанныеВВидеСтрокиW();
                        // Split always returns at least one element, so arr[0] exists even when
                        // the reply text is empty. In that case arr[0] is "" and the result is
                        // false.
                        string[] arr = result.Split(new string[] { Соединение.КонецСтроки }, StringSplitOptions.None);
                        if (arr[0].Contains("1"))
                        {
                            bRet = true;
                        }
                        else
                        {
                            bRet = false;
                        }
                    }
                }
            }
            else
            {
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Returns at once without waiting for the download thread. Its failures reach only the
        /// log, through _ПолучитьДанные.
        /// </summary>
        public void ПолучитьДанные()
        {
            Thread поток = new Thread(_ПолучитьДанные);
            поток.Start();
        }

        /// <summary>
        /// Параметр is an ID filter applied to both tables: "" sends every pending row, while any
        /// other value sends only the row with that ID. The work runs on a new thread, and the
        /// caller gets no result.
        /// </summary>
        public void ПередатьДанные(string Параметр)
        {
            Thread поток = new Thread(_ПередатьДанные);
            поток.Start(Параметр);
        }

        /// <summary>
        /// Orders are sent before ПКО, each under its own lock. Both calls share one try block, so
        /// an exception while sending orders skips the ПКО upload for this call and is only logged.
        /// </summary>
        public void _ПередатьДанные(object Par)
        {
            try
            {
                String Параметр = (string)Par;
                lock (ФлагБлокировкиЗаявок)
                {
                    ПередатьЗаказы(Параметр);
                }
                lock (ФлагБлокировкиПКО)
                {
                    ПередатьПКО(Параметр);
                }
            }
            catch (Exception e)
            {
                LOG.NEW(1, DistributorID, АдресСервера, Порт.ToString(), "ПередатьДанные", true, false, e.Message, "");
            }
        }

        /// <summary>
        /// Each OrderOfMoney row goes out in its own Orders wrapper holding a one-element array.
        /// The exchange status is written only after a successful send, so a row that failed stays
        /// pending and the next call selects it again.
        /// </summary>
        private void ПередатьПКО(string Параметр)
        {
            ArrayList массИН = ПолучитьСписокПКОДляОтправки(Параметр);

            foreach (Object todoItem in массИН)
            {
                XMLOrderOfMoney XO = (XMLOrderOfMoney)todoItem;
                Orders XOs = new Orders();
                XOs.OrdersOfMoney = new XMLOrderOfMoney[] { XO };
                bool rez = ОтправитьДокумент(XOs.ПолучитьМассивБайт(), XO.ID);
                if (rez)
                {
                    ЗаписатьИнформациюОбОбменеПКО(XO);
                }
            }
        }

        /// <summary>
        /// The LEFT JOIN finds this row's exchange record for the same ID, distributor and table
        /// name "OrderOfMoney". A row is chosen when Processing = 0 and either no record exists or
        /// the recorded Updated is older than the row's Updated. Example: a row changed at 10:05
        /// whose exchange shows 10:00 is sent again, while one that shows 10:10 is skipped.
        /// </summary>
        private ArrayList ПолучитьСписокПКОДляОтправки(string Параметр)
        {
            ArrayList массЗаказов = new ArrayList();
            String запрос = @"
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
            Left Join exchange e ON e.ID = o.ID AND o.Distributor = e.Distributor AND e.dataTable = @dataTable
            Where o.Distributor = @Distributor AND Processing = 0 AND (e.Updated IS NULL OR e.Updated < o.Updated)
            ";
            // The time is taken before the query runs and is later written as the exchange's
            // Updated value. A row edited while the send is in progress then compares newer than
            // its exchange record and is picked up on the next run.
            DateTime serverTimestamp = DateTime.Now;
            using (SqlConnection connection = new SqlConnection(СтрокаПодключения))
            {
                connection.Open();
                SqlCommand cmd = connection.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Parameters.Clear();
                cmd.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                cmd.Parameters.Add(new SqlParameter("dataTable", "OrderOfMoney"));
                // The ID condition is added after the WHERE clause, so it narrows the pending rows
                // rather than sending that ID no matter what its exchange state is.
                if (Параметр != "")
                {
                    запрос += " AND o.ID = @Параметр";
                    cmd.Parameters.Add(new SqlParameter("Параметр", Параметр));
                }
                cmd.CommandText = запрос;
                SqlDataReader reader = cmd.ExecuteReader();
                if ((reader != null) && (!reader.IsClosed))
                {
                    while (reader.Read())
                    {
                        XMLOrderOfMoney xo = new XMLOrderOfMoney();
                        xo.ServerTimestamp = serverTimestamp;
                        // off follows the column order of the SELECT, starting at 0. Adding or
                        // moving a column means changing the query and these lines together.
                        // Convert.ToString turns a NULL (DBNull) column into an empty string.
                        int off = 0;
                        xo.ID = Convert.ToString(reader.GetValue(off++));
                        xo.Distributor = Convert.ToString(reader.GetValue(off++));
                        xo.Serial = Convert.ToString(reader.GetValue(off++));
                        xo.DateOfOrder = Convert.ToString(reader.GetValue(off++));
                        xo.Client = Convert.ToString(reader.GetValue(off++));
                        xo.AddressOfDelivery = Convert.ToString(reader.GetValue(off++));
                        xo.Company = Convert.ToString(reader.GetValue(off++));
                        xo.TypeOfPayment = Convert.ToString(reader.GetValue(off++));
                        xo.Summ = Convert.ToString(reader.GetValue(off++));
                        xo.Latitude = Convert.ToString(reader.GetValue(off++));
                        xo.Longitude = Convert.ToString(reader.GetValue(off++));
                        xo.Accuracy = Convert.ToString(reader.GetValue(off++));
                        xo.Provider = Convert.ToString(reader.GetValue(off++));
                        массЗаказов.Add(xo);
                    }
                    reader.Close();
                }
                connection.Close();
            }
            return массЗаказов;
        }

        /// <summary>
        /// Marks one OrderOfMoney row as sent by calling Update_Exchange_Status with the timestamp
        /// captured at selection time. The dataTable value must equal the one used in the selection
        /// join, or the row would be selected again on every run. DeviceID is passed the
        /// distributor value here.
        /// </summary>
        private void ЗаписатьИнформациюОбОбменеПКО(XMLOrderOfMoney xo)
        {
            using (SqlConnection connection = new SqlConnection(СтрокаПодключения))
            {
                connection.Open();
                SqlCommand cmd = connection.CreateCommand();
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "[Update_Exchange_Status]";
                cmd.Parameters.Clear();
                cmd.Parameters.Add(new SqlParameter("id", xo.ID)); //-------------Id ДокументаВыборки
                cmd.Parameters.Add(new SqlParameter("OwnerId", null)); //-------------Id выборки
                cmd.Parameters.Add(new SqlParameter("Distributor", xo.Distributor));
                cmd.Parameters.Add(new SqlParameter("DeviceID", xo.Distributor));
                cmd.Parameters.Add(new SqlParameter("dataTable", "OrderOfMoney"));
                cmd.Parameters.Add(new SqlParameter("Updated", xo.ServerTimestamp));
                cmd.ExecuteNonQuery();
                connection.Close();
            }
        }

        /// <summary>
        /// Same flow as ПередатьПКО, except that the single order goes in the OrdersList array and
        /// the status is recorded under the table name OrderCap.
        /// </summary>
        private void ПередатьЗаказы(string Параметр)
        {
            ArrayList массИН = ПолучитьСписокЗаказовДляОтправки(Параметр);

            foreach (Object todoItem in массИН)
            {
                XMLOrder XO = (XMLOrder)todoItem;
                Orders XOs = new Orders();
                XOs.OrdersList = new XMLOrder[] { XO };
                bool rez = ОтправитьДокумент(XOs.ПолучитьМассивБайт(), XO.ID);
                if (rez)
                {
                    ЗаписатьИнформациюОбОбмене(XO);
                }
            }
        }

        /// <summary>
        /// Matches ЗаписатьИнформациюОбОбменеПКО except for dataTable "OrderCap", which ties the
        /// record to the order selection query.
        /// </summary>
        private void ЗаписатьИнформациюОбОбмене(XMLOrder xo)
        {
            using (SqlConnection connection = new SqlConnection(СтрокаПодключения))
            {
                connection.Open();
                SqlCommand cmd = connection.CreateCommand();
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "[Update_Exchange_Status]";
                cmd.Parameters.Clear();
                cmd.Parameters.Add(new SqlParameter("id", xo.ID)); //-------------Id ДокументаВыборки
                cmd.Parameters.Add(new SqlParameter("OwnerId", null)); //-------------Id выборки
                cmd.Parameters.Add(new SqlParameter("Distributor", xo.Distributor));
                cmd.Parameters.Add(new SqlParameter("DeviceID", xo.Distributor));
                cmd.Parameters.Add(new SqlParameter("dataTable", "OrderCap"));
                cmd.Parameters.Add(new SqlParameter("Updated", xo.ServerTimestamp));
                cmd.ExecuteNonQuery();
                connection.Close();
            }
        }

        /// <summary>
        /// The UNLOAD payload is a 48-byte header holding the ID, encoded with Encoding.Default
        /// from byte 0 and padded with zeros, followed by the document. Example: a 10-byte ID fills
        /// bytes 0–9, bytes 10–47 stay zero, and the document starts at byte 48. The ID must encode
        /// to at most 48 bytes. Only an OK reply returns true; SESSION_ERROR, any other reply, or
        /// no reply returns false.
        /// </summary>
        private bool ОтправитьДокумент(byte[] Документ, string ID)
        {
            Соединение соединение = new Соединение(АдресСервера, Порт);
            соединение.ПакетЗапроса = new Пакет();
            соединение.ПакетЗапроса.ID = "UNLOAD";
            соединение.ПакетЗапроса.Session = SessionID;
            соединение.ПакетЗапроса.IDКоманды = Guid.NewGuid().ToString();
            соединение.ПакетЗапроса.data = new byte[48 + Документ.Length];
            System.Text.Encoding encoding = System.Text.Encoding.Default;
            byte[] БайтыID = encoding.GetBytes(ID);
            for (int r = 0; r < БайтыID.Length; r++)
            {
                соединение.ПакетЗапроса.data[r] = БайтыID[r];
            }
            // The document is copied starting at byte 48 whatever the ID's length, so the server
            // always finds it at a fixed offset.
            int Счетчик = 48;
            for (int r = 0; r < Документ.Length; r++)
            {
                соединение.ПакетЗапроса.data[Счетчик] = Документ[r];
                Счетчик++;
            }
            if (соединение.ВыполнитьКоманду())
            {
                if (соединение.ОтветныйПакет != null)
                {
                    if (соединение.ОтветныйПакет.ID.Equals("OK"))
                    {
                        return true;
                    }
                    else if (соединение.ОтветныйПакет.ID.Equals("SESSION_ERROR"))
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
        /// Builds the pending orders like ПолучитьСписокПКОДляОтправки and then adds each order's
        /// lines. Headers are read fully and the reader is closed before any line query runs,
        /// because a single connection can have only one open reader.
        /// </summary>
        private ArrayList ПолучитьСписокЗаказовДляОтправки(string Параметр)
        {
            ArrayList массЗаказов = new ArrayList();
            String запрос = @"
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
            Left Join exchange e ON e.ID = o.ID AND o.Distributor = e.Distributor AND e.dataTable = @dataTable
            Where o.Distributor = @Distributor AND Processing = 0 AND (e.Updated IS NULL OR e.Updated < o.Updated)
            ";
            // Line query for one order. The join with OrderCap on both id and Distributor keeps
            // only lines that belong to an existing header of the same distributor.
            String запрос2 = @"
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
                                        INNER JOIN OrderCap o ON o.id = OS.OrderId AND o.Distributor = OS.Distributor
                                      Where OS.OrderId = @OrderId
            ";
            // One timestamp is shared by every order in this batch. It becomes their exchange
            // Updated value once they are sent.
            DateTime serverTimestamp = DateTime.Now;
            using (SqlConnection connection = new SqlConnection(СтрокаПодключения))
            {
                connection.Open();
                SqlCommand cmd = connection.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Parameters.Clear();
                cmd.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                cmd.Parameters.Add(new SqlParameter("dataTable", "OrderCap"));
                // As in the ПКО query, a non-empty Параметр limits the selection to that one order
                // ID.
                if (Параметр != "")
                {
                    запрос += " AND o.ID = @Параметр";
                    cmd.Parameters.Add(new SqlParameter("Параметр", Параметр));
                }
                cmd.CommandText = запрос;
                SqlDataReader reader = cmd.ExecuteReader();
                if ((reader != null) && (!reader.IsClosed))
                {
                    while (reader.Read())
                    {
                        XMLOrder xo = new XMLOrder();
                        xo.ServerTimestamp = serverTimestamp;
                        // Columns are read by position, in the same order as the SELECT list
                        // above.
                        int off = 0;
                        xo.ID = Convert.ToString(reader.GetValue(off++));
                        xo.Distributor = Convert.ToString(reader.GetValue(off++));
                        xo.Serial = Convert.ToString(reader.GetValue(off++));
                        xo.DateOfOrder = Convert.ToString(reader.GetValue(off++));
                        xo.DeliveryDate = Convert.ToString(reader.GetValue(off++));
                        xo.Client = Convert.ToString(reader.GetValue(off++));
                        xo.AddressOfDelivery = Convert.ToString(reader.GetValue(off++));
                        xo.Company = Convert.ToString(reader.GetValue(off++));
                        xo.PlaceOfStorage = Convert.ToString(reader.GetValue(off++));
                        xo.Price = Convert.ToString(reader.GetValue(off++));
                        xo.TypeOfOrder = Convert.ToString(reader.GetValue(off++));
                        xo.TypeOfPayment = Convert.ToString(reader.GetValue(off++));
                        xo.DateOfUpdatePrice = Convert.ToString(reader.GetValue(off++));
                        xo.OrdersKey = Convert.ToString(reader.GetValue(off++));
                        xo.Latitude = Convert.ToString(reader.GetValue(off++));
                        xo.Longitude = Convert.ToString(reader.GetValue(off++));
                        xo.Accuracy = Convert.ToString(reader.GetValue(off++));
                        xo.Provider = Convert.ToString(reader.GetValue(off++));
                        массЗаказов.Add(xo);
                    }
                    reader.Close();
                }
                // The same command object is reused for every order's lines. ЗагрузитьСтрокиЗаказа
                // clears the parameters left from the header query before adding its own.
                cmd.CommandText = запрос2;
                foreach (Object todoItem in массЗаказов)
                {
                    XMLOrder XOs = (XMLOrder)todoItem;
                    ЗагрузитьСтрокиЗаказа(XOs, cmd);
                }
                connection.Close();
            }

            return массЗаказов;
        }

        /// <summary>
        /// Fills XOs.OrdersTable from the command's current text, which must be the line query.
        /// Distributor is copied from the header because the query does not select it. An order
        /// with no lines keeps OrdersTable unset rather than getting an empty array.
        /// </summary>
        private void ЗагрузитьСтрокиЗаказа(XMLOrder XOs, SqlCommand команда)
        {
            // Removes the Distributor, dataTable and any Параметр values left from the header
            // query or from the previous order before the single OrderId is added.
            команда.Parameters.Clear();
            команда.Parameters.Add(new SqlParameter("OrderId", XOs.ID));
            ArrayList LIST = new ArrayList();
            SqlDataReader reader = команда.ExecuteReader();
            if ((reader != null) && (!reader.IsClosed))
            {
                while (reader.Read())
                {
                    OrderString RowXMLOs = new OrderString();
                    int off = 0;
                    RowXMLOs.Distributor = XOs.Distributor;
                    RowXMLOs.ID = Convert.ToString(reader.GetValue(off++));
                    RowXMLOs.Barcode = Convert.ToString(reader.GetValue(off++));
                    RowXMLOs.Item = Convert.ToString(reader.GetValue(off++));
                    RowXMLOs.Cost = Convert.ToString(reader.GetValue(off++));
                    RowXMLOs.Quantity = Convert.ToString(reader.GetValue(off++));
                    RowXMLOs.Amount = Convert.ToString(reader.GetValue(off++));
                    RowXMLOs.Discount = Convert.ToString(reader.GetValue(off++));
                    RowXMLOs.Total = Convert.ToString(reader.GetValue(off++));
                    LIST.Add(RowXMLOs);
                }
                reader.Close();

            }
            // LIST is copied into a fixed-size array whose length equals the number of lines read,
            // keeping the order the database returned.
            if (LIST.Count > 0)
            {
                XOs.OrdersTable = new OrdersTable();
                XOs.OrdersTable.Strings = new OrderString[LIST.Count];
                int i = 0;
                foreach (Object listi in LIST)
                {
                    XOs.OrdersTable.Strings[i] = (OrderString)listi;
                    i++;
                }
            }
        }


        /// <summary>
        /// Downloads the tables one after another in this fixed order. All calls share one try
        /// block, so an exception in one table stops every table after it; the error is logged
        /// under "ПолучитьДанные".
        /// </summary>
        public void _ПолучитьДанные(object Par)
        {
            try
            {
                ЗагрузитьКлиентов();
                ЗагрузитьАдресаКлиентов();
                ЗагрузитьКомпании();
                ЗагрузитьТовары();
                ЗагрузитьГруппыТоваров();
                ЗагрузитьПроизводителей();
                ЗагрузитьТипыОплат();
                ЗагрузитьСклады();
                ЗагрузитьТипыЗаказов();
                ЗагрузитьЕдиницыИзмерений();
                ЗагрузитьПрайсы();
                ЗагрузитьЦены();
                ЗагрузитьОстатки();
                ЗагрузитьЕдиницы();
                ЗагрузитьСтатусы();

            }
            catch (Exception e)
            {
                LOG.NEW(1, DistributorID, АдресСервера, Порт.ToString(), "ПолучитьДанные", true, false, e.Message, "");
            }
        }

        /// <summary>
        /// Like every Загрузить method below: the handler is built with the distributor and
        /// connection string, the table is requested by the handler's own НаименованиеТаблицы, and
        /// processing is skipped when the download returns null.
        /// </summary>
        private void ЗагрузитьСтатусы()
        {
            Данные.statuses данные = new Данные.statuses(DistributorID, СтрокаПодключения);
            byte[] масБайт = _ПолучитьДанные(данные.НаименованиеТаблицы);
            if (масБайт == null)
            {
                return;
            }
            данные.Обработать(масБайт);

        }

        /// <summary>
        /// A null result here skips only this table, and the download moves on to the next one.
        /// </summary>
        private void ЗагрузитьЕдиницы()
        {
            Данные.units данные = new Данные.units(DistributorID, СтрокаПодключения);
            byte[] масБайт = _ПолучитьДанные(данные.НаименованиеТаблицы);
            if (масБайт == null)
            {
                return;
            }
            данные.Обработать(масБайт);

        }

        /// <summary>
        /// Same pattern: the handler's table name drives the request, and the handler handles the
        /// bytes that come back.
        /// </summary>
        private void ЗагрузитьОстатки()
        {
            Данные.stocks данные = new Данные.stocks(DistributorID, СтрокаПодключения);
            byte[] масБайт = _ПолучитьДанные(данные.НаименованиеТаблицы);
            if (масБайт == null)
            {
                return;
            }
            данные.Обработать(масБайт);

        }

        /// <summary>
        /// Request and processing follow the same steps, with the rates handler naming the table.
        /// </summary>
        private void ЗагрузитьЦены()
        {
            Данные.rates данные = new Данные.rates(DistributorID, СтрокаПодключения);
            byte[] масБайт = _ПолучитьДанные(данные.НаименованиеТаблицы);
            if (масБайт == null)
            {
                return;
            }
            данные.Обработать(масБайт);

        }

        /// <summary>
        /// Prices are downloaded after the order types and units of measurement, following the
        /// fixed order set in _ПолучитьДанные(object).
        /// </summary>
        private void ЗагрузитьПрайсы()
        {
            Данные.prices данные = new Данные.prices(DistributorID, СтрокаПодключения);
            byte[] масБайт = _ПолучитьДанные(данные.НаименованиеТаблицы);
            if (масБайт == null)
            {
                return;
            }
            данные.Обработать(масБайт);

        }

        /// <summary>
        /// Same download-then-process steps as the other loaders.
        /// </summary>
        private void ЗагрузитьЕдиницыИзмерений()
        {
            Данные.units_of_measurement данные = new Данные.units_of_measurement(DistributorID, СтрокаПодключения);
            byte[] масБайт = _ПолучитьДанные(данные.НаименованиеТаблицы);
            if (масБайт == null)
            {
                return;
            }
            данные.Обработать(масБайт);

        }

        /// <summary>
        /// Same download-then-process steps, using the types_of_order handler.
        /// </summary>
        private void ЗагрузитьТипыЗаказов()
        {
            Данные.types_of_order данные = new Данные.types_of_order(DistributorID, СтрокаПодключения);
            byte[] масБайт = _ПолучитьДанные(данные.НаименованиеТаблицы);
            if (масБайт == null)
            {
                return;
            }
            данные.Обработать(масБайт);

        }

        /// <summary>
        /// Same pattern, using the storages handler.
        /// </summary>
        private void ЗагрузитьСклады()
        {
            Данные.storages данные = new Данные.storages(DistributorID, СтрокаПодключения);
            byte[] масБайт = _ПолучитьДанные(данные.НаименованиеТаблицы);
            if (масБайт == null)
            {
                return;
            }
            данные.Обработать(масБайт);

        }

        /// <summary>
        /// Same pattern, using the paymenttypes handler.
        /// </summary>
        private void ЗагрузитьТипыОплат()
        {
            Данные.paymenttypes данные = new Данные.paymenttypes(DistributorID, СтрокаПодключения);
            byte[] масБайт = _ПолучитьДанные(данные.НаименованиеТаблицы);
            if (масБайт == null)
            {
                return;
            }
            данные.Обработать(масБайт);

        }

        /// <summary>
        /// Same pattern, using the manufacturers handler.
        /// </summary>
        private void ЗагрузитьПроизводителей()
        {
            Данные.manufacturers данные = new Данные.manufacturers(DistributorID, СтрокаПодключения);
            byte[] масБайт = _ПолучитьДанные(данные.НаименованиеТаблицы);
            if (масБайт == null)
            {
                return;
            }
            данные.Обработать(масБайт);

        }

        /// <summary>
        /// Same pattern, using the goodsgroups handler.
        /// </summary>
        private void ЗагрузитьГруппыТоваров()
        {
            Данные.goodsgroups данные = new Данные.goodsgroups(DistributorID, СтрокаПодключения);
            byte[] масБайт = _ПолучитьДанные(данные.НаименованиеТаблицы);
            if (масБайт == null)
            {
                return;
            }
            данные.Обработать(масБайт);

        }

        /// <summary>
        /// Same pattern, using the goods handler.
        /// </summary>
        private void ЗагрузитьТовары()
        {
            Данные.goods данные = new Данные.goods(DistributorID, СтрокаПодключения);
            byte[] масБайт = _ПолучитьДанные(данные.НаименованиеТаблицы);
            if (масБайт == null)
            {
                return;
            }
            данные.Обработать(масБайт);

        }

        /// <summary>
        /// Same pattern, using the companies handler.
        /// </summary>
        private void ЗагрузитьКомпании()
        {
            Данные.companies данные = new Данные.companies(DistributorID, СтрокаПодключения);
            byte[] масБайт = _ПолучитьДанные(данные.НаименованиеТаблицы);
            if (масБайт == null)
            {
                return;
            }
            данные.Обработать(масБайт);

        }

        /// <summary>
        /// Same pattern; it runs second, right after the clients table.
        /// </summary>
        private void ЗагрузитьАдресаКлиентов()
        {
            Данные.addresses данные = new Данные.addresses(DistributorID, СтрокаПодключения);
            byte[] масБайт = _ПолучитьДанные(данные.НаименованиеТаблицы);
            if (масБайт == null)
            {
                return;
            }
            данные.Обработать(масБайт);

        }

        /// <summary>
        /// Runs first in the download sequence, so its failure stops every other table from
        /// loading.
        /// </summary>
        private void ЗагрузитьКлиентов()
        {
            Данные.clients данные = new Данные.clients(DistributorID, СтрокаПодключения);
            byte[] масБайт = _ПолучитьДанные(данные.НаименованиеТаблицы);
            if (масБайт == null)
            {
                return;
            }
            данные.Обработать(масБайт);

        }



        /// <summary>
        /// Sends a DOWNLOAD packet naming one table and returns a copy of the reply data only when
        /// the reply ID is OK. It returns null when the command fails, no reply arrives, or the ID
        /// is anything else, so callers use null to mean there is nothing to process. The copy is
        /// made before Почистить runs, which makes the returned array separate from the
        /// connection's reply packet.
        /// </summary>
        public byte[] _ПолучитьДанные(string Таблица)
        {
            byte[] масБайт = null;
            Соединение Данные = new Соединение(АдресСервера, Порт);
            Данные.ПакетЗапроса = new Пакет();
            Данные.ПакетЗапроса.ID = "DOWNLOAD";
            Данные.ПакетЗапроса.Session = SessionID;
            Данные.ПакетЗапроса.IDКоманды = Guid.NewGuid().ToString();
            Данные.ПакетЗапроса.УпаковатьСтрокуВМассив(Таблица);
            if (Данные.ВыполнитьКоманду())
            {
                if (Данные.ОтветныйПакет != null)
                {
                    if (Данные.ОтветныйПакет.ID.Equals("OK"))//Данные есть
                    {
                        масБайт = new byte[Данные.ОтветныйПакет.data.Length];
                        Данные.ОтветныйПакет.data.CopyTo(масБайт, 0);
                    }
                }
            }
            Данные.Почистить();
            return масБайт;
        }
    }
}
