/*
 * Receives a device upload and stores it according to Настройки.ТипСинхронизации: as an XML file
 * in the orders or GPS folder, through the Web1C service, or in SQL Server. The byte constructor
 * splits the upload into a 48-byte identifier header and the payload in data. For SQL storage the
 * payload is deserialized. GPS points are then inserted row by row, while orders (header, lines,
 * confirmation) and cash documents go through stored procedures, each on its own connection. After
 * a successful save of a non-GPS upload, Записать can email the raw payload using SMTP settings
 * read from the registry.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.IO;
using System.Net.Mail;
using System.Xml.Serialization;
using System.Net;
using Microsoft.Win32;

namespace Server
{
    class Документ
    {
        /// <summary>
        /// Taken from the header; becomes the file name when saving to folders.
        /// </summary>
        public string Идентификатор = "";

        /// <summary>
        /// Holds the exception message when the Web1C call fails.
        /// </summary>
        private string РезультатОперации = "";

        public Документ()
        { }
        /// <summary>
        /// Requires b.Length &gt;= 48. Each non-zero header byte is cast straight to a char, zero
        /// padding is dropped, and the result is trimmed. Example: a 60-byte buffer starting "ORD1"
        /// followed by 44 zero bytes gives "ORD1" and a 12-byte data array.
        /// </summary>
        public Документ(Byte[] b)
        {
            string s = "";
            int k = 0;
            for (int i = 0; i < 48; i++)
            {
                if (b[i] != 0)
                {
                    s += Convert.ToString((char)b[k]);
                }
                k++;
            }
            Идентификатор = s.Trim();

            data = new byte[b.Length - 48];
            for (int i = 0; i < (b.Length - 48); i++)
            {
                data[i] = b[i + 48];
            }
        }

        public byte[] data;
        /// <summary>
        /// Passed to the order and cash-document procedures; the caller sets it.
        /// </summary>
        public string DeviceID = "";
        public string КоличествоДанных;

        /// <summary>
        /// Returns true only when the chosen storage reports success; an unknown sync type leaves
        /// false, and exceptions from XML loading or SQL propagate.
        /// </summary>
        internal bool Записать(Устройство устройство, bool ЭтоGPS)
        {
            bool Результат = false;
            switch (Настройки.ТипСинхронизации)
            {
                case ТипыСинхронизации.Папки:
                    if (ЭтоGPS)
                    {
                        // The name comes from the device-supplied identifier. If ВнутриКаталога
                        // finds that a path like "..\x.xml" resolves outside the folder, nothing
                        // is written and the result stays false.
                        string фн = Path.Combine(Настройки.КаталогGPS, Идентификатор + ".xml");
                        if (ВнутриКаталога(Настройки.КаталогGPS, фн))
                            Результат = Общий.SaveFile(data, фн, false);
                    }
                    else
                    {
                        string фн = Path.Combine(Настройки.КаталогЗаказов, Идентификатор + ".xml");
                        if (ВнутриКаталога(Настройки.КаталогЗаказов, фн))
                            Результат = Общий.SaveFile(data, фн, false);
                    }
                    break;
                case ТипыСинхронизации.Web1C:
                    // Success needs the reply to parse to 1; any other number, non-numeric text or
                    // an exception leaves the result false.
                    int i = 0;
                    try
                    {
                        i = int.Parse(Общий.Web1C.SetOrder(устройство.Serial, устройство.Soft, ПолучитьДанныеВВидеСтроки()));

                    }
                    catch (Exception ex)
                    {
                        РезультатОперации = ex.Message;
                    }
                    if (i == 1)
                    {
                        Результат = true;

                    }
                    break;
                case ТипыСинхронизации.MSSQL:
                    //Запись документов в SQL
                    if (ЭтоGPS)
                    {
                        Server.XML.XMLGPSData gs = Server.XML.XMLGPSData.Загрузить(data);
                        Результат = СохранитьДанныеGPSВSQL(gs);
                    }
                    else
                    {
                        Server.XML.Orders od = Server.XML.Orders.Загрузить(data);
                        // Order writes from this method are serialized across threads by the
                        // shared lock object; GPS saves run without it.
                        lock (Server.Данные.common.ФлагБлокировкиДокументов)
                        Результат = СохранитьДокументыВMSSQL(od);
                    }
                    break;
            }
            if (Результат)
            {
                // Mail is sent only after a successful save and only for order uploads.
                if (Настройки.ОтправлятьЗаказыНаЭлектронку)
                {
                    if (ЭтоGPS)
                    { }
                    else
                        ОтправитьЗаявку(data);
                }
            }
            return Результат;
        }

        /// <summary>
        /// Accepts фн only if its full path lies strictly below каталог. A separator is appended
        /// first so "C:\Orders" does not match "C:\Orders2\a.xml", and the length test rejects the
        /// folder itself. Example: "C:\Orders\..\x.xml" resolves to "C:\x.xml" and fails the prefix
        /// test. GetFullPath errors return false.
        /// </summary>
        internal static bool ВнутриКаталога(string каталог, string фн)
        {
            try
            {
                string база = Path.GetFullPath(каталог + Path.DirectorySeparatorChar);
                string полный = Path.GetFullPath(фн);
                return полный.Length > база.Length && полный.StartsWith(база, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Orders are written before cash documents; a missing list counts as success, so an upload
        /// with neither returns true.
        /// </summary>
        private bool СохранитьДокументыВMSSQL(Server.XML.Orders O1)
        {
            bool Результат = true;
            bool РезультатПКО = true;
            Server.XML.XMLOrder[] Заказы = O1.OrdersList;
            if (Заказы != null)
                Результат = ОбработатьЗаказы(Заказы);
            Server.XML.XMLOrderOfMoney[] ПКО = O1.OrdersOfMoney;
            if (ПКО != null)
                РезультатПКО = ОбработатьПКО(ПКО);
            if (Результат)
                return РезультатПКО;
            else
                return false;
        }

        private bool ОбработатьПКО(Server.XML.XMLOrderOfMoney[] В)
        {
            bool Результат = true;

            using (SqlConnection Подключение = new SqlConnection(Настройки.СтрокаПодключения))
            {
                Подключение.Open();
                SqlCommand Команда = Подключение.CreateCommand();

                foreach (Server.XML.XMLOrderOfMoney Документ in В)
                {
                    if (Результат == false) break;
                    Команда.CommandText = "[Update_OrderOfMoney]";
                    Команда.CommandType = System.Data.CommandType.StoredProcedure;
                    Команда.Parameters.Clear();
                    Команда.Parameters.Add(new SqlParameter("id", Документ.ID));
                    Команда.Parameters.Add(new SqlParameter("Distributor", Документ.Distributor));
                    Команда.Parameters.Add(new SqlParameter("DeviceID", this.DeviceID));
                    Команда.Parameters.Add(new SqlParameter("Serial", Документ.Serial));
                    // An unconvertible date leaves the parameter value null instead of failing the
                    // document.
                    Object DV = null;
                    try
                    {
                        DV = Convert.ToDateTime(Документ.DateOfOrder);
                    }
                    catch
                    { }
                    Команда.Parameters.Add(new SqlParameter("DateOfOrder", DV));

                    Команда.Parameters.Add(new SqlParameter("Client", Документ.Client));
                    Команда.Parameters.Add(new SqlParameter("AddressOfDelivery", Документ.AddressOfDelivery));
                    Команда.Parameters.Add(new SqlParameter("Company", Документ.Company));
                    Команда.Parameters.Add(new SqlParameter("Summ", Convert.ToDouble(Документ.Summ)));
                    Команда.Parameters.Add(new SqlParameter("TypeOfPayment", Документ.TypeOfPayment));

                    Команда.Parameters.Add(new SqlParameter("Latitude", Convert.ToDouble(Документ.Latitude)));
                    Команда.Parameters.Add(new SqlParameter("Longitude", Convert.ToDouble(Документ.Longitude)));
                    Команда.Parameters.Add(new SqlParameter("Accuracy", Convert.ToDouble(Документ.Accuracy)));
                    Команда.Parameters.Add(new SqlParameter("Provider", Документ.Provider));

                    Команда.ExecuteNonQuery();

                    Команда.Parameters.Clear();
                    Команда.CommandText = "[Confirm_OrderOfMoney]";
                    Команда.Parameters.Add(new SqlParameter("id", Документ.ID));
                    Команда.ExecuteNonQuery();

                }


                Подключение.Close();

            }


            return Результат;
        }

        /// <summary>
        /// Runs header, lines (OwnerId = order ID) and Confirm_Order for each order on one command,
        /// whose StoredProcedure type carries over to the later calls. An exception propagates, and
        /// earlier orders stay written because no transaction is opened here.
        /// </summary>
        public bool ОбработатьЗаказы(Server.XML.XMLOrder[] В)
        {

            bool Результат = false;

            //Обработка документов в MSSQL
            using (SqlConnection Подключение = new SqlConnection(Настройки.СтрокаПодключения))
            {
                Подключение.Open();
                SqlCommand Команда = Подключение.CreateCommand();
                //Обработка шапки
                Результат = true;
                foreach (Server.XML.XMLOrder Документ in В)
                {
                    if (Результат == false) break;
                    Команда.CommandText = "[Update_OrderCap]";
                    Команда.CommandType = System.Data.CommandType.StoredProcedure;
                    Команда.Parameters.Clear();
                    Команда.Parameters.Add(new SqlParameter("id", Документ.ID));
                    Команда.Parameters.Add(new SqlParameter("Distributor", Документ.Distributor));
                    Команда.Parameters.Add(new SqlParameter("DeviceID", this.DeviceID));
                    Команда.Parameters.Add(new SqlParameter("Serial", Документ.Serial));
                    // DV is reset before each date, so a failed parse sends null rather than the
                    // previous date.
                    Object DV = null;
                    try
                    {
                        DV = DateTime.Parse(Документ.DateOfOrder);
                    }
                    catch
                    { }
                    Команда.Parameters.Add(new SqlParameter("DateOfOrder", DV));
                    DV = null;
                    try
                    {
                        DV = DateTime.Parse(Документ.DeliveryDate);
                    }
                    catch
                    { }
                    Команда.Parameters.Add(new SqlParameter("DeliveryDate", DV));

                    Команда.Parameters.Add(new SqlParameter("Client", Документ.Client));
                    Команда.Parameters.Add(new SqlParameter("AddressOfDelivery", Документ.AddressOfDelivery));
                    Команда.Parameters.Add(new SqlParameter("Company", Документ.Company));
                    Команда.Parameters.Add(new SqlParameter("PlaceOfStorage", Документ.PlaceOfStorage));
                    Команда.Parameters.Add(new SqlParameter("Price", Документ.Price));
                    Команда.Parameters.Add(new SqlParameter("TypeOfOrder", Документ.TypeOfOrder));
                    Команда.Parameters.Add(new SqlParameter("TypeOfPayment", Документ.TypeOfPayment));
                    DV = null;
                    try
                    {
                        DV = DateTime.Parse(Документ.DateOfUpdatePrice);
                    }
                    catch
                    { }
                    Команда.Parameters.Add(new SqlParameter("DateOfUpdatePrice", DV));
                    Команда.Parameters.Add(new SqlParameter("OrdersKey", Документ.OrdersKey));

                    // Double.Parse uses the current culture, so the XML's decimal separator must
                    // match the server's; under a comma-decimal culture "55.75" throws and stops
                    // the remaining orders.
                    Команда.Parameters.Add(new SqlParameter("Latitude", Double.Parse(Документ.Latitude)));
                    Команда.Parameters.Add(new SqlParameter("Longitude", Double.Parse(Документ.Longitude)));
                    Команда.Parameters.Add(new SqlParameter("Accuracy", Double.Parse(Документ.Accuracy)));
                    Команда.Parameters.Add(new SqlParameter("Provider", Документ.Provider));

                    Команда.ExecuteNonQuery();
                    //Обработка ТЧ
                    if (Документ.OrdersTable != null)
                    {
                        Server.XML.OrderString[] Строки = Документ.OrdersTable.Strings;


                        Команда.CommandText = "[Update_OrderString]";
                        if (Строки != null)
                        {
                            foreach (Server.XML.OrderString Строка in Строки)
                            {
                                Команда.Parameters.Clear();
                                Команда.Parameters.Add(new SqlParameter("id", Строка.ID));
                                Команда.Parameters.Add(new SqlParameter("OwnerId", Документ.ID));
                                Команда.Parameters.Add(new SqlParameter("Distributor", Строка.Distributor));
                                Команда.Parameters.Add(new SqlParameter("Barcode", Строка.Barcode));
                                Команда.Parameters.Add(new SqlParameter("Item", Строка.Item));
                                Команда.Parameters.Add(new SqlParameter("Cost", Double.Parse(Строка.Cost)));
                                Команда.Parameters.Add(new SqlParameter("Quantity", Double.Parse(Строка.Quantity)));
                                Команда.Parameters.Add(new SqlParameter("Amount", Double.Parse(Строка.Amount)));
                                Команда.Parameters.Add(new SqlParameter("Discount", Double.Parse(Строка.Discount)));
                                Команда.Parameters.Add(new SqlParameter("Total", Double.Parse(Строка.Total)));
                                Команда.ExecuteNonQuery();
                            }
                        }
                    }
                    // Confirmation runs even for an order without lines.
                    Команда.Parameters.Clear();
                    Команда.CommandText = "[Confirm_Order]";
                    Команда.Parameters.Add(new SqlParameter("id", Документ.ID));
                    Команда.ExecuteNonQuery();
                }
                Подключение.Close();
            }
            return Результат;

        }

        /// <summary>
        /// Each point gets a fresh GUID id and the upload's Serial. Rows being null returns true
        /// without connecting, and one malformed point throws, leaving earlier points inserted.
        /// </summary>
        private bool СохранитьДанныеGPSВSQL(Server.XML.XMLGPSData ДанныеGPS)
        {
            bool Результат = false;

            Server.XML.XMLGpsString[] Строки = ДанныеGPS.rows;
            if (Строки != null)
            {
                using (SqlConnection Подключение = new SqlConnection(Настройки.СтрокаПодключения))
                {
                    Подключение.Open();
                    SqlCommand Команда = Подключение.CreateCommand();
                    // The three-part table name writes to that fixed database whatever the
                    // connection string selects.
                    Команда.CommandText = @"
                INSERT INTO [GARVORO].[dbo].[GPSData]
                           ([id]
                           ,[Serial]
                           ,[Latitude]
                           ,[Longitude]
                           ,[Accuracy]
                           ,[Altitude]
                           ,[Bearing]
                           ,[Speed]
                           ,[Provider]
                           ,[Time])
                     VALUES
                           (@id
                           ,@Serial
                           ,@Latitude
                           ,@Longitude
                           ,@Accuracy
                           ,@Altitude
                           ,@Bearing
                           ,@Speed
                           ,@Provider
                           ,@Time)
                ";
                    foreach (Server.XML.XMLGpsString s in Строки)
                    {
                        Команда.Parameters.Clear();
                        Команда.Parameters.Add(new SqlParameter("id", Guid.NewGuid().ToString()));
                        Команда.Parameters.Add(new SqlParameter("Serial", ДанныеGPS.Serial));
                        Команда.Parameters.Add(new SqlParameter("Latitude", double.Parse(s.Latitude)));
                        Команда.Parameters.Add(new SqlParameter("Longitude", double.Parse(s.Longitude)));
                        Команда.Parameters.Add(new SqlParameter("Accuracy", double.Parse(s.Accuracy)));
                        Команда.Parameters.Add(new SqlParameter("Altitude", double.Parse(s.Altitude)));
                        Команда.Parameters.Add(new SqlParameter("Bearing", double.Parse(s.Bearing)));
                        Команда.Parameters.Add(new SqlParameter("Speed", double.Parse(s.Speed)));
                        Команда.Parameters.Add(new SqlParameter("Provider", s.Provider));
                        Команда.Parameters.Add(new SqlParameter("Time", Convert.ToDateTime(s.Time)));
                        Команда.ExecuteNonQuery();
                    }
                    Подключение.Close();
                    Результат = true;
                }
            }
            else
            {
                Результат = true;
            }
            return Результат;
        }

        /// <summary>
        /// The form sent to Web1C.
        /// </summary>
        public string ПолучитьДанныеВВидеСтроки()
        {
            return Encoding.UTF8.GetString(data);
        }
        /// <summary>
        /// Settings come from the registry with defaults; any failure, including a bad address, is
        /// logged and not rethrown. SMTPRecipient may list several addresses, one per line.
        /// </summary>
        public void ОтправитьПисьмо(Stream s)
        {
            try
            {
                string SMTPServer = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Quanenix\\GARVORO", "SMTPServer", "smtp.mail.ru");
                int SMTPPort = 25;
                try
                {
                    // A value not stored as an integer, including the string default, makes the
                    // cast throw, so the port stays 25.
                    SMTPPort = (int)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Quanenix\\GARVORO", "SMTPPort", "25");
                }
                catch { }
                string SMTPUser = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Quanenix\\GARVORO", "SMTPUser", "User");
                string SMTPPassword = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Quanenix\\GARVORO", "SMTPPassword", "Pas");
                string SMTPRecipient = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Quanenix\\GARVORO", "SMTPRecipient", "user@mail.ru");
                string SMTPFrom = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Quanenix\\GARVORO", "SMTPFrom", "user@mail.ru");

                SmtpClient sClient = new SmtpClient(SMTPServer, SMTPPort);
                sClient.Credentials = new NetworkCredential(SMTPUser, SMTPPassword);
                MailMessage m = new MailMessage();
                m.From = new MailAddress(SMTPFrom);
                string[] Получатели = SMTPRecipient.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                foreach (string Получатель in Получатели)
                {
                    m.To.Add(new MailAddress(Получатель.Trim()));
                }
                m.Subject = "Order";
                m.Body = "Order in the attachment";
                // Only the client is disposed; the stream remains the caller's to close.
                using (sClient)
                {
                    Attachment attachment = new Attachment(s, "Order.xml");
                    m.Attachments.Add(attachment);
                    sClient.Send(m);
                }
            }
            catch (Exception e)
            {
                LOG.NEW(1, "", "", "Server", "Отправить письмо", true, false, e.Message, "");
            }
        }
        private void ОтправитьЗаявку(byte[] МассивДанных)
        {
            MemoryStream ms = new MemoryStream(МассивДанных);

            ОтправитьПисьмо(ms);

        }

        /// <summary>
        /// Folder and name are concatenated, so КаталогФайла must end with a separator; the file is
        /// closed after the mail attempt.
        /// </summary>
        private void ОтправитьЗаявку(string КаталогФайла, string ИмяФайла)
        {
            string file = КаталогФайла + ИмяФайла;
            FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);

            ОтправитьПисьмо(fs);

            fs.Flush();
            fs.Close();
        }
    }
}
