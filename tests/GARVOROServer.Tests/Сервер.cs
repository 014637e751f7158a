/*
 * Starts the server in-process the way the service does: settings are written under one registry
 * key, and requests go over TCP as a client would send them. Each instance gets its own temp
 * folder and free port. The constructor prepares the folders and devices.txt, writes the registry
 * values, starts Слушатель and waits until the port accepts connections. Dispose stops the
 * listener and deletes the folder, and the static helpers also serve Служба and the tests.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Тесты
{
    /// <summary>
    /// Сервер, запущенный так же, как его запускает служба: настройки в реестре (папка реестра Mono),
    /// Слушатель.Старт() и Стоп(); запросы идут через Соединение по TCP на 127.0.0.1.
    /// </summary>
    class Сервер : IDisposable
    {
        const string Ключ = @"HKEY_LOCAL_MACHINE\Software\Quanenix\GARVORO";
        public readonly string Каталог = Path.Combine(Path.GetTempPath(), "garvoro-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The port is chosen in the field initializer before any constructor body runs, so
        /// Служба's protected constructor gets one too.
        /// </summary>
        public readonly int Порт = СвободныйПорт();
        readonly Слушатель слушатель;

        /// <summary>
        /// Runs once per process before the first instance is built. It points Mono's registry at a
        /// fresh temp folder, so test values do not land in the machine's own folder.
        /// </summary>
        static Сервер()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "garvoro-registry-" + Guid.NewGuid().ToString("N")));
        }

        public Сервер(bool УдалятьФайлы, bool Демо, params string[] Устройства)
        {
            Подготовить(Устройства);
            Registry.SetValue(Ключ, "Port", Порт);
            Registry.SetValue(Ключ, "TypeSync", 1);
            Registry.SetValue(Ключ, "FolderForData", Путь("data"));
            Registry.SetValue(Ключ, "FolderForOrders", Путь("orders"));
            Registry.SetValue(Ключ, "FolderForGPS", Путь("gps"));
            // bool.ToString stores DeleteFiles and DEMO as the strings True or False.
            Registry.SetValue(Ключ, "DeleteFiles", УдалятьФайлы.ToString());
            Registry.SetValue(Ключ, "DEMO", Демо.ToString());
            слушатель = new Слушатель();
            слушатель.Старт();
            Ждать(() => Слушает(Порт));
        }

        public Сервер(params string[] Устройства) : this(false, false, Устройства)
        {
        }

        /// <summary>
        /// Leaves слушатель null for Служба, which prepares and starts its own process; Dispose
        /// then only deletes the folder.
        /// </summary>
        protected Сервер()
        {
        }

        /// <summary>
        /// Папки данных, заказов и GPS, папка каждого устройства и devices.txt
        /// </summary>
        protected void Подготовить(string[] Устройства)
        {
            Directory.CreateDirectory(Путь("data"));
            Directory.CreateDirectory(Путь("orders"));
            Directory.CreateDirectory(Путь("gps"));
            foreach (string Устройство in Устройства)
                Directory.CreateDirectory(Путь("data", Устройство.Split(';')[1]));
            File.WriteAllText(Путь("data", "devices.txt"), "#Soft;Serial;Login;Password;Company;ActivationCode\n" + string.Join("\n", Устройства) + "\n");
        }

        public string Путь(params string[] Части)
        {
            return Path.Combine(Каталог, Path.Combine(Части));
        }

        public void Записать(string Текст, params string[] Части)
        {
            // Creates the parent folder first, so files can go into folders that Подготовить did
            // not make, such as data/ALL.
            Directory.CreateDirectory(Path.GetDirectoryName(Путь(Части)));
            File.WriteAllText(Путь(Части), Текст);
        }

        public Пакет Запрос(Пакет ПакетЗапроса)
        {
            // Each request opens a new connection, and a failed exchange fails the test with the
            // connection's error text.
            Соединение соединение = new Соединение("127.0.0.1", Порт) { ПакетЗапроса = ПакетЗапроса };
            Assert.True(соединение.ВыполнитьКоманду(), соединение.Ошибка);
            return соединение.ОтветныйПакет;
        }

        public Пакет Запрос(string ID, string Сессия, byte[] Данные)
        {
            return Запрос(new Пакет { ID = ID, Session = Сессия, IDКоманды = "1", data = Данные });
        }

        public Пакет Запрос(string ID, string Сессия, string Данные)
        {
            return Запрос(ID, Сессия, Encoding.UTF8.GetBytes(Данные));
        }

        /// <summary>
        /// Документ UNLOAD/GPS: идентификатор в первых 48 байтах, затем xml
        /// </summary>
        public static byte[] Документ(string Идентификатор, string Xml)
        {
            // A zero-filled 48-byte head is followed by the UTF-8 xml. For example, order1 fills 6
            // bytes and leaves 42 zeros, so identifiers must fit in the 48 bytes.
            byte[] Данные = new byte[48 + Encoding.UTF8.GetByteCount(Xml)];
            Encoding.ASCII.GetBytes(Идентификатор).CopyTo(Данные, 0);
            Encoding.UTF8.GetBytes(Xml).CopyTo(Данные, 48);
            return Данные;
        }

        public string Вход(string Soft, string Serial)
        {
            Пакет Ответ = Запрос("LOGIN", "", Soft + Environment.NewLine + Serial);
            Assert.Equal("SESSION_ID", Ответ.ID);
            return Ответ.Session;
        }

        public string Журнал()
        {
            return File.ReadAllText(Путь("data", "log.txt"));
        }

        public static bool Ждать(Func<bool> Условие)
        {
            // Polls at most 100 times with 100 ms sleeps, about ten seconds, then evaluates once
            // more and returns that final result.
            for (int i = 0; i < 100 && !Условие(); i++)
                System.Threading.Thread.Sleep(100);
            return Условие();
        }

        public static int СвободныйПорт()
        {
            // Binding to port 0 lets the system choose a free loopback port. The port is released
            // at once so the server can bind it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int порт = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return порт;
        }

        public static bool Слушает(int Порт)
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    // A successful connect means something is listening, and the client is closed
                    // right away. A refused connection returns false.
                    c.Connect(IPAddress.Loopback, Порт);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public virtual void Dispose()
        {
            if (слушатель != null)
                слушатель.Стоп();
            try
            {
                // Delete failures are ignored, so a file still held open cannot fail a test that
                // has already finished.
                Directory.Delete(Каталог, true);
            }
            catch { }
        }
    }
}
