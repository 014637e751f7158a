/*
 * Exchanges order-line acceptance rows of table OrderStringAccept with a distributor or device in
 * both directions, and also pushes them to the cloud. Обработать parses incoming text: each data
 * line is upserted through a stored procedure and its key is recorded in a per-connection
 * temporary table, so a "*;*" line can afterwards mark every row of that distributor missing from
 * the text as deleted. ПолучитьДанныеДляОбмена first fills the exchange table through
 * ПодготовкаДанных, then writes the pending rows in the same semicolon layout that Обработать
 * reads. getList and SendToCloud serve the cloud path started from Cloud.Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;

namespace Server.Данные
{
    class OrderStringAccept : ОбменДанными
    {
        /// <summary>
        /// One name serves the permanent table, the #temporary table, the dataTable key in the
        /// exchange table and the exchange-date update.
        /// </summary>
        public string НаименованиеТаблицы = "OrderStringAccept";
        /// <summary>
        /// Set by Обработать when a "*;*" line arrives; it is not reset at the start of Обработать,
        /// so on a reused instance it stays true from an earlier call.
        /// </summary>
        public bool ЕстьФлагОчистки;
        private string DistributorID;

        public OrderStringAccept(string DistributorID, string ConnectionString)
        {
            this.DistributorID = DistributorID;
            this.ConnectionString = ConnectionString;
        }

        /// <summary>
        /// DistributorID can be set only through the other constructor, so Обработать, which writes
        /// DistributorID into every row, needs that one.
        /// </summary>
        public OrderStringAccept()
        {
        }
        
        internal void Обработать(byte[] data)
        {
            // The whole import runs on one connection because a #temporary table exists only for
            // the connection that created it; ПометитьОтсутствующие therefore has to use a command
            // from this same connection.
            using (SqlConnection подключение = new SqlConnection(ConnectionString))
            {
                подключение.Open();

                СоздатьВременнуюТаблицу(подключение);

                SqlCommand Команда = подключение.CreateCommand();

                // The payload is decoded as code page 1251 whatever encoding the sender used.
                string str = Encoding.GetEncoding(1251).GetString(data);

                //от сервера получаем информацию о обновленной или вновь созданной информации об обновлении 
                string[] строки = str.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string st in строки)
                {
                    // Lines may end in \r\n; stripping \r makes a line holding only \r empty so it
                    // is skipped, and keeps \r out of the last field.
                    string стр = st.Replace("\r", "");

                    // Empty lines and lines starting with '#', such as the header that
                    // ПолучитьДанныеДляОбмена writes, are ignored; the empty check comes first so
                    // Substring never sees an empty string.
                    if ((стр == "") || (стр.Substring(0, 1) == "#"))
                        continue;

                    // A line beginning with "*;*" carries no data; it only requests that rows
                    // missing from this text be marked deleted once all lines are read.
                    if (стр.Trim().StartsWith("*;*"))
                        ЕстьФлагОчистки = true;
                    else
                        ОбработатьСтроку(стр, Команда);
                }

                // Marking runs after the loop so every key in the text is already in the temporary
                // table; running it earlier would mark rows deleted that appear later in the text.
                if (ЕстьФлагОчистки)
                    ПометитьОтсутствующие(Команда);

                // ДатаОбмена holds the value from the last type 5 line that parsed, or its earlier
                // value if none did.
                common.ОбновитьДатуОбмена(ДатаОбмена, Команда, НаименованиеТаблицы, DistributorID);

                подключение.Close();
            }
        }

        /// <summary>
        /// Sets Deleted = 1 and Updated to now on each row of this distributor whose (id,
        /// Distributor, OwnerId) has no match in the temporary table. Example: the table holds A/O1
        /// and B/O1 for distributor D and the text listed only A/O1, so B/O1 is marked deleted.
        /// Rows of other distributors are untouched.
        /// </summary>
        private void ПометитьОтсутствующие(SqlCommand Команда)
        {
            Команда.CommandText = @"
            update cl set
                Deleted = 1, Updated = GetDate()
            From " + НаименованиеТаблицы + @" cl
                Left join #" + НаименованиеТаблицы + @" cl2 on cl2.id = cl.id and cl2.Distributor = cl.Distributor and cl2.OwnerId = cl.OwnerId
            where cl2.id is null AND cl.Distributor = @Distributor
            ";
            Команда.CommandType = System.Data.CommandType.Text;
            // Cleared because the command was last used for the temporary-table insert, which
            // bound three parameters.
            Команда.Parameters.Clear();
            Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
            Команда.ExecuteNonQuery();
        }

        private void СоздатьВременнуюТаблицу(SqlConnection подключение)
        {
            using (SqlCommand Команда = подключение.CreateCommand())
            {
                // Код временной таблицы
                Команда.CommandText = "CREATE TABLE #" + НаименованиеТаблицы + @"(
	            [id] [nvarchar](50) NULL,
                [OwnerId] [nvarchar](50) NULL,
	            [Distributor] [nvarchar](50) NULL
                )";
                Команда.CommandType = System.Data.CommandType.Text;
                Команда.ExecuteNonQuery();
            }
        }

        private void ОбработатьСтроку(string Строка, SqlCommand Команда)
        {
            // Empty fields are kept so positions stay fixed: 0 type, 1 id, 2 OwnerId, 3 Item, then
            // 4 to 8 Quantity, Cost, Amount, Discount, Total. Example: "1;A1;O7;G3;2;10;20;0;20"
            // upserts A1 of order O7 with item G3, quantity 2 and total 20.
            string[] List = Строка.Split(new string[] { ";" }, StringSplitOptions.None);
            string Тип = List[0];

            // Types 1 and 2, which ПодготовкаДанных gives to first-time and changed rows, go
            // through the same stored procedure.
            if ((Тип == "1") || (Тип == "2"))
            {
                Команда.CommandType = CommandType.StoredProcedure;
                Команда.CommandText = "Update_OrderStringAccept";
                Команда.Parameters.Clear();

                Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(List, 1)));
                Команда.Parameters.Add(new SqlParameter("OwnerId", common.ПолучитьПолеСтрока(List, 2)));
                Команда.Parameters.Add(new SqlParameter("Item", common.ПолучитьПолеСтрока(List, 3)));
                Команда.Parameters.Add(new SqlParameter("Quantity", Convert.ToDouble(common.ПолучитьПолеСтрока(List, 4))));
                Команда.Parameters.Add(new SqlParameter("Cost", Convert.ToDouble(common.ПолучитьПолеСтрока(List, 5))));
                Команда.Parameters.Add(new SqlParameter("Amount", Convert.ToDouble(common.ПолучитьПолеСтрока(List, 6))));
                Команда.Parameters.Add(new SqlParameter("Discount", Convert.ToDouble(common.ПолучитьПолеСтрока(List, 7))));
                Команда.Parameters.Add(new SqlParameter("Total", Convert.ToDouble(common.ПолучитьПолеСтрока(List, 8))));
                Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                Команда.ExecuteNonQuery();

                // The key is also recorded in the temporary table so that ПометитьОтсутствующие
                // keeps this row when a clear flag is present.
                Команда.CommandText = @"insert into #OrderStringAccept values(@id, @OwnerId, @Distributor)";
                Команда.CommandType = CommandType.Text;
                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(List, 1)));
                Команда.Parameters.Add(new SqlParameter("OwnerId", common.ПолучитьПолеСтрока(List, 2)));
                Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                Команда.ExecuteNonQuery();
            }
            // Lines whose type contains '*', which ПолучитьДанныеДляОбмена gives to deleted rows,
            // change nothing here; a row is marked deleted on import only through the clear flag.
            if (Тип.Contains("*"))
            {
            }
            else
            if (Тип == "5")
                try
                {
                    // A type 5 line carries the exchange date in field 1; a parse failure is
                    // swallowed and ДатаОбмена keeps its previous value.
                    ДатаОбмена = DateTime.Parse(common.ПолучитьПолеСтрока(List, 1));
                }
                catch { }
        }

        /// <summary>
        /// Brings the exchange table up to date for one device and table in three statements that
        /// must run in this order. All three are limited to lines whose order is in OrderCap for
        /// this device and dated within the last 30 days.
        /// </summary>
        internal static void ПодготовкаДанных(string НаименованиеТаблицы, string DeviceID, SqlCommand команда, bool ТолькоИзменения, bool ЕстьВладелец)
        {
            // Type for rows entering the exchange table for the first time; deleted rows get '*'
            // instead.
            string Тип = "1";
            
            // First statement: each source row with no exchange entry yet for this table and
            // device gets one with Sent = 0 and UpdatedOld NULL.
            string SQLТекст = @"INSERT INTO [exchange]
                                           ([_id]
                                           ,[Updated]
                                           ,[DeviceID]
                                           ,[Sent]
                                           ,[dataTable]
                                           ,[UpdatedOld]
                                           ,[Type])
                                    SELECT 
	                                 t1.[_id]
	                                ,GETDATE() AS Updated
	                                ,@DeviceID AS DeviceID
	                                ,0 AS [Sent]
	                                ,@DataTable AS [dataTable]
	                                ,null
	                                ,Case When t1.Deleted = 1 Then '*' else @Type end
                                FROM [" + НаименованиеТаблицы + @"] t1
	                                Left join exchange t2 ON t1._id = t2._id 
	                                    and t2.dataTable = @DataTable
	                                    and t2.DeviceID = @DeviceID
	                                --and t1.Deleted = 0
                                    inner Join [OrderCap] OC ON OC.id = t1.OwnerId AND OC.DeviceID = @DeviceID AND OC.DateOfOrder > @ДатаНачала
                                Where t2.updated is null";

            команда.CommandText = SQLТекст;
            команда.Parameters.Clear();
            команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));
            команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
            команда.Parameters.Add(new SqlParameter("Type", Тип));
            // The 30-day window is computed from the local clock for each statement, so an order
            // dated 31 days back is left out of all three.
            команда.Parameters.Add(new SqlParameter("ДатаНачала", DateTime.Now.AddDays(-30)));
            команда.ExecuteNonQuery();


            // Second statement: existing entries are reopened (Sent = 0, type '2' or '*') when the
            // source row changed after the entry, or in every case when @ПолнаяСинхронизация is 1;
            // the old Updated is kept in UpdatedOld.
            SQLТекст = @"
                                    Update t2
	                                    Set [Sent] = 0, UpdatedOld = t2.Updated, Type = (Case When t1.Deleted = 1 Then '*' else '2' end)
                                    From exchange t2
                                    inner join [" + НаименованиеТаблицы + @"] t1 ON t1._id = t2._id 
                                     inner Join [OrderCap] OC ON OC.id = t1.OwnerId AND OC.DeviceID = @DeviceID AND OC.DateOfOrder > @ДатаНачала
                                    Where 
	                                    t2.dataTable = @DataTable
	                                    AND 
	                                    t2.DeviceID = @DeviceID
	                                    AND
	                                    ((t2.updated < t1.updated) OR (@ПолнаяСинхронизация = 1))";

            команда.CommandText = SQLТекст;
            команда.Parameters.Clear();
            команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));
            команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
            команда.Parameters.Add(new SqlParameter("ДатаНачала", DateTime.Now.AddDays(-30)));
            // ТолькоИзменения true gives 0, so only newer rows are reopened; false gives 1, so
            // every row in the window is resent.
            int i = 1;
            if (ТолькоИзменения)
                i = 0;

            команда.Parameters.Add(new SqlParameter("ПолнаяСинхронизация", i));
            команда.ExecuteNonQuery();



            
            
            // Third statement: entries just reopened by the second statement have UpdatedOld equal
            // to Updated and get Updated = now, so the next changes-only run compares against this
            // moment. Entries inserted by the first statement keep their time, because UpdatedOld
            // is NULL and NULL = Updated is not true.
            SQLТекст = @"
                                    Update t2
	                                    Set Updated = GETDATE()
                                    From exchange t2
                                    Where t2.Sent = 0 AND UpdatedOld = Updated AND t2.dataTable = @DataTable
	                                    AND 
	                                    t2.DeviceID = @DeviceID
                                    ";

            // Parameters are not cleared: this statement reuses the DeviceID and dataTable values
            // still bound from the second statement.
            команда.CommandText = SQLТекст;
            команда.ExecuteNonQuery();


        }

        
        /// <summary>
        /// Reads every row of the given table for distributor ws_id, deleted ones included, and
        /// maps each to an orders_strings_accept object. Being static, it uses
        /// Настройки.СтрокаПодключения instead of an instance connection string.
        /// </summary>
        internal static List<object> getList(string ws_id, string НаименованиеТаблицы)
        {
            Настройки.ОбновитьНастройки();
            List<object> objects = new List<object>();
            using (SqlConnection подключение = new SqlConnection(Настройки.СтрокаПодключения))
            {
                подключение.Open();
                SqlCommand команда = подключение.CreateCommand();
                string SQLТекст =
                                    @"
                                    SELECT 
                	                       t1.[id]
                                          ,t1.[OwnerId]
                                          ,t1.[Distributor]
                                          ,t1.[Item]
                                          ,t1.[Quantity]
                                          ,t1.[Cost]
                                          ,t1.[Amount]
                                          ,t1.[Discount]
                                          ,t1.[Total]
                                          ,t1.[Processing]
                                          ,t1.[Updated]
                                          ,t1.[Deleted]
                                     FROM [" + НаименованиеТаблицы + @"] t1
                                     where t1.[Distributor] = @Distributor ";

                команда.Parameters.Clear();
                команда.Parameters.Add(new SqlParameter("Distributor", ws_id));

                команда.CommandText = SQLТекст;
                using (SqlDataReader rdr = команда.ExecuteReader())
                {
                    if ((rdr != null) && (!rdr.IsClosed))
                    {
                        while (rdr.Read())
                        {
                            org.quanenix.objects.orders_strings_accept tr = new org.quanenix.objects.orders_strings_accept();
                            tr.code = rdr.GetString(0);
                            tr.order_code = rdr.GetString(1);
                            tr.ws_id = ws_id;
                            // GetDouble for columns 4 to 8 requires float columns and throws on
                            // NULL; Updated is converted by OrderStatus.getDateInMilisecondsJava.
                            tr.good_code = rdr.GetString(3);
                            tr.quantity = rdr.GetDouble(4);
                            tr.cost = rdr.GetDouble(5);
                            tr.amount = rdr.GetDouble(6);
                            tr.discount = rdr.GetDouble(7);
                            tr.total = rdr.GetDouble(8);
                            tr.updated = OrderStatus.getDateInMilisecondsJava(rdr.GetDateTime(10));
                            // Convert.ToBoolean takes a bit value as a bool and treats a numeric
                            // value as true when it is non-zero.
                            tr.deleted = Convert.ToBoolean(rdr.GetValue(11));
                            objects.Add(tr);
                        }
                        rdr.Close();
                    }
                }

                подключение.Close();
            }
            return objects;
        }

        /// <summary>
        /// Builds the outgoing text for DeviceID: a "#OrderStringAccept" header line, an optional
        /// "*;*" line, then one line per pending exchange entry. DeviceID, ТолькоИзменения and
        /// НомерПакета must be set first, as ОбменMSSQL.ПолучитьДанные does. Entries stay pending
        /// (Sent = 0) until ОбменMSSQL.ПодтвердитьПолучение marks them sent, so calling again
        /// before that returns them again.
        /// </summary>
        public override РезультатВыполнения ПолучитьДанныеДляОбмена()
        {
            РезультатВыполнения Результат = new РезультатВыполнения();

            using (SqlConnection подключение = new SqlConnection(ConnectionString))
            {
                подключение.Open();
                SqlCommand команда = подключение.CreateCommand();

                common.УдалениеНедоЗагруженного(НаименованиеТаблицы, DeviceID, команда);
                ПодготовкаДанных(НаименованиеТаблицы, DeviceID, команда, ТолькоИзменения, true);

                string Значения = "#" + НаименованиеТаблицы + Environment.NewLine;

                // Only the first packet of a full sync carries the clear flag; packets numbered 2
                // and up do not.
                if ((!ТолькоИзменения) && (НомерПакета == 1))
                    Значения += "*;*" + Environment.NewLine;

                string SQLТекст =
                    @"
                    SELECT 
	                     t2.[Type]
	                    ,t1.[id]
                        ,t1.[OwnerId]
                        ,t1.[Item]
                        ,t1.[Quantity]
                        ,t1.[Cost]
                        ,t1.[Amount]
                        ,t1.[Discount]
                        ,t1.[Total]
                        ,t1.[Distributor]
                     FROM [" + НаименованиеТаблицы + @"] t1
                            INNER JOIN Distributors DD ON DD.ID = t1.[Distributor] and DD.Deleted = 0
                     inner join [exchange] t2 ON t1._id = t2._id
                     inner Join [OrderCap] OC ON OC.id = t1.OwnerId AND OC.DeviceID = @DeviceID AND OC.DateOfOrder > @ДатаНачала
                     where t2.Sent = 0 and t2.dataTable = @dataTable and t2.DeviceID = @DeviceID ";

                // A full sync leaves deleted rows out, so the receiver's clear flag marks them
                // deleted; changes-only mode sends them with type '*'.
                if (!ТолькоИзменения)
                    SQLТекст += " AND t1.Deleted = 0";

                команда.Parameters.Clear();
                команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
                команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));
                команда.Parameters.Add(new SqlParameter("ДатаНачала", DateTime.Now.AddDays(-30)));

                команда.CommandText = SQLТекст;
                using (SqlDataReader ирд = команда.ExecuteReader())
                {
                    if ((ирд != null) && (!ирд.IsClosed))
                    {
                        int i;
                        while (ирд.Read())
                        {
                            // Every field, the last included, is followed by ';', and NULL becomes
                            // an empty field. Example: "1;A1;O7;G3;2;10;20;0;20;D;" with D the
                            // distributor id; Обработать reads fields 0 to 8 of such a line.
                            for (i = 0; i < ирд.FieldCount; i++)
                            {
                                Значения += Convert.ToString(ирд.GetValue(i)) + ";";
                            }
                            Значения += Environment.NewLine;
                        }
                        ирд.Close();
                    }
                }
                Результат.РезультатСтрока = Значения;
                // Success is reported whenever the method returns; SQL errors surface as
                // exceptions instead.
                Результат.РезультатЛогика = true;

                подключение.Close();
            }
            return Результат;
        }

        /// <summary>
        /// Sends the full list for ws_id, as one JSON array, to the cloud, labelled with the table
        /// name returned by a blank orders_strings_accept object.
        /// </summary>
        internal static void SendToCloud(string COMMAND_RELOAD, string _session, string CloudServer, string url_upload, string ws_id)
        {
            org.quanenix.objects.orders_strings_accept образец = new org.quanenix.objects.orders_strings_accept();
            OrderStringAccept oo = new OrderStringAccept();
            List<object> objects = getList(ws_id, oo.НаименованиеТаблицы);
            string sendJson =
                org.quanenix.objects.base_object.toJSONArrayList(objects);
            org.quanenix.cloud.DataSender sender = new org.quanenix.cloud.DataSender(
                                                                    образец.getTableName(),
                                                                    sendJson,
                                                                    COMMAND_RELOAD,
                                                                    _session,
                                                                    CloudServer,
                                                                    url_upload,
                                                                    ws_id
                                                                );
            sender.StartAs();
        }
    }
}
