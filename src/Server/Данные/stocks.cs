/*
 * Loads stock quantities for one distributor from a semicolon-separated packet into SQL Server,
 * and builds the reverse packet of pending stock rows for a device plus a JSON export for a cloud
 * sender. Обработать passes each data line to ОбработатьСтроку, which calls Update_stocks and
 * records the id, owner and distributor in the #stocks temp table. On a full-reload marker,
 * ПометитьОтсутствующие zeroes every stored stock missing from #stocks. ПолучитьДанныеДляОбмена
 * first runs the local ПодготовкаДанных, which fills and refreshes the exchange table in capped
 * batches, then reads the rows that step left pending.
 */
using System;
using System.Collections.Generic;
using System.Text; 
using System.Data.SqlClient;
using System.Data;
using System.Net.Sockets;

namespace Server.Данные
{
    class stocks : ОбменДанными
    {
        /// <summary>
        /// Distributor key stamped on every stored row and used to scope the zeroing pass; it stays
        /// null when the parameterless constructor is used.
        /// </summary>
        private string DistributorID;
        /// <summary>
        /// Set by a "*;*" line and never cleared by Обработать, so it stays true for later calls on
        /// the same instance.
        /// </summary>
        public Boolean ЕстьФлагОчистки = false;
        /// <summary>
        /// Used as the "#stocks" packet header, as the exchange dataTable value and as the table
        /// name spliced into SQL text.
        /// </summary>
        public string НаименованиеТаблицы = "stocks";

        public stocks(string DistributorID, string ConnectionString)
        {
            this.DistributorID = DistributorID;
            this.ConnectionString = ConnectionString;
        }
        public stocks()
        { }

        /// <summary>
        /// Returns true or throws; false is never returned. The single command is reused for the
        /// temp table, every line and the closing steps, so each step resets CommandType and
        /// Parameters itself.
        /// </summary>
        public Boolean Обработать(byte[] data)
        {
            Boolean Результат = false;

            using (SqlConnection Подключение = new SqlConnection(this.ConnectionString))
            {
                Подключение.Open();
                SqlCommand Команда = Подключение.CreateCommand();

                // #stocks belongs to this connection's session, so it is created before any line
                // is processed and is gone once Подключение closes.
                СоздатьВременнуюТаблицу(Команда);

                String Строка = Encoding.GetEncoding("windows-1251").GetString(data);
                // Указываем разделитель строк
                String[] ПакетСтрок = Строка.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (String ТекСтрокаПакета in ПакетСтрок)
                {
                    String ТСтрока = ТекСтрокаПакета.Replace("\r", "");
                    if (ТСтрока == "")
                        continue;
                    // Skips header lines such as "#stocks"; the empty check above keeps Substring
                    // from throwing.
                    if (ТСтрока.Substring(0, 1) == "#")
                        continue;

                    //  Признак очистки
                    if (ТСтрока.Trim().StartsWith("*;*"))
                    {
                        // Only the flag is set here, so zeroing waits until every line of the
                        // packet has reached #stocks.
                        ЕстьФлагОчистки = true;
                    }
                    else
                    {
                        ОбработатьСтроку(ТСтрока, Команда);
                    }
                }

                // Only a full reload may zero missing stocks, because a partial packet lists just
                // the changed rows.
                if (ЕстьФлагОчистки == true)
                {
                    ПометитьОтсутствующие(Команда);
                }
                common.ОбновитьДатуОбмена(ДатаОбмена, Команда, НаименованиеТаблицы, DistributorID);

                Подключение.Close();
                Результат = true;
            }
            return Результат;
        }

