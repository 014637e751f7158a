/*
 * Imports a distributor's rate list from a semicolon-separated text payload into the rates table,
 * and builds the outgoing text packet of rate rows queued for one device. Обработать decodes the
 * bytes and passes each data line to ОбработатьСтроку, which upserts the row through Update_rates
 * and records its key in the session temp table #rates. If a "*;*" line was seen,
 * ПометитьОтсутствующие then zeroes the rates of this distributor that the payload did not list.
 * ПолучитьДанныеДляОбмена first runs ПодготовкаДанных to queue rows in the exchange table, then
 * reads them back as one concatenated string. getList and SendToCloud read a distributor's rows
 * and hand them to DataSender as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using org.quanenix.objects;
using org.quanenix.cloud;

namespace Server.Данные
{
    class rates : ОбменДанными
    {
        /// <summary>
        /// Passed as the Distributor parameter in every upsert, temp-table insert and mark-absent
        /// update, so one instance imports for exactly one distributor.
        /// </summary>
        private string DistributorID;
        /// <summary>
        /// Set when a "*;*" line is met, meaning the payload is a full list rather than a delta;
        /// Обработать only sets it and never clears it.
        /// </summary>
        public bool ЕстьФлагОчистки = false;

        /// <summary>
        /// Spliced into SQL text as the real table name and used as the dataTable key in exchange;
        /// the drop step builds "#rates" from it, while the create, insert and mark steps spell
        /// #rates directly.
        /// </summary>
        public string НаименованиеТаблицы = "rates";

        /// <summary>
        /// ConnectionString is inherited from ОбменДанными; each public call opens its own
        /// connection from it.
        /// </summary>
        public rates(string DistributorID, string ConnectionString)
        {
            this.DistributorID = DistributorID;
            this.ConnectionString = ConnectionString;
        }

        /// <summary>
        /// Used by SendToCloud only to read НаименованиеТаблицы; DistributorID and ConnectionString
        /// stay unset.
        /// </summary>
        public rates()
        {

        }

        /// <summary>
        /// Either returns true after every step has run, or throws; no step here opens a
        /// transaction, so rows upserted before a failing line stay written.
        /// </summary>
        public bool Обработать(byte[] data)
        {
            bool Результат = false;
            using (SqlConnection common_db = new SqlConnection(ConnectionString))
            {
                common_db.Open();
                SqlCommand команда = common_db.CreateCommand();


                // #rates exists only on this connection's session, so it must be created on the
                // same connection, and before the first line inserts into it.
                СоздатьВременнуюТаблицу(команда);
                 
                String СтрДляРаспаковки = Encoding.GetEncoding("windows-1251").GetString(data);
                // Lines end in "\n"; a trailing "\r" from CRLF input is stripped per line below,
                // so "1;A;P;5\r\n#c\r\n" yields "1;A;P;5" and "#c".
                string[] СтрокаФайла = СтрДляРаспаковки.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string Строка_ in СтрокаФайла)
                {
                    //Решение проблемы сохранения \n вместе с необходимым для выделения строки
                    string Строка = Строка_.Replace("\r", "");
                    //защита от пустой строки
                    try
                    {
                        // A line that held only "\r" is empty once stripped and is skipped here.
                        if (Строка == "") continue;
                        //если это комментарий, то пропускаем эту строчку и переходим на следующую
                        if (Строка.Substring(0, 1) == "#") continue;
                        //это разделитель блоков
                        if (Строка.Trim().StartsWith("*;*")) { ЕстьФлагОчистки = true; continue; }
                        // Every other line, including code "5" date lines, goes to the row parser;
                        // unknown codes are ignored there.
                        ОбработатьСтроку(Строка, команда);
                    }

                    catch (System.Exception e)
                    {
                        string s = e.Message;
                        // The exception is rethrown unchanged, so a bad line stops the import
                        // before marking, the date update and the drop.
                        throw;
                    }
                }

                // Marking runs only after the whole payload, because #rates must hold every listed
                // key first.
                if (ЕстьФлагОчистки)
                {
                    ПометитьОтсутствующие(команда);
                }

                // ДатаОбмена holds the last date parsed from a code "5" line.
                common.ОбновитьДатуОбмена(ДатаОбмена, команда, НаименованиеТаблицы, DistributorID);
                // The drop has to come after ПометитьОтсутствующие, which still reads #rates.
                УдалитьВременнуюТаблицу(команда);
                common_db.Close();
                Результат = true;
            }

            return Результат;
        }
        private void УдалитьВременнуюТаблицу( SqlCommand Команда)
        {
            string text =
            @"drop table #" + НаименованиеТаблицы;
            Команда.CommandText = text;
            Команда.Parameters.Clear();
            Команда.ExecuteNonQuery();
        }

        /// <summary>
        /// Sets Rate to 0 and stamps Updated on this distributor's rows whose (id, OwnerId,
        /// Distributor) is missing from #rates. For example, if the table holds G1/P1 and G2/P1 and
        /// a full payload lists only G1/P1, then G2/P1 gets Rate 0. The outgoing side reads Rate 0
        /// as deleted: code "*" in the packet and deleted=true in getList.
        /// </summary>
        private void ПометитьОтсутствующие(SqlCommand Команда)
        {
            string sql_remark_text = @"
            update cl set
                Rate = 0, Updated = GetDate()
            From rates cl
                Left join #rates cl2 on cl2.id = cl.id and cl2.OwnerId = cl.OwnerId and cl2.Distributor = cl.Distributor
            where cl2.id is null AND cl.Distributor = @Distributor
            ";
            Команда.CommandText = sql_remark_text;
            Команда.CommandType = CommandType.Text;
            Команда.Parameters.Clear();
            Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
            Команда.ExecuteNonQuery();
        }


        /// <summary>
        /// The table is created with the same three columns that the mark step joins on.
        /// </summary>
        private void СоздатьВременнуюТаблицу(SqlCommand Команда)
        {

            Команда.CommandText = @"CREATE TABLE #rates(
	            [id] [nvarchar](50) NULL,
                [OwnerId] [nvarchar](50) NULL,
	            [Distributor] [nvarchar](50) NULL                
                )";
            Команда.Parameters.Clear();
            Команда.CommandType = CommandType.Text;
            Команда.ExecuteNonQuery();
        }

        /// <summary>
        /// Splitting with StringSplitOptions.None keeps empty fields in place, so "2;G1;;7" still
        /// has Rate at index 3 and an empty OwnerId. Codes "1" and "2" are treated alike as an
        /// upsert. For example, "2;G1;P1;7" calls Update_rates with id G1, OwnerId P1, Rate 7 and
        /// this distributor.
        /// </summary>
        private void ОбработатьСтроку(string Строка, SqlCommand Команда)
        {
            string[] СтруктураСтроки = Строка.Split(new string[] { ";" }, StringSplitOptions.None);
            string кодЗаписи = СтруктураСтроки[0];

            if (кодЗаписи == "1" || кодЗаписи == "2")
            {
                Команда.CommandType = CommandType.StoredProcedure;
                Команда.CommandText = "Update_rates";
                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(СтруктураСтроки, 1)));
                Команда.Parameters.Add(new SqlParameter("OwnerId", common.ПолучитьПолеСтрока(СтруктураСтроки, 2)));
                Команда.Parameters.Add(new SqlParameter("Rate", common.ПолучитьПолеЧисло(СтруктураСтроки, 3)));
                Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                Команда.ExecuteNonQuery();

                // The same command object is reused, so the type is switched back to Text.
                // Recording the key here is what keeps the row from being zeroed by
                // ПометитьОтсутствующие.
                Команда.CommandText = "insert into #rates values(@id, @OwnerId, @Distributor)";
                Команда.CommandType = CommandType.Text;
                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(СтруктураСтроки, 1)));
                Команда.Parameters.Add(new SqlParameter("OwnerId", common.ПолучитьПолеСтрока(СтруктураСтроки, 2)));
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
                    // An unparsable date is ignored, and ДатаОбмена keeps its previous value.
                    ДатаОбмена = DateTime.Parse(common.ПолучитьПолеСтрока(СтруктураСтроки, 1));
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds a packet that starts with "#rates". On a full first packet it adds the "*;*"
        /// marker, which makes the receiving Обработать zero out unlisted rows. After
        /// ПодготовкаДанных has queued rows, the FOR XML PATH('') subquery joins all queued rows
        /// into one value. Only rows whose distributor is in Distributors with Deleted = 0 are
        /// included, and only if this device has an unsent exchange entry for them. Each row
        /// becomes "code;id;OwnerID;Rate;Distributor;+" plus a line break, with code "2" when Rate
        /// &gt; 0 and "*" otherwise.
        /// </summary>
        public override РезультатВыполнения ПолучитьДанныеДляОбмена()
        {
            
            РезультатВыполнения рез = new РезультатВыполнения();
            using (SqlConnection common_db = new SqlConnection(ConnectionString))
            {
                common_db.Open();
                SqlCommand команда = common_db.CreateCommand();
                common.УдалениеНедоЗагруженного(НаименованиеТаблицы, DeviceID, команда);
                ПодготовкаДанных(НаименованиеТаблицы, DeviceID, команда, ТолькоИзменения, НомерПакета);
                string result = "#" + НаименованиеТаблицы + Environment.NewLine;
                if (!ТолькоИзменения && НомерПакета == 1)
                {
                    result += "*;*" + Environment.NewLine;
                }
                string text =
                    @"
                    Select (SELECT 
	                     Convert(nvarchar(MAX),CASE WHEN t1.Rate > 0 THEN '2' else '*' end)+';'+
Convert(nvarchar(MAX),t1.[id])+';'+
Convert(nvarchar(MAX),t1.[OwnerID])+';'+
Convert(nvarchar(MAX),t1.[Rate])+';'+
Convert(nvarchar(MAX),t1.[Distributor])+';+" + Environment.NewLine +
                        @"' as 'data()'
                     FROM [" + НаименованиеТаблицы + @"] t1
                            INNER JOIN Distributors DD ON DD.ID = t1.[Distributor] and DD.Deleted = 0
                     inner join [exchange] t2 ON t1._id = t2._id
                                         where t2.Sent = 0 and t2.dataTable = @dataTable and t2.DeviceID = @DeviceID 
for xml path('')) ";
                команда.Parameters.Clear();
                команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
                команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));
                команда.CommandText = text;
                // The outer SELECT returns a single row. When nothing is queued its value is NULL,
                // Convert.ToString turns that into "", and the packet ends with a blank line.
                using (SqlDataReader reader = команда.ExecuteReader())
                {
                    if (reader != null && !reader.IsClosed)
                    {
                        while (reader.Read())
                        {
                            result += Convert.ToString(reader.GetValue(0));
                            result += Environment.NewLine;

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
        /// Queues rows for one device in exchange in up to four steps. On a full first packet, the
        /// Updated of existing entries for rated rows is pushed far into the past, so they count as
        /// stale. New entries are inserted for rows that have none. Stale entries are flagged Sent
        /// = 0. Finally every unsent entry is stamped with the current time, so it stops looking
        /// stale until the source row changes again.
        /// </summary>
        private void ПодготовкаДанных(string НаименованиеТаблицы, string DeviceID, SqlCommand команда, bool ТолькоИзменения, int НомерПакета)
        {
            // Type given to newly inserted entries with a positive rate; re-flagged entries get
            // "2" instead.
            string ТипЗаписи = "1";
            

            string text = "";
            if (!ТолькоИзменения && НомерПакета == 1)
            {
                text = @"
                                    Update t2
	                                    Set Updated = @ДатаНачалаВремен
                                    From exchange t2
                                    Where t2.dataTable = @DataTable
	                                    AND 
	                                    t2.DeviceID = @DeviceID
                                    AND _id in 
                    (Select _id from [" + НаименованиеТаблицы + "] Where Rate > 0)";
                команда.CommandText = text;
                команда.Parameters.Clear();
                // Any value earlier than every real Updated works here; it makes the later
                // "t2.updated < t1.updated" test match all these rows.
                команда.Parameters.Add(new SqlParameter("ДатаНачалаВремен", DateTime.Now.AddYears(-200)));
                команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));
                команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
                команда.ExecuteNonQuery();

            }

            // Batch cap per step; delta runs allow 30000 instead of 20000, and neither query
            // orders its TOP, so which rows fill a batch is left to the server.
            int РазмерПакета = 20000;
            if (ТолькоИзменения)
            {
                РазмерПакета = 30000;
            }


            text = @"INSERT INTO [exchange]
                                           ([_id]
                                           ,[Updated]
                                           ,[DeviceID]
                                           ,[Sent]
                                           ,[dataTable]
                                           ,[UpdatedOld]
                                           ,[Type])
                                    SELECT TOP " + РазмерПакета + @"
	                                 t1.[_id]
	                                ,GETDATE() AS Updated
	                                ,@DeviceID AS DeviceID
	                                ,0 AS [Sent]
	                                ,@DataTable AS [dataTable]
	                                ,null
	                                ,Case When t1.Rate > 0 Then @Type else '*' end
                                FROM [" + НаименованиеТаблицы + @"] t1
	                                Left join exchange t2 ON t1._id = t2._id 
	                                and t2.dataTable = @DataTable
	                                and t2.DeviceID = @DeviceID
	                                
                                Where t2.updated is null ";
            // In full mode, rows with Rate 0 get no new entry, so a first full packet carries only
            // positive rates.
            if (!ТолькоИзменения)
            {
                text += @" AND t1._id in 
                    (Select _id from [" + НаименованиеТаблицы + "] Where Rate > 0)";
            }

            команда.CommandText = text;

            команда.Parameters.Clear();
            команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));
            команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
            команда.Parameters.Add(new SqlParameter("Type", ТипЗаписи));
            команда.ExecuteNonQuery();

            // Re-flags entries whose source row changed after the entry's Updated, keeping the
            // previous Updated in UpdatedOld; the TOP subquery limits how many are flagged in one
            // call.
            text = @"
                                     Update t2
	                                    Set [Sent] = 0, UpdatedOld = t2.Updated, Type = (Case When t1.Rate > 0 Then '2' else '*' end)
                                    From exchange t2
                                    inner join [" + НаименованиеТаблицы + @"] t1 ON t1._id = t2._id  
                                    Where 
	                                   t2.dataTable = @DataTable
	                                    AND 
	                                    t2.DeviceID = @DeviceID
	                                    AND
	                                    t2.updated < t1.updated
                                        AND
                                    t2._id in (Select TOP " + РазмерПакета + @" t3._id from exchange t3 
                                        inner join [" + НаименованиеТаблицы + @"] t4 ON t4._id = t3._id 
                                        Where 
	                                    t3.dataTable = @DataTable
	                                    AND 
	                                    t3.DeviceID = @DeviceID
	                                    AND
	                                    t3.updated < t4.updated ";
            if (!ТолькоИзменения)
            {
                text += " AND t3._id in \r\n                    (Select _id from [" + НаименованиеТаблицы + "] Where Rate > 0)";

            }
            text += ")";
            команда.CommandText = text;
            команда.Parameters.Clear();
            команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));
            команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
            команда.ExecuteNonQuery();


            text = @"
                                    Update t2
	                                    Set Updated = GETDATE()
                                    From exchange t2
                                    Where t2.Sent = 0 AND t2.dataTable = @DataTable
	                                    AND 
	                                    t2.DeviceID = @DeviceID
                                    ";
            // Parameters from the previous step are reused, since that step also bound DeviceID
            // and dataTable.
            команда.CommandText = text;
            команда.ExecuteNonQuery();



        }

        /// <summary>
        /// Reloads settings and uses the global connection string, because this static method has
        /// no instance ConnectionString. Each row becomes a goods_price: id to good_code, OwnerId
        /// to price_code, Rate rounded to 2 places, Updated to Java milliseconds. The zero test
        /// runs after rounding, so a rate of 0.004 becomes 0 and is marked deleted. GetString needs
        /// non-null id and OwnerId values.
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
                                        ,t1.[OwnerId]
                                        ,t1.[Distributor]
                                        ,t1.[Rate]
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
                            goods_price _goods_price = new goods_price();
                            _goods_price.good_code = dr.GetString(0);
                            _goods_price.price_code = dr.GetString(1);
                            _goods_price.ws_id = ws_id;
                            _goods_price.value = Math.Round(Convert.ToDouble(dr.GetValue(3)),2);
                            _goods_price.updated = OrderStatus.getDateInMilisecondsJava(dr.GetDateTime(4));
                            if(_goods_price.value == 0)
                                _goods_price.deleted = true;
                            else
                                _goods_price.deleted = false;
                            itemList.Add(_goods_price);
                        }
                        dr.Close();

                    }
                }
                common_db.Close();
            }


            return itemList;
        }
        /// <summary>
        /// The goods_price and rates instances serve only to supply the upload table name and the
        /// source table name. The whole list for ws_id is serialized and handed to DataSender, and
        /// COMMAND_RELOAD is passed through unchanged.
        /// </summary>
        static internal void SendToCloud(string COMMAND_RELOAD, string _session, string CloudServer, string url_upload, string ws_id)
        {
            goods_price item = new goods_price();

            rates dataTable = new rates();
            List<Object> itemList = rates.getList(ws_id, dataTable.НаименованиеТаблицы);

            String data = base_object.toJSONArrayList(itemList);
            DataSender SSPrice = new DataSender(item.getTableName(), data, COMMAND_RELOAD, _session, CloudServer, url_upload, ws_id);
            SSPrice.StartAs();

        }
    }
}
