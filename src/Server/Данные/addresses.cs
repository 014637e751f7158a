/*
 * Client addresses use the companies pipeline for the "addresses" table with three extra fields:
 * Client, Address and IndividualPrice. In an exchange row these fields follow id and Name in that
 * order, and they become parameters of Update_addresses. The static getList and SendToCloud hide
 * the base versions, so uploads carry address objects under address.TABLE_NAME.
 */
using System;
using org.quanenix.objects;
using System.Collections.Generic;
using org.quanenix.cloud;

namespace Server.Данные
{
    /// <summary>
    /// Адреса клиентов (id;Name;Client;Address;IndividualPrice): обработка та же, что у компаний
    /// </summary>
    class addresses : companies
    {
        public addresses(string DistributorID, string ConnectionString) : base(DistributorID, ConnectionString)
        {
            НаименованиеТаблицы = "addresses";
            ДополнительныеПоля = new[] { "Client", "Address", "IndividualPrice" };
        }

        public addresses() : this(null, null)
        {
        }

        internal static new List<Object> getList(string ws_id, string НаименованиеТаблицы)
        {
            // The shared reader puts the five base columns first, so the three extra columns read
            // here are at indexes 5, 6 and 7.
            return getList(ws_id, НаименованиеТаблицы, ",t1.[Client],t1.[Address],t1.[IndividualPrice]", rdr => new address()
            {
                code = rdr.GetString(0),
                name = rdr.GetString(1),
                deleted = Convert.ToBoolean(rdr.GetValue(3)),
                client_code = Convert.ToString(rdr.GetValue(5)),
                address_text = Convert.ToString(rdr.GetValue(6)),
                individual_price_code = Convert.ToString(rdr.GetValue(7))
            });
        }

        internal static new void SendToCloud(String COMMAND_RELOAD, String _session, string CloudServer, string url_upload, string ws_id)
        {
            String json = base_object.toJSONArrayList(getList(ws_id, address.TABLE_NAME));

            DataSender dataSender = new DataSender(address.TABLE_NAME, json, COMMAND_RELOAD, _session, CloudServer, url_upload, ws_id);
            dataSender.StartAs();
        }
    }
}
