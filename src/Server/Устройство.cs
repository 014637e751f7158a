/*
 * Represents a client device and keeps the shared device pool, keyed by Soft + "///" + Serial, in
 * step with the configured source. ОбновитьСписокУстройств reads device lines from devices.txt,
 * from the Web1C service or from the devices table. It feeds each line, in the same semicolon
 * layout, to ОбработатьСтроку, which creates or updates the pool entry and starts directory
 * monitoring for server devices. КодАктивацииВерен checks the stored activation code against one
 * derived by GSN from Company, Soft and Serial. ДобавитьНовоеУстройство registers an unknown
 * device in the source matching the synchronization type.
 */
using System;
using System.Linq;
using System.Text;

namespace Server
{
    public class Устройство
    {
        public string ID = "";
        public string Soft = "";
        public string Serial = "";
        public string Company = "";
        public string ActivationCode = "";
        public bool Allowed = false;
        public bool АвторизацияПройдена = false;
        public string ТекущийПользователь = "";
        /// <summary>
        /// Each new instance gets its own GUID; entries updated in place by ОбработатьСтроку keep
        /// theirs.
        /// </summary>
        public string Сессия = Guid.NewGuid().ToString();

        public bool ЭтоСервер { get; set; }
        public string АдресСервера { get; set; }
        public int ПортСервера { get; set; }
        public string ИдентификаторДистрибьютора { get; set; }
        public string Логин { get; set; }
        public string Пароль { get; set; }
        public bool СлежениеЗаКаталогомАктивировано { get; set; }

        /// <summary>
        /// Cached success: once a check matches, it stays true for the life of the object and later
        /// checks return at once without recomputing.
        /// </summary>
        private bool _кодАктивацииВерен = false;
        /// <summary>
        /// Separator between Soft and Serial in the pool key built by ОбработатьСтроку.
        /// </summary>
        private static string Разделитель = "///";

        /// <summary>
        /// Synchronization types 1, 2 and 3 call the typed overload with the listed values, and any
        /// other type gives false; because the overload caches success, a device that passed once
        /// keeps passing.
        /// </summary>
        public bool КодАктивацииВерен()
        {
            if (_кодАктивацииВерен)
                return _кодАктивацииВерен;
            var result = false;
            if (Настройки.ТипСинхронизации == 1)
            {
                result = КодАктивацииВерен(1) || КодАктивацииВерен(2) || КодАктивацииВерен(3);
            }
            else if (Настройки.ТипСинхронизации == 2)
            {
                result = КодАктивацииВерен(2) || КодАктивацииВерен(3);
            }
            else if (Настройки.ТипСинхронизации == 3)
            {
                result = КодАктивацииВерен(3);
            }
            return result;
        }

