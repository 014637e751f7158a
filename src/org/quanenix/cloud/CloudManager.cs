/*
 * Sends parameters as a UTF-8 url-encoded form POST to server + path and wraps the reply in a
 * ResultQuery. Authorization posts the stored login and password to /login and keeps the session
 * from the JSON reply in session_id for later calls. query never throws: any failure comes back as
 * result = false.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using org.quanenix.objects;

namespace org.quanenix.cloud {
    //Клиент облака: запросы POST с параметрами формы в UTF-8
    public class CloudManager {
        private string server;
        private string userName;
        private string password;
        //Сессия, выданная облаком при авторизации
        public string session_id;

        public CloudManager(string server) {
            this.server = server;
        }

        public CloudManager(string server, string userName, string password) : this(server) {
            this.userName = userName;
            this.password = password;
        }

        public ResultQuery query(ParametersList parameters, string path) {
            ResultQuery r = new ResultQuery();
            StringBuilder body = new StringBuilder();
            foreach (RParameter p in parameters) {
                // Pairs are joined with '&' and each name and value is URL-encoded; for example,
                // login "user" and password "pass" give "login=user&password=pass".
                if (body.Length > 0) {
                    body.Append('&');
                }
                body.Append(WebUtility.UrlEncode(p.name)).Append('=').Append(WebUtility.UrlEncode(p.value));
            }
            try {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(server + path);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());
                using (Stream s = request.GetRequestStream()) {
                    s.Write(bytes, 0, bytes.Length);
                }
                HttpWebResponse response;
                try {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException e) {
                    if (e.Response == null) {
                        // With no HTTP response, such as a refused connection, the rethrow reaches
                        // the outer catch and gives result = false with code left at its default
                        // and data null.
                        throw;
                    }
                    // Error statuses still come with a response, so their code and body are kept
                    // and only result is false.
                    response = (HttpWebResponse)e.Response;
                }
                using (response)
                using (MemoryStream ms = new MemoryStream()) {
                    response.GetResponseStream().CopyTo(ms);
                    r.code = response.StatusCode;
                    r.data = ms.ToArray();
                    // Only 200 counts as success; other 2xx codes give false even though data is
                    // filled.
                    r.result = r.code == HttpStatusCode.OK;
                }
            }
            catch (Exception) {
                r.result = false;
            }
            return r;
        }

        //Вход в облако: ответ - session в JSON
        public ResultQuery Авторизация() {
            ParametersList parameters = new ParametersList();
            parameters.Add(new RParameter("login", userName));
            parameters.Add(new RParameter("password", password));
            ResultQuery r = query(parameters, "/login");
            if (r.result) {
                try {
                    // A 200 reply whose body does not parse leaves session_id null, so the result
                    // turns false.
                    session_id = session.getObjectFromJson(Encoding.UTF8.GetString(r.data)).Session;
                }
                catch (Exception) {
                    session_id = null;
                }
                r.result = !string.IsNullOrEmpty(session_id);
            }
            return r;
        }
    }
}
