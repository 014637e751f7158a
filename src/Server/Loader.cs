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
            string скл8 = @"SELECT [id]
                                  ,[Name]
                                  ,[ProgramId]
                                  ,[Code]
                                  ,[Deleted]
                                  ,[Updated]
                                  ,[Server]
                                  ,[Port]
                              FROM [Distributors]
                                Where Deleted = 0 AND AutomaticExchange = 1";
            Настройки.ОбновитьНастройки();

            using (SqlConnection подключение = new SqlConnection(Настройки.СтрокаПодключения))
            {
                подключение.Open();
                SqlCommand команда = подключение.CreateCommand();

                команда.CommandText = скл8;
                using (SqlDataReader ирд = команда.ExecuteReader())
                {
                    if ((ирд != null) && (!ирд.IsClosed))
                    {
                        while (ирд.Read())
                        {
                            КлиентСервер WorkProc = new КлиентСервер(ирд.GetString(0), ирд.GetString(2), ирд.GetString(3), ирд.GetString(6), ирд.GetInt32(7));
                            if (WorkProc.Авторизация())
                            {
                                if (ПередатьДанные)
                                    WorkProc.ПередатьДанные(Параметр);
                                if (ПолучитьДанные)
                                    WorkProc.ПолучитьДанные();
                            }
                        }
                        ирд.Close();
                    }
                }

                подключение.Close();
            }
        }

    }
}
