/*
 * Moves client-style rows between a semicolon text exchange format, SQL Server and a cloud
 * service. Обработать decodes an incoming windows-1251 file line by line. It upserts each record
 * through the Update_clients procedure and records its id in a temporary table, so that a '*;*'
 * marker can later mark every unlisted row of the distributor as deleted. ПолучитьДанныеДляОбмена
 * goes the other way and builds the same line format from rows that the exchange table still lists
 * as unsent for a device. The static members fetch orders from the cloud and save them through
 * Документ, and push this table's rows back as JSON.
 */
namespace Server.Данные {

    using System.Data.SqlClient;
    using System;

    using System.Collections.Generic;
    using org.quanenix.cloud;

    /// <summary>
    /// Shared state for one exchange run. The outgoing side reads DeviceID, ТолькоИзменения and
    /// НомерПакета. ДатаОбмена starts at the moment the object is created, but a '5' line in an
    /// incoming file can replace it.
    /// </summary>
    public abstract class ОбменДанными {
        /// <summary>
        /// Идентификатор устройства
        /// </summary>
        public string DeviceID;
        /// <summary>
        /// выбирать только изменения
        /// </summary>
        public bool ТолькоИзменения;
        /// <summary>
        /// Номер пакета для отслеживания полноты передачи данных
        /// </summary>
        public int НомерПакета;
        /// <summary>
        /// Строка соединения
        /// </summary>
        public string ConnectionString;
        /// <summary>
        /// Дата обмена
        /// </summary>
        public DateTime ДатаОбмена = DateTime.Now;
        /// <summary>
        /// Получить данные для обмена
        /// </summary>
        public abstract РезультатВыполнения ПолучитьДанныеДляОбмена();
    }

    /// <summary>
    /// The DistributorID constructor sets up an incoming import, and the device constructor sets up
    /// an outgoing export. The empty constructor leaves every field at its default.
    /// </summary>
    class Order : ОбменДанными {

        private string DistributorID;
        /// <summary>
        /// Set as soon as any incoming line starts with '*;*'. Nothing resets it, so a second file
        /// processed by the same instance inherits the flag from the first.
        /// </summary>
        public bool ЕстьФлагОчистки;
        /// <summary>
        /// Spliced straight into the outgoing SQL text and passed to the common helpers and
        /// ОбновитьДатуОбмена. Incoming writes use Update_clients and #clients whatever this value
        /// is.
        /// </summary>
        public string НаименованиеТаблицы = "orders";


        public Order(string DistributorID, string ConnectionString) {
            this.DistributorID = DistributorID;
            this.ConnectionString = ConnectionString;
        }

        public Order(string ConnectionString, string DeviceID, bool ТолькоИзменения) {
            this.ConnectionString = ConnectionString;
            this.DeviceID = DeviceID;
            this.ТолькоИзменения = ТолькоИзменения;
        }

        public Order() {

        }