        /// <summary>
        /// Builds the identifier Soft + "///" + Serial, derives a key from it and Company with GSN,
        /// and compares that key with ActivationCode by exact string equality.
        /// </summary>
        public bool КодАктивацииВерен(int тип)
        {
            if (_кодАктивацииВерен)
                return _кодАктивацииВерен;
            var result = false;
            var Разделитель = "///";
            var Идентификатор = this.Soft + Разделитель + this.Serial;
            string Ключ;
            Ключ = GSN(this.Company, Идентификатор);
            if (Ключ == this.ActivationCode)
            {
                _кодАктивацииВерен = true;
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Appends the byte value of each character of Фирма and then of Идентификатор as decimal
        /// digits, cuts four pieces out of that digit string and joins them with dashes; characters
        /// above 255 make Convert.ToByte throw and are skipped. Example: "AB" and "C///D" give
        /// bytes 65 66 67 47 47 47 68, so s is "65666747474768" (14 digits) and the result is
        /// "74747-566-4747476-47". A digit string shorter than 12 characters makes Substring(7, 5)
        /// throw.
        /// </summary>
        protected static string GSN(string Фирма, string Идентификатор)
        {
            string Секрет = Фирма;
            string Данные = Идентификатор;
            System.Collections.ArrayList Ключ = new System.Collections.ArrayList();

            for (int k = 0; k < Секрет.Length; k++)
            {
                try
                {
                    Ключ.Add(Convert.ToByte(Секрет[k]));
                }
                catch
                {
                }
            }

            for (int k = 0; k < Данные.Length; k++)
            {
                try
                {
                    Ключ.Add(Convert.ToByte(Данные[k]));
                }
                catch
                {
                }
            }

            string s = "";
            for (int k = 0; k < Ключ.Count; k++)
            {
                s = s + Ключ[k].ToString();
            }
            string rrr = "";

            string sss = s.Substring(7, 5);
            string t = s.Substring(1, 3);
            string u = s.Substring(s.Length - 8, 7);
            string v = s.Substring(s.Length / 2 - 1, 2);
            rrr = sss + "-" + t + "-" + u + "-" + v;
            return rrr;
        }

        /// <summary>
        /// Inserts a row with a fresh GUID and this Soft and Serial, leaving the other columns to
        /// their defaults; a failure throws rather than returning false.
        /// </summary>
        public bool Добавить()
        {
            bool результат = false;
            using (System.Data.SqlClient.SqlConnection подключение = new System.Data.SqlClient.SqlConnection(Настройки.СтрокаПодключения))
            {
                подключение.Open();
                var команда = подключение.CreateCommand();
                команда.Parameters.Add(new System.Data.SqlClient.SqlParameter("ID", Guid.NewGuid().ToString()));
                команда.Parameters.Add(new System.Data.SqlClient.SqlParameter("Soft", this.Soft));
                команда.Parameters.Add(new System.Data.SqlClient.SqlParameter("Serial", this.Serial));
                команда.CommandType = System.Data.CommandType.Text;
                команда.CommandText = @"INSERT INTO devices (ID, Soft, Serial) VALUES(@ID, @Soft, @Serial)";
                команда.ExecuteNonQuery();
                результат = true;
            }
            return результат;
        }

        /// <summary>
        /// Loads the first devices row matching Soft and Serial into this object and returns true,
        /// or returns false when none matches; a NULL Allowed leaves the current value.
        /// </summary>
        public bool Загрузить()
        {
            bool результат = false;
            using (System.Data.SqlClient.SqlConnection подключение = new System.Data.SqlClient.SqlConnection(Настройки.СтрокаПодключения))
            {
                подключение.Open();
                var команда = подключение.CreateCommand();
                команда.Parameters.Add(new System.Data.SqlClient.SqlParameter("Soft", this.Soft));
                команда.Parameters.Add(new System.Data.SqlClient.SqlParameter("Serial", this.Serial));
                команда.CommandType = System.Data.CommandType.Text;
                команда.CommandText = @"SELECT TOP 1 ID, Soft, Serial, Company, ActivationCode, Allowed FROM devices WHERE Soft = @Soft and Serial = @Serial";
                using (System.Data.SqlClient.SqlDataReader читатель = команда.ExecuteReader())
                {
                    if (!читатель.IsClosed)
                    {
                        if (читатель.Read())
                        {
                            ID = System.Convert.ToString(читатель.GetSqlValue(0));
                            Soft = System.Convert.ToString(читатель.GetSqlValue(1));
                            Serial = System.Convert.ToString(читатель.GetSqlValue(2));
                            Company = System.Convert.ToString(читатель.GetSqlValue(3));
                            ActivationCode = System.Convert.ToString(читатель.GetSqlValue(4));
                            if (!читатель.IsDBNull(5))
                            {
                                Allowed = читатель.GetBoolean(5);
                            }
                            результат = true;
                        }
                        читатель.Close();
                        читатель.Dispose();
                    }
                }
            }
            return результат;
        }

        /// <summary>
        /// Takes a line of at least six semicolon-separated fields in the order
        /// Soft;Serial;Login;Password;Company;ActivationCode;IsServer;Address;Port;DistributorID;ID,
        /// after trimming; blank lines and lines starting with "#" are ignored, and missing
        /// trailing fields read as empty.
        /// </summary>
        public static void ОбработатьСтроку(string line)
        {
            //Soft;Serial;Login;Password;Company;ActivationCode

            line = line.Trim();
            if (line.Length < 1)
                return;
            if (line.Substring(0, 1) == "#")
                return;
            var Mass = line.Split(';');
            if (Mass.Length < 6)
                return;
            var ключ = Mass[0].Trim() + Разделитель + Mass[1].Trim();
            Устройство устройство = null;
            // An existing entry is updated in place, so its Сессия, cached activation result and
            // monitoring flag carry over between reloads.
            if (Общий.пулУстройств.Contains(ключ))
            {
                устройство = (Устройство)Общий.пулУстройств[ключ];
            }
            else
            {
                устройство = new Устройство();
                Общий.пулУстройств.Add(ключ, устройство);
            }
            устройство.Soft = ПолучитьСтроку(Mass, 0);
            устройство.Serial = ПолучитьСтроку(Mass, 1);
            устройство.Логин = ПолучитьСтроку(Mass, 2);
            устройство.Пароль = ПолучитьСтроку(Mass, 3);
            устройство.Company = ПолучитьСтроку(Mass, 4);
            устройство.ActivationCode = ПолучитьСтроку(Mass, 5);
            try
            {
                // IsServer must be an integer, nonzero meaning true (for example "1"); any other
                // text, such as "yes", gives false.
                устройство.ЭтоСервер = Convert.ToBoolean(Convert.ToInt32(ПолучитьСтроку(Mass, 6)));
            }
            catch { устройство.ЭтоСервер = false; }
            устройство.АдресСервера = ПолучитьСтроку(Mass, 7);
            try
            {
                // A missing or non-numeric port becomes 0, which later prevents monitoring from
                // starting.
                устройство.ПортСервера = Convert.ToInt32(ПолучитьСтроку(Mass, 8));
            }
            catch
            {
                устройство.ПортСервера = 0;
            }
            устройство.ИдентификаторДистрибьютора = ПолучитьСтроку(Mass, 9);
            устройство.ID = ПолучитьСтроку(Mass, 10);
            // A blank ID is replaced with a new GUID every time that line is processed.
            if (устройство.ID.Trim() == "")
                устройство.ID = Guid.NewGuid().ToString();
            // The flag prevents a second Монитор for the same pooled device when the list is
            // reloaded.
            if (устройство.ЭтоСервер && !устройство.СлежениеЗаКаталогомАктивировано)
            {
                устройство.АктивироватьСлежениеЗаКаталогом();
            }
        }

        /// <summary>
        /// Monitoring starts only when the address, a nonzero port and a distributor id are all
        /// set; the watched folder is the data folder plus Serial. If any is missing, the flag
        /// stays false and the next reload tries again.
        /// </summary>
        private void АктивироватьСлежениеЗаКаталогом()
        {
            string КаталогДанных = System.IO.Path.Combine(Настройки.КаталогДанных, Serial);
            if (this.АдресСервера.Trim() != "" && КаталогДанных.Trim() != "" && this.ПортСервера != 0 && this.ИдентификаторДистрибьютора != "")
            {
                Монитор монитор = new Монитор(this.АдресСервера, this.ПортСервера, КаталогДанных, this.ИдентификаторДистрибьютора);
                монитор.Start();
                this.СлежениеЗаКаталогомАктивировано = true;
            }
        }

        /// <summary>
        /// Returns the trimmed field at index p, or "" when the array is shorter.
        /// </summary>
        private static string ПолучитьСтроку(string[] массив, int p)
        {
            string результат = "";
            if ((массив.Length - 1) >= p)
            {
                результат = массив[p].Trim();
            }
            return результат;
        }

        /// <summary>
        /// Any error is logged and swallowed. The folder source does not clear the pool first, so
        /// devices removed from devices.txt stay loaded; the Web1C source clears the pool and
        /// rebuilds it from the returned lines.
        /// </summary>
        public static void ОбновитьСписокУстройств()
        {
            try
            {
                if (Настройки.ТипСинхронизации == ТипыСинхронизации.Папки)
                {
                    var ПутьКФайлу = System.IO.Path.Combine(Настройки.КаталогДанных.Trim(), "devices.txt");
                    if (!System.IO.File.Exists(ПутьКФайлу))
                    {
                        return;
                    }
                    try
                    {
                        using (System.IO.StreamReader читатель = new System.IO.StreamReader(ПутьКФайлу, System.Text.Encoding.Default))
                        {
                            string line;
                            while ((line = читатель.ReadLine()) != null)
                            {
                                ОбработатьСтроку(line);
                            }
                            читатель.Close();
                        }
                    }
                    catch (Exception exp)
                    {
                        LOG.NEW(1, "", "", "Server", "Обновить список устройств", true, false, exp.Message, "");
                    }
                }
                else if (Настройки.ТипСинхронизации == ТипыСинхронизации.Web1C)
                {
                    try
                    {
                        var результат = Общий.Web1C.GetDevices();
                        Общий.пулУстройств.Clear();
                        foreach (var x in результат.Split('\n'))
                        {
                            var Строчка = x.Trim();
                            ОбработатьСтроку(Строчка);
                        }
                    }
                    catch (Exception exp)
                    {
                        LOG.NEW(1, "", "", "Server", "Обновить список устройств", true, false, exp.Message, "");
                    }
                }
                else if (Настройки.ТипСинхронизации == ТипыСинхронизации.MSSQL)
                {
                    using (System.Data.SqlClient.SqlConnection подключение = new System.Data.SqlClient.SqlConnection(Настройки.СтрокаПодключения))
                    {
                        подключение.Open();
                        System.Data.SqlClient.SqlCommand Команда = подключение.CreateCommand();
                        Команда.CommandText = @"
                                                SELECT [ID]
                                                      ,[Soft]
                                                      ,[Serial]
                                                      ,[Login]
                                                      ,[Password]
                                                      ,[Company]
                                                      ,[ActivationCode]
                                                      ,[IsServer]
                                                      ,[AddressOfServer]
                                                      ,[Port]
                                                      ,[DistributorID]
                                                      ,[Allowed]
                                                  FROM [devices]";

                        using (System.Data.SqlClient.SqlDataReader читатель = Команда.ExecuteReader())
                        {
                            if ((читатель != null) && !читатель.IsClosed)
                            {
                                while (читатель.Read())
                                {
                                    //Soft;Serial;Login;Password;Company;ActivationCode
                                    var Строчка = "";
                                    // Columns 1 to 10 followed by column 0 reproduce the file
                                    // layout and put ID at position 10, where ОбработатьСтроку
                                    // reads it; the trailing ";" yields an extra empty field that
                                    // is not read.
                                    Строчка += ПолучитьСтроку(читатель, 1) + ";";
                                    Строчка += ПолучитьСтроку(читатель, 2) + ";";
                                    Строчка += ПолучитьСтроку(читатель, 3) + ";";
                                    Строчка += ПолучитьСтроку(читатель, 4) + ";";
                                    Строчка += ПолучитьСтроку(читатель, 5) + ";";
                                    Строчка += ПолучитьСтроку(читатель, 6) + ";";
                                    Строчка += ПолучитьСтроку(читатель, 7) + ";";
                                    Строчка += ПолучитьСтроку(читатель, 8) + ";";
                                    Строчка += ПолучитьСтроку(читатель, 9) + ";";
                                    Строчка += ПолучитьСтроку(читатель, 10) + ";";
                                    Строчка += ПолучитьСтроку(читатель, 0) + ";";
                                    ОбработатьСтроку(Строчка);
                                }
                                читатель.Close();
                            }
                        }
                        подключение.Close();
                    }
                }
            }
            catch (Exception exp)
            {
                LOG.NEW(1, "", "", "Server", "Обновить список устройств", true, false, exp.Message, "");
            }
        }

        /// <summary>
        /// Any read error yields "", and a NULL column also converts to "".
        /// </summary>
        private static string ПолучитьСтроку(System.Data.SqlClient.SqlDataReader читатель, int p)
        {
            string результат = "";
            try
            {
                результат = System.Convert.ToString(читатель.GetValue(p));
            }
            catch { }
            return результат;
        }

        /// <summary>
        /// For folder sync, a line with the literal placeholders Login, Password, CompanyName and
        /// ActivationCode is appended, with the header comment written first when the file is new;
        /// until that line is edited the activation check cannot pass, since GSN output always
        /// contains dashes.
        /// </summary>
        public void ДобавитьНовоеУстройство()
        {
            //Добавление новых устройств.
            if (Настройки.ТипСинхронизации == ТипыСинхронизации.Папки)
            {
                var ФайлУстройств = System.IO.Path.Combine(Настройки.КаталогДанных.Trim(), "devices.txt");
                var Создаем = false;
                if (!System.IO.File.Exists(ФайлУстройств))
                {
                    Создаем = true;
                }
                using (var fileStream = new System.IO.StreamWriter(ФайлУстройств, true, System.Text.Encoding.Default))
                {
                    if (Создаем)
                    {
                        fileStream.WriteLine("#Soft;Serial;Login;Password;Company;ActivationCode");
                    }
                    fileStream.WriteLine(this.Soft + ";" + this.Serial + ";Login;Password;CompanyName;ActivationCode");
                    fileStream.Close();
                }
            }
            else if (Настройки.ТипСинхронизации == ТипыСинхронизации.Web1C)
            {
                try
                {
                    Общий.Web1C.SetDevice(this.Soft, this.Serial);
                }
                catch (Exception exp)
                {
                    LOG.NEW(1, this.ID, this.Serial, this.Soft, "Добавить устройство", true, false, exp.Message, "");
                }
            }
            else if (Настройки.ТипСинхронизации == ТипыСинхронизации.MSSQL)
            {
                this.Добавить();
            }
        }
    }
}
