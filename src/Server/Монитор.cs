/*
 * Watches a data directory and sends each file that appears to a server as a DATAFORSERVER packet
 * named after the file, then deletes the file if the server replies OK. Start sets up the watcher
 * on a separate thread, and the watcher events call ОбработатьФайл, which holds блокировка so this
 * instance reads and sends one file at a time. A file the server rejects is renamed with a
 * trailing "_", and that name is put in отложенные so the event raised by the rename does not send
 * it again.
 */
using System;
using System.IO;
namespace Server
{
    class Монитор
    {
        String АдресСервера;
        Int32 Порт;
        String КаталогДанных = "";
        String IDСервера;
        /// <summary>
        /// Guards both отложенные and the read-send-delete sequence against overlapping watcher
        /// events.
        /// </summary>
        public Object блокировка = new Object();
        // файлы, переименованные после ошибки: их появление не новый файл (в Mono File.Move - это ссылка и удаление)
        System.Collections.Generic.HashSet<String> отложенные = new System.Collections.Generic.HashSet<String>();
        public Монитор(String АдресСервера, int Порт, String КаталогДанных, String IDСервера)
        {
            this.АдресСервера = АдресСервера;
            this.Порт = Порт;
            this.КаталогДанных = КаталогДанных;
            this.IDСервера = IDСервера;
        }
        internal void Start()
        {
            System.Threading.Thread tr = new System.Threading.Thread(АктивироватьСлежение);
            tr.Start();
        }
        private void АктивироватьСлежение()
        {
            // NotifyFilter is limited to FileName, so events come from names appearing or changing
            // rather than from writes; both Created and Changed go to the same handler.
            System.IO.FileSystemWatcher FSW = new System.IO.FileSystemWatcher(КаталогДанных, "*.*");
            FSW.NotifyFilter = System.IO.NotifyFilters.FileName;
            FSW.Created += new System.IO.FileSystemEventHandler(FSW_Created);
            FSW.Changed += new System.IO.FileSystemEventHandler(FSW_Created);
            FSW.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Handles rename events the same way as FSW_Created, logging any failure with the file
        /// path.
        /// </summary>
        private void FSW_Renamed(object sender, System.IO.RenamedEventArgs e)
        {
            try
            {
                ОбработатьФайл(e.FullPath);
            }
            catch (Exception ex)
            {
                LOG.NEW(1, IDСервера, "Error", "SERVER_EXCHANGE", e.FullPath, true, false, ex.Message, "");
            }
        }

        private void FSW_Created(object sender, System.IO.FileSystemEventArgs e)
        {
            try
            {
                // Any failure, such as an I/O, network or move error, is logged with the path
                // instead of escaping the watcher callback.
                ОбработатьФайл(e.FullPath);
            }
            catch (Exception ex)
            {
                LOG.NEW(1, IDСервера, "Error", "SERVER_EXCHANGE", e.FullPath, true, false, ex.Message, "");
            }
        }
        private void ОбработатьФайл(String FileName)
        {
            lock (блокировка)
            {
                // Remove returns true once for a name recorded before a rename and consumes that
                // entry, so a renamed "_" file is skipped once. A file that no longer exists, for
                // example one already sent and deleted by an earlier event, is skipped too.
                if (отложенные.Remove(FileName) || !System.IO.File.Exists(FileName))
                {
                    return;
                }
                Boolean ЕстьФайл = true;
                Пакет Запрос = new Пакет();
                Запрос.ID = "DATAFORSERVER";
                Запрос.Session = IDСервера;
                if (!System.IO.File.Exists(FileName))
                {
                    return;
                }
                System.IO.FileInfo fi = new System.IO.FileInfo(FileName);
                String ИмяФайла = fi.Name;
                Запрос.IDКоманды = ИмяФайла;
                int ожидание = 0;
                // ReadFile is retried once a second while the file exists; after 2001 failed tries
                // (about 33 minutes) or if the file disappears, it is left alone. The retries run
                // inside the lock, so other files wait in the meantime.
                while (!Общий.ReadFile(FileName, Запрос, 1024))
                {
                    if (!System.IO.File.Exists(FileName))
                    {
                        ЕстьФайл = false;
                        break;
                    }
                    System.Threading.Thread.Sleep(1000);
                    ожидание++;
                    if (ожидание > 2000)
                    {
                        ЕстьФайл = false;
                        break;
                    }
                }
                if (!ЕстьФайл)
                {
                    return;
                }
                РезультатВыполнения РезультатЗапроса = ВыполнитьЗапрос(Запрос);
                if (РезультатЗапроса.РезультатЛогика)
                {
                    System.IO.File.Delete(FileName);
                }
                else
                {
                    // An older "_" file with the same name is deleted first, since File.Move
                    // throws when the target already exists.
                    if (System.IO.File.Exists(FileName + "_"))
                    {
                        System.IO.File.Delete(FileName + "_");
                    }
                    // The name is added before the move so the event raised by the move already
                    // finds it in the set.
                    отложенные.Add(FileName + "_");
                    System.IO.File.Move(FileName, FileName + "_");
                    // The reason from ВыполнитьЗапрос, such as the server's reply ID and text, is
                    // logged under the file name.
                    LOG.NEW(1, IDСервера, "", "SERVER_EXCHANGE", ИмяФайла, true, false, РезультатЗапроса.РезультатСтрока, "");
                }
            }
        }

        private РезультатВыполнения ВыполнитьЗапрос(Пакет пакет)
        {
            РезультатВыполнения Результат = new РезультатВыполнения();
            Результат.РезультатЛогика = false;
            Результат.РезультатСтрока = "";
            // A new connection is made for each packet.
            Соединение соединение = new Соединение(АдресСервера, Порт);
            соединение.ПакетЗапроса = пакет;
            // Only a reply whose ID is "OK" counts as success. Any other ID is reported together
            // with the reply's data text, and a missing reply or ID gets a fixed message.
            if (соединение.ВыполнитьКоманду())
            {
                if (соединение.ОтветныйПакет != null)
                {
                    if (соединение.ОтветныйПакет.ID != null)
                    {
                        if (соединение.ОтветныйПакет.ID.Equals("OK"))
                        {
                            Результат.РезультатЛогика = true;
                        }
                        else
                        {
                            Результат.РезультатСтрока = "ID: " + соединение.ОтветныйПакет.ID + " Сообщение: " + соединение.ОтветныйПакет.ПолучитьДанныеВВидеСтрокиW();
                        }
                    }
                    else
                    {
                        Результат.РезультатСтрока = "Некорректный ID ответа";
                    }
                }
                else
                {
                    Результат.РезультатСтрока = "Некорректный ответ";
                }
            }
            else
            {
                Результат.РезультатЛогика = false;
                Результат.РезультатСтрока = "Ошибка выполнения команды";
            }
            return Результат;
        }
    }
}