        /// <summary>
        /// Runs the whole import on one connection, because the #clients temporary table lives only
        /// as long as that connection; every step shares the same command object. Returns true once
        /// every step has finished; a failing SQL call throws out of the method instead of
        /// returning false.
        /// </summary>
        internal bool Обработать(byte[] data) {
            bool ret=false;
            using (SqlConnection подключение = new SqlConnection(this.ConnectionString)) {
                подключение.Open();
                СоздатьВременнуюТаблицу(подключение);
                SqlCommand команда = подключение.CreateCommand();
                // The whole payload is decoded as windows-1251 before splitting, so the sender
                // must use that code page for non-ASCII text.
                String s = System.Text.Encoding.GetEncoding("windows-1251").GetString(data);
                foreach (String сСтрока in s.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Removing \r handles Windows line ends. An entry that was only "\r" then
                    // becomes empty, which is why the next line checks for "" before calling
                    // Substring.
                    String _стр = сСтрока.Replace("\r", "");
                    // Lines starting with '#' are headers, such as the '#orders' line that
                    // ПолучитьДанныеДляОбмена writes, and are skipped.
                    if (_стр != "" && _стр.Substring(0, 1) != "#") {
                        // Trim lets the marker count even with leading spaces. The marker line
                        // itself is not passed to ОбработатьСтроку.
                        if (_стр.Trim().StartsWith("*;*")) {
                            this.ЕстьФлагОчистки = true;
                        }
                        else {
                            this.ОбработатьСтроку(_стр, команда);
                        }
                    }
                }
                // The sweep runs only when the marker was seen, after all rows are in #clients.
                // For example, with stored ids A, B and C and a file listing A and C plus '*;*',
                // only B is marked deleted.
                if (this.ЕстьФлагОчистки) {
                    this.ПометитьОтсутствующие(команда);
                }
                // Runs after every line has been handled, so a '5' line anywhere in the file
                // decides the date stored here.
                common.ОбновитьДатуОбмена(this.ДатаОбмена, команда, this.НаименованиеТаблицы, this.DistributorID);
                подключение.Close();
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Marks as deleted, with Updated set to now, every client of this distributor whose id was
        /// not inserted into #clients during this import.
        /// </summary>
        private void ПометитьОтсутствующие(SqlCommand Команда) {

            String SQLТекст = @"
            update cl set
                Deleted = 1, Updated = GetDate()
            From clients cl
                Left join #clients cl2 on cl2.id = cl.id and cl2.Distributor = cl.Distributor
            where cl2.id  is null AND cl.Distributor = @Distributor
            ";

            Команда.CommandText = SQLТекст;
            Команда.CommandType = System.Data.CommandType.Text;
            Команда.Parameters.Clear();
            Команда.Parameters.Add(new SqlParameter("Distributor", this.DistributorID));

            Команда.ExecuteNonQuery();
        }

        /// <summary>
        /// Создать временную таблицу для последующей обработки
        /// </summary>
        /// <param name="подключение"></param>
        private void СоздатьВременнуюТаблицу(SqlConnection подключение) {
            // Must run before the first line is processed, because ОбработатьСтроку inserts into
            // #clients. A second call on the same connection would fail because the table already
            // exists.
            using (SqlCommand команда = подключение.CreateCommand()) {
                команда.CommandText = @"CREATE TABLE #clients(
	            [id] [nvarchar](50) NULL,
	            [Distributor] [nvarchar](50) NULL
                )";
                команда.CommandType = System.Data.CommandType.Text;
                команда.ExecuteNonQuery();
            }
        }

        private void ОбработатьСтроку(String Строка, SqlCommand Команда) {
            // StringSplitOptions.None keeps empty fields, so positions stay fixed: "2;A1;;" gives
            // ["2","A1","",""] and Name is read from index 2 as an empty field.
            string[] Поля = Строка.Split(new String[] { ";" }, StringSplitOptions.None);
            // Tags "1" and "2" both upsert, '*' rows are ignored, and "5" replaces the exchange
            // date. Any other tag falls through and changes nothing.
            switch (Поля[0]) {
                case "1":
                case "2":

                    Команда.CommandType = System.Data.CommandType.StoredProcedure;
                    Команда.CommandText = "Update_clients";

                    Команда.Parameters.Clear();
                    Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(Поля, 1)));
                    Команда.Parameters.Add(new SqlParameter("Name", common.ПолучитьПолеСтрока(Поля, 2)));
                    Команда.Parameters.Add(new SqlParameter("Distributor", this.DistributorID));
                    Команда.Parameters.Add(new SqlParameter("Deleted", false));

                    // After the procedure call, the same command is switched back to plain text
                    // and its parameters are rebuilt, because it still holds the procedure's name
                    // and parameters.
                    Команда.ExecuteNonQuery();

                    Команда.CommandText = "insert into #clients values(@id, @Distributor)";
                    Команда.CommandType = System.Data.CommandType.Text;

                    Команда.Parameters.Clear();
                    Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(Поля, 1)));
                    Команда.Parameters.Add(new SqlParameter("Distributor", this.DistributorID));
                    Команда.ExecuteNonQuery();
                    break;
                case "*":
                    break;
                case "5":
                    try {
                        // An unparsable date is swallowed and ДатаОбмена keeps its previous value.
                        // DateTime.Parse reads the text in the current culture's format.
                        this.ДатаОбмена = DateTime.Parse(common.ПолучитьПолеСтрока(Поля, 1));
                    }
                    catch {

                    }
                    break;

            }
        }


        /// <summary>
        /// Builds the outgoing text: a '#' header with the table name, an optional '*;*' line, then
        /// the rows that the exchange table marks as unsent for DeviceID.
        /// </summary>
        public override РезультатВыполнения ПолучитьДанныеДляОбмена() {
            РезультатВыполнения Результат;
            Результат = new РезультатВыполнения();
            using (SqlConnection подключение = new SqlConnection(this.ConnectionString)) {
                подключение.Open();
                SqlCommand команда = подключение.CreateCommand();
                // The common helpers queue exchange rows, which the SELECT below then reads
                // through Sent = 0. The command's parameters are cleared afterwards, before the
                // query's own are added.
                common.УдалениеНедоЗагруженного(this.НаименованиеТаблицы, this.DeviceID, команда);
                common.ПодготовкаДанных(this.НаименованиеТаблицы, this.DeviceID, команда, this.ТолькоИзменения, false, this.НомерПакета);
                String ret = "#" + this.НаименованиеТаблицы + Environment.NewLine;

                // The '*;*' marker, which Обработать treats as the clearing flag, is written only
                // for the first packet of a full export. With ТолькоИзменения, or for a later
                // packet, the receiver keeps rows that are missing from the file.
                if (!this.ТолькоИзменения && this.НомерПакета == 1) {
                    ret += "*;*" + Environment.NewLine;
                }
                
                // Each matching row becomes '*' for deleted or '2' otherwise, followed by id, Name
                // and Distributor joined by ';'. FOR XML PATH('') folds all rows into one value,
                // so the reader returns a single row. The table name is inserted into the text,
                // while dataTable and DeviceID are passed as parameters.
                string cm = @"
                    Select (SELECT 
	                     convert(nvarchar(MAX),CASE WHEN t1.deleted = 1 THEN '*' else '2' end)+';'+
	                    convert(nvarchar(MAX),t1.[id])+';'+
                        convert(nvarchar(MAX),t1.[Name])+';'+
                        convert(nvarchar(MAX),t1.[Distributor])+';+" + Environment.NewLine + @"' as 'data()'
                     FROM [" + this.НаименованиеТаблицы + @"] t1
                            INNER JOIN Distributors DD ON DD.ID = t1.[Distributor] and DD.Deleted = 0
                     inner join [exchange] t2 ON t1._id = t2._id
                     where t2.Sent = 0 and t2.dataTable = @dataTable and t2.DeviceID = @DeviceID ";
                cm = cm + "for xml path('')) ";


                команда.Parameters.Clear();
                команда.Parameters.Add(new SqlParameter("dataTable", this.НаименованиеТаблицы));
                команда.Parameters.Add(new SqlParameter("DeviceID", this.DeviceID));
                команда.CommandText = cm;
                using (System.Data.SqlClient.SqlDataReader читатель = команда.ExecuteReader()) {
                    if (читатель != null && !читатель.IsClosed) {
                        while (читатель.Read()) {
                            // Convert.ToString turns a NULL result from an empty selection into
                            // "", so the output is then just the header lines and a blank line.
                            ret += Convert.ToString(читатель.GetValue(0)) + Environment.NewLine;
                        }
                        читатель.Close();
                    }
                }
                Результат.РезультатСтрока = ret;
                Результат.РезультатЛогика = true;
                подключение.Close();
            }
            return Результат;
        }

        /// <summary>
        /// Reloads the settings, then reads every row of the named table for one distributor,
        /// deleted rows included, into client objects.
        /// </summary>
        internal static List<Object> getList(String ws_id, String НаименованиеТаблицы)
        {
            Server.Настройки.ОбновитьНастройки();
            List<Object> clients = new List<Object>();
            using (SqlConnection connection = new SqlConnection(Настройки.СтрокаПодключения))
            {
                connection.Open();
                SqlCommand Com = connection.CreateCommand();
                string cm = @"
                                    SELECT 
                	                     t1.[id]
                                        ,t1.[Name]
                                        ,t1.[Distributor]
                                        ,t1.[Deleted]
                                        ,t1.[Updated]
                                     FROM [" + НаименованиеТаблицы + @"] t1
                                     where t1.[Distributor] = @Distributor ";
                Com.Parameters.Clear();
                Com.Parameters.Add(new SqlParameter("Distributor", ws_id));
                Com.CommandText = cm;
                using (System.Data.SqlClient.SqlDataReader reader = Com.ExecuteReader())
                {
                    if (reader != null && !reader.IsClosed)
                    {
                        while (reader.Read())
                        {

                            org.quanenix.objects.client client = new org.quanenix.objects.client();
                                client.code = reader.GetString(0);
                                client.name = reader.GetString(1);
                                client.ws_id = ws_id;
                                client.deleted = Convert.ToBoolean(reader.GetValue(3));
                                // Updated becomes the number of milliseconds since 1970-01-01 with
                                // no time-zone shift. A stored value one day after that point
                                // gives 86,400,000.
                                client.updated = (long)(reader.GetDateTime(4) - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalMilliseconds;
                            clients.Add(client);
                        }
                        reader.Close();
                    }
                }
                connection.Close();
            }
            return clients;
        }

        /// <summary>
        /// Uses the client object's table name both to read the database table and to label the
        /// upload. The method returns right after StartAs and checks no outcome.
        /// </summary>
        internal static void SendToCloud(String COMMAND_RELOAD, String _session, String CloudServer, String url_upload, String ws_id)
        {
            org.quanenix.objects.client client = new org.quanenix.objects.client();
            List<Object> _list = getList(ws_id, client.getTableName());
            string str_json = org.quanenix.objects.base_object.toJSONArrayList(_list);
            org.quanenix.cloud.DataSender ds = new org.quanenix.cloud.DataSender(client.getTableName(), str_json, COMMAND_RELOAD, _session, CloudServer, url_upload, ws_id);
            ds.StartAs();
        }


        /// <summary>
        /// Downloads orders for the workspace from the cloud's /download path, saves them, and
        /// confirms the download only if the save succeeded.
        /// </summary>
        public static bool getOrders(String _session, String CloudServer, String url_upload, String ws_id)
        {
            bool _ret = false;
            org.quanenix.cloud.ParametersList paramsList = new org.quanenix.cloud.ParametersList();
            paramsList.Add(new RParameter("session", _session));
            paramsList.Add(new RParameter("table", "orders"));
            paramsList.Add(new RParameter("command", "get"));
            paramsList.Add(new RParameter("workspace", ws_id));
            paramsList.Add(new RParameter("limit", "1000"));
            paramsList.Add(new RParameter("change", "1"));
            paramsList.Add(new RParameter("active", "1"));
            org.quanenix.cloud.CloudManager cm = new org.quanenix.cloud.CloudManager(CloudServer);
            org.quanenix.cloud.ResultQuery result = cm.query(paramsList, "/download");
            // Orders are saved only when the response is HTTP 200 and holds at least one order.
            // Any other status, or an empty list, leaves _ret false and skips the confirmation.
            if (result.code == System.Net.HttpStatusCode.OK)
            {
                String result_text = System.Text.Encoding.UTF8.GetString(result.data);
                System.Collections.Generic.List<org.quanenix.objects.order> orders_string = org.quanenix.objects.order.getOrdersFromJSON(result_text);
                if (orders_string.Count > 0)
                {
                    _ret = saveOrders(orders_string);
                }
            }

            if (_ret)
            {
                // The confirmation reuses the same parameter list with confirm=1 added, on the
                // same path. Its response is not examined.
                paramsList.Add(new RParameter("confirm", "1"));
                cm.query(paramsList, "/download");
            }
            return _ret;
        }

        /// <summary>
        /// Milliseconds are multiplied by 10,000 to get 100-nanosecond ticks, added to the UTC
        /// epoch, and then shifted to local time. For example, 86,400,000 gives 864,000,000,000
        /// ticks, which is one day after the epoch in UTC.
        /// </summary>
        public static DateTime ConvertJavaMiliSecondToDateTime(long javaMS)
        {
            var date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var newDate = date.Add(new TimeSpan((javaMS * 10000))).ToLocalTime();
            return newDate;
        }

        /// <summary>
        /// Builds one XMLOrder, with its lines, for each cloud order and saves the whole array in
        /// one ОбработатьЗаказы call, whose result becomes the return value.
        /// </summary>
        private static bool saveOrders(System.Collections.Generic.List<org.quanenix.objects.order> orders)
        {
            bool _ret = false;
            Server.XML.XMLOrder[] _xml = new Server.XML.XMLOrder[orders.Count];
            Server.Документ _data_save = new Server.Документ();
            for (int _X = 0; _X < orders.Count; _X++)
            {
                org.quanenix.objects.order _order = orders[_X];
                Server.XML.XMLOrder _xmlorder = new Server.XML.XMLOrder();
                _xmlorder.ID = _order.code;
                _xmlorder.Distributor = _order.ws_id;
                _xmlorder.Company = _order.company_code;
                _xmlorder.Client = _order.client_code;
                _xmlorder.AddressOfDelivery = _order.address_code;

                _xmlorder.OrdersKey = _order.key_order;
                _xmlorder.Price = _order.price_code;
                _xmlorder.PlaceOfStorage = _order.storage_code;
                _xmlorder.Serial = _order.user_id;
                // Position fields are fixed at "0" and the provider is left empty, because the
                // cloud order supplies none of them here.
                _xmlorder.Latitude = "0";
                _xmlorder.Longitude = "0";
                _xmlorder.Accuracy = "0";
                _xmlorder.Provider = "";
                _xmlorder.TypeOfOrder = _order.order_type_code;
                _xmlorder.TypeOfPayment = _order.payment_type_code;
                // Overwritten on every pass, so the save runs with the last order's user_id.
                // Orders from users U1 and then U2 are saved with DeviceID U2.
                _data_save.DeviceID = _xmlorder.Serial;
                // Each date is converted to local time and then written with the current culture's
                // default format.
                _xmlorder.DateOfUpdatePrice = ConvertJavaMiliSecondToDateTime(_order.price_update).ToString();
                _xmlorder.DateOfOrder = ConvertJavaMiliSecondToDateTime(_order.created).ToString();
                _xmlorder.DeliveryDate = ConvertJavaMiliSecondToDateTime(_order.delivery_date).ToString();

                // An order with no lines leaves OrdersTable null.
                if (_order.t.Count > 0)
                {
                    _xmlorder.OrdersTable = new Server.XML.OrdersTable();
                    _xmlorder.OrdersTable.Strings = new Server.XML.OrderString[_order.t.Count];
                    for (int y = 0; y < _order.t.Count; y++)
                    {
                        org.quanenix.objects.order_string str = _order.t[y];
                        Server.XML.OrderString str_save = new Server.XML.OrderString();
                        str_save.ID = str.code;
                        str_save.Item = str.good_code;
                        str_save.Barcode = str.barcode;
                        // The numbers become text in the current culture's format.
                        str_save.Cost = str.cost.ToString();
                        str_save.Discount = str.discount.ToString();
                        str_save.Quantity = str.quantity.ToString();
                        str_save.Total = str.total.ToString();
                        str_save.Amount = str.amount.ToString();
                        // Each line takes its distributor from the order, not from the line
                        // itself.
                        str_save.Distributor = _xmlorder.Distributor;
                        _xmlorder.OrdersTable.Strings[y] = str_save;
                    }
                }

                _xml[_X] = _xmlorder;
            }
            if (_data_save.ОбработатьЗаказы(_xml))
            {
                _ret = true;
            }
            return _ret;

        }


    }

}
