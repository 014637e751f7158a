/*
 * Synchronizes one distributor's client list between a line-based text exchange format and the SQL
 * Server clients table, in both directions. On import, Обработать decodes a windows-1251 upload
 * line by line. It upserts each record through the Update_clients procedure and records the
 * record's id in a temp table that lasts for the session. If the upload carried the "*;*" marker,
 * rows of that distributor missing from the temp table are then soft-deleted. On export,
 * ПолучитьДанныеДляОбмена turns a device's unsent exchange rows into lines of the same format,
 * while getList and SendToCloud read the distributor's whole table and pass it as JSON to the
 * cloud sender.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;

namespace Server.Данные
{
    class clients : ОбменДанными
    {
        /// <summary>
        /// Distributor whose rows are upserted and soft-deleted on import; only the two-argument
        /// constructor sets it.
        /// </summary>
        private string DistributorID;
        /// <summary>
        /// Table name used for the exchange header line, the export queries, the exchange-date
        /// update and getList.
        /// </summary>
        public string НаименованиеТаблицы = "clients";

        /// <summary>
        /// Set when an import contains a line starting with "*;*"; nothing here resets it, so once
        /// set it stays true for this instance.
        /// </summary>
        public bool ЕстьФлагОчистки = false;
        
        public clients(string DistributorID, string ConnectionString)
        {
            this.DistributorID = DistributorID;
            this.ConnectionString = ConnectionString;
        }

        /// <summary>
        /// Export constructor: it leaves DistributorID null and sets the device and whether only
        /// changes are exported, which ПолучитьДанныеДляОбмена reads.
        /// </summary>
        public clients(string ConnectionString, string DeviceID, bool ТолькоИзменения)
        {
            this.ConnectionString = ConnectionString;
            this.DeviceID = DeviceID;
            this.ТолькоИзменения = ТолькоИзменения;
        }

        public clients()
        {
        }

        /// <summary>
        /// Imports one upload and returns true once every step has run; a database error propagates
        /// as an exception rather than producing false. The temp table must be created on this same
        /// connection before any line is handled, because #clients exists only in this session and
        /// both ОбработатьСтроку and ПометитьОтсутствующие use it.
        /// </summary>
        internal bool Обработать(byte[] data)
        {
            bool r = false;

            using (SqlConnection подключение = new SqlConnection(this.ConnectionString))
            {
                подключение.Open();

                this.СоздатьВременнуюТаблицу(подключение);

                // One command object is reused for every statement below, so each step resets its
                // text, type and parameters before running.
                SqlCommand Команда = подключение.CreateCommand();



                string s = Encoding.GetEncoding("windows-1251").GetString(data);
                // Splitting on "\n" and then removing "\r" accepts both LF and CRLF uploads.
                foreach (var line in s.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var d1 = line.Replace("\r", "");

                    if (d1 == "") continue;
                    // Lines starting with '#' are headers, such as the "#clients" line that
                    // ПолучитьДанныеДляОбмена writes.
                    if (d1.Substring(0, 1) == "#") continue;
                    // The marker is only noted here; the marking itself must wait until every
                    // line's id is in the temp table.
                    if (d1.Trim().StartsWith("*;*"))
                    {
                        this.ЕстьФлагОчистки = true;
                        continue;
                    }


                    this.ОбработатьСтроку(d1, Команда);

                }

                // Example: the table holds ids A, B and C for this distributor and an upload with
                // "*;*" lists only A and C, so B is marked deleted. Without the marker, rows
                // absent from the upload are left untouched.
                if (this.ЕстьФлагОчистки)
                {
                    this.ПометитьОтсутствующие(Команда);
                }


                // ДатаОбмена holds whatever the last parsable "5" line set, otherwise the value it
                // already had.
                common.ОбновитьДатуОбмена(this.ДатаОбмена, Команда, this.НаименованиеТаблицы, this.DistributorID);


                подключение.Close();

                r = true;
    }

    return r;

        }

        /// <summary>
        /// For this distributor only, soft-deletes every clients row whose id did not appear in a
        /// "1" or "2" line of this upload, stamping Updated with the server time; matching is on id
        /// plus Distributor.
        /// </summary>
        private void ПометитьОтсутствующие(SqlCommand Команда)
        {
            string t = @"
            update cl set
                Deleted = 1, Updated = GetDate()
            From clients cl
                Left join #clients cl2 on cl2.id = cl.id and cl2.Distributor = cl.Distributor
            where cl2.id  is null AND cl.Distributor = @Distributor
            ";

            Команда.CommandText = t;
            Команда.CommandType = CommandType.Text;

            Команда.Parameters.Clear();
            Команда.Parameters.Add(new SqlParameter("Distributor", this.DistributorID));

            Команда.ExecuteNonQuery();
        }

        private void СоздатьВременнуюТаблицу(SqlConnection подключение)
        {
            using (SqlCommand Команда = подключение.CreateCommand())
            {
                Команда.CommandText = @"CREATE TABLE #clients(
	            [id] [nvarchar](50) NULL,
	            [Distributor] [nvarchar](50) NULL
                )";

                Команда.CommandType = CommandType.Text;
                Команда.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Handles one data line. Fields are split on ";" keeping empty ones, so positions stay
        /// fixed: "2;C01;Some name" gives code 2, id C01 and name "Some name". Codes 1 and 2 are
        /// treated alike, "*" lines are ignored, a "5" line carries the exchange date and any other
        /// code is skipped.
        /// </summary>
        private void ОбработатьСтроку(string Строка, SqlCommand Команда)
        {
            var o = Строка.Split(new string[] { ";" }, StringSplitOptions.None);
            string s = o[0];
            if (s == "1" || s == "2")
            {
                Команда.CommandType = System.Data.CommandType.StoredProcedure;
                Команда.CommandText = "Update_clients";
                Команда.Parameters.Clear();


                Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(o, 1)));
                Команда.Parameters.Add(new SqlParameter("Name", common.ПолучитьПолеСтрока(o, 2)));

                Команда.Parameters.Add(new SqlParameter("Distributor", this.DistributorID));
                // Rows present in the upload are always passed with Deleted false.
                Команда.Parameters.Add(new SqlParameter("Deleted", false));

                Команда.ExecuteNonQuery();

                // Recording the id here is what keeps this row out of ПометитьОтсутствующие.
                Команда.CommandText = "insert into #clients values(@id, @Distributor)";
                Команда.CommandType = CommandType.Text;
                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(o, 1)));
                Команда.Parameters.Add(new SqlParameter("Distributor", this.DistributorID));
                Команда.ExecuteNonQuery();

                return;
            }

            if (s == "*")
            {
                return;
            }

            if (s == "5")
            {
                try
                {
                    // An unparsable date is swallowed and leaves ДатаОбмена unchanged.
                    this.ДатаОбмена = DateTime.Parse(common.ПолучитьПолеСтрока(o, 1));
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds the text for the device: a "#clients" header, a "*;*" marker only for the first
        /// packet of a full exchange, then the pending rows. A live row becomes "2;C01;Some
        /// name;D1;+", while a deleted row starts with "*" instead of "2".
        /// </summary>
        public override РезультатВыполнения ПолучитьДанныеДляОбмена()
        {
            РезультатВыполнения r = new РезультатВыполнения();

            using (SqlConnection подключение = new SqlConnection(ConnectionString))
            {
                подключение.Open();

                SqlCommand Команда = подключение.CreateCommand();

                common.УдалениеНедоЗагруженного(this.НаименованиеТаблицы, this.DeviceID, Команда);
                common.ПодготовкаДанных(this.НаименованиеТаблицы, this.DeviceID, Команда, this.ТолькоИзменения, false, НомерПакета);


                var result = "#" + this.НаименованиеТаблицы + Environment.NewLine;
                // In the format Обработать reads, this marker makes rows absent from the list be
                // marked deleted, so it is written only when the full list starts.
                if (!ТолькоИзменения && НомерПакета == 1)
                {
                    result += "*;*" + Environment.NewLine;
                }

                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("dataTable", this.НаименованиеТаблицы));
                Команда.Parameters.Add(new SqlParameter("DeviceID", this.DeviceID));

                // Lists only rows whose exchange entry for this device and table is unsent, and
                // only for distributors not marked deleted. FOR XML PATH('') with the data()
                // column joins all rows into one string, so the reader sees one row; characters
                // such as & or < come back as XML entities, and under default null handling a row
                // with any NULL column becomes NULL and drops out.
                Команда.CommandText = @"
                    Select (SELECT 
	                     convert(nvarchar(MAX),CASE WHEN t1.deleted = 1 THEN '*' else '2' end)+';'+
	                    convert(nvarchar(MAX),t1.[id])+';'+
                        convert(nvarchar(MAX),t1.[Name])+';'+
                        convert(nvarchar(MAX),t1.[Distributor])+';+" + Environment.NewLine + @"' as 'data()'
                     FROM [" + this.НаименованиеТаблицы + @"] t1
                            INNER JOIN Distributors DD ON DD.ID = t1.[Distributor] and DD.Deleted = 0
                     inner join [exchange] t2 ON t1._id = t2._id
                     where t2.Sent = 0 and t2.dataTable = @dataTable and t2.DeviceID = @DeviceID ";

                Команда.CommandText += "for xml path('')) ";

                using (SqlDataReader РезультатЗапроса = Команда.ExecuteReader())
                {

                    if (РезультатЗапроса != null && !РезультатЗапроса.IsClosed)
                    {
                        while (РезультатЗапроса.Read())
                        {
                            // When no rows match, the subquery is NULL and Convert.ToString turns
                            // DBNull into an empty string, so only an empty line follows the
                            // header.
                            result += System.Convert.ToString(РезультатЗапроса.GetValue(0)) + Environment.NewLine;
                        }

                        РезультатЗапроса.Close();
                    }
                }

                r.РезультатСтрока = result;




                r.РезультатЛогика = true;
                подключение.Close();
            }

            return r;
        }

        /// <summary>
        /// Reads every row of the given table for distributor ws_id, deleted ones included, into
        /// client objects. id, Name and Updated must not be NULL, since GetString and GetDateTime
        /// throw on NULL. The Distributor column is selected but ws_id is stored instead, which the
        /// WHERE clause makes equal.
        /// </summary>
        static internal List<Object> getList(string ws_id, string НаименованиеТаблицы) {
            // Settings are refreshed first because the connection string comes from Настройки, not
            // from an instance.
            Настройки.ОбновитьНастройки();
            List<Object> r = new List<Object>();
            using (SqlConnection подключение = new SqlConnection(Настройки.СтрокаПодключения))
            {
                подключение.Open();

                SqlCommand Команда = подключение.CreateCommand();

                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("Distributor", ws_id));

                Команда.CommandText = @"
                                    SELECT 
                	                     t1.[id]
                                        ,t1.[Name]
                                        ,t1.[Distributor]
                                        ,t1.[Deleted]
                                        ,t1.[Updated]
                                     FROM [" + НаименованиеТаблицы + @"] t1
                                     where t1.[Distributor] = @Distributor ";

                using (SqlDataReader РезультатЗапроса = Команда.ExecuteReader())
                {

                    if (РезультатЗапроса != null && !РезультатЗапроса.IsClosed)
                    {
                        while (РезультатЗапроса.Read())
                        {

                            org.quanenix.objects.client o1 = new org.quanenix.objects.client();
                            o1.code = РезультатЗапроса.GetString(0);
                            o1.name = РезультатЗапроса.GetString(1);
                            o1.ws_id = ws_id;
                            o1.deleted = System.Convert.ToBoolean(РезультатЗапроса.GetValue(3));
                            o1.updated = OrderStatus.getDateInMilisecondsJava(РезультатЗапроса.GetDateTime(4));
                            r.Add(o1);
                        }

                        РезультатЗапроса.Close();
                    }

                }
                подключение.Close();
            }
            return r;
        }

        /// <summary>
        /// Sends this distributor's full client list: the rows from getList are serialized to a
        /// JSON array and handed, with the session and server details, to a DataSender started
        /// through StartAs. The same getTableName value names both the table queried and the data
        /// sent.
        /// </summary>
        static internal void SendToCloud(String COMMAND_RELOAD, String _session, String CloudServer, String url_upload, String ws_id) {
            var ob = new org.quanenix.objects.client();
            List<Object> data = getList(ws_id, ob.getTableName());
            String jsonString = org.quanenix.objects.base_object.toJSONArrayList(data);
            org.quanenix.cloud.DataSender ds = new org.quanenix.cloud.DataSender(ob.getTableName(), jsonString, COMMAND_RELOAD, _session, CloudServer, url_upload, ws_id);
            ds.StartAs();
        }
    }
}
