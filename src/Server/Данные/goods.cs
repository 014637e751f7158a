/*
 * Loads goods rows for one distributor from a semicolon-separated text packet into SQL Server, and
 * builds the reverse packet of pending goods for a device plus a JSON export for a cloud sender.
 * Обработать decodes the packet and hands each data line to ОбработатьСтроку, which calls
 * Update_goods and records the id in the #goods temp table. If the packet carried the "*;*"
 * full-reload marker, ПометитьОтсутствующие then flags every stored good missing from #goods as
 * deleted. ПолучитьДанныеДляОбмена writes lines in the same positional layout that
 * ОбработатьСтроку reads, and uses the inherited DeviceID, ТолькоИзменения and НомерПакета fields
 * to choose rows and decide whether to emit the marker.
 */
using System;
using System.Collections.Generic;
using System.Text; 
using System.Data.SqlClient;
using System.Data;
using System.Net.Sockets;

namespace Server.Данные
{
    class goods: ОбменДанными
    {
        /// <summary>
        /// Distributor key stamped on every row this instance writes and used to scope the
        /// deleted-marking; it stays null when the parameterless constructor is used.
        /// </summary>
        private string DistributorID;
        /// <summary>
        /// Set by any line starting with "*;*" and never cleared by Обработать, so once set it
        /// stays true for later calls on the same instance.
        /// </summary>
        public Boolean ЕстьФлагОчистки = false;
        /// <summary>
        /// Serves as the "#goods" header of the outgoing packet and as the table name spliced into
        /// SQL text, because identifiers cannot be passed as parameters.
        /// </summary>
        public string НаименованиеТаблицы = "goods";      

        public goods(string DistributorID, string ConnectionString)
        {
            this.DistributorID = DistributorID;           
            this.ConnectionString = ConnectionString;
        }
        public goods()
        { }

        /// <summary>
        /// Either returns true or throws: any decoding or SQL exception propagates out of the using
        /// block, so false is never returned.
        /// </summary>
        public Boolean Обработать(byte[] data)
        {
            Boolean Результат = false;

            using (SqlConnection Подключение = new SqlConnection(this.ConnectionString))
            {
                Подключение.Open();

                // #goods belongs to this connection's session, so it must exist before the first
                // line is inserted, and ПометитьОтсутствующие must read it before Подключение
                // closes.
                СоздатьВременнуюТаблицу(Подключение);

                // One command is reused for every line and the closing steps, so each step sets
                // its own CommandType and clears Parameters before adding its own.
                SqlCommand Команда = Подключение.CreateCommand();

                String Строка = Encoding.GetEncoding("windows-1251").GetString(data);
                // Указываем разделитель строк
                String[] ПакетСтрок = Строка.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (String ТекСтрокаПакета in ПакетСтрок)
                {
                    String ТСтрока = ТекСтрокаПакета.Replace("\r", "");
                    if (ТСтрока == "")
                        continue;
                    // Skips header lines such as "#goods"; the empty check above keeps Substring
                    // from throwing on a zero-length line.
                    if (ТСтрока.Substring(0, 1) == "#")
                        continue;

                    //  Признак очистки
                    if (ТСтрока.Trim().StartsWith("*;*"))
                    {
                        // Only the flag is set here, so deleted-marking waits until every line is
                        // in #goods, wherever the marker appears in the packet.
                        ЕстьФлагОчистки = true;
                    }
                    else
                    {
                        ОбработатьСтроку(ТСтрока, Команда);
                    }
                }

                // Only a full reload may mark missing goods deleted, because a partial packet
                // lists just the changed goods and everything absent would otherwise be flagged.
                if (ЕстьФлагОчистки == true)
                {
                    ПометитьОтсутствующие(Команда);
                }
                // Runs after all lines, so a "5" date line anywhere in the packet is already in
                // ДатаОбмена.
                common.ОбновитьДатуОбмена(ДатаОбмена, Команда, НаименованиеТаблицы, DistributorID);

                Подключение.Close();
                Результат = true;
            }
            return Результат;
        }

