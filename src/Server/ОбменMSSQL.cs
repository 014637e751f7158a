/*
 * Serves a device's table exchange over the SQL database in three separate calls: fetching the
 * pending text for one table, confirming that it arrived, and listing the update time of each
 * distributor for a table. Команды[0] always names the table. ПолучитьДанные maps that name to a
 * table class, sets the object's connection string, device and mode, and lets its
 * ПолучитьДанныеДляОбмена build the text. Returned rows stay pending in the exchange table until
 * ПодтвердитьПолучение is called for the same device and table name.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using Server.Данные;
using System.Data;

namespace Server
{
    internal class ОбменMSSQL
    {
        /// <summary>
        /// Отдать данные.
        /// </summary>
        /// <param name="DeviceID">Идентификатор устройства-приёмника.</param>
        /// <param name="Команды">Команды для работы с устройством => получить данные на обмен для таблицы.</param>
        /// <returns>{Таблица данных}+{Пакетный интерфейс}</returns>
        internal static РезультатВыполнения ПолучитьДанные(string DeviceID, string[] Команды)
        {
            // Команды must hold at least one element; an empty array throws here.
            string ТаблицаДляОбмена = Команды[0];
            bool ТолькоИзменения = true;
            // Команды[1] selects full sync when it contains no '1'; with only a table name the
            // mode stays changes-only. Example: {"goods", "0", "", "2"} requests a full sync,
            // packet 2.
            if (Команды.Length > 1)
                ТолькоИзменения = Команды[1].Contains("1");

            int НомерПакета = 1;
            // A value that int.Parse rejects leaves the packet number at 1, which for
            // OrderStringAccept makes a full sync emit its clear flag again.
            if (Команды.Length > 3)
                try { НомерПакета = int.Parse(Команды[3]); }
                catch { }

            РезультатВыполнения Результат = new РезультатВыполнения();
            Результат.РезультатСтрока = "";
            Настройки.ОбновитьНастройки();

            ОбменДанными обменДанными = null;
            // Matching is exact and case-sensitive, so "OrderStringAccept" falls to the default
            // branch; an unknown name returns false with "Command not found" before any exchange
            // object is created.
            switch (ТаблицаДляОбмена)
            {
                case "goods": обменДанными = new goods(); break;
                case "clients": обменДанными = new clients(); break;
                case "addresses": обменДанными = new addresses(); break;
                case "storages": обменДанными = new storages(); break;

                case "prices": обменДанными = new prices(); break;
                case "companies": обменДанными = new companies(); break;
                case "stocks": обменДанными = new stocks(); break;
                case "rates": обменДанными = new rates(); break;

                case "goodsgroups": обменДанными = new goodsgroups(); break;
                case "manufacturers": обменДанными = new manufacturers(); break;

                case "units": обменДанными = new units(); break;
                case "units_of_measurement": обменДанными = new units_of_measurement(); break;

                case "paymenttypes": обменДанными = new paymenttypes(); break;
                case "types_of_order": обменДанными = new types_of_order(); break;
                case "statuses": обменДанными = new statuses(); break;
                case "orderstatus": обменДанными = new OrderStatus(); break;
                case "orderstringaccept": обменДанными = new OrderStringAccept(); break;

                default:
                    Результат.РезультатЛогика = false;
                    Результат.РезультатСтрока = "Command not found";
                    return Результат;
            }

            // All four fields must be set before ПолучитьДанныеДляОбмена runs, because it reads
            // them instead of taking arguments.
            обменДанными.ConnectionString = Настройки.СтрокаПодключения;
            обменДанными.DeviceID = DeviceID;
            обменДанными.НомерПакета = НомерПакета;
            обменДанными.ТолькоИзменения = ТолькоИзменения;

            Результат = обменДанными.ПолучитьДанныеДляОбмена();
            return Результат;
        }

        /// <summary>
        /// Подтвердить прием данные.
        /// </summary>
        /// <param name="DeviceID">Идентификатор устройства-приёмника.</param>
        /// <param name="Команды">Команды для работы с устройством => подтвердить получение данных для внутреннего назначения.</param>
        internal static void ПодтвердитьПолучение(string DeviceID, string[] Команды)
        {
            // Marks every entry still pending (Sent = 0) for this device and dataTable as sent;
            // this is what keeps ПолучитьДанныеДляОбмена from returning those entries again.
            // Команды[0] is compared with dataTable, where OrderStringAccept stores its table
            // name.
            using (SqlConnection подключение = new SqlConnection(Настройки.СтрокаПодключения))
            {
                подключение.Open();
                SqlCommand команда = подключение.CreateCommand();

                команда.CommandText = "Update exchange set [Sent] = 1 where Sent = 0 AND DeviceID = @DeviceID and dataTable = @dataTable ";
                команда.Parameters.Clear();
                команда.Parameters.Add(new SqlParameter("DeviceID", DeviceID));
                команда.Parameters.Add(new SqlParameter("dataTable", Команды[0]));
                команда.ExecuteNonQuery();

                подключение.Close();
            }
        }

        /// <summary>
        /// Получение информации по производмым обновлениям данных.
        /// </summary>
        /// <param name="DeviceID">Идентификатор устройства.</param>
        /// <param name="Команды">Команды для работы с устройством => обновление данных.</param>
        /// <returns>Информация по обновлениям</returns>
        internal static string ПолучитьИнформациюПоОбновлениюДанных(string DeviceID, string[] Команды)
        {
            // Returns one line per non-deleted distributor that has an UpdateDataTable entry for
            // table Команды[0], in the form "distributor;yyyy/MM/dd HH:mm:ss;" plus a newline;
            // with no entries the result is an empty string.
            string Результат = "";

            using (SqlConnection подключение = new SqlConnection(Настройки.СтрокаПодключения))
            {
                подключение.Open();
                SqlCommand команда = подключение.CreateCommand();

                string Значения = "";
                string SQLТекст =
                    @"
                        SELECT 
                           UD.[Distributor]
                          ,UD.[Updated]
                        FROM [UpdateDataTable] UD
                            INNER JOIN Distributors DD ON DD.ID = UD.[Distributor] and DD.Deleted = 0
                        Where UD.dataTable = @dataTable ";

                команда.Parameters.Clear();
                команда.Parameters.Add(new SqlParameter("dataTable", Команды[0]));

                команда.CommandText = SQLТекст;
                using (SqlDataReader читатель = команда.ExecuteReader())
                {
                    if ((читатель != null) && (!читатель.IsClosed))
                    {
                        while (читатель.Read())
                        {
                            Значения += Convert.ToString(читатель.GetValue(0)) + ";";
                            // GetDateTime throws if Updated is NULL.
                            DateTime dt = читатель.GetDateTime(1);
                            // The separators are quoted literals, so '/' and ':' appear as written
                            // whatever date and time separators the current culture uses.
                            string дата = dt.ToString("yyyy'/'MM'/'dd HH':'mm':'ss");
                            Значения += дата + ";";
                            Значения += Environment.NewLine;
                        }
                        читатель.Close();
                    }
                }
                Результат = Значения;

                подключение.Close();
            }

            return Результат;
        }
    }
}
