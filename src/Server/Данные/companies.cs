/*
 * Imports exchange text into one SQL table for one distributor and builds the outgoing text for a
 * device. Обработать decodes the bytes, upserts each data row through the stored procedure
 * Update_<table> and records its id in a temporary table. When the text contains the "*;*" flag,
 * it then marks the distributor's rows that were missing from the text as deleted.
 * ПолучитьДанныеДляОбмена does the reverse: it writes rows as "2" or "*" records after a
 * "#<table>" header, which Обработать skips on import. Subclasses change only НаименованиеТаблицы
 * and ДополнительныеПоля, and each hides the static getList/SendToCloud so it uploads its own
 * cloud object type.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using org.quanenix.objects;
using System.Collections.Generic;
using org.quanenix.cloud;

namespace Server.Данные
{
    /// <summary>
    /// Компании (id;Name). Склады (storages) и адреса (addresses) наследуют обработку.
    /// </summary>
    class companies : ОбменДанными
    {
        protected string DistributorID;

        /// <summary>
        /// Stays true once a "*;*" line has been seen. Nothing in this class resets it, so reusing
        /// one instance for a second Обработать call keeps it set.
        /// </summary>
        public bool ЕстьФлагОчистки;

        /// <summary>
        /// Used to build the table name, the temp table #&lt;name&gt;, the procedure
        /// Update_&lt;name&gt; and the dataTable filter, all by string concatenation.
        /// </summary>
        public string НаименованиеТаблицы = "companies";
        /// <summary>
        /// Поля таблицы после id;Name: в строках обмена, в Update_&lt;таблица&gt; и в getList
        /// </summary>
        protected string[] ДополнительныеПоля = new string[0];
        public companies(string DistributorID, string ConnectionString)
        {
            this.DistributorID = DistributorID;
            this.ConnectionString = ConnectionString;
        }

        public companies()
        {

        }

        /// <summary>
        /// Returns true once every line is processed. No exception is caught here, so a failing SQL
        /// step throws instead of returning false.
        /// </summary>
        public bool Обработать(byte[] data)
        {
            bool Результат = false;
            using (SqlConnection cnn = new SqlConnection(ConnectionString))
            {
                cnn.Open();
                // The # temp table belongs to this connection, so it must be created before any
                // row is handled and read by ПометитьОтсутствующие before cnn closes.
                СоздатьВременнуюТаблицу(cnn);
                SqlCommand Команда = cnn.CreateCommand();
                // The input is treated as windows-1251 text, whatever encoding the sender used.
                string Строка = System.Text.Encoding.GetEncoding("windows-1251").GetString(data);

                string[] СтрокиТЧ = Строка.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string item in СтрокиТЧ)
                {
                    // Removing "\r" lets CRLF and LF files split the same way; a line that held
                    // only "\r" becomes empty and is skipped.
                    string tmpStr = item.Replace("\r", "");
                    if (tmpStr == "") continue;
                    // Lines starting with # are skipped, which includes the "#<table>" header
                    // written by ПолучитьДанныеДляOбмена.
                    if (tmpStr.Substring(0, 1) == "#") continue;
                    // The flag only records the request; the marking waits until after the loop so
                    // the temp table holds every id from the text first.
                    if (tmpStr.Trim().StartsWith("*;*")) { ЕстьФлагОчистки = true; }
                    else
                        ОбработатьСтроку(tmpStr, Команда);
                }

                if (ЕстьФлагОчистки)
                {
                    // For example, if the table holds A, B and C for this distributor and a "*;*"
                    // text lists only A and C, B gets Deleted = 1.
                    ПометитьОтсутствующие(Команда);
                }
                common.ОбновитьДатуОбмена(ДатаОбмена, Команда, НаименованиеТаблицы, DistributorID);
                cnn.Close();
                Результат = true;
            }
            return Результат;
        }

        /// <summary>
        /// Пометить как удаленные отсутствующие в выгрузке данные
        /// </summary>
        private void ПометитьОтсутствующие(SqlCommand Команда)
        {
            // A left join against the temp table finds this distributor's rows with no matching
            // id. They are marked deleted and stamped with the server time, not removed.
            string Текст = @"
            update cl set
                Deleted = 1, Updated = GetDate()
            From [" + НаименованиеТаблицы + @"] cl
                Left join #" + НаименованиеТаблицы + @" cl2 on cl2.id = cl.id and cl2.Distributor = cl.Distributor
            where cl2.id  is null AND cl.Distributor = @Distributor
            ";
            Команда.CommandText = Текст;
            Команда.CommandType = System.Data.CommandType.Text;
            Команда.Parameters.Clear();
            Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
            Команда.ExecuteNonQuery();
        }

        private void СоздатьВременнуюТаблицу(SqlConnection подключение)
        {
            using (SqlCommand Команда = подключение.CreateCommand())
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
        /// Record type 1 or 2 upserts a row, type 5 carries the exchange date, and any other type,
        /// including the "*" records this class writes for deleted rows, is ignored.
        /// </summary>
        private void ОбработатьСтроку(string Строка, SqlCommand Команда)
        {
            string[] Поля = Строка.Split(new[] { ";" }, StringSplitOptions.None);
            switch (Поля[0])
            {
                case "1":
                case "2":
                    // One SqlCommand serves every line and switches between procedure and text, so
                    // its parameters are cleared before each use.
                    Команда.CommandType = System.Data.CommandType.StoredProcedure;
                    Команда.CommandText = "Update_" + НаименованиеТаблицы;
                    Команда.Parameters.Clear();
                    Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(Поля, 1)));
                    Команда.Parameters.Add(new SqlParameter("Name", common.ПолучитьПолеСтрока(Поля, 2)));
                    // Fields from index 3 onward map to ДополнительныеПоля in order. For
                    // addresses, "2;A1;Shop;C1;Main st;P1" gives id=A1, Name=Shop, Client=C1,
                    // Address=Main st, IndividualPrice=P1.
                    for (int i = 0; i < ДополнительныеПоля.Length; i++)
                        Команда.Parameters.Add(new SqlParameter(ДополнительныеПоля[i], common.ПолучитьПолеСтрока(Поля, 3 + i)));
                    Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                    // An upserted row is always sent as not deleted, so a row listed again comes
                    // back after an earlier "*;*" pass marked it.
                    Команда.Parameters.Add(new SqlParameter("Deleted", false));
                    Команда.ExecuteNonQuery();

                    // The id is recorded for every type 1 or 2 line, so ПометитьОтсутствующие sees
                    // it as present.
                    Команда.CommandText = "insert into #" + НаименованиеТаблицы + " values(@id, @Distributor)";
                    Команда.CommandType = System.Data.CommandType.Text;
                    Команда.Parameters.Clear();
                    Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(Поля, 1)));
                    Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                    Команда.ExecuteNonQuery();
                    break;
                case "5":
                    try
                    {
                        // A date that fails to parse is swallowed and leaves ДатаОбмена as it was.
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

                common.УдалениеНедоЗагруженного(НаименованиеТаблицы, DeviceID, Команда);
                common.ПодготовкаДанных(НаименованиеТаблицы, DeviceID, Команда, ТолькоИзменения, false, this.НомерПакета);

                string СтрокаДанных = "#" + НаименованиеТаблицы + Environment.NewLine;
                // The "*;*" marker goes out only for a full export and only in packet 1. A
                // receiver running Обработать then marks everything not sent as deleted.
                if (!ТолькоИзменения && this.НомерПакета == 1) СтрокаДанных = СтрокаДанных + "*;*" + Environment.NewLine;

                string Поля = "";
                foreach (string Поле in ДополнительныеПоля)
                    Поля += "convert(nvarchar(MAX),t1.[" + Поле + "])+';'+";
                // The subquery with FOR XML PATH('') joins all matching rows into one value. Each
                // row starts with '*' if deleted and '2' otherwise, and only rows with unsent
                // exchange entries for this table and device, from a distributor that is not
                // deleted, are included.
                string Текст = @"
                    Select (SELECT
	                     convert(nvarchar(MAX),CASE WHEN t1.deleted = 1 THEN '*' else '2' end)+';'+
	                    convert(nvarchar(MAX),t1.[id])+';'+
                        convert(nvarchar(MAX),t1.[Name])+';'+" + Поля + @"
                        convert(nvarchar(MAX),t1.[Distributor])+';+" + Environment.NewLine + @"' as 'data()'
                     FROM [" + НаименованиеТаблицы + @"] t1
                            INNER JOIN Distributors DD ON DD.ID = t1.[Distributor] and DD.Deleted = 0
                     inner join [exchange] t2 ON t1._id = t2._id
                     where t2.Sent = 0 and t2.dataTable = @dataTable and t2.DeviceID = @DeviceID for xml path('')) ";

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
                            // Usually a single row; every row read is appended with a line break
                            // after the header built above.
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

        internal static List<Object> getList(string ws_id, string НаименованиеТаблицы)
        {
            return getList(ws_id, НаименованиеТаблицы, "", rdr => new company() { code = rdr.GetString(0), name = rdr.GetString(1) });
        }

        /// <summary>
        /// Записи таблицы (id, Name, Distributor, Deleted, Updated, затем Поля) в виде объектов облака, созданных функцией Создать
        /// </summary>
        protected static List<Object> getList(string ws_id, string НаименованиеТаблицы, string Поля, Func<SqlDataReader, base_object> Создать)
        {
            // This static path uses the connection string from Настройки, not the instance
            // ConnectionString.
            Настройки.ОбновитьНастройки();

            List<Object> Result = new List<Object>();

            using (SqlConnection cnn = new SqlConnection(Настройки.СтрокаПодключения))
            {
                cnn.Open();
                SqlCommand Команда = cnn.CreateCommand();

                Команда.Parameters.Clear();
                // ws_id doubles as the Distributor filter, so only that distributor's rows,
                // deleted ones included, are returned.
                Команда.Parameters.Add(new SqlParameter("Distributor", ws_id));
                Команда.CommandText = @"
                                    SELECT
	                     t1.[id]
                        ,t1.[Name]
                        ,t1.[Distributor]
                        ,t1.[Deleted]
                        ,t1.[Updated]" + Поля + @"
                     FROM [" + НаименованиеТаблицы + @"] t1
                     where t1.[Distributor] = @Distributor ";
                using (SqlDataReader rdr = Команда.ExecuteReader())
                {
                    if (rdr != null && !rdr.IsClosed)
                    {
                        while (rdr.Read())
                        {
                            base_object data = Создать(rdr);
                            data.ws_id = ws_id;
                            data.deleted = Convert.ToBoolean(rdr.GetValue(3));
                            // Updated becomes milliseconds since 1970-01-01; for example,
                            // 1970-01-02 00:00 gives 86400000.
                            data.updated = (long)(rdr.GetDateTime(4) - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalMilliseconds;
                            Result.Add(data);
                        }
                        rdr.Close();
                    }
                }

                cnn.Close();
            }

            return Result;
        }

        /// <summary>
        /// The whole table is serialized to JSON and handed to a background sender. The call
        /// returns before the upload, and its outcome is not reported.
        /// </summary>
        internal static void SendToCloud(String COMMAND_RELOAD, String _session, string CloudServer, string url_upload, string ws_id)
        {
            String json = base_object.toJSONArrayList(getList(ws_id, company.TABLE_NAME));

            DataSender dataSender = new DataSender(company.TABLE_NAME, json, COMMAND_RELOAD, _session, CloudServer, url_upload, ws_id);
            dataSender.StartAs();
        }
    }
}
