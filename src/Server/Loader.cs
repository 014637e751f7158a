/*
 * Runs the exchange with every distributor row that is not deleted and has automatic exchange
 * enabled, creating one КлиентСервер per row. The public flags ПолучитьДанные and ПередатьДанные
 * and the string Параметр must be set before Start, because they decide which calls each
 * authorized connection receives.
 */
using System.Text;
using System.Data.SqlClient;

namespace Server
{
    public class Loader
    {
        public bool ПолучитьДанные;
        public bool ПередатьДанные;
        public string Параметр = "";

        public void Start()
        {
            string SQLТекст = @"SELECT [id]
                                  ,[Name]
                                  ,[ProgramId]
                                  ,[Code]
                                  ,[Deleted]
                                  ,[Updated]
                                  ,[Server]
                                  ,[Port]
                              FROM [Distributors]
                                Where Deleted = 0 AND AutomaticExchange = 1";
            // Settings are refreshed before the connection string is read from them.
            Настройки.ОбновитьНастройки();

            using (SqlConnection подключение = new SqlConnection(Настройки.СтрокаПодключения))
            {
                подключение.Open();
                SqlCommand команда = подключение.CreateCommand();

                команда.CommandText = SQLТекст;
                using (SqlDataReader читатель = команда.ExecuteReader())
                {
                    if ((читатель != null) && (!читатель.IsClosed))
                    {
                        while (читатель.Read())
                        {
                            // Columns 0, 2, 3, 6 and 7 (id, ProgramId, Code, Server, Port) feed
                            // the constructor; GetString and GetInt32 throw on a NULL value, which
                            // ends the whole run rather than just this row.
                            КлиентСервер WorkProc = new КлиентСервер(читатель.GetString(0), читатель.GetString(2), читатель.GetString(3), читатель.GetString(6), читатель.GetInt32(7));
                            if (WorkProc.Авторизация())
                            {
                                // For an authorized distributor, sending happens before receiving;
                                // a failed Авторизация skips the row silently and the loop
                                // continues.
                                if (ПередатьДанные)
                                    WorkProc.ПередатьДанные(Параметр);
                                if (ПолучитьДанные)
                                    WorkProc.ПолучитьДанные();
                            }
                        }
                        читатель.Close();
                    }
                }

                подключение.Close();
            }
        }

    }
}
