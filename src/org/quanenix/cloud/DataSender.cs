/*
 * Uploads one table to the cloud without waiting. The constructor fixes the form parameters:
 * session, table, command, workspace and the JSON data, in that order. StartAs posts them once on
 * a new thread.
 */
using System.Threading;

namespace org.quanenix.cloud {
    //Отправка таблицы в облако в отдельном потоке
    public class DataSender {
        private ParametersList parameters = new ParametersList();
        private string server;
        private string url;

        public DataSender(string table, string json, string command, string session, string server, string url, string workspace) {
            parameters.Add(new RParameter("session", session));
            parameters.Add(new RParameter("table", table));
            parameters.Add(new RParameter("command", command));
            parameters.Add(new RParameter("workspace", workspace));
            parameters.Add(new RParameter("data", json));
            this.server = server;
            this.url = url;
        }

        public void StartAs() {
            // A CloudManager with no credentials is enough because the session is already in the
            // parameters; the ResultQuery is discarded, so failures are never seen by the caller.
            Thread thread = new Thread(() => new CloudManager(server).query(parameters, url));
            // A background thread does not keep the process alive, so an upload still running when
            // the process exits is cut off.
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
