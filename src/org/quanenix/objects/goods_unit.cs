/*
 * Holds a unit of a good: a code, a unit name code, a barcode, a rate stored as a double and the
 * good's code, each under a short JSON key; its table is "goods_units".
 */
using Newtonsoft.Json;

namespace org.quanenix.objects {
    public class goods_unit : base_object {
        public static string TABLE_NAME = "goods_units";
        
        [JsonProperty(PropertyName = "c")]
        public string code;
        [JsonProperty(PropertyName = "gu")]
        public string goods_units_name_code;
        [JsonProperty(PropertyName = "bc")]
        public string barcode;
        [JsonProperty(PropertyName = "r")]
        public double rate;
        [JsonProperty(PropertyName = "gc")]
        public string good_code;

        public override string getTableName() {
            return TABLE_NAME;
        }

    }
}