        /// <summary>
        /// A stock row is keyed by id, OwnerId and Distributor together. Example: stored rows (A,
        /// W1), (A, W2) and (B, W1) and a full packet listing only (A, W1) set Quantity to 0 on the
        /// other two; the rows are kept, not deleted.
        /// </summary>
        private void ПометитьОтсутствующие(SqlCommand Команда)
        { 
			string updateDataExist = @"
            update cl set
                Quantity = 0, Updated = GetDate()
            From stocks cl
                Left join #stocks cl2 on cl2.id = cl.id and cl2.OwnerId = cl.OwnerId and cl2.Distributor = cl.Distributor
            where cl2.id is null AND cl.Distributor = @Distributor
            ";

            Команда.CommandText = updateDataExist; 
            Команда.CommandType = CommandType.Text;

            Команда.Parameters.Clear();
            Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
            Команда.ExecuteNonQuery();
        }

        private void СоздатьВременнуюТаблицу(SqlCommand Команда)
        {
            Команда.CommandText = 
                @"CREATE TABLE #stocks(
	            [id] [nvarchar](50) NULL,
                [OwnerId] [nvarchar](50) NULL,
	            [Distributor] [nvarchar](50) NULL                
                )";
            Команда.Parameters.Clear();
            Команда.CommandType = CommandType.Text;
            Команда.ExecuteNonQuery();
        }

        /// <summary>
        /// Splits with empty entries kept so each field keeps its position. Kinds "1" and "2" are
        /// handled alike, "5" carries the exchange date, and "*" or unknown kinds are ignored.
        /// </summary>
        private void ОбработатьСтроку(string Строка, SqlCommand Команда)
        {
            // Получение данных в массив
            String[] ДанныеСтроки = Строка.Split(new string[] { ";" }, StringSplitOptions.None);


            // Определение типа данных
            String ВидДанных = ДанныеСтроки[0];

            switch (ВидДанных)
            {
                // Обработка обычной строки
                case "1":
                case "2":
                    Команда.CommandType = CommandType.StoredProcedure;
                    Команда.CommandText = "Update_stocks";

                    Команда.Parameters.Clear();
                    Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(ДанныеСтроки, 1)));
                    Команда.Parameters.Add(new SqlParameter("OwnerId", common.ПолучитьПолеСтрока(ДанныеСтроки, 2)));
                    // Example line "2;A100;W1;12.5" gives id A100, OwnerId W1 and Quantity from
                    // field 3, which is read through ПолучитьПолеЧисло rather than as text.
                    Команда.Parameters.Add(new SqlParameter("Quantity", common.ПолучитьПолеЧисло(ДанныеСтроки, 3)));
                    Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                    Команда.ExecuteNonQuery();

