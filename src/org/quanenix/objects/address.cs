/*
 * Holds one address record with its own code and name, the code of its client, the address text
 * and an individual price code, all written to JSON under short keys; its table is "addresses".
 */
using Newtonsoft.Json;

namespace org.quanenix.objects {
    public class address : base_object {
        public static string TABLE_NAME = "addresses";
        
        [JsonProperty(PropertyName = "c")]
        public string code;
        [JsonProperty(PropertyName = "n")]
        public string name;


        [JsonProperty(PropertyName = "cc")]
        public string client_code;
        [JsonProperty(PropertyName = "a")]
        public string address_text;
        [JsonProperty(PropertyName = "ip")]
        public string individual_price_code;

        public override string getTableName() {
            return TABLE_NAME;
        }

    }
}
