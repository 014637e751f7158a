/*
 * Synchronises the manufacturers table for one distributor in both directions. Обработать decodes
 * an uploaded text file, upserts each data row through the Update_manufacturers procedure and
 * records every received id in a session temp table. When the file carries a '*;*' marker, it also
 * flags as deleted the distributor's rows that were not received. ПолучитьДанныеДляОбмена builds
 * the outgoing text for a device from rows still unsent in the exchange table, in the same
 * ';'-separated format and with the same marker on a full first packet. getList and SendToCloud
 * read the distributor's rows into manufacturer objects and pass them on as JSON.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using org.quanenix.objects;
using System.Collections.Generic;
using org.quanenix.cloud;

namespace Server.Данные
{
    class manufacturers : ОбменДанными
    {
        /// <summary>
        /// Distributor key written into every upserted row; it also scopes the temp table rows and
        /// the deletion pass.
        /// </summary>
        string DistributorID;

        /// <summary>
        /// Set when Обработать meets a '*;*' line. The deletion pass runs only after the whole file
        /// has been read, so the marker may appear anywhere in the file.
        /// </summary>
        public bool ЕстьФлагОчистки;



        /// <summary>
        /// Serves as the exchange-table key, the header line of outgoing text and the table name
        /// spliced into the SQL text.
        /// </summary>
        public string НаименованиеТаблицы = "manufacturers";
        public manufacturers(string DistributorID, string ConnectionString)
        {
            this.DistributorID = DistributorID;
            this.ConnectionString = ConnectionString;
        }

        /// <summary>
        /// Leaves DistributorID unset and does not touch ConnectionString.
        /// </summary>
        public manufacturers()
        {

        }

        public bool Обработать(byte[] data)
        {
            bool Результат = false;
            using (SqlConnection cnn = new SqlConnection(ConnectionString))
            {
                cnn.Open();
                // The temp table must exist before any row is processed, because ОбработатьСтроку
                // inserts into it. As a local # table it lives only in this connection's session,
                // so every command here must come from cnn.
                СоздатьВременнуюТаблицу(cnn);
                SqlCommand Команда = cnn.CreateCommand();
                // Bytes are always read as windows-1251. Lines are split on \n, and \r is stripped
                // below, so both CRLF and LF files work.
                string Строка = System.Text.Encoding.GetEncoding("windows-1251").GetString(data);

                string[] СтрокиТЧ = Строка.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string item in СтрокиТЧ)
                {
                    string tmpStr = item.Replace("\r", "");
                    if (tmpStr == "") continue;
                    // Lines starting with '#' are headers, such as the '#manufacturers' line that
                    // ПолучитьДанныеДляОбмена writes.
                    if (tmpStr.Substring(0, 1) == "#") continue;
                    // The marker is matched after Trim, so leading spaces are allowed. The marker
                    // line itself never reaches ОбработатьСтроку.
                    if (tmpStr.Trim().StartsWith("*;*")) { ЕстьФлагОчистки = true; }
                    else
                        ОбработатьСтроку(tmpStr, Команда);
                }

                // Runs only after every row has been inserted into #manufacturers, because any id
                // not yet there would be marked deleted.
                if (ЕстьФлагОчистки)
                {
                    ПометитьОтсутствующие(Команда);
                }
                // ДатаОбмена holds the value from the last parsable type-5 row, or its earlier
                // value if there was none.
                common.ОбновитьДатуОбмена(ДатаОбмена, Команда, НаименованиеТаблицы, DistributorID);
                cnn.Close();
                Результат = true;
            }
            return Результат;
        }


        /// <summary>
        /// Пометить как удаленные отсутствующие в выхрузке данные
        /// </summary>
        /// <param name="Команда"></param>
        private void ПометитьОтсутствующие(SqlCommand Команда)
        {
            // Anti-join: rows of this distributor with no matching id in the temp table get
            // Deleted = 1 and a fresh Updated time. Example: the table holds A, B and C and the
            // file sent A and C, so only B is marked.
            string Текст = @"
            update cl set
                Deleted = 1, Updated = GetDate()
            From manufacturers cl
                Left join #manufacturers cl2 on cl2.id = cl.id and cl2.Distributor = cl.Distributor
            where cl2.id  is null AND cl.Distributor = @Distributor
            ";
            Команда.CommandText = Текст;
            Команда.CommandType = System.Data.CommandType.Text;
            // The command is shared with ОбработатьСтроку, so the parameters left by the last row
            // must be cleared first.
            Команда.Parameters.Clear();
            Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
            Команда.ExecuteNonQuery();
        }
        private void СоздатьВременнуюТаблицу(SqlConnection подключение)
        {
            using (SqlCommand Команда = подключение.CreateCommand())
            {
                // Both columns are nullable and have no key, so a duplicate id in the file just
                // adds a second temp row.
                Команда.CommandText = @"CREATE TABLE #manufacturers(
	            [id] [nvarchar](50) NULL,
	            [Distributor] [nvarchar](50) NULL
                )";
                Команда.CommandType = System.Data.CommandType.Text;
                Команда.ExecuteNonQuery();
            }
        }

        private void ОбработатьСтроку(string Строка, SqlCommand Команда)
        {
            // Empty fields are kept, so positions stay fixed: field 0 is the row type, 1 the id
            // and 2 the name.
            string[] Поля = Строка.Split(new[] { ";" }, StringSplitOptions.None);
            string ТипЗначения = Поля[0];
            switch (ТипЗначения)
            {
                // Types 1 and 2 are handled the same way, and the procedure is always passed
                // Deleted = false.
                case "1":
                case "2":
                        Команда.CommandType = System.Data.CommandType.StoredProcedure;
                        Команда.CommandText = "Update_manufacturers";
                        Команда.Parameters.Clear();
                        Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(Поля, 1)));
                        Команда.Parameters.Add(new SqlParameter("Name", common.ПолучитьПолеСтрока(Поля, 2)));
                        Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                        Команда.Parameters.Add(new SqlParameter("Deleted",false));
                        Команда.ExecuteNonQuery();

                        // Recording the id here is what keeps the row from being marked by
                        // ПометитьОтсутствующие when the file has a clear marker.
                        Команда.CommandText = "insert into #manufacturers values" + "(@id, @Distributor)";
                        Команда.CommandType = System.Data.CommandType.Text;
                        Команда.Parameters.Clear();
                        Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(Поля, 1)));
                        Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                        Команда.ExecuteNonQuery();

                        break;
                // '*' rows, which ПолучитьДанныеДляОбмена writes for deleted records, are ignored
                // on input, as is any unknown type.
                case "*":
                               break;
                case "5":
                    try
                    {
                        // A value that DateTime.Parse rejects leaves the previous exchange date in
                        // place.
                        ДатаОбмена = DateTime.Parse(common.ПолучитьПолеСтрока(Поля, 1));
                    }
                    catch { }
                    break;
                default:
                    break;
            }
        }


        public override РезультатВыполнения ПолучитьДанныеДляОбмена()
        {
            РезультатВыполнения Результат = new РезультатВыполнения();
            using (SqlConnection cnn = new SqlConnection(ConnectionString))
            {
                cnn.Open();
                SqlCommand Команда = cnn.CreateCommand();

                // Both common calls run on the same command before the select, which reads the
                // exchange rows for this table and device.
                common.УдалениеНедоЗагруженного(НаименованиеТаблицы, DeviceID, Команда);
                common.ПодготовкаДанных(НаименованиеТаблицы, DeviceID, Команда, ТолькоИзменения, false, this.НомерПакета);

                string СтрокаДанных = "#" + НаименованиеТаблицы + Environment.NewLine;
                // Added only for a full export's first packet. It is the same marker that
                // Обработать treats as a request to mark missing rows deleted.
                if (!ТолькоИзменения && this.НомерПакета == 1) СтрокаДанных = СтрокаДанных + "*;*" + Environment.NewLine;

                // Each row becomes 'type;id;Name;Distributor;+' plus a line break, with type '*'
                // for deleted rows and '2' otherwise. For example, a live row with id M1, Name
                // Steel and Distributor D7 gives '2;M1;Steel;D7;+'. Only unsent exchange rows
                // whose distributor exists and is not deleted are included.
                string Текст = @"
                    Select (SELECT " +
                     @"
	                     convert(nvarchar(MAX),CASE WHEN t1.deleted = 1 THEN '*' else '2' end)+';'+
	                    convert(nvarchar(MAX),t1.[id])+';'+
                        convert(nvarchar(MAX),t1.[Name])+';'+
                        convert(nvarchar(MAX),t1.[Distributor])+';+" + Environment.NewLine + @"' as 'data()'
                     FROM [" + НаименованиеТаблицы + @"] t1
                            INNER JOIN Distributors DD ON DD.ID = t1.[Distributor] and DD.Deleted = 0
                     inner join [exchange] t2 ON t1._id = t2._id
                     where t2.Sent = 0 and t2.dataTable = @dataTable and t2.DeviceID = @DeviceID ";

                Текст = Текст + "for xml path('')) ";

                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
                Команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));
                Команда.CommandText = Текст;
                using (SqlDataReader rdr = Команда.ExecuteReader())
                {
                    if (rdr != null && !rdr.IsClosed)
                    {
                        while (rdr.Read())
                        {
                            // for xml path('') aggregates everything into one row, so this
                            // normally appends the whole body once.
                            СтрокаДанных = СтрокаДанных + Convert.ToString(rdr.GetValue(0)) + Environment.NewLine;
                        }
                        rdr.Close();
                    }
                }
                Результат.РезультатСтрока = СтрокаДанных;
                Результат.РезультатЛогика = true;
                cnn.Close();
            }

            return Результат;
        }




      /// <summary>
      /// Returns every row of the distributor from the given table, deleted ones included.
      /// Настройки is refreshed first so the current connection string is used.
      /// </summary>
      internal static List<Object> getList(string ws_id, string НаименованиеТаблицы)
        {

            Настройки.ОбновитьНастройки();

            List<Object> Result = new List<Object>();

            using (SqlConnection cnn = new SqlConnection(Настройки.СтрокаПодключения))
            {
                cnn.Open();
                SqlCommand Команда = cnn.CreateCommand();
                

                string Текст = @"
                                    SELECT " +
                     @"
	                     t1.[id]
                        ,t1.[Name]
                        ,t1.[Distributor]
                        ,t1.[Deleted]
                        ,t1.[Updated]
                     FROM [" + НаименованиеТаблицы + @"] t1" +
           @"        where t1.[Distributor] = @Distributor ";

                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("Distributor", ws_id));
                Команда.CommandText = Текст;
                using (SqlDataReader rdr = Команда.ExecuteReader())
                {
                    if (rdr != null && !rdr.IsClosed)
                    {
                        while (rdr.Read())
                        {
                            manufacturer data = new manufacturer();
                            // id and Name are read with GetString, which throws on a NULL value.
                            data.code = rdr.GetString(0);
                            data.name = rdr.GetString(1);
                            data.ws_id = ws_id;
                            // Convert.ToBoolean accepts either a bit or an integer value here.
                            data.deleted = Convert.ToBoolean(rdr.GetValue(3));

                            data.updated = OrderStatus.getDateInMilisecondsJava(rdr.GetDateTime(4));
                            Result.Add(data);
                        }
                        rdr.Close();
                    }
                }

                cnn.Close();
            }

            return Result;
        }

        internal static void SendToCloud(String COMMAND_RELOAD, String _session, string CloudServer, string url_upload, string ws_id)
        {
            manufacturer manu = new manufacturer();
           
            // The table name comes from the manufacturer object, not from НаименованиеТаблицы.
            List<Object> result = getList(ws_id, manu.getTableName());


            
            String json = base_object.toJSONArrayList(result);

            // The JSON list, session and server settings go to DataSender together with
            // COMMAND_RELOAD, and StartAs starts the send.
            DataSender dataSender = new DataSender(manu.getTableName(), json, COMMAND_RELOAD, _session, CloudServer, url_upload, ws_id);
            dataSender.StartAs();
        }
    }
}
