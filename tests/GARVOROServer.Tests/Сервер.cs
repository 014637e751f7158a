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
        public readonly int Порт = СвободныйПорт();
        readonly Слушатель слушатель = new Слушатель();

        static Сервер()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "garvoro-registry-" + Guid.NewGuid().ToString("N")));
        }

        public Сервер(int ТипСинхронизации, bool УдалятьФайлы, bool Демо, string Web1CURL, params string[] Устройства)
        {
            Directory.CreateDirectory(Путь("data"));
            Directory.CreateDirectory(Путь("orders"));
            Directory.CreateDirectory(Путь("gps"));
            foreach (string Устройство in Устройства)
                Directory.CreateDirectory(Путь("data", Устройство.Split(';')[1]));
            File.WriteAllText(Путь("data", "devices.txt"), "#Soft;Serial;Login;Password;Company;ActivationCode\n" + string.Join("\n", Устройства) + "\n");
            Registry.SetValue(Ключ, "Port", Порт);
            Registry.SetValue(Ключ, "TypeSync", ТипСинхронизации);
            Registry.SetValue(Ключ, "FolderForData", Путь("data"));
            Registry.SetValue(Ключ, "FolderForOrders", Путь("orders"));
            Registry.SetValue(Ключ, "FolderForGPS", Путь("gps"));
            Registry.SetValue(Ключ, "DeleteFiles", УдалятьФайлы.ToString());
            Registry.SetValue(Ключ, "DEMO", Демо.ToString());
            Registry.SetValue(Ключ, "Web1CURL", Web1CURL);
            слушатель.Старт();
            for (int i = 0; !Слушает(Порт) && i < 100; i++)
                System.Threading.Thread.Sleep(100);
        }

        public Сервер(params string[] Устройства) : this(1, false, false, "", Устройства)
        {
        }

        public string Путь(params string[] Части)
        {
            return Path.Combine(Каталог, Path.Combine(Части));
        }

        public void Записать(string Текст, params string[] Части)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Путь(Части)));
            File.WriteAllText(Путь(Части), Текст);
        }

        public Пакет Запрос(string ID, string Сессия, byte[] Данные)
        {
            Соединение соединение = new Соединение("127.0.0.1", Порт);
            соединение.ПакетЗапроса = new Пакет { ID = ID, Session = Сессия, IDКоманды = "1", data = Данные };
            Assert.True(соединение.ВыполнитьКоманду(), соединение.Ошибка);
            return соединение.ОтветныйПакет;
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

        public static int СвободныйПорт()
        {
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
                    c.Connect(IPAddress.Loopback, Порт);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            слушатель.Стоп();
            try
            {
                Directory.Delete(Каталог, true);
            }
            catch { }
        }
    }
}
