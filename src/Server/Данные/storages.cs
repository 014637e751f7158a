/*
 * Warehouses reuse the companies processing for the "storages" table with no extra fields, so
 * exchange rows carry only id and Name. The hiding static getList and SendToCloud produce storage
 * objects and upload them under storage.TABLE_NAME.
 */
using System;
using org.quanenix.objects;
using System.Collections.Generic;
using org.quanenix.cloud;

namespace Server.Данные
{
    /// <summary>
    /// Склады (id;Name): обработка та же, что у компаний
    /// </summary>
    class storages : companies
    {
        public storages(string DistributorID, string ConnectionString) : base(DistributorID, ConnectionString)
        {
            // This overrides the "companies" value set by the field initializer, so the temp
            // table, Update_storages and the exchange filter all use "storages".
            НаименованиеТаблицы = "storages";
        }

        public storages() : this(null, null)
        {
        }

        internal static new List<Object> getList(string ws_id, string НаименованиеТаблицы)
        {
            return getList(ws_id, НаименованиеТаблицы, "", rdr => new storage() { code = rdr.GetString(0), name = rdr.GetString(1) });
        }

        internal static new void SendToCloud(String COMMAND_RELOAD, String _session, string CloudServer, string url_upload, string ws_id)
        {
            String json = base_object.toJSONArrayList(getList(ws_id, storage.TABLE_NAME));

            DataSender dataSender = new DataSender(storage.TABLE_NAME, json, COMMAND_RELOAD, _session, CloudServer, url_upload, ws_id);
            dataSender.StartAs();
        }
    }
}
