// ЗАГЛУШКА: замена веб-сервиса 1С:Предприятие (QuanenixGARVOROExchange), которого здесь нет.
// Отвечает по SOAP 1.1 (document/literal, пространство имен http://quanenix.org, результат в элементе return)
// на пять операций, которые вызывает сервер в режиме TypeSync 2, и берет данные из папки:
//   devices.txt         - список устройств (формат devices.txt), GetDevices / SetDevice
//   <DeviceID>/<Table>.txt, иначе ALL/<Table>.txt - GetData
//   status.txt          - StatusOfExchange
//   orders/             - SetOrder
// Запуск: mono Web1C.exe http://127.0.0.1:8081/ <папка данных>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace Web1C
{
    class Сервис1С
    {
        const string Пространство = "http://quanenix.org";
        const string Конверт = "http://schemas.xmlsoap.org/soap/envelope/";
        readonly string Папка;

        Сервис1С(string Папка)
        {
            this.Папка = Папка;
        }

        static void Main(string[] args)
        {
            Uri адрес = new Uri(args[0]);
            Сервис1С сервис = new Сервис1С(args[1]);
            TcpListener слушатель = new TcpListener(IPAddress.Parse(адрес.Host), адрес.Port);
            слушатель.Start();
            Console.WriteLine("Web1C stub: " + args[0] + " -> " + Path.GetFullPath(args[1]));
            while (true)
            {
                TcpClient клиент = слушатель.AcceptTcpClient();
                new Thread(() => сервис.Ответить(клиент)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Один запрос HTTP POST с конвертом SOAP, ответ с закрытием соединения
        /// </summary>
        void Ответить(TcpClient клиент)
        {
            using (клиент)
            using (NetworkStream поток = клиент.GetStream())
            {
                int длина = 0;
                string строка;
                while ((строка = ПрочитатьСтроку(поток)) != "")
                {
                    if (строка == null)
                        return;
                    if (строка.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        длина = int.Parse(строка.Substring(15).Trim());
                    if (строка.StartsWith("Expect:", StringComparison.OrdinalIgnoreCase))
                        Записать(поток, "HTTP/1.1 100 Continue\r\n\r\n");
                }
                byte[] тело = new byte[длина];
                for (int прочитано = 0; прочитано < длина; )
                    прочитано += поток.Read(тело, прочитано, длина - прочитано);

                string статус = "200 OK";
                StringBuilder ответ = new StringBuilder();
                using (XmlWriter w = XmlWriter.Create(ответ, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    w.WriteStartElement("soap", "Envelope", Конверт);
                    w.WriteStartElement("soap", "Body", Конверт);
                    try
                    {
                        XmlDocument запрос = new XmlDocument();
                        запрос.LoadXml(Encoding.UTF8.GetString(тело));
                        XmlElement вызов = (XmlElement)запрос.GetElementsByTagName("Body", Конверт)[0].FirstChild;
                        Func<string, string> п = имя => вызов[имя, Пространство] == null ? "" : вызов[имя, Пространство].InnerText;
                        string результат = Выполнить(вызов.LocalName, п);
                        w.WriteStartElement(вызов.LocalName + "Response", Пространство);
                        w.WriteElementString("return", Пространство, результат);
                    }
                    catch (Exception e)
                    {
                        статус = "500 Internal Server Error";
                        w.WriteStartElement("soap", "Fault", Конверт);
                        w.WriteElementString("faultcode", "soap:Server");
                        w.WriteElementString("faultstring", e.Message);
                    }
                }
                byte[] байты = Encoding.UTF8.GetBytes(ответ.ToString());
                Записать(поток, "HTTP/1.1 " + статус + "\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " + байты.Length + "\r\nConnection: close\r\n\r\n");
                поток.Write(байты, 0, байты.Length);
            }
        }

        static string ПрочитатьСтроку(NetworkStream поток)
        {
            StringBuilder строка = new StringBuilder();
            int b;
            while ((b = поток.ReadByte()) != '\n')
            {
                if (b < 0)
                    return null;
                if (b != '\r')
                    строка.Append((char)b);
            }
            return строка.ToString();
        }

        static void Записать(NetworkStream поток, string текст)
        {
            byte[] байты = Encoding.ASCII.GetBytes(текст);
            поток.Write(байты, 0, байты.Length);
        }

        string Выполнить(string операция, Func<string, string> п)
        {
            lock (this)
            {
                string устройства = Path.Combine(Папка, "devices.txt");
                switch (операция)
                {
                    case "GetDevices":
                        return File.Exists(устройства) ? File.ReadAllText(устройства, Encoding.UTF8) : "";
                    case "SetDevice":
                        File.AppendAllText(устройства, п("Soft") + ";" + п("DeviceID") + ";Login;Password;CompanyName;ActivationCode\n");
                        return "1";
                    case "GetData":
                        foreach (string каталог in new[] { п("DeviceID"), "ALL" })
                        {
                            string файл = Path.Combine(Папка, каталог, п("Table") + ".txt");
                            if (File.Exists(файл))
                                return File.ReadAllText(файл);
                        }
                        return "";
                    case "StatusOfExchange":
                        File.AppendAllText(Path.Combine(Папка, "status.txt"), string.Join(";", п("DeviceID"), п("Soft"), п("Table"), п("Status"), п("Comment")) + "\n");
                        return "1";
                    case "SetOrder":
                        Directory.CreateDirectory(Path.Combine(Папка, "orders"));
                        File.WriteAllText(Path.Combine(Папка, "orders", п("DeviceID") + "-" + Guid.NewGuid().ToString("N") + ".xml"), п("Order"));
                        return "1";
                    default:
                        throw new InvalidOperationException("Unknown operation " + операция);
                }
            }
        }
    }
}
