/*
 * Runs the TCP server and two periodic background sync loops. Старт refreshes settings and the
 * device list, then starts three threads. Слушать accepts connections and hands each socket to a
 * thread-pool worker that runs СерверV2. Читать runs a Loader every 15 minutes when this host is
 * the central MSSQL server, and ЧитатьОблако runs a cloud exchange every 5 minutes. Стоп stops the
 * listener and aborts all three threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Server
{
    class Слушатель
    {

        public static СерверныеСообщения серверныеСообщения = new СерверныеСообщения();
        /// <summary>
        /// Maps a key to a running СерверV2 so a new request can stop the previous one through
        /// ОстановитьИзакрытьПредыдущуюКоманду; it is static and shared by all worker threads.
        /// </summary>
        public static System.Collections.Hashtable списокКоманд = new System.Collections.Hashtable(); 

        private System.Threading.Thread mt;
        public int Порт = 55000;

        private System.Threading.Thread Читатель;
        private System.Threading.Thread ЧитательОблака;
        private System.Net.Sockets.TcpListener tcpl;


        /// <summary>
        /// Raises the pool minimum to 500 workers so that bursts of clients start at once, and
        /// lowers the I/O minimum by one when it is above 1. A registry port overrides the current
        /// value; any error reading it is swallowed and the previous port is kept. The accept loop
        /// polls every 500 ms and never returns on its own.
        /// </summary>
        public void Слушать()
        {
            int minw, minio;
            System.Threading.ThreadPool.GetMinThreads(out minw, out minio);

            if (minio > 1)
                minio--;

            int maxWorkerThreads = 50000;
            int workerThreads = 500;
            System.Threading.ThreadPool.SetMaxThreads(maxWorkerThreads, maxWorkerThreads);

            System.Threading.ThreadPool.SetMinThreads(workerThreads, minio);


            try
            {
                this.Порт = Convert.ToInt32(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Quanenix\GARVORO", "Port", 55000));
            }
            catch
            {
            }

            tcpl = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, this.Порт);
            tcpl.Start();
            while (true)
            {
                if (tcpl.Pending())
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(ClientThread), tcpl.AcceptSocket());
                }
                else
                {
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Exceptions from the session are swallowed so a failing client does not end the pool
        /// thread; the socket is closed in finally and disposed again by the using block.
        /// </summary>
        private static void ClientThread(Object StateInfo)
        {
            using (var mClient = (System.Net.Sockets.Socket)StateInfo)
            {
                try
                {
                    СерверV2 mh = new СерверV2(mClient);
                    mh.Старт();
                }
                catch
                {
                }
                finally
                {
                    try
                    {
                        mClient.Close();
                    }
                    catch
                    {
                    }
                }
            }
        }

        public void Старт()
        {
            Настройки.ОбновитьНастройки();
            // Unlike in Слушать, this read is not guarded, so a bad registry value throws out of
            // Старт before any thread starts.
            this.Порт = Convert.ToInt32(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Quanenix\GARVORO", "Port", 55000));

            Устройство.ОбновитьСписокУстройств();
            mt = new System.Threading.Thread(Слушать);
            mt.Start();

            Читатель = new System.Threading.Thread(Читать);
            Читатель.Priority = System.Threading.ThreadPriority.Lowest;
            Читатель.Start();

            ЧитательОблака = new System.Threading.Thread(ЧитатьОблако);
            ЧитательОблака.Priority = System.Threading.ThreadPriority.Lowest;
            ЧитательОблака.Start();
        }

        internal void Стоп()
        {
            tcpl.Stop();
            mt.Abort();
            Читатель.Abort();
            ЧитательОблака.Abort();
        }

        /// <summary>
        /// Does nothing when no command is stored under p; otherwise it removes the entry first and
        /// then calls Остановить on it.
        /// </summary>
        public static void ОстановитьИзакрытьПредыдущуюКоманду(string p)
        {
            Object a = Слушатель.списокКоманд[p];
            if (a == null)
            {
                return;
            }
            Слушатель.списокКоманд.Remove(p);
            СерверV2 aa = (СерверV2)a;
            aa.Остановить();
        }

        /// <summary>
        /// Pass counter for ЧитатьОблако; it cycles from 0 to 5.
        /// </summary>
        private int счетчик = 0;
        public void Читать()
        {
            while (true)
            {
                if (Настройки.ТипСинхронизации == ТипыСинхронизации.MSSQL)
                {
                    if (Настройки.ЦентральныйСерверВРаспределеннойСистеме)
                    {
                        Loader передатьИзменения = new Loader();
                        передатьИзменения.ПолучитьДанные = true;
                        передатьИзменения.ПередатьДанные = true;
                        передатьИзменения.Start();
                    }
                }
                System.Threading.Thread.Sleep(15 * 60 * 1000);
            }
        }

        public void ЧитатьОблако()
        {
            while (true)
            {
                if (Настройки.ТипСинхронизации == ТипыСинхронизации.MSSQL)
                {
                    Cloud.Exchange передатьИзменения = new Cloud.Exchange();
                    
                    var Загрузить = true;
                    var Выгрузить = false;
                    // Download runs on every pass and upload only when счетчик is 0; the counter
                    // runs 0 to 5 and wraps, so with 5-minute sleeps the upload happens on the
                    // first pass and then every sixth pass, about every 30 minutes.
                    if (счетчик == 0)
                        Выгрузить = true;

                    передатьИзменения.Start(Выгрузить, Загрузить);
                }

                System.Threading.Thread.Sleep(5 * 60 * 1000);

                счетчик++;
                if (счетчик > 5)
                    счетчик = 0;
            }
        }
    }
}
