/*
 * Synchronises one distributor's goods groups in both directions. Обработать reads a windows-1251
 * text packet and upserts each record line through Update_goodsgroups. When the packet carries the
 * *;* marker, it marks as deleted every stored group the packet did not list, using the temp table
 * #goodsgroups as the list of what arrived. ПолучитьДанныеДляОбмена builds the same line format
 * from rows queued for a device. getList and SendToCloud push a distributor's groups to the cloud
 * as JSON.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using org.quanenix.cloud;
using org.quanenix.objects;
using System.Data;
namespace Server.Данные
{
    class goodsgroups : ОбменДанными
    {
        /// <summary>
        /// Written into every upserted and temp-table row, and limits the cleanup to this
        /// distributor's groups.
        /// </summary>
        private string DistributorID;

        /// <summary>
        /// Set when a received line starts with *;*, which ПолучитьДанныеДляОбмена writes only in
        /// the first packet of a full exchange; Обработать sets it but never clears it.
        /// </summary>
        public bool ЕстьФлагОчистки;

        public string НаименованиеТаблицы = "goodsgroups";

        #region Конструкторы и деструкторы

        public goodsgroups(string DistributorID, string ConnectionString)
        {
            this.DistributorID = DistributorID;
            this.ConnectionString = ConnectionString;
        }

        public goodsgroups()
        {

        }
        #endregion Конструкторы и деструкторы

        #region Открытые методы
        /// <summary>
        /// Returns true whenever it finishes, and SQL errors propagate as exceptions. A type 5 line
        /// anywhere in the packet sets ДатаОбмена before the exchange date is written at the end.
        /// </summary>
        public bool Обработать(byte[] data)
        {
            using (SqlConnection подключение = new SqlConnection())
            {
                подключение.ConnectionString = ConnectionString;

                подключение.Open();

                // #goodsgroups lives only as long as this connection, so it is created here and
                // Команда comes from the same connection; the inserts and ПометитьОтсутствующие
                // both rely on it.
                СоздатьВременнуюТаблицу(подключение);

                SqlCommand Команда = подключение.CreateCommand();

                String данные = System.Text.Encoding.GetEncoding("windows-1251").GetString(data);


                // Splitting on \n, then stripping \r from each line, accepts both line endings;
                // for example "#goodsgroups\r\n2;G1;Tea\r\n" yields "#goodsgroups" and "2;G1;Tea".
                String[] пакет = данные.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (String ЭлементПакета in пакет)
                {

                    String Строка = ЭлементПакета.Replace("\r", "");
                    // The empty check must come first, because Substring(0, 1) throws on an empty
                    // string; # lines are headers like the one ПолучитьДанныеДляОбмена writes.
                    if ((Строка != "") && (Строка.Substring(0, 1) != "#"))
                    {
                        //запись товаров
                        if(Строка.Trim().StartsWith("*;*"))
                        {
                            ЕстьФлагОчистки = true;
                        }
                        else
                        {
                            ОбработатьСтроку(Строка, Команда);
                        }
                    }
                }

                //очистить все данные не пришедшие
                if (ЕстьФлагОчистки)
                {
                    // This must run after every line is in #goodsgroups. Lines of type * are never
                    // inserted there, so under a full reload those groups end up deleted too.
                    ПометитьОтсутствующие(Команда);
                }
                //Обновим датуа обмена
                common.ОбновитьДатуОбмена(ДатаОбмена, Команда, НаименованиеТаблицы, DistributorID);
                подключение.Close();
                return true;
            }


        }
        #endregion Открытые методы

        #region Закрытые методы

        /// <summary>
        /// Example: stored groups A, B and C with a packet listing A and C leave B with Deleted = 1
        /// and Updated set to the server time. Other distributors' rows are untouched.
        /// </summary>
        private void ПометитьОтсутствующие(SqlCommand Команда)
        {
            string команда = @"
            update cl set
                Deleted = 1, Updated = GetDate()
            From goodsgroups cl
                Left join #goodsgroups cl2 on cl2.id = cl.id and cl2.Distributor = cl.Distributor
            where cl2.id  is null AND cl.Distributor = @Distributor
            ";
            Команда.CommandText = команда;
            Команда.CommandType = System.Data.CommandType.Text;
            Команда.Parameters.Clear();
            
            Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));

            Команда.ExecuteNonQuery();
        }

        private void СоздатьВременнуюТаблицу(SqlConnection подключение)
        {

            using (SqlCommand Команда = подключение.CreateCommand())
            {


                Команда.CommandText = @"CREATE TABLE #goodsgroups(
	            [id] [nvarchar](50) NULL,
	            [Distributor] [nvarchar](50) NULL
                )";
                Команда.CommandType = System.Data.CommandType.Text;
                Команда.ExecuteNonQuery();
            }
        }

        private void ОбработатьСтроку(String Строка, SqlCommand Команда)
        {
            //Порядок разбора строки
            //Условие
            //0 - "*" запись битая, пропустим
            //1 или 2 - Запись
            //5 - текущее время сервера




            string[] поля = Строка.Split(new[] { ";" }, StringSplitOptions.None);
            // Split keeps empty fields, so positions stay fixed; for "2;G1;Tea" the type is "2",
            // the id "G1" and the Name "Tea".
            String ТипЗаписи = поля[0];

            // Types 1 and 2 are handled alike. The procedure call and the temp insert share one
            // command object, so each one resets CommandType and Parameters before setting its
            // own.
            if ((ТипЗаписи == "1") || (ТипЗаписи == "2"))
            {
                Команда.CommandType = System.Data.CommandType.StoredProcedure;
                Команда.CommandText = "Update_goodsgroups";


                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("id",			common.ПолучитьПолеСтрока(поля, 1)));
                Команда.Parameters.Add(new SqlParameter("Name",			common.ПолучитьПолеСтрока(поля, 2)));
                Команда.Parameters.Add(new SqlParameter("Distributor",	DistributorID));
                Команда.Parameters.Add(new SqlParameter("Deleted",		false));

                Команда.ExecuteNonQuery();

                // Recording the id marks the group as present, so ПометитьОтсутствующие keeps it.
                Команда.CommandText = "insert into #goodsgroups values(@id, @Distributor)";
                Команда.CommandType = System.Data.CommandType.Text;

                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("id",			common.ПолучитьПолеСтрока(поля, 1)));
                Команда.Parameters.Add(new SqlParameter("Distributor",	DistributorID));

                Команда.ExecuteNonQuery();

            }
            else if (ТипЗаписи == "*")
            {
                //Ошибка переноса;

            }
            else if (ТипЗаписи == "5")
            {
                
                // An unparsable date is ignored and ДатаОбмена keeps its previous value.
                try
                {
                    ДатаОбмена = DateTime.Parse(common.ПолучитьПолеСтрока(поля, 1));
                }
                catch { }
                


            }


        }


        /// <summary>
        /// Builds one text packet for DeviceID from this table's rows queued in exchange with Sent
        /// = 0, in the line format Обработать reads.
        /// </summary>
        public override РезультатВыполнения ПолучитьДанныеДляОбмена()
        {
            РезультатВыполнения результат = new РезультатВыполнения();

            using (SqlConnection подключение = new SqlConnection(ConnectionString))
            {
                подключение.Open();
                SqlCommand Команда = подключение.CreateCommand();

                //Перенести удаленные данные в прошлое. НЕДОЗАГРУЖЕННЫЕ
                common.УдалениеНедоЗагруженного(НаименованиеТаблицы, DeviceID, Команда);

                //Подготовить данные для отправки
                common.ПодготовкаДанных(НаименованиеТаблицы, DeviceID, Команда, ТолькоИзменения, false, НомерПакета);

                String результаты = "#" + НаименованиеТаблицы + Environment.NewLine;

                // The marker goes only into packet 1 of an exchange that sends all rows rather
                // than just changes, and it makes the receiving Обработать run its cleanup.
                if (!ТолькоИзменения && НомерПакета == 1)
                {
                    результаты = результаты + "*;*" + Environment.NewLine;
                }

                // Each queued row becomes the line type;id;Name;Distributor;+ plus a newline, with
                // type * for deleted groups and 2 otherwise. The join leaves out groups of deleted
                // distributors. The table name is spliced in because identifiers cannot be
                // parameters.
                String запрос = @"
                    Select (SELECT 
	                     convert(nvarchar(MAX),CASE WHEN t1.deleted = 1 THEN '*' else '2' end)+';'+
	                    convert(nvarchar(MAX),t1.[id])+';'+
                        convert(nvarchar(MAX),t1.[Name])+';'+
                        convert(nvarchar(MAX),t1.[Distributor])+';+"+Environment.NewLine + @"' as 'data()'
                     FROM [" + НаименованиеТаблицы + @"] t1
                            INNER JOIN Distributors DD ON DD.ID = t1.[Distributor] and DD.Deleted = 0
                     inner join [exchange] t2 ON t1._id = t2._id
                     where t2.Sent = 0 and t2.dataTable = @dataTable and t2.DeviceID = @DeviceID ";

                // FOR XML PATH('') with the data() column folds all the lines into one value, so
                // the reader returns a single row.
                запрос = запрос + "for xml path('')) ";

                Команда.Parameters.Clear();
                Команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
                Команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));


                Команда.CommandText = запрос;

                using (SqlDataReader Запись = Команда.ExecuteReader())
                {

                    if ((Запись != null) && (!Запись.IsClosed))
                    {

                        while (Запись.Read())
                        {
                            // With no queued rows the subquery yields NULL, which Convert.ToString
                            // turns into "", leaving only the header, any marker and a blank line.
                            результаты = результаты + Convert.ToString(Запись.GetValue(0)) + Environment.NewLine;

                        }

                        Запись.Close();

                    }

                }

                результат.РезультатСтрока = результаты;
                результат.РезультатЛогика = true;


                подключение.Close();


            }
            return результат;

        }
        #endregion Закрытые методы

        #region Пакетные обработчики
        /// <summary>
        /// Reads every group of ws_id, deleted ones included, through the global connection string,
        /// and maps each row to a goods_group by column position.
        /// </summary>
        internal static List<Object> getList(string ws_id, String НаименованиеТаблицы)
        {

            Настройки.ОбновитьНастройки();
            List<Object> custlist = new List<Object>();
            using (SqlConnection подключение = new SqlConnection(Настройки.СтрокаПодключения))
            {
                подключение.Open();
                SqlCommand команда = подключение.CreateCommand();


                String запрос = @"
                                    SELECT 
                	                     t1.[id]
                                        ,t1.[Name]
                                        ,t1.[Distributor]
                                        ,t1.[Deleted]
                                        ,t1.[Updated]
                                     FROM [" + НаименованиеТаблицы + @"] t1
                                     where t1.[Distributor] = @Distributor ";



                команда.Parameters.Clear();
                команда.Parameters.Add(new SqlParameter("Distributor", ws_id));

                команда.CommandText = запрос;

                using (SqlDataReader запись = команда.ExecuteReader())
                {

                    if ((запись != null) && (!запись.IsClosed))
                    {

                        while (запись.Read())
                        {
                            goods_group goods_group = new goods_group();
                            goods_group.code = (запись.GetString(0));
                            goods_group.name = (запись.GetString(1));
                            goods_group.ws_id = (ws_id);
                            goods_group.deleted = Convert.ToBoolean(запись.GetValue(3));
                            goods_group.updated = OrderStatus.getDateInMilisecondsJava(запись.GetDateTime(4));
                            custlist.Add(goods_group);

                        }

                        запись.Close();

                    }

                }

                подключение.Close();
                return custlist;

            }
        }

        /// <summary>
        /// The goods_group instance supplies only the table name and the goodsgroups instance only
        /// НаименованиеТаблицы.
        /// </summary>
        internal static void SendToCloud(String COMMAND_RELOAD, String _session, String CloudServer, String url_upload, String ws_id)
        {


            goods_group goods_group = new goods_group();
            goodsgroups recordData = new goodsgroups();
            var list = getList(ws_id, recordData.НаименованиеТаблицы);


            // The whole list goes as one JSON array to DataSender, together with the command,
            // session, server and upload url; StartAs then sends it.
            String records = base_object.toJSONArrayList(list);
            DataSender drd = new DataSender(goods_group.getTableName(), records, COMMAND_RELOAD, _session, CloudServer, url_upload, ws_id);
            drd.StartAs();


        }
        #endregion
    }
}
