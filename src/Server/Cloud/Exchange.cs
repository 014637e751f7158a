/*
 * Runs the cloud exchange for each distributor that is not deleted and is flagged for automatic
 * exchange. It reloads settings, then builds a Cloud object from each row's id, name, server, user
 * name and password. It starts that object with the caller's upload and download flags. Rows are
 * handled while the reader is still open, so each Cloud.Start call returns before the next row is
 * read.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using org.quanenix.cloud;

namespace Server.Cloud
{
    class Exchange
    {
        public void Start(bool upload, bool download)
        {
            // Columns are read by position below, so the select order id, Name, CloudServer,
            // UserName, Password must stay in step with GetString indexes 0 to 4.
            string sql = @"SELECT [id]
                                  ,[Name]
                                  ,[CloudServer]
                                  ,[UserName]
                                  ,[Password]
                              FROM [Distributors]
                                Where Deleted = 0 AND AutomaticExchange = 1";

            Server.Настройки.ОбновитьНастройки();
            using (SqlConnection подключение = new SqlConnection(Server.Настройки.СтрокаПодключения))
            {
                подключение.Open();
                SqlCommand команда = подключение.CreateCommand();

                команда.CommandText = sql;
                using (SqlDataReader запись = команда.ExecuteReader())
                {
                    if ((запись != null) && (!запись.IsClosed))
                    {

                        while (запись.Read())
                        {
                            String ws_id = запись.GetString(0);
                            String ws_name = запись.GetString(1);
                            String CloudServer = запись.GetString(2);
                            String username = запись.GetString(3);
                            String password = запись.GetString(4);

                            // A distributor whose server is blank or only whitespace is skipped
                            // and the loop moves on to the next row.
                            if (CloudServer.Trim() == "" || CloudServer == null)
                            {//облака нет выходим
                            }
                            else
                            {
                                Cloud cloud_obj = new Cloud(ws_id, ws_name, CloudServer, username, password);
                                // With both flags false the Cloud object is still built but never
                                // started.
                                if (upload || download)
                                {
                                    cloud_obj.Start(upload, download);
                                }
                            }
                        }

                        запись.Close();

                    }

                }

                подключение.Close();

            }
        }
    }
}
