/*
 * Covers exchange between servers and checks that need no SQL Server. A client server logs in to
 * another server and lists its files. String and packet transfer over loopback sockets must
 * survive a half-closed stream, a closed socket and a truncated reply. File and table dispatch
 * reports unknown names as errors, and DATAFORSERVER answers ERROR when there is no database.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Server.Тесты
{
    /// <summary>
    /// Обмен между серверами: вход и загрузка другого сервера (КлиентСервер), DATAFORSERVER,
    /// разбор файлов и таблиц обмена до обращения к SQL Server
    /// </summary>
    public class ОбменСерверовТесты
    {
        [Fact]
        public void КлиентСерверВходитНаДругойСерверИПолучаетСписокФайлов()
        {
            // The server is seeded with a single device line for DIST1, so only DIST1 can log in.
            using (Сервер сервер = new Сервер("GARVORO;DIST1;Login;Password;Company;Code"))
            {
                сервер.Записать("#goods\n", "data", "DIST1", "goods.txt");

                КлиентСервер клиент = new КлиентСервер("DIST1", "GARVORO", "DIST1", "127.0.0.1", сервер.Порт);
                Assert.True(клиент.Авторизация());
                // getfiles lists the seeded file name followed by a line break.
                Assert.Equal("goods.txt" + Environment.NewLine, Encoding.Default.GetString(клиент._ПолучитьДанные("getfiles")));

                // DIST2 is not in the device list, so its login fails.
                Assert.False(new КлиентСервер("DIST2", "GARVORO", "DIST2", "127.0.0.1", сервер.Порт).Авторизация());
            }
        }

        [Fact]
        public void ПередачаСтрокиКириллицей_ОбрывНеЗацикливаетПриемИНеСчитаетсяУспехом()
        {
            using (new Сервер()) // папка данных для журнала
            {
                TcpListener л = new TcpListener(IPAddress.Loopback, 0);
                л.Start();
                int Порт = ((IPEndPoint)л.LocalEndpoint).Port;
                using (TcpClient клиент = new TcpClient("127.0.0.1", Порт))
                using (Socket s = л.AcceptSocket())
                {
                    ServerService.Приемник приемник = new ServerService.Приемник(new NetworkStream(s), s);
                    Передатчик передатчик = new Передатчик(клиент.GetStream(), клиент.Client);
                    Assert.True(передатчик.ПередатьСтроку("Заказ №1"));
                    Assert.Equal("Заказ №1", приемник.ПолучитьСтроку());

                    // After Shutdown the receiver gets a string with no line end and then end of
                    // stream; it must return within five seconds instead of waiting for more.
                    клиент.Client.Shutdown(SocketShutdown.Send); // строка без конца строки
                    Assert.True(Task.Run(() => приемник.ПолучитьСтроку()).Wait(5000));

                    клиент.Client.Close();
                    // Once the socket is closed, sending a packet must report false.
                    Assert.False(передатчик.ПередатьПакет(new Пакет { ID = "OK" }));
                }

                // ответ другого сервера обрывается после заголовка
                Task.Run(() =>
                {
                    using (Socket s = л.AcceptSocket())
                    {
                        new ServerService.Приемник(new NetworkStream(s), s).ПолучитьПакет();
                        Пакет Ответ = new Пакет { ID = "OK" };
                        Ответ.УпаковатьСтрокуВМассив("#goods\n2;G1;Товар\n");
                        // Only the first 170 bytes of the packet are sent and the socket then
                        // closes, so the reply is cut short.
                        s.Send(Ответ.GetBytes(), 170, SocketFlags.None);
                    }
                });
                // A truncated reply must make the command fail rather than count as success.
                Assert.False(new Соединение("127.0.0.1", Порт) { ПакетЗапроса = new Пакет { ID = "DOWNLOAD" } }.ВыполнитьКоманду());
                л.Stop();
            }
        }

        [Fact]
        public void DATAFORSERVER_БезБазыДанныхОтвечаетОшибкой()
        {
            using (Сервер сервер = new Сервер())
            {
                Пакет Запрос = new Пакет { ID = "DATAFORSERVER", Session = "DIST1", IDКоманды = "goods.txt", data = Encoding.UTF8.GetBytes("#goods\n") };
                Пакет Ответ = сервер.Запрос(Запрос);

                Assert.Equal("ERROR", Ответ.ID);
                // The error names the file and keeps the processing message after the colon.
                Assert.StartsWith("Ошибка обработки goods.txt: ", Ответ.ПолучитьДанныеВВидеСтрокиW());
            }
        }

        [Fact]
        public void НеизвестныйФайлИлиТаблицаДаютОшибкуБезОбращенияКБазе()
        {
            // An unknown extension finds no handler, while an unknown .txt name is reported as an
            // unknown command; the MSSQL exchange gives its own message for an unknown table, all
            // without a database.
            РезультатВыполнения Результат = Данные.ОбработкаФайла.ОбработатьФайл("goods.bin", new byte[0], "DIST1", "");
            Assert.False(Результат.РезультатЛогика);
            Assert.Equal("не найден обработчик для файла", Результат.РезультатСтрока);

            Результат = Данные.ОбработкаФайла.ОбработатьФайл("unknown.txt", new byte[0], "DIST1", "");
            Assert.False(Результат.РезультатЛогика);
            Assert.Equal("Нет такой команды", Результат.РезультатСтрока);

            Результат = ОбменMSSQL.ПолучитьДанные("DEVICE1", new[] { "unknown", "1" });
            Assert.False(Результат.РезультатЛогика);
            Assert.Equal("Command not found", Результат.РезультатСтрока);
        }
    }
}
