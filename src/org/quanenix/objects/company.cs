/*
 * Holds a company record: a code and a name under the keys "c" and "n", plus the shared base
 * fields; its table is "companies".
 */
using Newtonsoft.Json;

namespace org.quanenix.objects {
    public class company : base_object {
        public static string TABLE_NAME = "companies";

        [JsonProperty(PropertyName = "c")]
        public string code;
        [JsonProperty(PropertyName = "n")]
        public string name;

        public override string getTableName() {
            return TABLE_NAME;
        }

    }
}
