/*
 * Holds one price value for a pair of good code and price code, with the value stored as a double
 * under "v"; its table is "goods_prices".
 */
using Newtonsoft.Json;

namespace org.quanenix.objects {
    public class goods_price : base_object {
        public static string TABLE_NAME = "goods_prices";
        
        [JsonProperty(PropertyName = "gc")]
        public string good_code;
        [JsonProperty(PropertyName = "pc")]
        public string price_code;
        [JsonProperty(PropertyName = "v")]
        public double value;

        public override string getTableName() {
            return TABLE_NAME;
        }

    }
}
