/*
 * Handles order status rows in the same semicolon exchange format as the client table, keyed by
 * id, owner and distributor. Обработать imports a windows-1251 file through Update_OrderStatus and
 * a temporary #OrderStatus table, and a '*;*' marker then marks missing rows as deleted.
 * ПолучитьДанныеДляОбмена first runs this class's own ПодготовкаДанных. That method queues rows in
 * the exchange table only for statuses whose owner is in OrderCap for the same device, with an
 * order date in the last 30 days. The queued rows are then written out as text, and getList with
 * SendToCloud pushes all of a distributor's statuses to the cloud as JSON.
 */
namespace Server.Данные {
    using System.Data.SqlClient;
    using System;

    using System.Collections.Generic;

    /// <summary>
    /// Here НаименованиеТаблицы also names the temporary table and the target of the deletion
    /// sweep, so changing it moves all three.
    /// </summary>
    class OrderStatus : ОбменДанными {

        private string DistributorID;
        public bool ЕстьФлагОчистки;
        public string НаименованиеТаблицы = "OrderStatus";

        public OrderStatus(string DistributorID, string ConnectionString) {
            this.DistributorID = DistributorID;
            this.ConnectionString = ConnectionString;
        }
        public OrderStatus()
        {

        }

        /// <summary>
        /// Follows the same single-connection flow as the import in Order.cs, but returns nothing;
        /// failures surface only as exceptions.
        /// </summary>
        internal void Обработать(byte[] data) {
            using (SqlConnection подключение = new SqlConnection(this.ConnectionString)) {
                подключение.Open();
                СоздатьВременнуюТаблицу(подключение);
                SqlCommand команда = подключение.CreateCommand();
                String s = System.Text.Encoding.GetEncoding("windows-1251").GetString(data);
                foreach (String сСтрока in s.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    String _стр = сСтрока.Replace("\r", "");
                    if (_стр != "" && _стр.Substring(0, 1) != "#") {
                        if (_стр.Trim().StartsWith("*;*")) {
                            ЕстьФлагОчистки = true;
                        } else {
                            ОбработатьСтроку(_стр, команда);
                        }
                    }
                }
                if (ЕстьФлагОчистки) {
                    ПометитьОтсутствующие(команда);
                }
                common.ОбновитьДатуОбмена(ДатаОбмена, команда, НаименованиеТаблицы, DistributorID);
                подключение.Close();
            }
        }

        /// <summary>
        /// The sweep also matches OwnerId. A stored status for owner O1 survives only if the file
        /// listed the same id with O1; the same id under O2 does not protect it.
        /// </summary>
        private void ПометитьОтсутствующие(SqlCommand Команда) {

            String cm = @"
            update cl set
                Deleted = 1, Updated = GetDate()
            From " + НаименованиеТаблицы + @" cl
                Left join #" + НаименованиеТаблицы + @" cl2 on cl2.id = cl.id and cl2.Distributor = cl.Distributor and cl2.OwnerId = cl.OwnerId
            where cl2.id is null AND cl.Distributor = @Distributor
            ";

            Команда.CommandText = cm;
            Команда.CommandType = System.Data.CommandType.Text;
            Команда.Parameters.Clear();
            Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));

