/*
 * Imports one distributor's status list from a windows-1251 text payload into the Statuses table,
 * exports pending status rows as text for a device, and reads a distributor's rows for upload to
 * the cloud. Обработать opens one connection and creates the session temp table #Statuses. For
 * each data line it calls ОбработатьСтроку, which upserts through the Update_statuses procedure
 * and records the id in the temp table. A "*;*" line makes Обработать mark as deleted every row of
 * the distributor that is absent from the temp table, so that line only fits a payload carrying
 * the full list. ПолучитьДанныеДляОбмена writes the same field order that ОбработатьСтроку reads,
 * with "*" in front of deleted rows.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using org.quanenix.objects;
using org.quanenix.cloud;

namespace Server.Данные
{
    /// <summary>
    /// ConnectionString, DeviceID, ТолькоИзменения, НомерПакета and ДатаОбмена are not declared
    /// here and come from ОбменДанными.
    /// </summary>
    class statuses:ОбменДанными
    {
        private string DistributorID;
        /// <summary>
        /// Constructor for importing: DistributorID is written into every upserted row and scopes
        /// the deletion marking, while the distributor field carried in exported lines is not read
        /// on import.
        /// </summary>
        public statuses(String DistributorID, string ConnectionString)
        {
            this.DistributorID = DistributorID;
            this.ConnectionString = ConnectionString;
        }

        /// <summary>
        /// Set by Обработать when the payload contains a "*;*" line; it decides whether rows
        /// missing from the payload are marked deleted.
        /// </summary>
        public bool ЕстьФлагОчистки = false;
        /// <summary>
        /// Constructor for exporting: DeviceID selects the exchange rows to send, and
        /// ТолькоИзменения set to false on package 1 adds the "*;*" full-list marker.
        /// </summary>
        public statuses(string ConnectionString, string DeviceID, bool ТолькоИзменения)
        {
            this.ConnectionString = ConnectionString;
            this.DeviceID = DeviceID;
            this.ТолькоИзменения = ТолькоИзменения;
        }

        /// <summary>
        /// SendToCloud uses this constructor just to read НаименованиеТаблицы.
        /// </summary>
        public statuses()
        {
        }

        /// <summary>
        /// Name of the base table; the temp table is "#" plus this name, and the same value is
        /// passed as the dataTable parameter and to the common helpers.
        /// </summary>
        public string НаименованиеТаблицы = "Statuses";
        /// <summary>
        /// Returns true once all lines are applied and the exchange date is updated; a failing SQL
        /// call or a non-numeric IsError/IsBlock field throws out of the method instead of
        /// returning false.
        /// </summary>
        public bool Обработать(byte[] data)
        {
            bool результат = false;
            using (SqlConnection подключение = new SqlConnection(this.ConnectionString))
            {
                подключение.Open();
                // The temp table belongs to this connection's session, so it must be created here,
                // before any line is processed, and the same connection must be used later by
                // ПометитьОтсутствующие.
                СоздатьВременнуюТаблицу(подключение);
                // One command object is reused for every statement; each user resets CommandText,
                // CommandType and Parameters before executing.
                var Команда = подключение.CreateCommand();
                // RemoveEmptyEntries drops empty pieces between "\n" breaks; a line holding only
                // "\r" survives the split and becomes empty after the replace, which the next
                // check skips.
                var Строка = System.Text.Encoding.GetEncoding("windows-1251").GetString(data);
                foreach (var x in Строка.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var Строка_ = x.Replace("\r", "");
                    // Empty lines and lines starting with "#", such as the "#Statuses" header
                    // written by ПолучитьДанныеДляОбмена, are ignored; the empty check must come
                    // first because Substring(0, 1) throws on an empty string.
                    if ((Строка_ == "") || (Строка_.Substring(0, 1) == "#"))
                    {

                    }
                    else
                    {
                        // The marker is only noted here; marking waits until every line is in the
                        // temp table, otherwise rows listed after the marker would not yet be
                        // present when the marking runs.
                        if (Строка_.Trim().StartsWith("*;*"))
                        {
                            ЕстьФлагОчистки = true;
                        }
                        else
                        {
                            ОбработатьСтроку(Строка_, Команда);
                        }
                    }
                }
                if (ЕстьФлагОчистки)
                {
                    ПометитьОтсутствующие(Команда);
                }
                // Runs whether or not the marker was present; ДатаОбмена holds the date from the
                // last parseable "5" line, or the value it had before.
                common.ОбновитьДатуОбмена(ДатаОбмена, Команда, НаименованиеТаблицы, DistributorID);
                подключение.Close();
                результат = true;
            }
            return результат;
        }

        /// <summary>
        /// Sets Deleted = 1 and Updated to the server time on every row of this distributor whose
        /// id has no match in the temp table. Example: the table holds ids A, B and C and the
        /// payload lists A and C; the left join leaves B without a partner, so only B is marked.
        /// </summary>
        private void ПометитьОтсутствующие(SqlCommand Команда)
        {
            var Запрос = @"
            update cl set
                Deleted = 1, Updated = GetDate()
            From " + НаименованиеТаблицы + @" cl
                Left join #" + НаименованиеТаблицы + @" cl2 on cl2.id = cl.id and cl2.Distributor = cl.Distributor
            where cl2.id  is null AND cl.Distributor = @Distributor
            ";
            Команда.CommandText = Запрос;
            Команда.CommandType = System.Data.CommandType.Text;
            Команда.Parameters.Clear();
            Команда.Parameters.Add(new System.Data.SqlClient.SqlParameter("Distributor", DistributorID));
            Команда.ExecuteNonQuery();
        }

        /// <summary>
        /// Columns id and Distributor mirror the join keys used by ПометитьОтсутствующие; as a
        /// local temp table it is visible only on this connection.
        /// </summary>
        private void СоздатьВременнуюТаблицу(SqlConnection подключение)
        {
            using (var Команда = подключение.CreateCommand())
            {
                Команда.CommandText = @"CREATE TABLE #" + НаименованиеТаблицы + @"(
	            [id] [nvarchar](50) NULL,
	            [Distributor] [nvarchar](50) NULL
                )";
                Команда.CommandType = System.Data.CommandType.Text;
                Команда.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Fields are split on ";" with no quoting, so a Name containing ";" shifts the later
        /// fields. For prefix "1" or "2", a line like "2;15;Shipped;0;1" passes id "15", Name
        /// "Shipped", IsError 0, IsBlock 1 and Deleted false to the procedure.
        /// </summary>
        private void ОбработатьСтроку(string Строка, SqlCommand Команда)
        {
            var Строка_ = Строка;
            var Массив = Строка_.Split(new string[] { ";" }, StringSplitOptions.None);
            string Префикс = Массив[0];
            if ((Префикс == "1") || (Префикс == "2"))
            {
                Команда.CommandType = System.Data.CommandType.StoredProcedure;
                Команда.CommandText = "Update_statuses";
                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(Массив, 1)));
                Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                Команда.Parameters.Add(new SqlParameter("Name", common.ПолучитьПолеСтрока(Массив, 2)));
                Команда.Parameters.Add(new SqlParameter("IsError", System.Convert.ToInt32(common.ПолучитьПолеСтрока(Массив, 3))));
                Команда.Parameters.Add(new SqlParameter("IsBlock", System.Convert.ToInt32(common.ПолучитьПолеСтрока(Массив, 4))));
                Команда.Parameters.Add(new SqlParameter("Deleted", false));
                Команда.ExecuteNonQuery();

                // The same id goes into the temp table so a later marking pass treats it as
                // present; the parameters are rebuilt because this statement takes only id and
                // Distributor.
                Команда.CommandText = "insert into #" + НаименованиеТаблицы + " values(@id, @Distributor)";
                Команда.CommandType = System.Data.CommandType.Text;
                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(Массив, 1)));
                Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                Команда.ExecuteNonQuery();
                return;
            };
            // Lines for deleted rows, exported with a "*" prefix, are skipped on import.
            if (Префикс == "*")
            {
                return;
            }
            // A "5" line carries the exchange date in field 1; if it cannot be parsed the
            // exception is swallowed and ДатаОбмена keeps its value. Lines with any other prefix
            // are ignored.
            if (Префикс == "5")
            {
                try
                {
                    ДатаОбмена = DateTime.Parse(common.ПолучитьПолеСтрока(Массив, 1));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds the text sent to a device: the "#Statuses" header line, an optional "*;*" marker,
        /// then the pending rows. The two common helpers run first on the same command, with this
        /// table, DeviceID, ТолькоИзменения and НомерПакета.
        /// </summary>
        public override РезультатВыполнения ПолучитьДанныеДляОбмена()
        {
            РезультатВыполнения результат = new РезультатВыполнения();
            using (SqlConnection подключение = new SqlConnection(ConnectionString))
            {
                подключение.Open();
                System.Data.SqlClient.SqlCommand Команда = подключение.CreateCommand();

                common.УдалениеНедоЗагруженного(НаименованиеТаблицы, DeviceID, Команда);
                common.ПодготовкаДанных(НаименованиеТаблицы, DeviceID, Команда, ТолькоИзменения, false, НомерПакета);
                string ТекстДанных = "#" + НаименованиеТаблицы + System.Environment.NewLine;
                //Добавить преамбулу
                if (!ТолькоИзменения && НомерПакета == 1)
                {
                    // The marker goes only into the first package of a full export, so the
                    // receiving Обработать marks every row missing from the full list as deleted.
                    ТекстДанных += "*;*" + System.Environment.NewLine;
                }

                // Each selected row becomes prefix;id;Name;IsError;IsBlock;Distributor followed by
                // ";+" and a line break, with prefix "*" for deleted rows and "2" otherwise; a
                // live row 15, "Shipped", 0, 1, D1 gives "2;15;Shipped;0;1;D1;+". Only rows whose
                // distributor exists and is not deleted, and whose exchange entry for this table
                // and device is unsent, are included.
                var Запрос1 = @"
                    Select (SELECT 
	                    convert(nvarchar(MAX),CASE WHEN t1.deleted = 1 THEN '*' else '2' end)+';'+
	                    convert(nvarchar(MAX),t1.[id])+';'+
                        convert(nvarchar(MAX),t1.[Name])+';'+
                        convert(nvarchar(MAX),t1.[IsError])+';'+
                        convert(nvarchar(MAX),t1.[IsBlock])+';'+
                        convert(nvarchar(MAX),t1.[Distributor])+';+" + System.Environment.NewLine + @"' as 'data()'
                     FROM [" + НаименованиеТаблицы + @"] t1
                            INNER JOIN Distributors DD ON DD.ID = t1.[Distributor] and DD.Deleted = 0
                     inner join [exchange] t2 ON t1._id = t2._id
                     where t2.Sent = 0 and t2.dataTable = @dataTable and t2.DeviceID = @DeviceID ";
                // FOR XML PATH('') inside the scalar subquery concatenates all row strings into
                // one value, so the reader normally returns a single row.
                Запрос1 += "for xml path('')) ";
                Команда.Parameters.Clear();
                Команда.Parameters.Add(new System.Data.SqlClient.SqlParameter("dataTable", НаименованиеТаблицы));
                Команда.Parameters.Add(new System.Data.SqlClient.SqlParameter("DeviceID", DeviceID));

                Команда.CommandText = Запрос1;
                using (System.Data.SqlClient.SqlDataReader читатель = Команда.ExecuteReader())
                {
                    if ((читатель != null) && !читатель.IsClosed)
                    {
                        while (читатель.Read())
                        {
                            // With no pending rows the subquery yields NULL, which
                            // Convert.ToString turns into an empty string, leaving only a line
                            // break after the header.
                            ТекстДанных += System.Convert.ToString(читатель.GetValue(0)) + System.Environment.NewLine;
                        }
                        читатель.Close();
                    }
                }
                результат.РезультатСтрока = ТекстДанных;
                результат.РезультатЛогика = true;
                
                подключение.Close();
            }
            return результат;
        }

        /// <summary>
        /// Returns one statuse object per row of the given table for distributor ws_id, using the
        /// connection string from Настройки after refreshing settings. ws_id is copied into each
        /// object instead of reading the Distributor column, and a NULL id or Name makes GetString
        /// throw.
        /// </summary>
        internal static List<Object> getList(string ws_id,string НаименованиеТаблицы)
        {
            Настройки.ОбновитьНастройки();
            List<Object> l = new List<object>();
            using (System.Data.SqlClient.SqlConnection подключение = new System.Data.SqlClient.SqlConnection(Настройки.СтрокаПодключения))
            {
                подключение.Open();
                System.Data.SqlClient.SqlCommand Команда = подключение.CreateCommand();

                var Запрос1 = @"
                                    SELECT 
                	                     t1.[id]
                                        ,t1.[Name]
                                        ,t1.[Distributor]
                                        ,t1.[Deleted]
                                        ,t1.[Updated]
                                        ,t1.[IsError]
                                        ,t1.[IsBlock]
                                     FROM [" + НаименованиеТаблицы + @"] t1
                                     where t1.[Distributor] = @Distributor ";
                Команда.Parameters.Clear();
                Команда.Parameters.Add(new System.Data.SqlClient.SqlParameter("Distributor", ws_id));

                Команда.CommandText = Запрос1;
                using (System.Data.SqlClient.SqlDataReader читатель = Команда.ExecuteReader())
                {
                    if ((читатель != null) && !читатель.IsClosed)
                    {
                        while (читатель.Read())
                        {
                            statuse rr = new statuse();
                            rr.code = читатель.GetString(0);
                            rr.name = читатель.GetString(1);
                            rr.ws_id = ws_id;
                            rr.deleted = Convert.ToBoolean(читатель.GetValue(3));
                            // Updated goes through OrderStatus.getDateInMilisecondsJava; Deleted,
                            // IsError and IsBlock pass through Convert.ToBoolean, so 0 and 1
                            // become false and true.
                            rr.updated = OrderStatus.getDateInMilisecondsJava(читатель.GetDateTime(4));
                            rr.is_error = Convert.ToBoolean(читатель.GetValue(5));
                            rr.is_block = Convert.ToBoolean(читатель.GetValue(6));
                            l.Add(rr);
                        }
                        читатель.Close();
                    }
                }
                подключение.Close();
            }
            return l;     
        }

        /// <summary>
        /// Collects the distributor's rows, serializes them with statuse.toJSONArrayList, and hands
        /// the JSON, the table name from getTableName and the session and server values to a
        /// DataSender started with StartAs.
        /// </summary>
        internal static void SendToCloud(String COMMAND_RELOAD, String _session, String CloudServer, String url_upload, String ws_id)
        {
            org.quanenix.objects.statuse m = new org.quanenix.objects.statuse();
            // This instance exists to supply НаименованиеТаблицы ("Statuses").
            Server.Данные.statuses bi = new Server.Данные.statuses();
            var l = getList(ws_id, bi.НаименованиеТаблицы);
            String json = org.quanenix.objects.statuse.toJSONArrayList(l);
            DataSender da = new DataSender(m.getTableName(), json, COMMAND_RELOAD, _session, CloudServer, url_upload, ws_id);
            da.StartAs();
        }
    }
}
