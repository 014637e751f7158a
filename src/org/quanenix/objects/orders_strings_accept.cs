/*
 * Holds an accepted order line. It has the same fields and JSON keys as order_string: order code,
 * code, barcode, good code, and cost, quantity, amount, discount and total as doubles. It is a
 * separate type with its own table, "orders_strings_accept", so accepted lines are stored apart
 * from the order lines themselves.
 */
using Newtonsoft.Json;

namespace org.quanenix.objects {
    public class orders_strings_accept : base_object {
        public static string TABLE_NAME = "orders_strings_accept";

        [JsonProperty(PropertyName = "oc")]
        public string order_code;
        [JsonProperty(PropertyName = "c")]
        public string code;
        [JsonProperty(PropertyName = "bc")]
        public string barcode;
        [JsonProperty(PropertyName = "gc")]
        public string good_code;
        [JsonProperty(PropertyName = "co")]
        public double cost;
        [JsonProperty(PropertyName = "q")]
        public double quantity;
        [JsonProperty(PropertyName = "am")]
        public double amount;
        [JsonProperty(PropertyName = "ds")]
        public double discount;
        [JsonProperty(PropertyName = "tt")]
        public double total;
        

        public override string getTableName() {
            return TABLE_NAME;
        }

    }
}
