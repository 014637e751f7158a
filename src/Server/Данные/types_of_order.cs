/*
 * Keeps the types_of_order table in sync in both directions. Обработать reads an incoming
 * windows-1251 text file with one ';'-separated record per line, upserts each record through a
 * stored procedure and records its id in a temp table. If the file has a "*;*" line, rows of this
 * distributor that were not in the file are then marked deleted. ПолучитьДанныеДляОбмена does the
 * reverse for a device, marking pending rows through the common helpers and returning them as text
 * lines. getList and SendToCloud load every row of a distributor as order_type objects and send
 * them as JSON through DataSender.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using Server.XML;
using System.Xml.Serialization;
using org.quanenix.objects;
using org.quanenix.cloud;

namespace Server.Данные
{
    class types_of_order : ОбменДанными
    {
        string DistributorID;
        /// <summary>
        /// Set by a "*;*" line and not reset inside this class, so an instance reused for a second
        /// file keeps the flag.
        /// </summary>
        public Boolean ЕстьФлагОчистки = false;
        /// <summary>
        /// Serves both as the table name in the SQL text and as the dataTable key in the exchange
        /// table.
        /// </summary>
        public String НаименованиеТаблицы = "types_of_order";
        public types_of_order(String DistributorID, String ConnectionString)
        {
            this.DistributorID = DistributorID;
            this.ConnectionString = ConnectionString;
        }
        /// <summary>
        /// SendToCloud creates an instance this way only to read НаименованиеТаблицы;
        /// ConnectionString and DistributorID stay unset.
        /// </summary>
        public types_of_order()
        {

        }
        public bool Обработать(byte[] data)
        {
            Boolean РезультатОбработки = false;
            using (SqlConnection Подключение = new SqlConnection(ConnectionString))
            {
                Подключение.Open();
                // The temp table lives only as long as this connection, so it is created on the
                // same connection whose command fills it and later reads it in
                // ПометитьОтсутствующие.
                СоздатьВременнуюТаблицу(Подключение);
                SqlCommand Команда = Подключение.CreateCommand();
                // The text is split on "\n" with empty entries removed, and "\r" is stripped per
                // line below, so both LF and CRLF line endings work.
                String Текст = System.Text.Encoding.GetEncoding("windows-1251").GetString(data);
                String[] DataMass = Текст.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (String i in DataMass)
                {
                    String Строка = i.Replace("\r", "");
                    if (Строка == "") continue;
                    // Lines starting with '#' are skipped, such as the "#types_of_order" header
                    // that ПолучитьДанныеДляОбмена writes.
                    if (Строка.Substring(0, 1) == "#") continue;
                    // The "*;*" line is only remembered here; marking missing rows as deleted has
                    // to wait until every line has been recorded in the temp table.
                    if (Строка.Trim().StartsWith("*;*"))
                    {
                        this.ЕстьФлагОчистки = true;
                        continue;
                    }
                    ОбработатьСтроку(Строка, Команда);
                }
                if (ЕстьФлагОчистки)
                {
                    ПометитьОтсутствующие(Команда);
                }
                // ДатаОбмена is stored as it stands after the loop, whether or not a type 5 line
                // set it.
                common.ОбновитьДатуОбмена(ДатаОбмена, Команда, НаименованиеТаблицы, DistributorID);
                Подключение.Close();
                // An SQL exception leaves this method before this line, so a true result means
                // every line was processed.
                РезультатОбработки = true;
            }
            return РезультатОбработки;
        }
        void ПометитьОтсутствующие(SqlCommand Команда)
        {
            // Marks as deleted every row of this distributor whose id did not reach
            // #types_of_order during this run; a file holding only "*;*" marks all of the
            // distributor's rows deleted.
            String sql = @"
            update cl set
                Deleted = 1, Updated = GetDate()
            From types_of_order cl
                Left join #types_of_order cl2 on cl2.id = cl.id and cl2.Distributor = cl.Distributor
            where cl2.id  is null AND cl.Distributor = @Distributor
            ";
            Команда.CommandText = sql;
            // Set explicitly because the same command switches between stored-procedure and text
            // calls.
            Команда.CommandType = System.Data.CommandType.Text;
            Команда.Parameters.Clear();
            Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
            Команда.ExecuteNonQuery();
        }
        void СоздатьВременнуюТаблицу(SqlConnection подключение)
        {
            using (SqlCommand Команда1 = подключение.CreateCommand())
            {
                Команда1.CommandText =
                    @"CREATE TABLE #types_of_order(
	            [id] [nvarchar](50) NULL,
	            [Distributor] [nvarchar](50) NULL
                )";
                Команда1.CommandType = System.Data.CommandType.Text;
                Команда1.ExecuteNonQuery();
            }
        }
        void ОбработатьСтроку(String Строка, SqlCommand Команда)
        {
            // Fields are [0] row type, [1] id and [2] name. Split returns at least one element, so
            // DataMass[0] exists, and missing later fields read as "".
            String[] DataMass = Строка.Split(new string[] { ";" }, StringSplitOptions.None);
            String ТипСтроки = DataMass[0];
            // Types 1 and 2 are upserted the same way, with Deleted = false, and each id is then
            // recorded in the temp table for the "*;*" pass.
            if (ТипСтроки == "1" || ТипСтроки == "2")
            {
                Команда.CommandType = System.Data.CommandType.StoredProcedure;
                Команда.CommandText = "Update_types_of_order";
                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(DataMass, 1)));
                Команда.Parameters.Add(new SqlParameter("Name", common.ПолучитьПолеСтрока(DataMass, 2)));
                Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                Команда.Parameters.Add(new SqlParameter("Deleted", false));
                Команда.ExecuteNonQuery();
                // The command text and type are switched back to Text here, ready for the next
                // line or for ПометитьОтсутствующие.
                Команда.CommandText = "insert into #types_of_order values(@id, @Distributor)";
                Команда.CommandType = System.Data.CommandType.Text;
                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(DataMass, 1)));
                Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                Команда.ExecuteNonQuery();
                return;
            }
            // A '*' row is ignored; rows are deleted only through the "*;*" pass.
            if (ТипСтроки == "*")
            {
                return;
            }
            // Field 1 of a type 5 row carries the exchange date. If it cannot be parsed,
            // ДатаОбмена keeps its previous value, and any other row type has no effect.
            if (ТипСтроки == "5")
            {
                try
                {
                    this.ДатаОбмена = DateTime.Parse(common.ПолучитьПолеСтрока(DataMass, 1));
                }
                catch
                {
                }
            }
        }
        public override РезультатВыполнения ПолучитьДанныеДляОбмена()
        {
            РезультатВыполнения Результат = new  РезультатВыполнения();
            using (SqlConnection Подключение = new SqlConnection(ConnectionString))
            {
                Подключение.Open();
                SqlCommand Команда = Подключение.CreateCommand();
                // The order matters: the unconfirmed previous batch is rolled back first, then
                // ПодготовкаДанных marks the new batch with Sent = 0, which the select below
                // depends on.
                common.УдалениеНедоЗагруженного(НаименованиеТаблицы, DeviceID, Команда);
                common.ПодготовкаДанных(НаименованиеТаблицы, DeviceID, Команда, ТолькоИзменения, false, НомерПакета);
                String РезультатСтрока = "#" + НаименованиеТаблицы + Environment.NewLine;
                // The first packet of a full run starts with "*;*", so the receiver's Обработать
                // marks as deleted whatever this transfer does not contain.
                if (!ТолькоИзменения && (НомерПакета == 1))
                {
                    РезультатСтрока = РезультатСтрока + "*;*" + Environment.NewLine;
                }
                // With the column named data(), FOR XML PATH('') joins all matching rows into a
                // single value, so the reader usually gets one row; each record ends in ";+" and a
                // newline. The join with Distributors leaves out rows whose distributor is
                // deleted.
                String sql = @"
                    Select (SELECT 
	                    convert(nvarchar(MAX),CASE WHEN t1.deleted = 1 THEN '*' else '2' end)+';'+
	                    convert(nvarchar(MAX),t1.[id])+';'+
                        convert(nvarchar(MAX),t1.[Name])+';'+
                        convert(nvarchar(MAX),t1.[Distributor])+';+"+Environment.NewLine+@"' as 'data()'
                     FROM ["+НаименованиеТаблицы+@"] t1
                            INNER JOIN Distributors DD ON DD.ID = t1.[Distributor] and DD.Deleted = 0
                     inner join [exchange] t2 ON t1._id = t2._id
                     where t2.Sent = 0 and t2.dataTable = @dataTable and t2.DeviceID = @DeviceID ";
                sql = sql + "for xml path('')) ";
                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
                Команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));
                Команда.CommandText = sql;
                using (SqlDataReader Чтение = Команда.ExecuteReader())
                {
                    if ((Чтение != null) && (!Чтение.IsClosed))
                    {
                        while (Чтение.Read())
                        {
                            // When nothing matches, the subquery gives NULL, and Convert.ToString
                            // turns DBNull into "", so the result is just the header lines plus an
                            // empty line.
                            РезультатСтрока = РезультатСтрока + Convert.ToString(Чтение.GetValue(0)) + Environment.NewLine;
                        }
                        Чтение.Close();
                    }
                }
                Результат.РезультатСтрока = РезультатСтрока;
                Результат.РезультатЛогика = true;
                Подключение.Close();
            }
            return Результат;
        }
        internal static List<Object> getList(string ws_id, String НаименованиеТаблицы)
        {
            // Settings are refreshed first so that СтрокаПодключения is current when the
            // connection is opened.
            Server.Настройки.ОбновитьНастройки();
            List<Object> listОбъектов = new List<object>();
            using (SqlConnection Подключение = new SqlConnection(Server.Настройки.СтрокаПодключения))
            {
                Подключение.Open();
                SqlCommand Команда = Подключение.CreateCommand();
                // No Deleted filter is applied, so deleted rows are returned as well, with deleted
                // set, and the receiver can see removals.
                String sql = @"
                                    SELECT 
                	                     t1.[id]
                                        ,t1.[Name]
                                        ,t1.[Distributor]
                                        ,t1.[Deleted]
                                        ,t1.[Updated]
                                     FROM ["+НаименованиеТаблицы+@"] t1
                                     where t1.[Distributor] = @Distributor ";
                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("Distributor", ws_id));
                Команда.CommandText = sql;
                using (SqlDataReader Чтение = Команда.ExecuteReader())
                {
                    if ((Чтение != null) && (!Чтение.IsClosed))
                    {
                        while (Чтение.Read())
                        {
                            order_type item = new order_type();
                            item.code = Чтение.GetString(0);
                            item.name = Чтение.GetString(1);
                            item.ws_id = ws_id;
                            // Convert.ToBoolean accepts a bit or an integer column value.
                            item.deleted = Convert.ToBoolean(Чтение.GetValue(3));
                            item.updated = OrderStatus.getDateInMilisecondsJava(Чтение.GetDateTime(4));
                            listОбъектов.Add(item);                            
                        }
                        Чтение.Close();
                    }
                }
                Подключение.Close();
            }
            return listОбъектов;
        }
        internal static void SendToCloud(string COMMAND_RELOAD, string _session, string CloudServer, string url_upload, string ws_id)
        {
            order_type order_type = new order_type();
            types_of_order abstr_order_type = new types_of_order();
            List<object> item_list = getList(ws_id, abstr_order_type.НаименованиеТаблицы);
            String DataString = org.quanenix.objects.base_object.toJSONArrayList(item_list);
            // The table name sent with the data comes from order_type.getTableName(), not from
            // НаименованиеТаблицы.
            DataSender ds = new DataSender(order_type.getTableName(), DataString, COMMAND_RELOAD, _session, CloudServer, url_upload, ws_id);
            ds.StartAs();
        }
    }
}
