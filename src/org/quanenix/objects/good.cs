/*
 * Holds a goods record. It has a code and name, codes for its manufacturer, goods group and unit
 * of measurement, and a url, each under a short JSON key; its table is "goods".
 */
using Newtonsoft.Json;

namespace org.quanenix.objects {
    public class good : base_object {
        public static string    TABLE_NAME = "goods";
        
        [JsonProperty(PropertyName = "c")]
        public string code;
        [JsonProperty(PropertyName = "n")]
        public string name;
        [JsonProperty(PropertyName = "mc")]
        public string manufacturer_code;
        [JsonProperty(PropertyName = "gc")]
        public string goods_group_code;
        [JsonProperty(PropertyName = "um")]
        public string units_measurement_code;
        [JsonProperty(PropertyName = "url")]
        public string url;

        public override string getTableName() {
            return TABLE_NAME;
        }

    }
}
