/*
 * Holds a group with a name and four flags, admin, public, block and manager, under the keys "ia",
 * "ip", "ib" and "im"; its table is "groups".
 */
using Newtonsoft.Json;

namespace org.quanenix.objects {
    public class group : base_object {
        public static string TABLE_NAME = "groups";
        
        [JsonProperty(PropertyName = "n")]
        public string name;
        [JsonProperty(PropertyName = "ia")]
        public bool is_admin;
        [JsonProperty(PropertyName = "ip")]
        public bool is_public;
        [JsonProperty(PropertyName = "ib")]
        public bool is_block;
        [JsonProperty(PropertyName = "im")]
        public bool is_manager;


        public override string getTableName() {
            return TABLE_NAME;
        }

    }
}
