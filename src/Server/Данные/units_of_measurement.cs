/*
 * Imports a distributor's units of measurement from a semicolon-separated text payload and builds
 * the outgoing packet of unit rows queued for one device. It follows the same flow as the rate
 * import: lines are upserted through Update_units_of_measurement and their keys recorded in
 * #units_of_measurement. After a "*;*" line, units missing from the payload are flagged Deleted
 * instead of being removed. ПолучитьДанныеДляОбмена relies on the shared common.ПодготовкаДанных
 * to queue rows. getList and SendToCloud send a distributor's units to DataSender as JSON.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using org.quanenix.objects;
using org.quanenix.cloud;

namespace Server.Данные
{
    class units_of_measurement : ОбменДанными
    {
        private string DistributorID;
        /// <summary>
        /// Only set, never cleared, by Обработать; true means the payload was a full list.
        /// </summary>
        public bool ЕстьФлагОчистки = false;
        /// <summary>
        /// Used as the real table name in SQL and as the dataTable key in exchange.
        /// </summary>
        public string НаименованиеТаблицы = "units_of_measurement";

        public units_of_measurement(string DistributorID, string ConnectionString)
        {
            this.DistributorID = DistributorID;
            this.ConnectionString = ConnectionString;
        }

        /// <summary>
        /// Used by SendToCloud only to read НаименованиеТаблицы; DistributorID and ConnectionString
        /// stay unset.
        /// </summary>
        public units_of_measurement()
        {

        }

        /// <summary>
        /// Either returns true after every step or throws on the first failing line; earlier
        /// upserts stay written.
        /// </summary>
        public bool Обработать(byte[] data)
        {
            bool Результат = false;
            using (SqlConnection common_db = new SqlConnection(ConnectionString))
            {
                common_db.Open();
                
                // Created with its own short-lived command on this connection; the temp table
                // outlives that command and lasts as long as the connection's session, which is
                // what the later inserts and the mark step need.
                СоздатьВременнуюТаблицу( common_db);
                
                SqlCommand команда = common_db.CreateCommand();
               
                String СтрДляРаспаковки = Encoding.GetEncoding("windows-1251").GetString(data);
                // Lines end in "\n", and any trailing "\r" is stripped per line, so CRLF and LF
                // payloads parse alike.
                string[] СтрокаФайла = СтрДляРаспаковки.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string Строка_ in СтрокаФайла)
                {
                    //Решение проблемы сохранения \n вместе с необходимым для выделения строки
                    string Строка = Строка_.Replace("\r", "");
                    //защита от пустой строки
                    if (Строка == "") continue;
                    //если это комментарий, то пропускаем эту строчку и переходим на следующую
                    if (Строка.Substring(0, 1) == "#") continue;
                    //это разделитель блоков
                    if (Строка.Trim().StartsWith("*;*")) {ЕстьФлагОчистки = true; continue; }

                    // Unlike the rate import, line errors are not caught here and propagate
                    // directly.
                    ОбработатьСтроку(Строка, команда);
                }
                // Runs only after all lines, once #units_of_measurement holds every listed id.
                if (ЕстьФлагОчистки)
                {
                    ПометитьОтсутствующие(команда);
                }

                // #units_of_measurement is not dropped here; it stays until the connection's
                // session ends.
                common.ОбновитьДатуОбмена(ДатаОбмена, команда, НаименованиеТаблицы, DistributorID);
                common_db.Close();
                Результат = true;
            }

            return Результат;
        }

        /// <summary>
        /// Flags this distributor's units that are absent from the payload as Deleted = 1 and
        /// stamps Updated. For example, if the table holds U1 and U2 and a full payload lists only
        /// U1, then U2 is flagged.
        /// </summary>
        private void ПометитьОтсутствующие(SqlCommand Команда)
        {
            string text =
            @"
            update cl set
                Deleted = 1, Updated = GetDate()
            From units_of_measurement cl
                Left join #units_of_measurement cl2 on cl2.id = cl.id and cl2.Distributor = cl.Distributor
            where cl2.id  is null AND cl.Distributor = @Distributor
            ";
            Команда.CommandText = text;
            Команда.CommandType = CommandType.Text;
            Команда.Parameters.Clear();
            Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
            Команда.ExecuteNonQuery();
        }

        private void СоздатьВременнуюТаблицу(SqlConnection подключение)
        {
            using (SqlCommand cmd = подключение.CreateCommand())
            {

                cmd.CommandText = @"CREATE TABLE #units_of_measurement(
	            [id] [nvarchar](50) NULL,
	            [Distributor] [nvarchar](50) NULL
                )";
                cmd.CommandType = CommandType.Text;
                cmd.ExecuteNonQuery();
            }
          
        }

        /// <summary>
        /// Fields are split with empty entries kept, so the positions stay fixed. For example,
        /// "1;U1;kg" upserts id U1, Name "kg". Codes "1" and "2" are handled alike, "*" is ignored,
        /// and "5" carries the exchange date.
        /// </summary>
        private void ОбработатьСтроку(string Строка, SqlCommand Команда)
        {
            string[] СтруктураСтроки = Строка.Split(new string[] { ";" }, StringSplitOptions.None);
            string кодЗаписи = СтруктураСтроки[0];

            if (кодЗаписи == "1" || кодЗаписи == "2")
            {
                Команда.CommandType = CommandType.StoredProcedure;
                Команда.CommandText = "Update_units_of_measurement";
                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(СтруктураСтроки, 1)));
                Команда.Parameters.Add(new SqlParameter("Name", common.ПолучитьПолеСтрока(СтруктураСтроки, 2)));
                Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                // Passing Deleted = false means that listing a unit again in a later payload
                // clears an earlier deletion flag.
                Команда.Parameters.Add(new SqlParameter("Deleted", false));
                Команда.ExecuteNonQuery();

                // Recording the id marks the unit as present, so ПометитьОтсутствующие leaves it
                // alone.
                Команда.CommandText = "insert into #units_of_measurement values(@id, @Distributor)";
                Команда.CommandType = CommandType.Text;
                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(СтруктураСтроки, 1)));
                Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                Команда.ExecuteNonQuery();

            }
            else if (кодЗаписи == "*")
            {
                // Lines coded "*" change nothing in this import.
                return;
            }
            if (кодЗаписи == "5")
            {
                try
                {
                    // An unparsable date is ignored, and ДатаОбмена keeps its prior value.
                    ДатаОбмена = DateTime.Parse(common.ПолучитьПолеСтрока(СтруктураСтроки, 1));
                }
                catch { }
            }
        }

        /// <summary>
        /// Packet starts with "#units_of_measurement" and, on a full first packet, the "*;*"
        /// marker. Rows follow as "code;id;Name;Distributor;+", with code "*" for deleted units and
        /// "2" otherwise. They are limited to active distributors and to entries for this device
        /// still unsent. An empty queue yields a NULL value, which Convert.ToString turns into a
        /// blank line.
        /// </summary>
        public override РезультатВыполнения ПолучитьДанныеДляОбмена()
        {
            РезультатВыполнения рез = new РезультатВыполнения();
            using (SqlConnection common_db = new SqlConnection(ConnectionString))
            {
                common_db.Open();
                SqlCommand команда = common_db.CreateCommand();               
                common.УдалениеНедоЗагруженного(НаименованиеТаблицы, DeviceID, команда);
                common.ПодготовкаДанных(НаименованиеТаблицы, DeviceID, команда, ТолькоИзменения, false, НомерПакета);

                string result = "#" + НаименованиеТаблицы + Environment.NewLine;
                if (!ТолькоИзменения && НомерПакета == 1)
                {
                    result += "*;*" + Environment.NewLine;
                }
                string text =
                    @"
                    Select (SELECT 
	                    convert(nvarchar(MAX),CASE WHEN t1.deleted = 1 THEN '*' else '2' end)+';'+
	                    convert(nvarchar(MAX),t1.[id])+';'+
                        convert(nvarchar(MAX),t1.[Name])+';'+
                        convert(nvarchar(MAX),t1.[Distributor])+';+" + Environment.NewLine +
                        @"' as 'data()'
                     FROM [" + НаименованиеТаблицы + @"] t1
                            INNER JOIN Distributors DD ON DD.ID = t1.[Distributor] and DD.Deleted = 0
                     inner join [exchange] t2 ON t1._id = t2._id
                     where t2.Sent = 0 and t2.dataTable = @dataTable and t2.DeviceID = @DeviceID ";

                text += "for xml path('')) ";

                команда.Parameters.Clear();
                команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
                команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));
                команда.CommandText = text;
                using (SqlDataReader reader = команда.ExecuteReader())
                {
                    if (reader != null && !reader.IsClosed)
                    {
                        while (reader.Read())
                        {
                            result += Convert.ToString(reader.GetValue(0)) + Environment.NewLine;
                        }
                        reader.Close();
                    }
                }
                рез.РезультатСтрока = result;
                рез.РезультатЛогика = true;
                common_db.Close();
            }
            return рез;
        }
        /// <summary>
        /// Reads all units of distributor ws_id through the global connection string. Each row
        /// becomes a client object with code from id, name, deleted from the Deleted column, and
        /// updated in Java milliseconds.
        /// </summary>
        static internal List<Object> getList(string ws_id, string НаименованиеТаблицы) 
        {
            Server.Настройки.ОбновитьНастройки();

            //Объявляем коллекцию и производим добавление строк в неё
            List<Object> itemList = new List<Object>();

            using (SqlConnection common_db = new SqlConnection(Server.Настройки.СтрокаПодключения))
            {
                common_db.Open();
                SqlCommand команда = common_db.CreateCommand();
                string text = @"
                                    SELECT 
                	                     t1.[id]
                                        ,t1.[Name]
                                        ,t1.[Distributor]
                                        ,t1.[Deleted]
                                        ,t1.[Updated]
                                     FROM [" + НаименованиеТаблицы + @"] t1
                                     where t1.[Distributor] = @Distributor ";


            команда.Parameters.Clear();
            команда.Parameters.Add(new SqlParameter("Distributor", ws_id));
            команда.CommandText = text;
            using (SqlDataReader dr = команда.ExecuteReader())
            {

                if (dr != null && !dr.IsClosed)
                {
                    while (dr.Read())
                    {
                        client _client = new client();
                        _client.code = dr.GetString(0);
                        _client.name = dr.GetString(1);
                        _client.ws_id = ws_id;

                        _client.deleted = Convert.ToBoolean(dr.GetValue(3));
                        _client.updated = OrderStatus.getDateInMilisecondsJava(dr.GetDateTime(4));

                        itemList.Add(_client);
                    }
                    dr.Close();

                }
            }
            common_db.Close();
            }


            return itemList;
        }

        /// <summary>
        /// The goods_units_name instance supplies only the upload table name, and the
        /// units_of_measurement instance only the source table name.
        /// </summary>
        static internal void SendToCloud(string COMMAND_RELOAD, string _session, string CloudServer, string url_upload, string ws_id)
        {
            goods_units_name item = new goods_units_name();

            units_of_measurement dataTable = new units_of_measurement();
            List<Object> itemList = units_of_measurement.getList(ws_id, dataTable.НаименованиеТаблицы);

            String data = base_object.toJSONArrayList(itemList);
            DataSender SSPrice = new DataSender(item.getTableName(), data, COMMAND_RELOAD, _session, CloudServer, url_upload, ws_id);
            SSPrice.StartAs(); 
        }
    }
}
