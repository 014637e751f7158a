/*
 * Routes an uploaded file, by the ending of its name, either to a per-table text handler or to an
 * XML order loader, and returns a РезультатВыполнения holding a success flag and an optional
 * message. ОбработатьФайл is the entry point: it picks ОбработатьТекстовыйФайл or
 * ОбработатьXMLфайл, and the XML path then writes the parsed statuses and accepted order lines to
 * SQL Server through СохранитьДокументыВMSSQL. Every handler gets the same ServerID and connection
 * string. Nothing is kept between calls; each call opens its own database work.
 */
using System;
using System.Linq;

namespace Server.Данные
{
    class ОбработкаФайла
    {

        /// <summary>
        /// Picks a handler class from the bare file name and hands it the raw bytes. The result
        /// flag becomes true once the handler's Обработать returns; an exception thrown by a
        /// handler is not caught here and reaches the caller.
        /// </summary>
        public static РезультатВыполнения ОбработатьТекстовыйФайл(string ServerID, string ИмяФайла, byte[] Данные, string СтрокаПодключения)
        {
            РезультатВыполнения РезультатВыполнения = new РезультатВыполнения(); 

            // Turns a trailing "txt_" into "txt", so "goods.txt_" becomes "goods.txt". Replace
            // changes every "txt_" in the name, not only one at the end.
            if (ИмяФайла.Contains("txt_"))
	        {
                ИмяФайла = ИмяФайла.Replace("txt_", "txt");
	        }
            // Drops the last four characters, taken to be ".txt": "goods.txt" gives "goods". A
            // name shorter than four characters throws ArgumentOutOfRangeException.
            string ИмяФайлаТолькоИмя = ИмяФайла.Substring(0, ИмяФайла.Length - 4);
            // The match is exact and case-sensitive, so "Goods" or "goods_2" falls through to the
            // default branch.
            switch (ИмяФайлаТолькоИмя)
            {
                case "clients":
	                Server.Данные.clients clients = new Server.Данные.clients(ServerID, СтрокаПодключения);
	                clients.Обработать(Данные);
	                РезультатВыполнения.РезультатЛогика = true;
	                break;
                case "addresses":
                    Server.Данные.addresses addresses = new Server.Данные.addresses(ServerID, СтрокаПодключения);
                    addresses.Обработать(Данные);
                    РезультатВыполнения.РезультатЛогика = true;
	                break;
                case "companies":
                    Server.Данные.companies companies = new Server.Данные.companies(ServerID, СтрокаПодключения);
                    companies.Обработать(Данные);
                    РезультатВыполнения.РезультатЛогика = true;
	                break;
                case "goods":
                    Server.Данные.goods goods = new Server.Данные.goods(ServerID, СтрокаПодключения);
                    goods.Обработать(Данные);
                    РезультатВыполнения.РезультатЛогика = true;
                    break;
                case "goodsgroups":
                    Server.Данные.goodsgroups goodsgroups = new Server.Данные.goodsgroups(ServerID, СтрокаПодключения);
                    goodsgroups.Обработать(Данные);
                    РезультатВыполнения.РезультатЛогика = true;
                    break;
                case "manufacturers":
                    Server.Данные.manufacturers manufacturers = new Server.Данные.manufacturers(ServerID, СтрокаПодключения);
                    manufacturers.Обработать(Данные);
                    РезультатВыполнения.РезультатЛогика = true;
	                break;
                case "paymenttypes":
                    Server.Данные.paymenttypes paymenttypes = new Server.Данные.paymenttypes(ServerID, СтрокаПодключения);
                    paymenttypes.Обработать(Данные);
                    РезультатВыполнения.РезультатЛогика = true;
	                break;
                case "prices":
                    Server.Данные.prices prices = new Server.Данные.prices(ServerID, СтрокаПодключения);
                    prices.Обработать(Данные);
                    РезультатВыполнения.РезультатЛогика = true;
                    break;
                case "rates":
                     Server.Данные.rates rates = new Server.Данные.rates(ServerID, СтрокаПодключения);
                     rates.Обработать(Данные);
                     РезультатВыполнения.РезультатЛогика = true;
	                break;
                case "statuses":
                     Server.Данные.statuses statuses = new Server.Данные.statuses(ServerID, СтрокаПодключения);
                     statuses.Обработать(Данные);
                     РезультатВыполнения.РезультатЛогика = true;
	                break;
                case "stocks":
                     Server.Данные.stocks stocks = new Server.Данные.stocks(ServerID, СтрокаПодключения);
                     stocks.Обработать(Данные);
                     РезультатВыполнения.РезультатЛогика = true;
	                break;
                case "storages":
                     Server.Данные.storages storages = new Server.Данные.storages(ServerID, СтрокаПодключения);
                     storages.Обработать(Данные);
                     РезультатВыполнения.РезультатЛогика = true;
	                break;
                case "types_of_order":
                     Server.Данные.types_of_order types_of_order = new Server.Данные.types_of_order(ServerID, СтрокаПодключения);
                     types_of_order.Обработать(Данные);
                     РезультатВыполнения.РезультатЛогика = true;
	                break;
                case "units":
                     Server.Данные.units units = new Server.Данные.units(ServerID, СтрокаПодключения);
                     units.Обработать(Данные);
                     РезультатВыполнения.РезультатЛогика = true;
	                break;
                case "units_of_measurement":
                     Server.Данные.units_of_measurement units_of_measurement = new Server.Данные.units_of_measurement(ServerID, СтрокаПодключения);
                     units_of_measurement.Обработать(Данные);
                     РезультатВыполнения.РезультатЛогика = true;
	                break;
	                    // An unknown name sets only the message; the flag keeps its default of
	                    // false.
	                    default:
		                    РезультатВыполнения.РезультатСтрока = "Нет такой команды";
		                    break;
            }
            return РезультатВыполнения;
        }