        /// <summary>
        /// Example: stored goods A, B and C for this distributor and a full packet listing A and C
        /// leave B without a #goods match, so B gets Deleted = 1 and a fresh Updated. Goods of
        /// other distributors are untouched because both the join and the WHERE clause filter on
        /// Distributor.
        /// </summary>
        private void ПометитьОтсутствующие(SqlCommand Команда)
        {
            string updateDataExist = @"
            update cl set
                Deleted = 1, Updated = GetDate()
            From goods cl
                Left join #goods cl2 on cl2.id = cl.id and cl2.Distributor = cl.Distributor
            where cl2.id  is null AND cl.Distributor = @Distributor
            ";

            Команда.CommandText = updateDataExist; 
            Команда.CommandType = CommandType.Text;

            Команда.Parameters.Clear();
            Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
            Команда.ExecuteNonQuery();
        }

        private void СоздатьВременнуюТаблицу(SqlConnection подключение)
        {
            using (SqlCommand Команда = подключение.CreateCommand())
            {
                Команда.CommandText =
                    @"CREATE TABLE #goods(
	            [id] [nvarchar](50) NULL,
	            [Distributor] [nvarchar](50) NULL
                )";

                Команда.CommandType = CommandType.Text;
                Команда.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Splits with empty entries kept so every field stays at its position even when blank.
        /// Kinds "1" and "2" are handled alike, "5" carries the exchange date, and "*" or any other
        /// kind is ignored.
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
                    // Example line "2;A100;Widget;M7;G3;U1;link;S-55" gives id A100, Name Widget,
                    // ManufacturerId M7, GroupId G3, Units_of_measurementId U1, URL from field 6
                    // and SCUOfGood S-55; Deleted is always passed as false.
                    Команда.CommandType = CommandType.StoredProcedure;
 
                    Команда.CommandText = "Update_goods";

                    Команда.Parameters.Clear();
                    Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(ДанныеСтроки, 1)));
                    Команда.Parameters.Add(new SqlParameter("Name", common.ПолучитьПолеСтрока(ДанныеСтроки, 2)));
                    Команда.Parameters.Add(new SqlParameter("ManufacturerId", common.ПолучитьПолеСтрока(ДанныеСтроки, 3)));
                    Команда.Parameters.Add(new SqlParameter("GroupId", common.ПолучитьПолеСтрока(ДанныеСтроки, 4)));
                    Команда.Parameters.Add(new SqlParameter("Units_of_measurementId", common.ПолучитьПолеСтрока(ДанныеСтроки, 5)));
                    Команда.Parameters.Add(new SqlParameter("URL", common.ПолучитьПолеСтрока(ДанныеСтроки, 6)));
                    Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
                    Команда.Parameters.Add(new SqlParameter("Deleted", false));
                    Команда.Parameters.Add(new SqlParameter("SCUOfGood", common.ПолучитьПолеСтрока(ДанныеСтроки, 7)));
                    Команда.ExecuteNonQuery();