                    // Records the full key of every received row so the zeroing pass can tell
                    // which stored rows the packet listed.
                    Команда.CommandText = "insert into #stocks values(@id, @OwnerId, @Distributor)";
                    Команда.CommandType = CommandType.Text;
                    Команда.Parameters.Clear();
                    Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(ДанныеСтроки, 1)));
                    Команда.Parameters.Add(new SqlParameter("OwnerId", common.ПолучитьПолеСтрока(ДанныеСтроки, 2)));
                    Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                    Команда.ExecuteNonQuery();

                    break;

                // Все остальные данные в которых не нужно корректировать id
                case "*":
                    break;

                // Дата отправки
                case "5":
                    try
                    {
                        // An unparsable date is ignored and ДатаОбмена keeps its previous value;
                        // parsing follows the current culture.
                        ДатаОбмена = DateTime.Parse(common.ПолучитьПолеСтрока(ДанныеСтроки, 1));
                    }
                    catch
                    { }
                    break;
            }
        }

        /// <summary>
        /// Builds the outgoing text: the "#stocks" header, the "*;*" marker on the first packet of
        /// a full upload, then every exchange row that ПодготовкаДанных left with Sent = 0 for
        /// DeviceID.
        /// </summary>
        public override РезультатВыполнения ПолучитьДанныеДляОбмена()
       {
            РезультатВыполнения Результат = new РезультатВыполнения();
            using (SqlConnection Подключение = new SqlConnection(this.ConnectionString))
            {
                Подключение.Open();
                SqlCommand Команда = Подключение.CreateCommand();

                //  Удаление недозагруженного                
                common.УдалениеНедоЗагруженного(НаименованиеТаблицы, DeviceID, Команда);

                //  Подготовка данных
                ПодготовкаДанных(НаименованиеТаблицы, DeviceID, Команда, ТолькоИзменения, НомерПакета);

                //  Формирование строки с данными                
                String ИтоговаяСтрока = "#" + НаименованиеТаблицы + System.Environment.NewLine;                

                // Emitting the marker only on packet 1 means a receiver running Обработать zeroes
                // missing stocks once per full upload.
                if (ТолькоИзменения == false && НомерПакета == 1)    //    Первый пакет при полной выгрузке
                    ИтоговаяСтрока = ИтоговаяСтрока + "*;*" + System.Environment.NewLine;                   

                // Rows come out as kind;id;OwnerID;Quantity;Distributor;+ with kind '2' for
                // positive quantity and '*' otherwise, so zero or negative stock carries a kind
                // that ОбработатьСтроку skips. FOR XML PATH('') with the 'data()' alias
                // concatenates all matching rows into one value, and the join drops rows of
                // deleted distributors.
                String SQLТекст = @"
                    Select (SELECT 
	                     Convert(nvarchar(MAX),CASE WHEN t1.Quantity > 0 THEN '2' else '*' end)+';'+
	                    convert(nvarchar(MAX),t1.[id])+';'+
                        convert(nvarchar(MAX),t1.[OwnerID])+';'+
                        convert(nvarchar(MAX),t1.[Quantity])+';'+
                        convert(nvarchar(MAX),t1.[Distributor])+';+"+System.Environment.NewLine +
                  @"' as 'data()'
                     FROM [" + НаименованиеТаблицы + @"] t1
                            INNER JOIN Distributors DD ON DD.ID = t1.[Distributor] and DD.Deleted = 0
                     inner join [exchange] t2 ON t1._id = t2._id
                     where t2.Sent = 0 and t2.dataTable = @dataTable and t2.DeviceID = @DeviceID ";

                SQLТекст = SQLТекст + "for xml path('')) ";


                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
                Команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));

                Команда.CommandText = SQLТекст;
                using (SqlDataReader ДанныеСтроки = Команда.ExecuteReader())
                {
                    if (ДанныеСтроки != null)
                        if (!ДанныеСтроки.IsClosed)
                        {
                            while (ДанныеСтроки.Read())
                            {

                                // With no matching rows the subquery yields NULL, and
                                // Convert.ToString turns that DBNull into an empty string.
                                ИтоговаяСтрока = ИтоговаяСтрока + Convert.ToString(ДанныеСтроки.GetValue(0)) + System.Environment.NewLine;
                            }
                            ДанныеСтроки.Close();
                        }
                }
                Результат.РезультатСтрока = ИтоговаяСтрока;
                Результат.РезультатЛогика = true;
                Подключение.Close();
            }
            return Результат;
        }

        
		/// <summary>
		/// Keeps the exchange table (one row per stock _id, device and table) in step with stocks
		/// and marks what the next packet must carry. The steps run in order on one command:
		/// backdate on a full upload, insert missing rows, flag changed rows, then stamp the
		/// flagged rows with the current time. Each insert or flag step handles at most 10000 rows
		/// per call, and later packets pick up the rest.
		/// </summary>
		private void ПодготовкаДанных(string НаименованиеТаблицы, string DeviceID, SqlCommand команда, Boolean ТолькоИзменения, int НомерПакета)
        {
            String Type = "1"; // Принудительная загрузка 
            
            String SQLТекст = "";


            // On packet 1 of a full upload, backdating Updated on existing exchange rows for
            // positive stock makes the flag step see them as older than their source row, so they
            // are sent again. Example: a stock updated an hour ago whose exchange row now holds a
            // date 200 years back passes t2.updated < t1.updated.
            if (ТолькоИзменения == false && НомерПакета == 1)
            {
                SQLТекст = @"
                                    Update t2
	                                    Set Updated = @ДатаНачалаВремен
                                    From exchange t2
                                    Where t2.dataTable = @DataTable
	                                    AND 
	                                    t2.DeviceID = @DeviceID
                                    AND _id in 
                    (Select _id from [" + НаименованиеТаблицы + @"] Where Quantity > 0)";

                команда.CommandText = SQLТекст;
                команда.Parameters.Clear();
                команда.Parameters.Add(new SqlParameter("ДатаНачалаВремен", DateTime.Now.AddYears(-200)));
                команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));
                команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
                команда.ExecuteNonQuery();
            }

            // Adds exchange rows for stock rows that have none for this device and table (the left
            // join leaves t2.updated null), with Sent 0 and Type set to @Type for positive
            // quantity or '*' otherwise; TOP 10000 caps one call.
            SQLТекст = @"INSERT INTO [exchange]
                                           ([_id]
                                           ,[Updated]
                                           ,[DeviceID]
                                           ,[Sent]
                                           ,[dataTable]
                                           ,[UpdatedOld]
                                           ,[Type])
                                    SELECT TOP 10000
	                                 t1.[_id]
	                                ,GETDATE() AS Updated
	                                ,@DeviceID AS DeviceID
	                                ,0 AS [Sent]
	                                ,@DataTable AS [dataTable]
	                                ,null
	                                ,Case When t1.Quantity > 0 Then @Type else '*' end
                                FROM [" + НаименованиеТаблицы + @"] t1
	                                Left join exchange t2 ON t1._id = t2._id 
	                                and t2.dataTable = @DataTable
	                                and t2.DeviceID = @DeviceID
	                                
                                Where t2.updated is null ";

            // A full upload queues only positive quantities, so zero stock never gets a new
            // exchange row there; a changes-only run queues every row.
            if (ТолькоИзменения == false)
            {
                SQLТекст = SQLТекст + @" AND t1._id in 
                    (Select _id from [" + НаименованиеТаблицы + @"] Where Quantity > 0)";
            }

            команда.CommandText = SQLТекст;
            команда.Parameters.Clear();
            команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));
            команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
            команда.Parameters.Add(new SqlParameter("Type", Type));
            команда.ExecuteNonQuery();

            // Flags exchange rows whose Updated is older than the stock row's Updated: sets Sent
            // to 0, keeps the previous Updated in UpdatedOld and recomputes Type. The inner TOP
            // 10000 subquery caps how many rows one call flags.
            SQLТекст = @"
                                    Update t2
	                                    Set [Sent] = 0, UpdatedOld = t2.Updated, Type = (Case When t1.Quantity > 0 Then '2' else '*' end)
                                    From exchange t2
                                    inner join [" + НаименованиеТаблицы + @"] t1 ON t1._id = t2._id 
                                    Where 
	                                    t2.dataTable = @DataTable
	                                    AND 
	                                    t2.DeviceID = @DeviceID
	                                    AND
	                                    t2.updated < t1.updated
                                        AND
                                    t2._id in (Select TOP 10000 t3._id from exchange t3 
                                        inner join [" + НаименованиеТаблицы + @"] t4 ON t4._id = t3._id 
                                        Where 
	                                    t3.dataTable = @DataTable
	                                    AND 
	                                    t3.DeviceID = @DeviceID
	                                    AND
	                                    t3.updated < t4.updated ";
            if (ТолькоИзменения == false)
            {
                SQLТекст = SQLТекст + @" AND t3._id in 
                    (Select _id from [" + НаименованиеТаблицы + @"] Where Quantity > 0)";
            }

            // Closes the IN subquery; it must come after the optional restriction above so that
            // the restriction stays inside the capped subquery.
            SQLТекст = SQLТекст + ")";


            команда.CommandText = SQLТекст;
            команда.Parameters.Clear();
            команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));
            команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
            команда.ExecuteNonQuery();

            // Stamping every pending row with the current time makes its Updated no older than its
            // stock row, so the flag step picks it again only after that stock row changes.
            SQLТекст = @"
                                    Update t2
	                                    Set Updated = GETDATE()
                                    From exchange t2
                                    Where t2.Sent = 0 AND t2.dataTable = @DataTable
	                                    AND 
	                                    t2.DeviceID = @DeviceID
                                    ";
            // Parameters are not cleared here: this statement reuses the DeviceID and dataTable
            // values added for the previous step.
            команда.CommandText = SQLТекст;
            команда.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads every stock row of one distributor using the connection string from Настройки, so
        /// no instance is needed. Columns are read by ordinal, and a NULL in id or OwnerId makes
        /// GetString throw.
        /// </summary>
        internal static List<object> getList(string ws_id, String НаименованиеТаблицы)
        {
            Настройки.ОбновитьНастройки();

            List<object> lRes = new List<object>();
            using (SqlConnection Подключение = new SqlConnection(Настройки.СтрокаПодключения))
            {
                Подключение.Open();
                SqlCommand Команда = Подключение.CreateCommand();

                String SQLТекст = @"
                                    SELECT 
                	                     t1.[id]
                                        ,t1.[OwnerId]
                                        ,t1.[Distributor]
                                        ,t1.[Quantity]
                                        ,t1.[Updated]
                                     FROM [" + НаименованиеТаблицы + @"] t1
                                     where t1.[Distributor] = @Distributor ";


                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("Distributor", ws_id));
                Команда.CommandText = SQLТекст;

                using (SqlDataReader ДанныеСтроки = Команда.ExecuteReader())
                {
                    if (ДанныеСтроки != null)
                        if (!ДанныеСтроки.IsClosed)
                        {
                            while (ДанныеСтроки.Read())
                            {
                                org.quanenix.objects.goods_stocks rec = new org.quanenix.objects.goods_stocks();
                                rec.good_code = ДанныеСтроки.GetString(0);
                                rec.storage_code = ДанныеСтроки.GetString(1);
                                rec.ws_id = ws_id;
                                // Quantity is rounded to three decimals, so 12.34567 becomes
                                // 12.346. A row counts as deleted only when the rounded value
                                // equals 0, so 0.0004 is deleted while negative values are not.
                                rec.value = Math.Round(Convert.ToDouble(ДанныеСтроки.GetValue(3)), 3);
                                rec.updated = OrderStatus.getDateInMilisecondsJava(ДанныеСтроки.GetDateTime(4));
                                rec.deleted = (rec.value == 0);

                                lRes.Add(rec);
                            }
                            ДанныеСтроки.Close();
                        }
                }
                Подключение.Close();
            }
            return lRes;
        }

        /// <summary>
        /// Sends the whole stock list of ws_id, not only changes. The table queried is the stocks
        /// instance's name, while the label passed to DataSender comes from the goods_stocks type.
        /// </summary>
        internal static void SendToCloud(string COMMAND_RELOAD, string _session, string CloudServer, string url_upload, string ws_id)
        {
            org.quanenix.objects.goods_stocks rec = new org.quanenix.objects.goods_stocks();
            // Created only to read НаименованиеТаблицы; no connection is opened through it.
            stocks _stocks = new stocks();
            List<object> _fullSendList = getList(ws_id, _stocks.НаименованиеТаблицы);
            string _packet = org.quanenix.objects.base_object.toJSONArrayList(_fullSendList);

            org.quanenix.cloud.DataSender _Sender = new org.quanenix.cloud.DataSender(rec.getTableName(), _packet, COMMAND_RELOAD, _session, CloudServer, url_upload, ws_id);
            _Sender.StartAs();
        }
    }
}