            Команда.ExecuteNonQuery();
        }

        /// <summary>
        /// Создать временную таблицу для последующей обработки
        /// </summary>
        /// <param name="подключение"></param>
        private void СоздатьВременнуюТаблицу(SqlConnection подключение) {
            using (SqlCommand команда = подключение.CreateCommand()) {
                // The column order id, OwnerId, Distributor must match the positional insert in
                // ОбработатьСтроку.
                команда.CommandText = @"CREATE TABLE #" + НаименованиеТаблицы + @"(
	            [id] [nvarchar](50) NULL,
                [OwnerId] [nvarchar](50) NULL,
	            [Distributor] [nvarchar](50) NULL
                )";
                команда.CommandType = System.Data.CommandType.Text;
                команда.ExecuteNonQuery();
            }
        }

        private void ОбработатьСтроку(String Строка, SqlCommand Команда) {
            string[] Поля = Строка.Split(new String[] { ";" }, StringSplitOptions.None);

            // For tags "1" and "2", field 1 is the id, 2 the owner, and 3 to 5 feed Name, Adress
            // and IndividualPrice. For example, "2;S1;O1;a;b;c" upserts S1 under owner O1.
            switch (Поля[0]) {
                case "1":
                case "2":

                    Команда.CommandType = System.Data.CommandType.StoredProcedure;
                    Команда.CommandText = "Update_OrderStatus";

                    Команда.Parameters.Clear();
                    Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(Поля, 1)));

                    Команда.Parameters.Add(new SqlParameter("OwnerId", common.ПолучитьПолеСтрока(Поля, 2)));
                    Команда.Parameters.Add(new SqlParameter("Name", common.ПолучитьПолеСтрока(Поля, 3)));
                    Команда.Parameters.Add(new SqlParameter("Adress", common.ПолучитьПолеСтрока(Поля, 4)));
                    Команда.Parameters.Add(new SqlParameter("IndividualPrice", common.ПолучитьПолеСтрока(Поля, 5)));

                    Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                    Команда.Parameters.Add(new SqlParameter("Deleted", false));

                    Команда.ExecuteNonQuery();

                    // The insert has no column list, so the values go in the temporary table's
                    // column order.
                    Команда.CommandText = "insert into #" + this.НаименованиеТаблицы + " values(@id, @OwnerId, @Distributor)";
                    Команда.CommandType = System.Data.CommandType.Text;

                    Команда.Parameters.Clear();
                    Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(Поля, 1)));
                    Команда.Parameters.Add(new SqlParameter("OwnerId", common.ПолучитьПолеСтрока(Поля, 2)));
                    Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                    Команда.ExecuteNonQuery();
                    break;
                case "*":
                    break;
                case "5":
                    try {
                        // A bad date is swallowed and the earlier ДатаОбмена is kept.
                        ДатаОбмена = DateTime.Parse(common.ПолучитьПолеСтрока(Поля, 1));
                    }
                    catch {

                    }
                    break;
            }
        }



        /// <summary>
        /// Calls the local ПодготовкаДанных, which takes no packet number. НомерПакета here only
        /// decides whether the '*;*' marker is written.
        /// </summary>
        public override РезультатВыполнения ПолучитьДанныеДляОбмена() {
            РезультатВыполнения Результат;
            Результат = new РезультатВыполнения();
            using (SqlConnection подключение = new SqlConnection(this.ConnectionString)) {
                подключение.Open();
                SqlCommand команда = подключение.CreateCommand();
                common.УдалениеНедоЗагруженного(НаименованиеТаблицы, DeviceID, команда);
                ПодготовкаДанных(НаименованиеТаблицы, DeviceID, команда, ТолькоИзменения, true);
                String ret = "#" + НаименованиеТаблицы + Environment.NewLine;

                if (!this.ТолькоИзменения && НомерПакета == 1) {
                    ret += "*;*" + Environment.NewLine;
                }




                // The OrderCap join restricts the output to statuses of the same device's orders
                // dated within the last 30 days, the same window ПодготовкаДанных used when
                // queuing.
                string cm = @"
                    SELECT 
	                     convert(nvarchar(MAX),CASE WHEN t1.deleted = 1 THEN '*' else '2' end)
	                    ,t1.[id]
                        ,t1.[OwnerID]
                        ,t1.[StatusDate]
                        ,t1.[Status]
                        ,t1.[Comment]
                        ,t1.[Distributor]
                     FROM [" + НаименованиеТаблицы + @"] t1
                            INNER JOIN Distributors DD ON DD.ID = t1.[Distributor] and DD.Deleted = 0
                     inner join [exchange] t2 ON t1._id = t2._id 
                     inner Join [OrderCap] OC ON OC.id = t1.OwnerId AND OC.DeviceID = @DeviceID AND OC.DateOfOrder > @ДатаНачала
                     where t2.Sent = 0 and t2.dataTable = @dataTable and t2.DeviceID = @DeviceID ";

                // A full export leaves out deleted statuses. An update-only export includes them
                // with the '*' flag, so the receiver can drop them.
                if (!this.ТолькоИзменения) {
                    cm += " AND t1.Deleted = 0";
                }
                команда.Parameters.Clear();
                команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
                команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));
                // The 30-day start is recomputed from the current clock here and in each statement
                // of ПодготовкаДанных.
                команда.Parameters.Add(new SqlParameter("ДатаНачала", System.DateTime.Now.AddDays(-30)));
                команда.CommandText = cm;
                using (System.Data.SqlClient.SqlDataReader читатель = команда.ExecuteReader()) {
                    if (читатель != null && !читатель.IsClosed) {
                        while (читатель.Read()) {
                            // Each line is built as
                            // flag;id;OwnerID;date;Status;Comment;Distributor; with a trailing
                            // ';', for example "2;S1;O1;<date>;3;ok;D1;".
                            int i;
                            for (i = 0; i < 3; i++) {
                                ret += Convert.ToString(читатель.GetValue(i)) + ";";
                            }
                            // The quoted separators keep '/' and ':' literal in any culture.
                            // GetDateTime needs StatusDate to be a non-NULL date value.
                            ret += читатель.GetDateTime(3).ToString("yyyy'/'MM'/'dd HH':'mm':'ss") + ";";
                            for (i = 4; i < читатель.FieldCount; i++) {
                                ret += Convert.ToString(читатель.GetValue(i)) + ";";
                            }
                            ret += Environment.NewLine;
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
        /// Queues this device's changes in the exchange table with three statements on the caller's
        /// command, each limited to statuses of the device's OrderCap orders from the last 30 days.
        /// </summary>
        internal static void ПодготовкаДанных(string НаименованиеТаблицы, string DeviceID, SqlCommand команда, bool ТолькоИзменения, bool ЕстьВладелец) {
            String ФлагДействия = "1";
            String ВыбираемыеПоля = "";


            // The first statement adds an exchange row, unsent, typed '*' for deleted or @Type
            // otherwise, for each status not yet tracked for this device and table. The left join
            // with "t2.updated is null" is what picks the untracked ones.
            ВыбираемыеПоля = @"INSERT INTO [exchange]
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

            команда.CommandText = ВыбираемыеПоля;
            команда.Parameters.Clear();
            команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));
            команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
            команда.Parameters.Add(new SqlParameter("Type", ФлагДействия));
            команда.Parameters.Add(new SqlParameter("ДатаНачала", System.DateTime.Now.AddDays(-30)));

            команда.ExecuteNonQuery();

            // The second statement re-queues tracked rows: it sets Sent back to 0, saves the old
            // Updated in UpdatedOld and recomputes Type. This happens when the source row is newer
            // or a full sync is requested.
            ВыбираемыеПоля = @"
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

            команда.CommandText = ВыбираемыеПоля;
            команда.Parameters.Clear();
            команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));
            команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
            команда.Parameters.Add(new SqlParameter("ДатаНачала", System.DateTime.Now.AddDays(-30)));
            // With ТолькоИзменения false, _sync is 1 and every tracked row in the window is
            // re-sent. With true, _sync is 0 and only rows whose source Updated is later than the
            // exchange row's are re-sent.
            int _sync = 1;
            if (ТолькоИзменения) {
                _sync = 0;
            }
            команда.Parameters.Add(new SqlParameter("ПолнаяСинхронизация", _sync));

            команда.ExecuteNonQuery();

            // The third statement stamps the current time on unsent rows whose Updated still
            // equals UpdatedOld, which covers the rows just re-queued. Rows inserted by the first
            // statement have a NULL UpdatedOld and do not match. It runs with the second
            // statement's parameters still attached.
            ВыбираемыеПоля = @"
                                    Update t2
	                                    Set Updated = GETDATE()
                                    From exchange t2
                                    Where t2.Sent = 0 AND UpdatedOld = Updated AND t2.dataTable = @DataTable
	                                    AND 
	                                    t2.DeviceID = @DeviceID
                                    ";

            команда.CommandText = ВыбираемыеПоля;
            команда.ExecuteNonQuery();
        }


        /// <summary>
        /// Reads every status of the distributor, deleted rows included, without the OrderCap or
        /// 30-day limits used by the text export.
        /// </summary>
        internal static List<Object> getList(String ws_id, String НаименованиеТаблицы) {
            Настройки.ОбновитьНастройки();
            List<Object> clients = new List<Object>();
            using (SqlConnection подключение = new SqlConnection(Настройки.СтрокаПодключения)) {
                подключение.Open();
                SqlCommand Com = подключение.CreateCommand();
                string cm = @"
                                    SELECT 
                	                     t1.[id]
                                        ,t1.[OwnerId]
                                        ,t1.[StatusDate]
                                        ,t1.[Status]
                                        ,t1.[Comment]
                                        ,t1.[Deleted]
                                        ,t1.[Updated]
                                     FROM [" + НаименованиеТаблицы + @"] t1
                                     where t1.[Distributor] = @Distributor ";
                Com.Parameters.Clear();
                Com.Parameters.Add(new SqlParameter("Distributor", ws_id));
                Com.CommandText = cm;
                using (System.Data.SqlClient.SqlDataReader reader = Com.ExecuteReader()) {
                    if (reader != null && !reader.IsClosed) {
                        while (reader.Read()) {

                            org.quanenix.objects.orders_statuse order_client = new org.quanenix.objects.orders_statuse();
                            order_client.code = reader.GetString(0);
                            order_client.order_code = reader.GetString(1);
                            order_client.status_date = getDateInMilisecondsJava(reader.GetDateTime(2));
                            order_client.status_code = reader.GetString(3);
                            order_client.comment = reader.GetString(4);
                            order_client.ws_id = ws_id;
                            order_client.deleted = Convert.ToBoolean(reader.GetValue(5));
                            order_client.updated = getDateInMilisecondsJava(reader.GetDateTime(6));
                            clients.Add(order_client);
                        }
                        reader.Close();
                    }
                }
                подключение.Close();
            }
            return clients;
        }

        /// <summary>
        /// Subtracts the epoch with no time-zone conversion, so the stored clock value is used as
        /// it is. A value one day after the epoch gives 86,400,000.
        /// </summary>
        internal static long getDateInMilisecondsJava(DateTime _date)
        {
            DateTime javadateRef = new DateTime(1970, 1, 1, 0, 0, 0, 0); // Jan 1, 1970            
            DateTime time = _date;
            return (long)((time - javadateRef).TotalMilliseconds);
        }

        /// <summary>
        /// A throwaway OrderStatus supplies the database table name "OrderStatus", while the upload
        /// is labelled with orders_statuse.getTableName(). The method returns right after StartAs.
        /// </summary>
        internal static void SendToCloud(String COMMAND_RELOAD, String _session, String CloudServer, String url_upload, String ws_id)
        {
            org.quanenix.objects.orders_statuse order_client = new org.quanenix.objects.orders_statuse();
            Данные.OrderStatus os_client = new OrderStatus();
            List<Object> _list = getList(ws_id, os_client.НаименованиеТаблицы);
            string str_json = org.quanenix.objects.base_object.toJSONArrayList(_list);
            org.quanenix.cloud.DataSender ds = new org.quanenix.cloud.DataSender(order_client.getTableName(), str_json, COMMAND_RELOAD, _session, CloudServer, url_upload, ws_id);
            ds.StartAs();
        }
    }

}
