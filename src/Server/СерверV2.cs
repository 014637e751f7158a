/*
 * Serves one accepted socket. ОжиданиеКоманд reads a single packet through a Приемник on a
 * NetworkStream, dispatches it by its ID, and the handler usually answers with one packet through
 * a Передатчик on the same stream. LOGIN finds a device, or creates one in demo mode, and
 * registers its session in Общий.пулСессий. UNLOAD, GPS, DOWNLOAD and DOWNLOAD_CONFIRM then look
 * the device up by the packet's Session, while DATAFORSERVER checks the Distributors table
 * instead. Where download data comes from depends on Настройки.ТипСинхронизации: per-device
 * folders, a Web1C service or MSSQL. Processing ends in ПередачаЗавершена, which calls Остановить
 * to drop the command from Слушатель.списокКоманд and release the stream helpers.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Data.SqlClient;

namespace Server
{
    class СерверV2
    {
        /// <summary>
        /// версия сервера
        /// </summary>
        public static int ВЕРСИЯ_СЕРВЕРА = 5;
        /// <summary>
        /// The accepted socket; Остановить sets it to null.
        /// </summary>
        public Socket s1;

        /// <summary>
        /// Remote endpoint text, filled when a command arrives and used only in log entries.
        /// </summary>
        private string IPАдрес = "";

        /// <summary>
        /// Joins Soft and Serial into the device-pool key in Авторизация.
        /// </summary>
        public static string Разделитель = "///";
        /// <summary>
        /// Both helpers are created per connection in ОжиданиеКоманд over the same stream, so no
        /// handler can send before that point.
        /// </summary>
        private ServerService.Приемник приемник;
        private Передатчик передатчик;

        /// <summary>
        /// входящий пакет (содержит IDCommand для идентификации сообщения)
        /// </summary>
        public Пакет _ВходящийПакет;

        public СерверV2(Socket _s1)
        {
            s1 = _s1;
        }

        /// <summary>
        /// Handles exactly one command per connection. The object parameter gives it a thread-start
        /// callback shape; Старт passes null.
        /// </summary>
        public void ОжиданиеКоманд(object par)
        {
            // Pre-set so the catch block can still log Команда.ID if receiving the packet throws.
            Пакет Команда = new Пакет();

            try
            {
                IPАдрес = s1.RemoteEndPoint.ToString();

                using (NetworkStream ns = new NetworkStream(s1))
                {
                    приемник = new ServerService.Приемник(ns, s1);
                    передатчик = new Передатчик(ns, s1);
                    // The packet is also kept in _ВходящийПакет because Остановить needs its
                    // IDКоманды.
                    _ВходящийПакет = приемник.ПолучитьПакет();
                    Команда = _ВходящийПакет;
                    // A packet whose data did not load gets no reply, but the finally block still
                    // runs ПередачаЗавершена.
                    if (!Команда.ДанныеЗагружены)
                        return;

                    switch (Команда.ID)
                    {
                        case "LOGIN":
                            Авторизация(Команда);
                            break;
                        case "UNLOAD":
                            ПолучитьДокумент(Команда, false);
                            break;
                        case "DATAFORSERVER":
                            ПолучитьДанныеДляСервера(Команда);
                            break;
                        case "DOWNLOAD":
                            ОжиданиеКомандыЗагрузки(Команда);
                            break;
                        case "DOWNLOAD_CONFIRM":
                            ПодтверждениеЗагрузки(Команда);
                            break;
                        case "GPS":
                            ПолучитьДокумент(Команда, true);
                            break;
                        // Unknown IDs get no reply.
                        default:
                            break;
                    }

                }
            }
            catch (Exception e)
            {
                // Exceptions from any handler, including index errors from short payloads, end up
                // here and are only logged. The client receives no further packet.
                LOG.NEW(1, "", "", "Server", Команда.ID, true, false, e.Message, IPАдрес);
            }
            finally
            {

                // Runs even when a handler has already called it. Every step of Остановить is
                // wrapped in try/catch, so repeated calls are tolerated.
                ПередачаЗавершена();

            }

            
            
        }

        /// <summary>
        /// Imports a data file sent by a distributor. The Session field carries the distributor id,
        /// and IDКоманды carries the file path passed to ОбработкаФайла.
        /// </summary>
        private void ПолучитьДанныеДляСервера(Пакет Команда)
        {
            string path = Команда.IDКоманды;
            string Устройство = Команда.Session;
            string ConnectionString = Настройки.СтрокаПодключения;

            // проверка Устройства
            РезультатВыполнения РезультатПроверкиУстройства = new РезультатВыполнения();
            // Starts false so that an unknown distributor or a failed query blocks the import.
            РезультатПроверкиУстройства.РезультатЛогика = false;
            try
            {
                using (SqlConnection cnn = new SqlConnection(ConnectionString))
                {
                    cnn.Open();
                    SqlCommand Команда_SQL = cnn.CreateCommand();

                    // Both columns are read with GetInt32, so a non-int column type throws and
                    // ends in the catch below.
                    Команда_SQL.CommandText = "Select Deleted, AutomaticExchange from Distributors Where id = @id";
                    Команда_SQL.Parameters.Add(new SqlParameter("id", Устройство));
                    bool НайденоУстройство = false;
                    using (SqlDataReader rdr = Команда_SQL.ExecuteReader())
                    {
                        if (rdr != null)
                        {
                            if (rdr.Read())
                            {
                                int Deleted = rdr.GetInt32(0);
                                int AutomaticExchange = rdr.GetInt32(1);
                                // Any non-zero Deleted refuses the distributor with 'DISTRIBUTOR
                                // DELETED', while the id still counts as found.
                                if (Deleted != 0) 
                                { 
                                    РезультатПроверкиУстройства.РезультатЛогика = false;
                                    РезультатПроверкиУстройства.РезультатСтрока = "DISTRIBUTOR DELETED";
                                }
                                else
                                    РезультатПроверкиУстройства.РезультатЛогика = true;

                                НайденоУстройство = true;
                            }
                            rdr.Close();
                        }
                    }
                    // Only the first row is read. No row at all leaves РезультатЛогика false with
                    // 'DISTRIBUTOR ID ERROR'.
                    if (!НайденоУстройство)
                    {
                        РезультатПроверкиУстройства.РезультатСтрока = "DISTRIBUTOR ID ERROR";
                    }
                    cnn.Close();
                }
            }
            catch (Exception e)
            {
                РезультатПроверкиУстройства.РезультатЛогика = false;
                РезультатПроверкиУстройства.РезультатСтрока = e.Message;
            }

            //- Импорт данных

            if (РезультатПроверкиУстройства.РезультатЛогика)
            {
                try
                {
                    // The check result is replaced by the import result, so the reply below
                    // reflects the import.
                    РезультатПроверкиУстройства = Данные.ОбработкаФайла.ОбработатьФайл(path, Команда.data, Устройство, ConnectionString);
                }
                catch (Exception e)
                {
                    РезультатПроверкиУстройства.РезультатЛогика = false;
                    РезультатПроверкиУстройства.РезультатСтрока = e.Message;
                }
            }

            // ответ устройству
            {
                Пакет Ответ = new Пакет();
                Ответ.Session = Команда.Session;
                Ответ.IDКоманды = Команда.IDКоманды;
                if (РезультатПроверкиУстройства.РезультатЛогика)
                {
                    Ответ.ID = "OK";
                }
                else
                {
                    Ответ.ID = "ERROR";
                    // The error text is prefixed with the path, e.g. 'Ошибка обработки file.txt:
                    // DISTRIBUTOR DELETED'.
                    Ответ.УпаковатьСтрокуВМассив("Ошибка обработки " + path + ": " + РезультатПроверкиУстройства.РезультатСтрока);
                }

                передатчик.ПередатьПакет(Ответ);
            }



            // Called here and again by the finally block in ОжиданиеКоманд.
            ПередачаЗавершена();
        }


        /// <summary>
        /// Передача завершена
        /// </summary>
        public void ПередачаЗавершена()
        {
            // Any exception from Остановить is swallowed, so cleanup can be called from several
            // places.
            try
            {
                Остановить();
            }
            catch
            { }
        }


        /// <summary>
        /// Stores an uploaded document or GPS packet for a logged-in device. In MSSQL
        /// central-server mode it also starts a Loader for it.
        /// </summary>
        private void ПолучитьДокумент(Пакет Команда, bool ЭтоGPS)
        {

            object объектУстройства = Общий.пулСессий[Команда.Session];
            // A null lookup means an unknown session. The SESSION_ERROR reply carries neither
            // Session nor IDКоманды.
            if (объектУстройства == null)
            {
                Пакет Ответ = new Пакет();
                Ответ.ID = "SESSION_ERROR";
                Ответ.УпаковатьСтрокуВМассив("Сессия не найдена");
                передатчик.ПередатьПакет(Ответ);
            }
            else
            {
                Устройство ТипУстройства = (Устройство)объектУстройства;

                // GPS packets skip the Allowed check below, so a disallowed device can still send
                // them.
                Пакет Ответ = new Пакет();

                // для принудительного отключения, например, по истечении срока действия лицензии
                if (!ЭтоGPS && !ТипУстройства.Allowed)
                {
                    Ответ.ID = "ERROR";
                    Ответ.Session = Команда.Session;
                    Ответ.IDКоманды = Команда.IDКоманды;
                    Ответ.УпаковатьСтрокуВМассив("Устройство запрещено");
                    передатчик.ПередатьПакет(Ответ);
                    // This early return skips the call at the end of the method, so cleanup is
                    // done here.
                    ПередачаЗавершена();

                    return;
                }


                // The raw packet bytes become the document. DeviceID comes from the session's
                // device, not from the packet.
                Документ ДокументЗаказы = new Документ(Команда.data);
                ДокументЗаказы.DeviceID = ТипУстройства.ID;
                if (ДокументЗаказы.Записать(ТипУстройства, ЭтоGPS))
                {
                    Ответ.ID = "OK";
                    Ответ.Session = Команда.Session;
                    Ответ.IDКоманды = Команда.IDКоманды;
                    // The OK payload tells the client the current synchronisation type.
                    Ответ.УпаковатьСтрокуВМассив(Настройки.ТипСинхронизации.ToString());

                    передатчик.ПередатьПакет(Ответ);
                    // The Loader is started only after the reply has been sent, and it gets the
                    // document's Идентификатор as its parameter.
                    if (Настройки.ТипСинхронизации == ТипыСинхронизации.MSSQL && Настройки.ЦентральныйСерверВРаспределеннойСистеме)
                    {
                        Loader LD = new Loader();
                        LD.ПередатьДанные = true;
                        LD.Параметр = ДокументЗаказы.Идентификатор;
                        LD.Start();
                    }
                }
                else
                {

                    // A failed write gets ERROR with no text and is logged with the device's ID,
                    // Serial and Soft.
                    Ответ.ID = "ERROR";
                    Ответ.Session = Команда.Session;
                    Ответ.IDКоманды = Команда.IDКоманды;
                    передатчик.ПередатьПакет(Ответ);
                    LOG.NEW(1, ТипУстройства.ID, ТипУстройства.Serial, ТипУстройства.Soft, Команда.ID, true, false, Ответ.ID, IPАдрес);
                }
            }

            ПередачаЗавершена();
        }



        /// <summary>
        /// Payload lines are Soft then Serial, joined by Разделитель into the pool key; e.g. 'AppA'
        /// and '0042' give 'AppA///0042'. Fewer than two lines throws, and ОжиданиеКоманд only logs
        /// that.
        /// </summary>
        private void Авторизация(Пакет Команда)
        {
            
            string strED = Команда.ПолучитьДанныеВВидеСтроки();
            string[] str = strED.Split(new[] { Environment.NewLine }, StringSplitOptions.None);


            string session = str[0] + Разделитель + str[1];
            string Messages = "";
            Устройство Device = null;
            // Lookup, demo registration and session registration all happen inside one lock on
            // пулУстройств.
            lock (Общий.пулУстройств)
            {
                object o = Общий.пулУстройств[session];
                if (o != null)
                {
                    Device = (Устройство)o;
                    // A listed device is always allowed on login. A wrong activation code only
                    // adds a note to the message.
                    Device.Allowed = true;
                    Messages = "Полный доступ";
                    if (!Device.КодАктивацииВерен())
                    {
                        Messages += " Код активации не верен";
                    }
                }
                else
                {
                    Messages = "Устройство не найдено в списке devices.txt ";
                    // Outside demo mode, an unlisted device stays null and gets the ERROR reply.
                    if (Настройки.DemoРежим)
                    {
                        Device = new Устройство();
                        Device.Soft = str[0];
                        Device.Serial = str[1];
                        // In demo mode, an unlisted device is created with a fresh GUID session
                        // and put into the pool. The Remove before Add, each with errors
                        // swallowed, replaces any entry already under that key.
                        Device.ДобавитьНовоеУстройство();
                        Device.Allowed = true;
                        Device.Сессия = Guid.NewGuid().ToString();
                        try
                        {
                            Общий.пулУстройств.Remove(session);
                        }
                        catch { }
                        try
                        {
                            Общий.пулУстройств.Add(session, Device);
                        }
                        catch { }
                    }
                }

                if (Device != null)
                {
                    // A session already in the pool is not added twice, so repeated logins of a
                    // known device keep its existing Сессия.
                    if (!Общий.пулСессий.Contains(Device.Сессия))
                    {
                        Общий.пулСессий.Add(Device.Сессия, Device);
                    }
                }
            }
            if (Device != null)
            {
                LOG.NEW(1, Device.ID, Device.Serial, Device.Soft, Команда.ID, !Device.Allowed, Device.Allowed, Messages, IPАдрес);
            }

            if (Device != null)
            {
                Пакет Ответ = new Пакет();
                Ответ.ID = "SESSION_ID";
                Ответ.Session = Device.Сессия;
                // The payload has three lines: 1 or 0 from Allowed, the message, and the sync
                // type, e.g. '1', 'Полный доступ', 'MSSQL'.
                Ответ.УпаковатьСтрокуВМассив(Convert.ToInt32(Device.Allowed) + Environment.NewLine + Messages + Environment.NewLine + Настройки.ТипСинхронизации);
                передатчик.ПередатьПакет(Ответ);
            }
            else
            {
                // The failure is logged with the Serial from the payload, and the client receives
                // an empty Session.
                LOG.NEW(1, "", str[1], "", Команда.ID, true, false, Messages, IPАдрес);
                Пакет Ответ = new Пакет();
                Ответ.ID = "ERROR";
                Ответ.Session = "";
                Ответ.УпаковатьСтрокуВМассив("0" + Environment.NewLine + Messages + Environment.NewLine + Настройки.ТипСинхронизации);
                передатчик.ПередатьПакет(Ответ);
            }


        }

        /// <summary>
        /// Confirms that a device received a download. str[0] is the file name, and in MSSQL mode
        /// the whole line array goes to ОбменMSSQL.
        /// </summary>
        private void ПодтверждениеЗагрузки(Пакет _Команда)
        {
            object объектУстройства = Общий.пулСессий[_Команда.Session];
            if (объектУстройства == null)
            {
                Пакет Ответ = new Пакет();
                Ответ.ID = "SESSION_ERROR";
                Ответ.IDКоманды = _Команда.IDКоманды;
                Ответ.УпаковатьСтрокуВМассив("Сессия не найдена");
                передатчик.ПередатьПакет(Ответ);
            }
            else
            {
                Устройство ТипУстройства = (Устройство)объектУстройства;
                Пакет Ответ = new Пакет();

                string strED = _Команда.ПолучитьДанныеВВидеСтроки();
                // The payload is trimmed and lowercased before splitting, so the file name used
                // below is lowercase.
                strED = strED.Trim().ToLower();
                string[] str = strED.Split(new[] { Environment.NewLine }, StringSplitOptions.None);


                string FileName = str[0];
                Ответ.Session = _Команда.Session;
                Ответ.IDКоманды = _Команда.IDКоманды;

                // Demo mode refuses every confirmation before the sync type is checked.
                if (Настройки.DemoРежим)
                {
                    // РезультатВыполнения is a value type: declared without new, only the fields
                    // assigned here are defined.
                    РезультатВыполнения РезультатПодтверждения;
                    РезультатПодтверждения.РезультатСтрока = "Demo mode";
                    Ответ.ID = "ERROR";
                    Ответ.УпаковатьСтрокуВМассив(РезультатПодтверждения.РезультатСтрока);
                    передатчик.ПередатьПакет(Ответ);

                    return;
                }

                if (Настройки.ТипСинхронизации == ТипыСинхронизации.MSSQL)
                {
                    РезультатВыполнения РезультатПодтверждения;
                    РезультатПодтверждения.РезультатСтрока = "";
                    try
                    {
                        // Receipt is confirmed first, and the text sent back is then the update
                        // information for the same lines.
                        ОбменMSSQL.ПодтвердитьПолучение(ТипУстройства.ID, str);
                        РезультатПодтверждения.РезультатСтрока = ОбменMSSQL.ПолучитьИнформациюПоОбновлениюДанных(ТипУстройства.ID, str);
                        РезультатПодтверждения.РезультатЛогика = true;
                    }
                    catch (Exception e)
                    {
                        РезультатПодтверждения.РезультатСтрока = e.Message;
                        РезультатПодтверждения.РезультатЛогика = false;
                    }

                    if (РезультатПодтверждения.РезультатЛогика)
                    {
                        Ответ.ID = "OK";
                        Ответ.УпаковатьСтрокуВМассив(РезультатПодтверждения.РезультатСтрока);
                        передатчик.ПередатьПакет(Ответ);
                    }
                    else
                    {
                        string strError = РезультатПодтверждения.РезультатСтрока;
                        Ответ.ID = "ERROR";
                        Ответ.УпаковатьСтрокуВМассив(strError);
                        передатчик.ПередатьПакет(Ответ);
                    }


                    return;


                }

                if (Настройки.ТипСинхронизации == ТипыСинхронизации.Папки)
                {
                    РезультатВыполнения РезультатПодтверждения = new РезультатВыполнения();

                    РезультатПодтверждения.РезультатСтрока = "";
                    string Base_dir = System.IO.Path.Combine(Настройки.КаталогДанных.Trim(), ТипУстройства.Serial);
                    string path = System.IO.Path.Combine(Base_dir, FileName);

                    // In folder mode, confirming means deleting the delivered file. The name is
                    // tried as given and then with '.txt', and only inside the device's own
                    // directory.
                    if (Настройки.УдалятьФайлыПослеУспешнойСинхронизации)
                    {
                        if (System.IO.File.Exists(path) && Документ.ВнутриКаталога(Base_dir, path))
                        {
                            System.IO.File.Delete(path);
                            РезультатПодтверждения.РезультатЛогика = true;
                        }
                        else if (System.IO.File.Exists(path + ".txt") && Документ.ВнутриКаталога(Base_dir, path + ".txt"))
                        {
                            System.IO.File.Delete(path + ".txt");
                            РезультатПодтверждения.РезультатЛогика = true;
                        }
                    }
                    else
                    {
                        РезультатПодтверждения.РезультатЛогика = false;
                        РезультатПодтверждения.РезультатСтрока = "Disabled";
                    }

                    // If neither file exists, РезультатЛогика keeps its default false and the
                    // client gets ERROR with an empty message.
                    if (РезультатПодтверждения.РезультатЛогика)
                    {
                        Ответ.ID = "OK";
                        Ответ.УпаковатьСтрокуВМассив(РезультатПодтверждения.РезультатСтрока);
                        передатчик.ПередатьПакет(Ответ);
                    }
                    else
                    {
                        string strError = РезультатПодтверждения.РезультатСтрока;
                        Ответ.ID = "ERROR";
                        Ответ.УпаковатьСтрокуВМассив(strError);
                        передатчик.ПередатьПакет(Ответ);
                    }

                    return;
                }

                // Web1C and any other sync type are answered 'Not supported'.
                Ответ.ID = "ERROR";
                Ответ.УпаковатьСтрокуВМассив("Not supported");
                передатчик.ПередатьПакет(Ответ);
            }
        }


        /// <summary>
        /// Просьба передать данные загрузки
        /// </summary>
        /// <param name="_Команда"></param>
        private void ОжиданиеКомандыЗагрузки(Пакет _Команда)
        {
            // Payload lines are the file name (or 'getfiles'), a full-data flag and a packing
            // flag. Each flag is on when its line contains '1'.
            object объектУстройства = Общий.пулСессий[_Команда.Session];
            if (объектУстройства == null)
            {
                Пакет Ответ = new Пакет();
                Ответ.ID = "SESSION_ERROR";
                Ответ.IDКоманды = _Команда.IDКоманды;
                Ответ.УпаковатьСтрокуВМассив("Сессия не найдена");
                передатчик.ПередатьПакет(Ответ);
            }
            else
            {
                Устройство ТипУстройства = (Устройство)объектУстройства;
                Пакет Ответ = new Пакет();

                // для принудительного отключения, например, по истечении срока действия лицензии
                if (!Настройки.DemoРежим && !ТипУстройства.Allowed)
                {
                    // Reached only outside demo mode, because demo mode lets a disallowed device
                    // download anyway.
                    Ответ.ID = "ERROR";
                    Ответ.Session = _Команда.Session;
                    Ответ.IDКоманды = _Команда.IDКоманды;
                    Ответ.УпаковатьСтрокуВМассив("Устройство запрещено");
                    передатчик.ПередатьПакет(Ответ);
                    return;
                }
                bool packing = false;
                string strED = _Команда.ПолучитьДанныеВВидеСтроки();
                strED = strED.Trim().ToLower();
                string[] str = strED.Split(new[] { Environment.NewLine }, StringSplitOptions.None);


                string FileName = str[0];
                if(str.Length > 2)
                {
                    // Packing stays off unless a third line exists and contains '1'.
                    packing = str[2].Contains("1");
                }
                Ответ.Session = _Команда.Session;
                Ответ.IDКоманды = _Команда.IDКоманды;


                if (Настройки.ТипСинхронизации == ТипыСинхронизации.Папки)
                {
                    string Base_dir = System.IO.Path.Combine(Настройки.КаталогДанных.Trim(), ТипУстройства.Serial);
                    // 'getfiles' answers with the names of all files in the device directory, one
                    // per line, without paths.
                    if (FileName.ToLower().Trim() == "getfiles")
                    {
                        string files = "";
                        foreach (string name in System.IO.Directory.GetFiles(Base_dir))
                        {
                            System.IO.FileInfo fin = new System.IO.FileInfo(name);
                            files += fin.Name + Environment.NewLine;
                        }

                        Ответ.УпаковатьСтрокуВМассив(files);
                        Ответ.ID = "OK";


                    }
                    else
                    {
                        string shared_dir = System.IO.Path.Combine(Настройки.КаталогДанных.Trim(), "ALL");
                        string shared_path = System.IO.Path.Combine(shared_dir, FileName + ".txt");

                        // Lookup order for name 'prices', serial S1 and data directory D:
                        // D\S1\prices, then D\S1\prices.txt. A non-server device falls back to
                        // D\ALL\prices.txt, and in demo mode it always uses that file.
                        FileName = System.IO.Path.Combine(Base_dir, FileName);
                        if (!System.IO.File.Exists(FileName))
                        {
                            FileName = FileName + ".txt";
                        }

                        if (Настройки.DemoРежим && !ТипУстройства.ЭтоСервер)
                        {
                            FileName = shared_path;
                        }
                        else
                        if (!System.IO.File.Exists(FileName) && !ТипУстройства.ЭтоСервер)
                        {
                            FileName = shared_path;
                        }

                        // The chosen path must exist and lie inside the device or shared
                        // directory. Otherwise the reply is ERROR with '403' and a message.
                        if (System.IO.File.Exists(FileName) && (Документ.ВнутриКаталога(Base_dir, FileName) || Документ.ВнутриКаталога(shared_dir, FileName))) Ответ.ID = "OK";
                        else
                        {
                            Ответ.ID = "ERROR";
                            Ответ.УпаковатьСтрокуВМассив("403" + Environment.NewLine + "Нет такого файла");
                            передатчик.ПередатьПакет(Ответ);
                            return;
                        }

                        try
                        {
                            // The file goes out as raw bytes in Ответ.data. A read failure turns
                            // the reply into ERROR with the exception text.
                            ReadFile(FileName, Ответ, 1024);
                        }
                        catch (Exception e)
                        {
                            Ответ.ID = "ERROR";
                            Ответ.УпаковатьСтрокуВМассив(e.Message);
                        }
                    }

                    // Payloads of 300 bytes or less are never packed. An error text from a failed
                    // read is packed just like file data.
                    if(packing && Ответ.data.Length > 300)
                    {
                        Ответ.Упаковать();
                    }
                    передатчик.ПередатьПакет(Ответ);
                    return;
                }

                if (Настройки.ТипСинхронизации == ТипыСинхронизации.Web1C)
                {
                    string strResult = "";
                    string Error = "";
                    try
                    {
                        strResult = Общий.Web1C.GetData(ТипУстройства.Serial, ТипУстройства.Soft, FileName);
                    }
                    catch (Exception ex)
                    {
                        Error = ex.Message;
                    }
                    // An empty result from Web1C counts as a failure whether or not an exception
                    // occurred.
                    if (strResult.Length > 0)
                    {
                        Ответ.ID = "OK";
                        Ответ.УпаковатьСтрокуВМассив(strResult);
                        if (packing && Ответ.data.Length > 300)
                        {
                            Ответ.Упаковать();
                        }
                        передатчик.ПередатьПакет(Ответ);
                        return;
                    }
                    else
                    {
                        string strError = "No data";
                        if (Error == null) Error = "";
                        if (Error.Length > 0) strError = "Error: " + Error;
                        Ответ.ID = "ERROR";
                        Ответ.УпаковатьСтрокуВМассив(strError);
                        передатчик.ПередатьПакет(Ответ);

                        try
                        {
                            // The failure is reported back to Web1C with status '0' after the
                            // client has been answered. Errors from that call are ignored.
                            Общий.Web1C.StatusOfExchange(ТипУстройства.Serial, ТипУстройства.Soft, FileName, "0", strError);
                        }
                        catch { }

                        return;
                    }
                }

                // MSSQL is the last mode handled here; any other sync type ends the method without
                // a reply.
                if (Настройки.ТипСинхронизации == ТипыСинхронизации.MSSQL)
                {
                    РезультатВыполнения РезультатСборкиДанных;
                    РезультатСборкиДанных.РезультатСтрока = "";

                    // getFullData only feeds the log entry; ПолучитьДанные receives all payload
                    // lines itself.
                    bool getFullData = true;
                    if (str.Length > 1)
                    {
                        getFullData = str[1].Contains("1");
                    }

                    try
                    {
                        РезультатСборкиДанных = ОбменMSSQL.ПолучитьДанные(ТипУстройства.ID, str);
                        // Every successful result ends with an extra '6;1' line after a CRLF.
                        РезультатСборкиДанных.РезультатСтрока = РезультатСборкиДанных.РезультатСтрока + "\r\n6;1";
                    }
                    catch (Exception e)
                    {
                        // On failure, the exception text replaces the data and is sent as the
                        // error.
                        РезультатСборкиДанных.РезультатСтрока = e.Message;
                        РезультатСборкиДанных.РезультатЛогика = false;
                    }

                    if (РезультатСборкиДанных.РезультатЛогика)
                    {
                        Ответ.ID = "OK";
                        Ответ.УпаковатьСтрокуВМассив(РезультатСборкиДанных.РезультатСтрока);
                        if (packing && Ответ.data.Length > 300)
                        {
                            Ответ.Упаковать();
                        }
                        передатчик.ПередатьПакет(Ответ);
                        // The log entry names the request as the file name plus '/1' or '/0', e.g.
                        // 'prices/1' for a full request.
                        LOG.NEW(1, ТипУстройства.ID, ТипУстройства.Serial, ТипУстройства.Soft, str[0] + "/" + Convert.ToInt32(getFullData).ToString(), !РезультатСборкиДанных.РезультатЛогика, РезультатСборкиДанных.РезультатЛогика, "OK", IPАдрес);
                    }
                    else
                    {
                        string strError = РезультатСборкиДанных.РезультатСтрока;
                        Ответ.ID = "ERROR";
                        Ответ.УпаковатьСтрокуВМассив(strError);
                        передатчик.ПередатьПакет(Ответ);
                        LOG.NEW(1, ТипУстройства.ID, ТипУстройства.Serial, ТипУстройства.Soft, str[0] + "/" + Convert.ToInt32(getFullData).ToString(), !РезультатСборкиДанных.РезультатЛогика, РезультатСборкиДанных.РезультатЛогика, РезультатСборкиДанных.РезультатСтрока, IPАдрес);
                    }

                    return;
                }
            }
        }
        /// <summary>
        /// Reads the whole file into ПК.data in chunks of buffSize, seeking to the running offset
        /// before each read and cutting the final chunk to what remains. Example: 2500 bytes with a
        /// 1024 buffer gives 1024, 1024 and 452. An empty file runs the loop once, copies nothing
        /// and stops.
        /// </summary>
        private void ReadFile(string path, Пакет ПК, int buffSize)
        {
            System.IO.FileStream FileReader = null;
            try
            {
                // FileShare.Read lets other readers open the file meanwhile, but not writers.
                FileReader = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                long fileSize = FileReader.Length;
                long nTotalBytes = 0;
                byte[] DataBuffer = new byte[buffSize];
                ПК.data = new byte[fileSize];
                do
                {
                    FileReader.Seek(nTotalBytes, System.IO.SeekOrigin.Begin);
                    FileReader.Read(DataBuffer, 0, buffSize);
                    if (fileSize - nTotalBytes < buffSize)
                        buffSize = (int)(fileSize - nTotalBytes);
                    Array.Copy(DataBuffer, 0, ПК.data, nTotalBytes, buffSize);
                    nTotalBytes += buffSize;
                } while (nTotalBytes != fileSize);
                FileReader.Close();
            }
            catch (Exception ex)
            {
                // Every failure is rethrown with a fixed message and the original exception as
                // inner exception.
                throw new Exception("Ошибка при чтении файла!", ex);
            }
            finally
            {
                if (FileReader != null)
                    FileReader.Dispose();
            }
        }

        /// <summary>
        /// Handles the connection on the calling thread.
        /// </summary>
        public void Старт()
        {
            ОжиданиеКоманд(null);
        }
		
        /// <summary>
        /// Sends a PAUSE packet every 10 seconds, and a false result or an exception calls
        /// Остановить. The loop itself has no exit condition.
        /// </summary>
        public void _paused()
        {
            while (true)
            {
                System.Threading.Thread.Sleep(10000);
                try
                {
                    Пакет Пинг = new Пакет();
                    Пинг.ID = "PAUSE";
                    if (!передатчик.ПередатьПакет(Пинг))
                    {
                        Остановить();
                    }
                }
                catch (Exception e)
                {
                    Остановить();
                }
            }
        }
        public void Остановить()
        {
            try
            {
                // When no packet was received, _ВходящийПакет is null and the resulting exception
                // is swallowed.
                Слушатель.списокКоманд.Remove(_ВходящийПакет.IDКоманды);
            }
            catch { }
            try
            {
                // Clearing these references makes any later send through передатчик throw instead
                // of writing to the stream.
                s1 = null;
                приемник = null;
                передатчик = null;
            }
            catch { }
     
        }
        /// <summary>
        /// Получить длину заданного файла
        /// </summary>
        /// <param name="ИмяФайла">путь к файлу</param>
        /// <returns>длина файла</returns>
        private int ПолучитьРазмерФайла(string ИмяФайла)
        {
            // Counts bytes one ReadByte call at a time, so the cost grows with file size, and the
            // result is an int.
            int Размер = 0;
            System.IO.FileStream f = new System.IO.FileStream(ИмяФайла, System.IO.FileMode.Open);
            while (f.ReadByte() > -1)
            {
                Размер++;
            }
            f.Close();
            return Размер;
        }
    }
}