        /// <summary>
        /// Only errors raised while parsing become a false result carrying the exception message;
        /// errors raised while saving are not caught here.
        /// </summary>
        public static РезультатВыполнения ОбработатьXMLфайл(string ServerID, byte[] data, string СтрокаПодключения)
        {
            Server.XML.Orders o = null;
        try
          {
            
            o = XML.Orders.Загрузить(data);
        }
        catch (Exception ex)
        {
            return new РезультатВыполнения() { РезультатЛогика = false, РезультатСтрока = ex.Message };
        }
            // The parsed document is saved under the caller's ServerID.
            return СохранитьДокументыВMSSQL(ServerID, o, СтрокаПодключения);
        }

        /// <summary>
        /// Writes order statuses and accepted order lines over a single connection with a single
        /// reused command, and runs no transaction, so a failure partway leaves the rows already
        /// written in place. If both lists are null, the result comes back with the flag false and
        /// no message.
        /// </summary>
        public static РезультатВыполнения СохранитьДокументыВMSSQL(string ServerID, Server.XML.Orders O1, string СтрокаПодключения)
        {
            РезультатВыполнения РезультатВыполнения = new РезультатВыполнения();
            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(СтрокаПодключения))
            {
                connection.Open();
                // The one command object is reused for every statement below, which is why its
                // parameters are cleared, and its CommandType set, before each batch.
                System.Data.SqlClient.SqlCommand sqlCommand = connection.CreateCommand();
                if (O1.OrderStatuses != null)
                {
                    // Inserts one status row per incoming status. The server supplies the new id
                    // and the Updated time, the row starts as not deleted, and the order ID is
                    // stored as OwnerId.
                    sqlCommand.CommandText = @"INSERT INTO [OrderStatus]
                                                   ([id]
                                                   ,[StatusDate]
                                                   ,[Distributor]
                                                   ,[Status]
                                                   ,[Comment]
                                                   ,[Updated]
                                                   ,[Deleted]
                                                   ,[OwnerId])
                                             VALUES
                                                   (NewId()
                                                   ,@StatusDate
                                                   ,@Distributor
                                                   ,@Status
                                                   ,@Comment
                                                   ,GETDATE()
                                                   ,0
                                                   ,@OwnerId)";
                    sqlCommand.CommandType = System.Data.CommandType.Text;

                    foreach (Server.XML.OrderStatus Item in O1.OrderStatuses)
                    {
                        // Clearing is needed because the same command runs once per item; without
                        // it, the second Add of "StatusDate" would duplicate the parameter.
                        sqlCommand.Parameters.Clear();
                        // Convert.ToDateTime parses with the current culture, and a value it
                        // cannot parse throws out of this method.
                        sqlCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("StatusDate", Convert.ToDateTime(Item.DateOfStatus)));
                        // The distributor column takes the calling server's ID, not a value from
                        // the XML.
                        sqlCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("Distributor", ServerID));
                        sqlCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("Status", Item.Status));
                        sqlCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("Comment", Item.Comment));
                        sqlCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("OwnerId", Item.ID));
                        sqlCommand.ExecuteNonQuery();
                    }
                    // The flag is set even when the status list is empty.
                    РезультатВыполнения.РезультатЛогика = true;
                }

                if (O1.OrdersList != null)
                {
                    foreach (Server.XML.XMLOrder Item in O1.OrdersList)
                    {
                        // Orders that have no table or no accepted-lines list are skipped and
                        // leave the flag unchanged.
                        if ((Item.OrdersTable != null) && (Item.OrdersTable.StringsAccept != null))
                        {
                            // Mode and text are set on each order because the previous order's
                            // cleanup leaves the command in Text mode.
                            sqlCommand.CommandType = System.Data.CommandType.StoredProcedure;
                            sqlCommand.CommandText = "Update_OrderStringAccept";

                            // Calls the stored procedure once for each accepted line of this
                            // order, passing the line ID, the owning order ID and the numeric
                            // fields converted to double.
                            foreach (Server.XML.OrderString aStringAccept in Item.OrdersTable.StringsAccept)
                            {
                                sqlCommand.Parameters.Clear();
                                sqlCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("id", aStringAccept.ID));
                                sqlCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("OwnerId", Item.ID));
                                sqlCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("Distributor", aStringAccept.Distributor));
                                sqlCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("Item", aStringAccept.Item));
                                sqlCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("Cost", Convert.ToDouble(aStringAccept.Cost)));
                                sqlCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("Quantity", Convert.ToDouble(aStringAccept.Quantity)));
                                sqlCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("Amount", Convert.ToDouble(aStringAccept.Amount)));
                                sqlCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("Discount", Convert.ToDouble(aStringAccept.Discount)));
                                sqlCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("Total", Convert.ToDouble(aStringAccept.Total)));
                                sqlCommand.ExecuteNonQuery();
                            }

                            sqlCommand.CommandType = System.Data.CommandType.Text;
                            // After the upserts, marks as deleted every line of this order whose
                            // Processing is still 0. This must run before the reset below; in the
                            // other order, every line of the order would have Processing = 0 and
                            // all of them would be deleted.
                            sqlCommand.CommandText = "Update OrderStringAccept Set Deleted = 1, Updated = GetDate() Where Processing = 0 AND OwnerId = @OwnerId";
                            sqlCommand.Parameters.Clear();
                            sqlCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("OwnerId", Item.ID));
                            sqlCommand.ExecuteNonQuery();

                            // Resets Processing from 1 to 0 for this order. It reuses the @OwnerId
                            // parameter added just above, so the parameters are deliberately not
                            // cleared between the two updates.
                            sqlCommand.CommandText = "Update OrderStringAccept Set Processing = 0 Where Processing = 1 AND OwnerId = @OwnerId";
                            sqlCommand.ExecuteNonQuery();

                            // The flag becomes true if at least one order had accepted lines; it
                            // is never set back to false.
                            РезультатВыполнения.РезультатЛогика = true;
                        }
                    }
                }
                connection.Close();
            }
            return РезультатВыполнения;
        }

        /// <summary>
        /// Entry point: the result starts as false with a "handler not found" message, and that
        /// result is returned unchanged when the name matches no known type.
        /// </summary>
        public static РезультатВыполнения ОбработатьФайл(string ИмяФайла, byte[] Данные, string ServerID, string СтрокаПодключения)
        {
            РезультатВыполнения РезультатВыполнения = new РезультатВыполнения();
            РезультатВыполнения.РезультатЛогика = false;
            РезультатВыполнения.РезультатСтрока = "не найден обработчик для файла";

            // Reads the last three characters, so "a.txt" gives "txt" and "a.txt_" gives "xt_". A
            // name shorter than three characters throws ArgumentOutOfRangeException.
            string ТипФайла = ИмяФайла.Substring(ИмяФайла.Length - 3, 3);
            if (ТипФайла == "txt")
            {
                РезультатВыполнения = ОбработатьТекстовыйФайл(ServerID, ИмяФайла, Данные, СтрокаПодключения);
            }
            else if (ТипФайла == "xt_")
            {
                РезультатВыполнения = ОбработатьТекстовыйФайл(ServerID, ИмяФайла, Данные, СтрокаПодключения);
            }
            else if ((ТипФайла == "xml") || (ТипФайла == "ml_"))
            {
                // The XML path ignores the file name; only the bytes are parsed.
                РезультатВыполнения = ОбработатьXMLфайл(ServerID, Данные, СтрокаПодключения);
            }
            return РезультатВыполнения;
        }
    }
}