                    // Records the id so a later full-reload pass knows this good was in the
                    // packet.
                    Команда.CommandText = "insert into #goods values(@id, @Distributor)";
                    Команда.CommandType = CommandType.Text;
                    Команда.Parameters.Clear();
                    Команда.Parameters.Add(new SqlParameter("id", common.ПолучитьПолеСтрока(ДанныеСтроки, 1)));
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
                        // A date that fails to parse is ignored and ДатаОбмена keeps its previous
                        // value; parsing follows the current culture.
                        ДатаОбмена = DateTime.Parse(common.ПолучитьПолеСтрока(ДанныеСтроки, 1));
                    }
                    catch
                    { }
                    break;
            }
        }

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
                common.ПодготовкаДанных(НаименованиеТаблицы, DeviceID, Команда, ТолькоИзменения, false, НомерПакета);                

                //  Формирование строки с данными                
                 String ИтоговаяСтрока = "#" + НаименованиеТаблицы + System.Environment.NewLine;
                
                // The marker goes only on packet 1 of a full upload, so a receiver running
                // Обработать marks absent goods once, not once per packet.
                if (ТолькоИзменения == false && НомерПакета == 1)    //    Первый пакет при полной выгрузке
                    ИтоговаяСтрока = ИтоговаяСтрока + "*;*" + System.Environment.NewLine;
                  
                // Field order id;Name;ManufacturerId;GroupId;Units_of_measurementId;URL;SCUOfGood
                // matches positions 1 to 7 read by ОбработатьСтроку, so the trailing Distributor
                // and "+" fields lie beyond what it reads. Deleted goods get kind '*', which that
                // method skips. FOR XML PATH('') with the 'data()' alias folds all matching rows
                // into one value. Only exchange rows with Sent = 0 for this device and table,
                // whose distributor is not deleted, are included.
                String SQLТекст = @"
                   Select (SELECT 
	                     convert(nvarchar(MAX),CASE WHEN t1.deleted = 1 THEN '*' else '2' end)+';'+
	                    convert(nvarchar(MAX),t1.[id])+';'+
                        convert(nvarchar(MAX),t1.[Name])+';'+
                        convert(nvarchar(MAX),t1.[ManufacturerId])+';'+
                        convert(nvarchar(MAX),t1.[GroupId])+';'+
                        convert(nvarchar(MAX),t1.[Units_of_measurementId])+';'+
                        convert(nvarchar(MAX),t1.[URL])+';'+
                        convert(nvarchar(MAX),t1.[SCUOfGood])+';'+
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

                                // With no matching rows the subquery yields NULL; Convert.ToString
                                // turns the DBNull into an empty string, leaving only the header
                                // lines.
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
        /// Reads every goods row of one distributor, deleted ones included, using the connection
        /// string from Настройки, so no instance is needed. Columns are read by ordinal, so the
        /// SELECT order must not change; a NULL in any string column makes GetString throw.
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
                                        ,t1.[Name]
                                        ,t1.[Distributor]
                                        ,t1.[Deleted]
                                        ,t1.[Updated]

                                        ,t1.[ManufacturerId]
                                        ,t1.[GroupId]
                                        ,t1.[Units_of_measurementId]
                                        ,t1.[URL]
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
                                org.quanenix.objects.good rec = new org.quanenix.objects.good();
                                rec.code = ДанныеСтроки.GetString(0);
                                rec.name = ДанныеСтроки.GetString(1);
                                // ws_id comes from the argument; the selected Distributor column
                                // (ordinal 2) is never read.
                                rec.ws_id = ws_id;
                                rec.deleted = Convert.ToBoolean(ДанныеСтроки.GetValue(3));
                                rec.updated = OrderStatus.getDateInMilisecondsJava(ДанныеСтроки.GetDateTime(4));
                                rec.manufacturer_code = ДанныеСтроки.GetString(5);
                                rec.goods_group_code = ДанныеСтроки.GetString(6);
                                rec.units_measurement_code = ДанныеСтроки.GetString(7);
                                rec.url = ДанныеСтроки.GetString(8);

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
        /// Sends the whole goods list of ws_id, not only changes. The table name from the object
        /// type is used both as the SQL table and as the label given to DataSender, so the two must
        /// agree.
        /// </summary>
        internal static void SendToCloud(string COMMAND_RELOAD, string _session, string CloudServer, string url_upload, string ws_id)
        {
            org.quanenix.objects.good rec = new org.quanenix.objects.good();
            List<object> _fullSendList = getList(ws_id, rec.getTableName());
            string _packet = org.quanenix.objects.base_object.toJSONArrayList(_fullSendList);

            org.quanenix.cloud.DataSender _Sender = new org.quanenix.cloud.DataSender(rec.getTableName(), _packet, COMMAND_RELOAD, _session, CloudServer, url_upload, ws_id);
            _Sender.StartAs();
        }
    }
}
