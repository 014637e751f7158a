/*
 * Loads unit-of-measure rows for one distributor from a windows-1251 text package into SQL Server,
 * and builds the outgoing text package and a cloud list from the same table. Обработать opens one
 * connection and creates the temp table #units on it. It then passes each data line to
 * ОбработатьСтроку, which upserts through Update_units and records the key in #units. When the
 * package carried the "*;*" full-unload marker, ПометитьОтсутствующие then flags stored rows
 * missing from #units as deleted.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;

namespace Server.Данные
{
    class units : ОбменДанными
    {
        /// <summary>
        /// Set by a "*;*" line in Обработать and not reset in this class, so after the first full
        /// package it stays true for this instance.
        /// </summary>
        public bool ЕстьФлагОчистки = false;
        /// <summary>
        /// Used as the header line "#units", in the outgoing query and in the exchange bookkeeping
        /// calls; SendToCloud creates an instance only to read it.
        /// </summary>
        public string НаименованиеТаблицы = "units";
        /// <summary>
        /// Written into every upserted row and #units row, and limits ПометитьОтсутствующие to this
        /// distributor's rows.
        /// </summary>
        private string DistributorID;

        public units(string DistributorID, string ConnectionString)
        {
            this.DistributorID = DistributorID;
            this.ConnectionString = ConnectionString;
        }

        public units()
        {

        }

        /// <summary>
        /// Returns true once all lines are applied; a SQL or parse exception propagates instead of
        /// returning false. #units must be created on this same connection before the first line,
        /// because a temp table lives only for the connection's session and both ОбработатьСтроку
        /// and ПометитьОтсутствующие use it.
        /// </summary>
        public bool Обработать(byte[] data)
        {
            bool Результат = false;
            using (SqlConnection Подключение = new SqlConnection(ConnectionString))
            {
                Подключение.Open();
                СоздатьВременнуюТаблицу(Подключение);

                SqlCommand Команда = Подключение.CreateCommand();

                String СтрокаДанных = System.Text.Encoding.GetEncoding("windows-1251").GetString(data);

                // Lines are split on LF with empty entries dropped, and the CR is removed from
                // each line below, so both LF and CRLF input work.
                string[] Строки = СтрокаДанных.Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                foreach (string s in Строки)
                {
                    string s1 = s.Replace("\r", "");
                    // A line that held only "\r" is empty here; the check also guarantees
                    // Substring(0, 1) below has a character.
                    if (s1 == "") continue;
                    // "#" lines are headers such as "#units", as written by
                    // ПолучитьДанныеДляОбмена, and carry no data.
                    if (s1.Substring(0, 1) == "#") continue;
                    // Only the flag is recorded here; marking waits until every line is in #units,
                    // otherwise rows listed later in the package would be flagged.
                    if (s1.Trim().StartsWith("*;*"))
                    {
                        //Отметка о полной выгрузке
                        ЕстьФлагОчистки = true;
                        continue;
                    }
                    ОбработатьСтроку(s1, Команда);
                }
                if (ЕстьФлагОчистки)
                    ПометитьОтсутствующие(Команда);
                // ДатаОбмена holds whatever a type "5" line set during this run.
                common.ОбновитьДатуОбмена(ДатаОбмена, Команда, НаименованиеТаблицы, DistributorID);
                Подключение.Close();
                Результат = true;
            }
            return Результат;

        }

        /// <summary>
        /// Sets Deleted = 1 and Updated to the server time on every units row of this distributor
        /// whose (id, Distributor, OwnerId) has no match in #units; the left join leaves cl2.id
        /// null exactly for those rows. Example: stored ids A, B, C and a full package listing A
        /// and C mark only B.
        /// </summary>
        private void ПометитьОтсутствующие(SqlCommand Команда)
        {
            String СтрокаЗапроса = @"
            update cl set
                Deleted = 1, Updated = GetDate()
            From units cl
                Left join #units cl2 on cl2.id = cl.id and cl2.Distributor = cl.Distributor and cl2.OwnerId = cl.OwnerId
            where cl2.id is null AND cl.Distributor = @Distributor
            ";
            Команда.CommandText = СтрокаЗапроса;
            Команда.CommandType = System.Data.CommandType.Text;
            // The command is shared with ОбработатьСтроку, whose last parameters are still
            // attached.
            Команда.Parameters.Clear();
            Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
            Команда.ExecuteNonQuery();
        }



        /// <summary>
        /// Runs once per Обработать call; each call opens a new connection, where #units does not
        /// yet exist.
        /// </summary>
        private void СоздатьВременнуюТаблицу(SqlConnection подключение)
        {
            using (SqlCommand cmd = подключение.CreateCommand())
            {
                cmd.CommandText = @"CREATE TABLE #units(
	            [id] [nvarchar](50) NULL,
                [OwnerId] [nvarchar](50) NULL,
	            [Distributor] [nvarchar](50) NULL
                )";
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Field 0 is the line type. "1" and "2" both upsert and register the key in #units. "*"
        /// changes nothing, "5" carries the exchange date, and other types are skipped. Example:
        /// "2;U1;G1;M1;4600;12" upserts id U1 of owner G1 with measurement M1, barcode 4600 and
        /// rate 12.
        /// </summary>
        private void ОбработатьСтроку(string Строка, SqlCommand Команда)
        {
            String[] Поля = Строка.Split(";".ToCharArray());
            switch (Поля[0])
            {
                case "1":

                    Команда.CommandType = System.Data.CommandType.StoredProcedure;
                    Команда.CommandText = "Update_units";
                    Команда.Parameters.Clear();
                    Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(Поля, 1)));
                    Команда.Parameters.Add(new SqlParameter("OwnerId", common.ПолучитьПолеСтрока(Поля, 2)));
                    Команда.Parameters.Add(new SqlParameter("Units_of_measurementId", common.ПолучитьПолеСтрока(Поля, 3)));
                    Команда.Parameters.Add(new SqlParameter("Barcode", common.ПолучитьПолеСтрока(Поля, 4)));
                    Команда.Parameters.Add(new SqlParameter("Rate", common.ПолучитьПолеЧисло(Поля, 5)));
                    Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                    Команда.Parameters.Add(new SqlParameter("Deleted", false));
                    Команда.ExecuteNonQuery();
                    // The key is recorded after the upsert so ПометитьОтсутствующие treats the row
                    // as present; type and parameters are rebuilt because the insert takes a
                    // different set.
                    Команда.CommandText = "insert into #units values(@id, @OwnerId, @Distributor)";
                    Команда.CommandType = System.Data.CommandType.Text;
                    Команда.Parameters.Clear();
                    Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(Поля, 1)));
                    Команда.Parameters.Add(new SqlParameter("OwnerId", common.ПолучитьПолеСтрока(Поля, 2)));
                    Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                    Команда.ExecuteNonQuery();
                    break;
                case "2":

                    Команда.CommandType = System.Data.CommandType.StoredProcedure;
                    Команда.CommandText = "Update_units";
                    Команда.Parameters.Clear();
                    Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(Поля, 1)));
                    Команда.Parameters.Add(new SqlParameter("OwnerId", common.ПолучитьПолеСтрока(Поля, 2)));
                    Команда.Parameters.Add(new SqlParameter("Units_of_measurementId", common.ПолучитьПолеСтрока(Поля, 3)));
                    Команда.Parameters.Add(new SqlParameter("Barcode", common.ПолучитьПолеСтрока(Поля, 4)));
                    Команда.Parameters.Add(new SqlParameter("Rate", common.ПолучитьПолеЧисло(Поля, 5)));
                    Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                    Команда.Parameters.Add(new SqlParameter("Deleted", false));
                    Команда.ExecuteNonQuery();
                    Команда.CommandText = "insert into #units values(@id, @OwnerId, @Distributor)";
                    Команда.CommandType = System.Data.CommandType.Text;
                    Команда.Parameters.Clear();
                    Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(Поля, 1)));
                    Команда.Parameters.Add(new SqlParameter("OwnerId", common.ПолучитьПолеСтрока(Поля, 2)));
                    Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                    Команда.ExecuteNonQuery();
                    break;
                // "*" lines, emitted for deleted rows, never enter #units, so under a full unload
                // such a row ends up flagged as deleted.
                case "*":

                    break;
                case "5":
                    try
                    {
                        // An unparsable date is swallowed and ДатаОбмена keeps its previous value.
                        ДатаОбмена = DateTime.Parse(common.ПолучитьПолеСтрока(Поля, 1));
                    }
                    catch { }
                    break;

            }
        }

        /// <summary>
        /// The output is a "#units" header, then "*;*" only for a full first packet
        /// (ТолькоИзменения false and НомерПакета 1), then the rows queued for this device.
        /// </summary>
        public override РезультатВыполнения ПолучитьДанныеДляОбмена()
        {
            РезультатВыполнения Результат = new РезультатВыполнения();
            using (SqlConnection Подключение = new SqlConnection(ConnectionString))
            {
                Подключение.Open();
                SqlCommand Команда = Подключение.CreateCommand();
                common.УдалениеНедоЗагруженного(НаименованиеТаблицы, DeviceID, Команда);
                common.ПодготовкаДанных(НаименованиеТаблицы, DeviceID, Команда, ТолькоИзменения, true, НомерПакета);

                String СтрокаРезультата = "#" + НаименованиеТаблицы + Environment.NewLine;
                if ((ТолькоИзменения == false) && (НомерПакета == 1))
                    СтрокаРезультата += "*;*" + Environment.NewLine;


                // Each row becomes type, id, OwnerID, Units_of_measurementId, Barcode, Rate and
                // Distributor joined by ";" and ending in ";+" and a line break. Type is "*" for
                // deleted rows and "2" otherwise, matching ОбработатьСтроку. Example: a live row
                // U1, G1, M1, 4600, 12, D1 gives "2;U1;G1;M1;4600;12;D1;+".
                String СтрокаЗапроса = @"
                    Select (SELECT 
	                    convert(nvarchar(MAX),CASE WHEN t1.deleted = 1 THEN '*' else '2' end)+';'+
	                    convert(nvarchar(MAX),t1.[id])+';'+
                        convert(nvarchar(MAX),t1.[OwnerID])+';'+
                        convert(nvarchar(MAX),t1.[Units_of_measurementId])+';'+
                        convert(nvarchar(MAX),t1.[Barcode])+';'+
                        convert(nvarchar(MAX),t1.[Rate])+';'+
                        convert(nvarchar(MAX),t1.[Distributor])+';+";
                // The line break sits inside the SQL string literal, so it becomes part of each
                // row's text. Rows are included only if their distributor exists and is not
                // deleted, and their exchange entry for this table and device is unsent.
                СтрокаЗапроса = СтрокаЗапроса + Environment.NewLine + "' as 'data()'\r\n                     FROM [" + НаименованиеТаблицы + @"] t1
                            INNER JOIN Distributors DD ON DD.ID = t1.[Distributor] and DD.Deleted = 0
                     inner join [exchange] t2 ON t1._id = t2._id
                     where t2.Sent = 0 and t2.dataTable = @dataTable and t2.DeviceID = @DeviceID ";
                // FOR XML PATH('') over the 'data()' column folds all matching rows into one
                // value, and the outer SELECT returns a single row holding it.
                СтрокаЗапроса = СтрокаЗапроса + "for xml path('')) ";
                // The command was already used by the two common calls, so their parameters are
                // cleared first.
                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
                Команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));
                Команда.CommandText = СтрокаЗапроса;
                System.Globalization.NumberFormatInfo _numberFormat = System.Globalization.CultureInfo.GetCultureInfo("en-US").NumberFormat;

                using (SqlDataReader Читатель = Команда.ExecuteReader())
                {
                    if (Читатель != null)
                    {
                        while ((!Читатель.IsClosed) && (Читатель.Read()))
                        {
                            СтрокаРезультата += Convert.ToString(Читатель.GetValue(0)) + Environment.NewLine;
                        }
                        if (Читатель.IsClosed == false) Читатель.Close();
                    }
                }
                Результат.РезультатСтрока = СтрокаРезультата;
                Результат.РезультатЛогика = true;
                Подключение.Close();

            }
            return Результат;
        }

        /// <summary>
        /// Reads every row of distributor ws_id, including deleted ones, into goods_unit objects.
        /// GetString throws on NULL, so columns 0, 1, 2 and 5 must be filled.
        /// </summary>
        internal static System.Collections.Generic.List<object> getList(string ws_id, string НаименованиеТаблицы)
        {
            Server.Настройки.ОбновитьНастройки();

            System.Collections.Generic.List<object> dataList = new System.Collections.Generic.List<object>();

            using (SqlConnection Подключение = new SqlConnection(Server.Настройки.СтрокаПодключения))
            {
                Подключение.Open();
                SqlCommand Команда = Подключение.CreateCommand();


                string СтрокаЗапроса = @"
                                    SELECT 
                	                     t1.[id]
                                        ,t1.[OwnerId]
                                        ,t1.[Units_of_measurementId]
                                        ,t1.[Rate]
                                        ,t1.[Updated]
                                        ,t1.[Barcode]
                                        ,t1.[Deleted]
                                     FROM [" + НаименованиеТаблицы + @"] t1
                                     where t1.[Distributor] = @Distributor ";

                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("Distributor", ws_id));
                Команда.CommandText = СтрокаЗапроса;


                using (SqlDataReader Читатель = Команда.ExecuteReader())
                {
                    if (Читатель != null)
                    {
                        while ((!Читатель.IsClosed) && (Читатель.Read()))
                        {
                            org.quanenix.objects.goods_unit c = new org.quanenix.objects.goods_unit();
                            c.code = Читатель.GetString(0);
                            c.good_code = Читатель.GetString(1);
                            c.goods_units_name_code = Читатель.GetString(2);
                            c.ws_id = ws_id;
                            // Rounded to two decimals, e.g. 2.346 becomes 2.35.
                            c.rate = Math.Round(Convert.ToDouble(Читатель.GetValue(3)), 2);
                            c.updated = OrderStatus.getDateInMilisecondsJava(Читатель.GetDateTime(4));
                            c.barcode = Читатель.GetString(5);
                            c.deleted = Convert.ToBoolean(Читатель.GetValue(6));
                            dataList.Add(c);
                        }
                        Читатель.Close();
                    }

                }
                Подключение.Close();
            }

            return dataList;
        }

        /// <summary>
        /// The list is serialized as one JSON array and handed to DataSender under goods_unit's
        /// table name, together with the caller's session and cloud parameters.
        /// </summary>
        internal static void SendToCloud(string COMMAND_RELOAD, string _session, string CloudServer, string url_upload, string ws_id)
        {
            org.quanenix.objects.goods_unit obj2 = new org.quanenix.objects.goods_unit();
            units data = new units();
            System.Collections.Generic.List<object> dataList = getList(ws_id, data.НаименованиеТаблицы);
            string reply = org.quanenix.objects.base_object.toJSONArrayList(dataList);
            org.quanenix.cloud.DataSender sender = new org.quanenix.cloud.DataSender((obj2).getTableName(), reply, COMMAND_RELOAD, _session, CloudServer, url_upload, ws_id);
            sender.StartAs();
        }
    }
}
