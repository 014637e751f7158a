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
using System.Text;
using System.Xml;

namespace Web1C
{
    public class Сервис1С
    {
        const string Пространство = "http://quanenix.org";
        readonly string Папка;
        readonly HttpListener Слушатель = new HttpListener();

        public Сервис1С(string Адрес, string Папка)
        {
            this.Папка = Папка;
            Слушатель.Prefixes.Add(Адрес);
        }

        public static void Main(string[] args)
        {
            Сервис1С сервис = new Сервис1С(args[0], args[1]);
            Console.WriteLine("Web1C stub: " + args[0] + " -> " + Path.GetFullPath(args[1]));
            сервис.Слушать();
        }

        public void Старт()
        {
            Слушатель.Start();
            new System.Threading.Thread(Слушать) { IsBackground = true }.Start();
        }

        public void Стоп()
        {
            Слушатель.Close();
        }

        void Слушать()
        {
            if (!Слушатель.IsListening)
                Слушатель.Start();
            while (Слушатель.IsListening)
            {
                HttpListenerContext контекст;
                try
                {
                    контекст = Слушатель.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Ответить(контекст);
            }
        }

        void Ответить(HttpListenerContext контекст)
        {
            XmlDocument запрос = new XmlDocument();
            string операция = "";
            string результат;
            try
            {
                запрос.Load(контекст.Request.InputStream);
                XmlElement тело = (XmlElement)запрос.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0];
                XmlElement вызов = (XmlElement)тело.FirstChild;
                операция = вызов.LocalName;
                Func<string, string> п = имя => вызов[имя, Пространство] == null ? "" : вызов[имя, Пространство].InnerText;
                результат = Выполнить(операция, п);
                контекст.Response.ContentType = "text/xml; charset=utf-8";
            }
            catch (Exception e)
            {
                контекст.Response.StatusCode = 500;
                результат = e.Message;
            }
            StringBuilder ответ = new StringBuilder();
            using (XmlWriter w = XmlWriter.Create(ответ, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                w.WriteStartElement("soap", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
                w.WriteStartElement("soap", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
                if (контекст.Response.StatusCode == 500)
                {
                    w.WriteStartElement("soap", "Fault", "http://schemas.xmlsoap.org/soap/envelope/");
                    w.WriteElementString("faultcode", "soap:Server");
                    w.WriteElementString("faultstring", результат);
                }
                else
                {
                    w.WriteStartElement(операция + "Response", Пространство);
                    w.WriteElementString("return", Пространство, результат);
                }
            }
            byte[] байты = Encoding.UTF8.GetBytes(ответ.ToString());
            контекст.Response.OutputStream.Write(байты, 0, байты.Length);
            контекст.Response.Close();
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
