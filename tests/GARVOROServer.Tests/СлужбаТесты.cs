/*
 * Tests the real service process in two ways. One test logs a device in and stops the service with
 * SIGTERM. The other stands up a fake central server and checks how files dropped into the device
 * folder are sent to it. The fake answers OK only for a file named ok.txt, so both the
 * delete-on-OK path and the rename-on-error path run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Server.Тесты
{
    /// <summary>
    /// Служба под mono-service: старт, вход устройства, монитор папки устройства-сервера, остановка по SIGTERM
    /// </summary>
    public class СлужбаТесты
    {
        [Fact]
        public void СлужбаСлушаетПортОтвечаетНаLOGINИЗавершаетсяПоSIGTERM()
        {
            using (Служба служба = new Служба("soft;M1;Login;Password;Company;Code"))
            {
                Assert.True(Сервер.Слушает(служба.Порт));
                служба.Вход("soft", "M1");
                Assert.Contains(";M1;soft;LOGIN;", служба.Журнал());

                Assert.True(служба.Остановить());
                // After SIGTERM, the port must stop accepting connections.
                Assert.False(Сервер.Слушает(служба.Порт));
            }
        }

        [Fact]
        public void МониторОтправляетНовыйФайлИУдаляетПриOK_ИначеПереименовываетИПишетВЖурнал()
        {
            List<Пакет> Полученные = new List<Пакет>();
            TcpListener Центр = new TcpListener(IPAddress.Loopback, 0);
            Центр.Start();
            // Handles one connection at a time: it reads one packet, records it, and answers OK
            // only when IDКоманды is ok.txt. Otherwise it answers ERROR with a text body.
            new Thread(() =>
            {
                while (true)
                {
                    using (Socket s = Центр.AcceptSocket())
                    using (NetworkStream ns = new NetworkStream(s))
                    {
                        Пакет Запрос = new ServerService.Приемник(ns, s).ПолучитьПакет();
                        lock (Полученные) Полученные.Add(Запрос);
                        Пакет Ответ = new Пакет { ID = Запрос.IDКоманды == "ok.txt" ? "OK" : "ERROR" };
                        Ответ.УпаковатьСтрокуВМассив("отказ");
                        new Передатчик(ns, s).ПередатьПакет(Ответ);
                    }
                }
            }) { IsBackground = true }.Start();
            int Порт = ((IPEndPoint)Центр.LocalEndpoint).Port;

            // After the usual six fields, the device line carries the fake's address, its port and
            // DIST1. Packets must arrive with DIST1 as the session.
            using (Служба служба = new Служба("soft;S1;Login;Password;Company;Code;1;127.0.0.1;" + Порт + ";DIST1"))
            {
                Thread.Sleep(1000); // Монитор включает слежение в своем потоке, независимо от порта
                File.WriteAllText(служба.Путь("data", "S1", "ok.txt"), "#goods\n");
                // The file disappears only after the fake has answered OK.
                Assert.True(Сервер.Ждать(() => !File.Exists(служба.Путь("data", "S1", "ok.txt"))));
                lock (Полученные)
                {
                    Assert.Equal("DATAFORSERVER", Полученные[0].ID);
                    Assert.Equal("DIST1", Полученные[0].Session);
                    Assert.Equal("ok.txt", Полученные[0].IDКоманды);
                    Assert.Equal("#goods\n", Полученные[0].ПолучитьДанныеВВидеСтрокиW());
                }

                File.WriteAllText(служба.Путь("data", "S1", "bad.txt"), "#clients\n");
                Assert.True(Сервер.Ждать(() => File.Exists(служба.Путь("data", "S1", "bad.txt_"))));
                // The extra second lets any resend show. The folder must then hold only bad.txt_,
                // and the fake must have seen exactly two packets, one per file.
                Thread.Sleep(1000);
                Assert.Equal(new[] { служба.Путь("data", "S1", "bad.txt_") }, Directory.GetFiles(служба.Путь("data", "S1")));
                // The log line carries the file name and the reply ID.
                Assert.Contains("SERVER_EXCHANGE;bad.txt;True;False;ID: ERROR", служба.Журнал());
                lock (Полученные) Assert.Equal(2, Полученные.Count);
            }
            Центр.Stop();
        }
    }
}
