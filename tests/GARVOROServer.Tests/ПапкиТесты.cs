/*
 * Runs each device command of the folder mode against a real server on loopback. Each test builds
 * a fresh Сервер with its own temp folders and device list, writes files into the data folders,
 * and logs in to get a session. It then sends requests and checks the reply packets and the files
 * left on disk. Login comes first because every later request carries the session that Вход
 * returns. The checks cover per-device and shared files, refusal of paths that lead out of the
 * folders, packed and cut-off packets, confirm-delete and mail delivery of orders.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Server.Тесты
{
    /// <summary>
    /// Задания устройства в режиме папок (TypeSync 1)
    /// </summary>
    public class ПапкиТесты
    {
        [Fact]
        public void LOGIN_ДаетСессиюУстройствуИзСпискаИОтказываетНеизвестному()
        {
            // The device list holds only serial L1, so the second login with UNKNOWN must be
            // refused with an ERROR whose text starts with 0. The accepted login's text starts
            // with 1.
            using (Сервер сервер = new Сервер("soft;L1;Login;Password;Company;Code"))
            {
                Пакет Ответ = сервер.Запрос("LOGIN", "", "soft" + Environment.NewLine + "L1");
                Assert.Equal("SESSION_ID", Ответ.ID);
                Assert.NotEqual("", Ответ.Session);
                Assert.StartsWith("1", Ответ.ПолучитьДанныеВВидеСтрокиW());

                Ответ = сервер.Запрос("LOGIN", "", "soft" + Environment.NewLine + "UNKNOWN");
                Assert.Equal("ERROR", Ответ.ID);
                Assert.StartsWith("0", Ответ.ПолучитьДанныеВВидеСтрокиW());

                // Both attempts are logged with serial, soft and command. The two flags after
                // LOGIN are swapped between the accepted and the refused login, and the refused
                // line has an empty soft field.
                Assert.Contains(";L1;soft;LOGIN;False;True;", сервер.Журнал());
                Assert.Contains(";UNKNOWN;;LOGIN;True;False;", сервер.Журнал());
            }
        }

        [Fact]
        public void LOGIN_ВДемоРежимеДобавляетНеизвестноеУстройство()
        {
            // With DEMO on, a serial absent from devices.txt still gets a session, and it is
            // appended to the list with its soft name.
            using (Сервер сервер = new Сервер(false, true))
            {
                Assert.NotEqual("", сервер.Вход("soft", "NEW1"));
                Assert.Contains("soft;NEW1;", File.ReadAllText(сервер.Путь("data", "devices.txt")));
            }
        }

        [Fact]
        public void DOWNLOAD_ОтдаетФайлУстройстваИначеОбщийИначеОшибку403_НоНеФайлВнеПапок()
        {
            using (Сервер сервер = new Сервер("soft;D1;Login;Password;Company;Code"))
            {
                // clients.txt exists only in the device folder and goods.txt only in the shared
                // ALL folder, which Записать creates; prices exists in neither.
                сервер.Записать("#clients\n", "data", "D1", "clients.txt");
                сервер.Записать("#goods\n", "data", "ALL", "goods.txt");
                string Сессия = сервер.Вход("soft", "D1");

                Пакет Ответ = сервер.Запрос("DOWNLOAD", Сессия, "getfiles");
                Assert.Equal("OK", Ответ.ID);
                // The list holds only the device folder's clients.txt; files in ALL are not
                // listed.
                Assert.Equal("clients.txt" + Environment.NewLine, Ответ.ПолучитьДанныеВВидеСтрокиW());

                Assert.Equal("#clients\n", сервер.Запрос("DOWNLOAD", Сессия, "clients").ПолучитьДанныеВВидеСтрокиW());
                // A name is looked up with .txt added, first in the device folder and then in ALL,
                // so goods is found only in ALL. It must still be readable while another stream
                // holds it open with FileShare.Read, so the server's read may not ask for write
                // access.
                Assert.Equal("#goods\n", сервер.Запрос("DOWNLOAD", Сессия, "goods").ПолучитьДанныеВВидеСтрокиW());
                // общий файл, который в это же время читает другое устройство
                using (new FileStream(сервер.Путь("data", "ALL", "goods.txt"), FileMode.Open, FileAccess.Read, FileShare.Read))
                    Assert.Equal("#goods\n", сервер.Запрос("DOWNLOAD", Сессия, "goods").ПолучитьДанныеВВидеСтрокиW());

                // prices is in neither folder, so the reply is an ERROR whose text starts with
                // 403.
                Ответ = сервер.Запрос("DOWNLOAD", Сессия, "prices");
                Assert.Equal("ERROR", Ответ.ID);
                Assert.StartsWith("403", Ответ.ПолучитьДанныеВВидеСтрокиW());

                // With .txt added, ../devices from data/D1 would resolve to data/devices.txt, the
                // device list itself, so it must be refused like a missing file.
                Ответ = сервер.Запрос("DOWNLOAD", Сессия, "../devices");
                Assert.Equal("ERROR", Ответ.ID);
                Assert.StartsWith("403", Ответ.ПолучитьДанныеВВидеСтрокиW());
            }
        }

        [Fact]
        public void DOWNLOAD_СжимаетБольшойФайлПоЗапросу()
        {
            using (Сервер сервер = new Сервер("soft;Z1;Login;Password;Company;Code"))
            {
                // The body is 1000 repeated characters after the header line, so the file is long
                // and easy to compress.
                string Текст = "#goods\n" + new string('x', 1000) + "\n";
                сервер.Записать(Текст, "data", "Z1", "goods.txt");
                string Сессия = сервер.Вход("soft", "Z1");

                // Two more lines follow the file name. Whatever form the reply takes, the text
                // read back must equal the original exactly.
                Пакет Ответ = сервер.Запрос("DOWNLOAD", Сессия, "goods" + Environment.NewLine + "0" + Environment.NewLine + "1");

                Assert.Equal("OK", Ответ.ID);
                Assert.Equal(Текст, Ответ.ПолучитьДанныеВВидеСтрокиW());
            }
        }

        [Fact]
        public void UNLOAD_И_GPS_ЗаписываютДокументВПапкуИСжатыйТоже()
        {
            using (Сервер сервер = new Сервер("soft;U1;Login;Password;Company;Code"))
            {
                string Сессия = сервер.Вход("soft", "U1");

                // The identifier in the 48-byte head becomes the file name, with .xml added, in
                // the orders or gps folder.
                Assert.Equal("OK", сервер.Запрос("UNLOAD", Сессия, Сервер.Документ("order1", "<Orders/>")).ID);
                Assert.Equal("OK", сервер.Запрос("GPS", Сессия, Сервер.Документ("track1", "<GPS/>")).ID);
                // Упаковать is called on the packet before sending; the server must accept it and
                // store the same xml as for the plain order1.
                Пакет Сжатый = new Пакет { ID = "UNLOAD", Session = Сессия, data = Сервер.Документ("order2", "<Orders/>") };
                Сжатый.Упаковать();
                Assert.Equal("OK", сервер.Запрос(Сжатый).ID);

                Assert.Equal("<Orders/>", File.ReadAllText(сервер.Путь("orders", "order1.xml")));
                Assert.Equal("<Orders/>", File.ReadAllText(сервер.Путь("orders", "order2.xml")));
                Assert.Equal("<GPS/>", File.ReadAllText(сервер.Путь("gps", "track1.xml")));
            }
        }

        [Fact]
        public void UNLOAD_ВнеПапкиЗаказовСНевернойСессиейИлиОборванныйОтклоняется()
        {
            using (Сервер сервер = new Сервер("soft;U2;Login;Password;Company;Code"))
            {
                string Сессия = сервер.Вход("soft", "U2");

                // Identifier ../order2 would resolve orders/../order2.xml to order2.xml in the
                // test root, so the request must fail and that file must not appear.
                Assert.Equal("ERROR", сервер.Запрос("UNLOAD", Сессия, Сервер.Документ("../order2", "<Orders/>")).ID);
                Assert.False(File.Exists(сервер.Путь("order2.xml")));

                // An unknown session gets SESSION_ERROR rather than ERROR, and nothing is written.
                Assert.Equal("SESSION_ERROR", сервер.Запрос("UNLOAD", "bad", Сервер.Документ("order3", "<Orders/>")).ID);
                Assert.False(File.Exists(сервер.Путь("orders", "order3.xml")));

                // соединение закрыто, когда пришла только часть документа
                byte[] Пакет = new Пакет { ID = "UNLOAD", Session = Сессия, data = Сервер.Документ("order4", "<Orders><Order/></Orders>") }.GetBytes();
                // Only the first 216 bytes of the serialized packet are sent before the sending
                // side is shut down. The server thus reaches end of stream in the middle of the
                // packet and must drop it rather than write a partial order4.xml.
                using (System.Net.Sockets.TcpClient к = new System.Net.Sockets.TcpClient("127.0.0.1", сервер.Порт))
                {
                    к.GetStream().Write(Пакет, 0, 160 + 48 + 8);
                    к.Client.Shutdown(System.Net.Sockets.SocketShutdown.Send);
                    к.GetStream().Read(new byte[1], 0, 1); // сервер закончил с пакетом и закрыл соединение
                }
                Assert.False(File.Exists(сервер.Путь("orders", "order4.xml")));
            }
        }

        [Fact]
        public void DOWNLOAD_CONFIRM_УдаляетФайлТолькоПриDeleteFiles()
        {
            // DeleteFiles is on here, so confirming clients removes data/C1/clients.txt.
            using (Сервер сервер = new Сервер(true, false, "soft;C1;Login;Password;Company;Code"))
            {
                сервер.Записать("#clients\n", "data", "C1", "clients.txt");
                string Сессия = сервер.Вход("soft", "C1");

                Assert.Equal("OK", сервер.Запрос("DOWNLOAD_CONFIRM", Сессия, "clients").ID);
                Assert.False(File.Exists(сервер.Путь("data", "C1", "clients.txt")));

                // The same ../ escape as in DOWNLOAD must be refused, and devices.txt must
                // survive.
                Assert.Equal("ERROR", сервер.Запрос("DOWNLOAD_CONFIRM", Сессия, "../devices").ID);
                Assert.True(File.Exists(сервер.Путь("data", "devices.txt")));
            }
            // DeleteFiles is off by default, so confirm answers ERROR with the text Disabled and
            // leaves the file in place.
            using (Сервер сервер = new Сервер("soft;C2;Login;Password;Company;Code"))
            {
                сервер.Записать("#clients\n", "data", "C2", "clients.txt");
                string Сессия = сервер.Вход("soft", "C2");

                Пакет Ответ = сервер.Запрос("DOWNLOAD_CONFIRM", Сессия, "clients");
                Assert.Equal("ERROR", Ответ.ID);
                Assert.Equal("Disabled", Ответ.ПолучитьДанныеВВидеСтрокиW());
                Assert.True(File.Exists(сервер.Путь("data", "C2", "clients.txt")));
            }
        }

        [Fact]
        public void UNLOAD_ПриSMTPSendОтправляетЗаказПисьмом()
        {
            // Set by the mail thread only after the client sends QUIT or closes the connection, so
            // a non-null value means a whole session was recorded.
            string Письмо = null;
            System.Net.Sockets.TcpListener Почта = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            Почта.Start();
            // Acts as a minimal SMTP peer on a free loopback port. It greets with 220, answers 354
            // to DATA, and answers 250 to every other command and to the lone dot that ends the
            // message. It answers QUIT with 221, serves one connection and records every line,
            // body included. It runs as a background thread so that a server which never connects
            // cannot keep the test process alive.
            new System.Threading.Thread(() =>
            {
                using (System.Net.Sockets.TcpClient к = Почта.AcceptTcpClient())
                using (StreamReader r = new StreamReader(к.GetStream()))
                using (StreamWriter w = new StreamWriter(к.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                {
                    StringBuilder Текст = new StringBuilder();
                    bool ВДанных = false;
                    w.WriteLine("220 test");
                    for (string строка; (строка = r.ReadLine()) != null; )
                    {
                        Текст.AppendLine(строка);
                        if (ВДанных) { if (строка == ".") { ВДанных = false; w.WriteLine("250 ok"); } }
                        else if (строка == "DATA") { ВДанных = true; w.WriteLine("354 go"); }
                        else if (строка == "QUIT") { w.WriteLine("221 bye"); break; }
                        else w.WriteLine("250 ok");
                    }
                    Письмо = Текст.ToString();
                }
            }) { IsBackground = true }.Start();
            // The mail settings go into the same key that the Сервер constructor fills, and they
            // are written before the server is created.
            const string Ключ = @"HKEY_LOCAL_MACHINE\Software\Quanenix\GARVORO";
            Microsoft.Win32.Registry.SetValue(Ключ, "SMTPSend", "True");
            Microsoft.Win32.Registry.SetValue(Ключ, "SMTPServer", "127.0.0.1");
            Microsoft.Win32.Registry.SetValue(Ключ, "SMTPPort", ((System.Net.IPEndPoint)Почта.LocalEndpoint).Port);
            Microsoft.Win32.Registry.SetValue(Ключ, "SMTPRecipient", "orders@example.com");
            Microsoft.Win32.Registry.SetValue(Ключ, "SMTPFrom", "garvoro@example.com");
            try
            {
                using (Сервер сервер = new Сервер("soft;E1;Login;Password;Company;Code"))
                {
                    Assert.Equal("OK", сервер.Запрос("UNLOAD", сервер.Вход("soft", "E1"), Сервер.Документ("order1", "<Orders/>")).ID);
                    // Ждать gives the mail about ten seconds to arrive after the OK.
                    Assert.True(Сервер.Ждать(() => Письмо != null));
                    // The recipient must be the SMTPRecipient value, and the message text must
                    // mention Order.xml.
                    Assert.Contains("RCPT TO:<orders@example.com>", Письмо);
                    Assert.Contains("Order.xml", Письмо);
                }
            }
            finally
            {
                // The registry folder is set once per process and tests run one at a time, so
                // SMTPSend is reset here. Otherwise, later UNLOAD tests in the same run would try
                // to send mail.
                Microsoft.Win32.Registry.SetValue(Ключ, "SMTPSend", "False");
                Почта.Stop();
            }
        }
    }
}
