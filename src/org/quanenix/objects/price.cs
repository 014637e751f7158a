/*
 * Holds a price list record: a code, a name and a visible flag under "v", plus the shared base
 * fields; its table is "prices".
 */
using Newtonsoft.Json;

namespace org.quanenix.objects {
    public class price : base_object {
        public static string TABLE_NAME = "prices";

        [JsonProperty(PropertyName = "c")]
        public string code;
        [JsonProperty(PropertyName = "n")]
        public string name;
        [JsonProperty(PropertyName = "v")]
        public bool visible;

        public override string getTableName() {
            return TABLE_NAME;
        }

    }
}
