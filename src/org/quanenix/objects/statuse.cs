/*
 * Holds a status record: a code and a name, plus the flags is_error under "ie" and is_block under
 * "ib"; its table is "statuses".
 */
using Newtonsoft.Json;

namespace org.quanenix.objects {
    public class statuse : base_object {
        public static string TABLE_NAME = "statuses";

        [JsonProperty(PropertyName = "c")]
        public string code;
        [JsonProperty(PropertyName = "n")]
        public string name;
        [JsonProperty(PropertyName = "ie")]
        public bool    is_error;
        [JsonProperty(PropertyName = "ib")]
        public bool   is_block;

        public override string getTableName() {
            return TABLE_NAME;
        }

    }
}
