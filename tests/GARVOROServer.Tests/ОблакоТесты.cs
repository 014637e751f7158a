/*
 * Runs Cloud.Start against an HttpListener fake that records each request as path?body. The fake
 * answers /login with session S-1 and every other path with an empty data list. The object test
 * and the test with nothing listening need no fake.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace Server.Тесты
{
    /// <summary>
    /// Обмен с облаком: Cloud.Start входит в облако и забирает заказы из /download
    /// </summary>
    public class ОблакоТесты
    {
        [Fact]
        public void StartВходитИЗапрашиваетЗаказыССессиейДоПустогоСписка()
        {
            string Адрес = "http://127.0.0.1:" + Сервер.СвободныйПорт();
            List<string> Запросы = new List<string>();
            HttpListener Облако = new HttpListener();
            Облако.Prefixes.Add(Адрес + "/");
            Облако.Start();
            new Thread(() =>
            {
                while (Облако.IsListening)
                {
                    HttpListenerContext к;
                    try { к = Облако.GetContext(); } catch { return; }
                    string Тело = new StreamReader(к.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    lock (Запросы) Запросы.Add(к.Request.Url.AbsolutePath + "?" + Тело);
                    // An empty data list is the signal that lets Start stop after one download.
                    byte[] Ответ = Encoding.UTF8.GetBytes(к.Request.Url.AbsolutePath == "/login" ? "{\"t\":1,\"s\":\"S-1\"}" : "{\"data\":[]}");
                    к.Response.OutputStream.Write(Ответ, 0, Ответ.Length);
                    к.Response.Close();
                }
            }) { IsBackground = true }.Start();

            try
            {
                new Cloud.Cloud("WS1", "Дистрибьютор", Адрес, "user", "пароль").Start(false, true);
            }
            finally
            {
                // Closing the listener makes GetContext throw, which ends the recording thread.
                Облако.Close();
            }

            // Exactly two requests are expected: the login, then one download that carries the S-1
            // session from the login reply.
            Assert.Equal(2, Запросы.Count);
            // The Cyrillic password shows the body is URL-encoded as UTF-8.
            Assert.Equal("/login?login=user&password=" + WebUtility.UrlEncode("пароль"), Запросы[0]);
            Assert.Equal("/download?session=S-1&table=orders&command=get&workspace=WS1&limit=1000&change=1&active=1", Запросы[1]);
        }

        [Fact]
        public void УдаленныйАдресУдаленИДляОбщегоКодаОбъектовОблака()
        {
            // The JSON field "d" set to true gives deleted on an address, checked through the
            // shared base_object type.
            org.quanenix.objects.base_object адрес = new org.quanenix.objects.address().getObjectFromJson("{\"c\":\"A1\",\"d\":true}");
            Assert.True(адрес.deleted);
        }

        [Fact]
        public void StartБезОблакаЗавершаетсяБезИсключения()
        {
            // Nothing listens on the free port; the test passes only if Start returns without
            // throwing.
            new Cloud.Cloud("WS1", "Дистрибьютор", "http://127.0.0.1:" + Сервер.СвободныйПорт(), "user", "pass").Start(true, true);
        }
    }
}
