/*
 * Holds a workspace with a user id and a name. Here "c" carries the confirmation_required flag as
 * a bool, unlike the types that use "c" for a code string.
 */
using Newtonsoft.Json;

namespace org.quanenix.objects {
    public class workspace : base_object {
        public static string TABLE_NAME = "workspaces";
        
        [JsonProperty(PropertyName = "u")]
        public string user_id;
        [JsonProperty(PropertyName = "n")]
        public string name;
        [JsonProperty(PropertyName = "c")]
        public bool confirmation_required;


        public override string getTableName() {
            return TABLE_NAME;
        }

    }
}
