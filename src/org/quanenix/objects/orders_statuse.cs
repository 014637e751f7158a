/*
 * Holds one status entry of an order: its own code, the order code under "o", a status code, a
 * comment under "co" and a status date stored as a long; its table is "orders_statuses".
 */
using Newtonsoft.Json;

namespace org.quanenix.objects {
    public class orders_statuse : base_object {
        public static string TABLE_NAME = "orders_statuses";

        [JsonProperty(PropertyName = "c")]
        public string code;
        [JsonProperty(PropertyName = "o")]
        public string order_code;
        [JsonProperty(PropertyName = "sc")]
        public string status_code;
        [JsonProperty(PropertyName = "co")]
        public string comment;
        [JsonProperty(PropertyName = "s")]
        public long status_date;

        public override string getTableName() {
            return TABLE_NAME;
        }

    }
}
