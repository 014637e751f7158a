/*
 * Starts the Web1C stub as a separate mono process on a free loopback port, serving a temp folder.
 * Devices, table files and the orders folder are seeded there, and the test checks a login, two
 * downloads and an order upload against the files the stub reads and writes. The process is killed
 * and the folder deleted even when an assertion fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Server.Тесты
{
    /// <summary>
    /// Режим веб-сервиса 1С (TypeSync 2) через заглушку сервиса на 127.0.0.1
    /// </summary>
    public class Web1CТесты
    {
        [Fact]
        public void УстройствоИзСписка1СВходитЗагружаетТаблицуИВыгружаетЗаказ()
        {
            string Папка = Path.Combine(Path.GetTempPath(), "garvoro-1c-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Папка, "ALL"));
            // The stub returns this file for GetDevices, so device W1 with soft "soft" is listed,
            // which Вход below relies on.
            File.WriteAllText(Path.Combine(Папка, "devices.txt"), "soft;W1;Login;Password;Company;Code\n");
            // There is no W1 folder, so the stub falls back to ALL/goods.txt for GetData.
            File.WriteAllText(Path.Combine(Папка, "ALL", "goods.txt"), "#goods\n2;G1;Товар\n");
            int Порт = Сервер.СвободныйПорт();
            string Адрес = "http://127.0.0.1:" + Порт + "/";
            Process сервис = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web1C.exe") + " " + Адрес + " " + Папка) { UseShellExecute = false });
            Assert.True(Сервер.Ждать(() => Сервер.Слушает(Порт)));
            try
            {
                // Type 2 is ТипыСинхронизации.Web1C; the stub ignores the request path and
                // dispatches on the SOAP element.
                using (Служба сервер = new Служба(2, Адрес + "ws/GARVORO.1cws"))
                {
                    string Сессия = сервер.Вход("soft", "W1");

                    Пакет Ответ = сервер.Запрос("DOWNLOAD", Сессия, "goods");
                    Assert.Equal("OK", Ответ.ID);
                    Assert.Equal("#goods\n2;G1;Товар\n", Ответ.ПолучитьДанныеВВидеСтрокиW());

                    // No prices.txt exists, so the stub returns an empty string and the server
                    // answers ERROR "No data".
                    Ответ = сервер.Запрос("DOWNLOAD", Сессия, "prices");
                    Assert.Equal("ERROR", Ответ.ID);
                    Assert.Equal("No data", Ответ.ПолучитьДанныеВВидеСтрокиW());
                    string Статус = Path.Combine(Папка, "status.txt");
                    Assert.True(Сервер.Ждать(() => File.Exists(Статус)));
                    // The stub writes DeviceID;Soft;Table;Status;Comment, which here gives W1,
                    // soft, prices, status 0 and the comment "No data".
                    Assert.Equal("W1;soft;prices;0;No data\n", File.ReadAllText(Статус));

                    Assert.Equal("OK", сервер.Запрос("UNLOAD", Сессия, Сервер.Документ("order1", "<Orders><Order ID=\"order1\"/></Orders>")).ID);
                    string[] Заказы = Directory.GetFiles(Path.Combine(Папка, "orders"));
                    Assert.Single(Заказы);
                    // The stub stores the order XML verbatim in a single new file.
                    Assert.Equal("<Orders><Order ID=\"order1\"/></Orders>", File.ReadAllText(Заказы[0]));
                }
            }
            finally
            {
                сервис.Kill();
                Directory.Delete(Папка, true);
            }
        }
    }
}
