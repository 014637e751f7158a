/*
 * Holds helpers shared by the exchange classes: lenient field readers for split text lines, and
 * database steps run through a command supplied by the caller. The exchange table records, per
 * device and data table, each row's state with Sent, Updated, UpdatedOld and Type. A send run
 * calls УдалениеНедоЗагруженного first to roll back an unconfirmed batch, then ПодготовкаДанных to
 * mark up to 10000 changed rows with Sent = 0, which the caller then selects. ОбновитьДатуОбмена
 * stores a load date through a stored procedure. Each step overwrites the command's text and
 * parameters.
 */
using System;
using System.Data.SqlClient;
using Server.XML;
using System.Xml.Serialization;

namespace Server.Данные
{
    class common
    {
        public static object ФлагБлокировкиДокументов = new Object();
        /// <summary>
        /// Returns "" when the index is past the end of the array, so missing trailing fields read
        /// as empty; e.g. "1;A" split on ';' gives "" for index 2.
        /// </summary>
        public static String ПолучитьПолеСтрока(String[] Массив, Int32 Индекс)
        {
            String st = "";
            try
            {
                st = Массив[Индекс];
            }
            catch
            {
            }
            return st;
        }
        /// <summary>
        /// Returns 0 for a missing index or for text Convert.ToInt32 cannot parse, so a real 0 and
        /// a failed read look the same.
        /// </summary>
        public static int ПолучитьПолеЦелоеЧисло(String[] Массив, Int32 Индекс)
        {
            Int32 st = 0;
            try
            {
                st = Convert.ToInt32(Массив[Индекс]);
            }
            catch
            {
            }
            return st;
        }
        public static double ПолучитьПолеЧисло(String[] Массив, Int32 Индекс)
        {
            Double st = 0;
            try
            {
                // "." is replaced with the current culture's currency decimal separator before
                // parsing, so "3.5" gives 3.5 whether the server culture uses "," or "."; any
                // failure leaves 0.
                st = Convert.ToDouble(Массив[Индекс].Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator));
            }
            catch (Exception ex)
            {
                String s = ex.Message;
            }
            return st;
        }
        /// <summary>
        /// Удаляем не выгрузившиеся до конца изменения на узле обмена. Делаем мы это из-за того, что мобильная секция может быть 5 Мб и пакет с ней может быть не выгружен до конца.
        /// </summary>
        internal static void УдалениеНедоЗагруженного(String НаименованиеТаблицы, String DeviceID, SqlCommand команда)
        {
            // Rows with Sent = 0 and no UpdatedOld were inserted as new by ПодготовкаДанных in a
            // batch that was never confirmed; deleting them lets the next preparation insert them
            // again.
            команда.CommandText = @"
                Delete from exchange 
                where 
                [Sent] = 0 
                    and 
                [UpdatedOld] is null 
                    and 
                DeviceID = @DeviceID 
                    and 
                [dataTable] = @dataTable";
            // The shared command may still carry parameters from an earlier statement, so they are
            // cleared before these two are added.
            команда.Parameters.Clear();
            команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));
            команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
            команда.ExecuteNonQuery();
            
            // Rows with UpdatedOld set were existing entries re-marked for sending. Setting Sent =
            // 1 and restoring Updated from UpdatedOld returns them to their state before the
            // batch, so the comparison with the data table's updated picks them up again. The
            // parameters added above are still attached.
            команда.CommandText = @"
                Update exchange 
                    SET [Sent] = 1, Updated = UpdatedOld
                where 
                [Sent] = 0 
                    and 
                [UpdatedOld] is NOT null 
                    and 
                DeviceID = @DeviceID 
                    and 
                [dataTable] = @dataTable";
            команда.ExecuteNonQuery();
        }
        
        /// <summary>
        /// процедура подготавливаес изменения из указанной таблицы в объекты типа exchange.
        /// </summary>
        internal static void ПодготовкаДанных(String НаименованиеТаблицы, String DeviceID, SqlCommand команда, Boolean ТолькоИзменения, Boolean ЕстьВладелец, Int32 НомерПакета)
        {

            // Type "1" is written for newly inserted, non-deleted rows; re-marked rows get '2',
            // and deleted rows get '*'.
            String Type = "1";
            String sql = "";
            // On the first packet of a full run (not changes-only), exchange entries for live rows
            // are backdated by 200 years. The next statement then sees t2.updated < t1.updated for
            // all of them and resends the whole table.
            if (!ТолькоИзменения && (НомерПакета == 1))
            {
                sql = @"
                                    Update t2
	                                    Set Updated = @ДатаНачалаВремен
                                    From exchange t2
                                    Where t2.dataTable = @DataTable
	                                    AND 
	                                    t2.DeviceID = @DeviceID
                                    AND _id in 
                    (Select _id from [" + НаименованиеТаблицы + "] Where deleted = 0)";
                команда.CommandText = sql;
                команда.Parameters.Clear();
                команда.Parameters.Add(new SqlParameter("ДатаНачалаВремен", DateTime.Now.AddYears(-200)));
                команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));
                команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
                команда.ExecuteNonQuery();
            }
            // Re-marks existing entries whose Updated is older than the data row's updated: Sent =
            // 0, the old timestamp saved in UpdatedOld for rollback, and Type taken from the
            // Deleted flag. The TOP 10000 subquery caps one batch, and later calls pick up the
            // remaining changes.
            sql = @"
                                    Update t2
	                                    Set [Sent] = 0, UpdatedOld = t2.Updated, Type = (Case When t1.Deleted = 1 Then '*' else '2' end)
                                    From exchange t2
                                    inner join ["+НаименованиеТаблицы+@"] t1 ON t1._id = t2._id                                  
                                    Where 
	                                    t2.dataTable = @DataTable
	                                    AND 
	                                    t2.DeviceID = @DeviceID
	                                    AND
	                                    t2.updated < t1.updated
                                    AND t2._id in (Select TOP 10000 t2._id from exchange t2 
                                        inner join [" + НаименованиеТаблицы + @"] t1 ON t1._id = t2._id 
                                        Where 
	                                    t2.dataTable = @DataTable
	                                    AND 
	                                    t2.DeviceID = @DeviceID
	                                    AND
	                                    t2.updated < t1.updated ";
            // A full run excludes deleted rows, so the device gets only live rows; a changes-only
            // run also sends deletions as '*'.
            if (!ТолькоИзменения)
            {
                sql = sql + @" AND t1._id in 
                    (Select _id from [" + НаименованиеТаблицы + "] Where Deleted = 0)";
            }
            // Closes the IN subquery; the optional Deleted filter above has to be appended before
            // this parenthesis.
            sql = sql + ")";
            команда.CommandText = sql;
            команда.Parameters.Clear();
            команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));
            команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
            команда.ExecuteNonQuery();
            // Adds entries, up to 10000, for data rows that have no entry for this device and
            // table; the left join finds nothing, so t2.updated is null. The null UpdatedOld marks
            // them as new for the rollback in УдалениеНедоЗагруженного.
            sql = @"INSERT INTO [exchange]
                                           ([_id]
                                           ,[Updated]
                                           ,[DeviceID]
                                           ,[Sent]
                                           ,[dataTable]
                                           ,[UpdatedOld]
                                           ,[Type])
                                    SELECT TOP 10000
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
                                Where t2.updated is null";
            if (!ТолькоИзменения)
            {
                sql = sql + @" AND t1._id in 
                    (Select _id from [" + НаименованиеТаблицы + "] Where Deleted = 0)";
            }
            команда.CommandText = sql;
            команда.Parameters.Clear();
            команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));
            команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
            // Type is bound only for this insert; it supplies '1' for non-deleted new rows.
            команда.Parameters.Add(new SqlParameter("Type", Type));
            команда.ExecuteNonQuery();
            // After the re-marking update, UpdatedOld equals Updated on the re-marked rows, so
            // this moves their Updated to now; t2.updated < t1.updated then holds again only after
            // a later change. Inserted rows have a null UpdatedOld, the equality is not true for
            // them, and they are left as they are.
            sql = @"
                                    Update t2
	                                    Set Updated = GETDATE()
                                    From exchange t2
                                    Where t2.Sent = 0 
                                        AND UpdatedOld = Updated 
                                        AND t2.dataTable = @DataTable
	                                    AND t2.DeviceID = @DeviceID
                                    ";
            команда.CommandText = sql;
            команда.ExecuteNonQuery();
        }
        internal static void ОбновитьДатуОбмена(DateTime ДатаОбмена, SqlCommand Команда, String НаименованиеТаблицы, String DistributorID)
        {
            // Runs the stored procedure Update_UpdateDataTable with the table, distributor and
            // date, then switches CommandType back to Text so that later SQL on the same command
            // is not run as a procedure name.
            Команда.CommandType = System.Data.CommandType.StoredProcedure;
            Команда.Parameters.Clear();
            Команда.Parameters.Add(new SqlParameter("dataTable", НаименованиеТаблицы));
            Команда.Parameters.Add(new SqlParameter("Distributor", DistributorID));
            Команда.Parameters.Add(new SqlParameter("UpdateDateTime", ДатаОбмена));
            Команда.CommandText = "Update_UpdateDataTable";
            Команда.ExecuteNonQuery();
            Команда.CommandType = System.Data.CommandType.Text;
        }
    }
}
