/*
 * Holds one stock quantity for a pair of good code and storage code, with the quantity stored as a
 * double under "v"; its table is "goods_stocks".
 */
using Newtonsoft.Json;

namespace org.quanenix.objects {
    public class goods_stocks : base_object {
        public static string TABLE_NAME = "goods_stocks";
        
        [JsonProperty(PropertyName = "gc")]
        public string good_code;
        [JsonProperty(PropertyName = "sc")]
        public string storage_code;
        [JsonProperty(PropertyName = "v")]
        public double value;

        public override string getTableName() {
            return TABLE_NAME;
        }

    }
}
