/*
 * Describes an order header and its lines, and parses server replies into orders. The header holds
 * client, address, company, storage, price, order type and payment type codes. getOrdersFromJSON
 * reads the "data" array of a wrapper object and copies each short key into a new order by hand.
 * Each element of an order's "tt" array becomes an order_string appended to t. The parser reads
 * the same short keys the attributes declare, except "d", so deleted stays false on parsed orders.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace org.quanenix.objects {

    public class order : base_object {
        public static string TABLE_NAME = "orders";

        /// <summary>
        /// This field has no JsonProperty, so serialization writes it under the key "t".
        /// getOrdersFromJSON fills it from the "tt" array and never sets table.
        /// </summary>
        public List<order_string>   t = new List<order_string>();
        
        [JsonProperty(PropertyName = "c")]
        public string code;
        [JsonProperty(PropertyName = "ui")]
        public string  user_id;
        [JsonProperty(PropertyName = "dd")]
        public long delivery_date;
        [JsonProperty(PropertyName = "cc")]
        public string client_code;
        [JsonProperty(PropertyName = "ac")]
        public string address_code;
        [JsonProperty(PropertyName = "coc")]
        public string company_code;
        [JsonProperty(PropertyName = "sc")]
        public string storage_code;
        [JsonProperty(PropertyName = "pc")]
        public string price_code;
        [JsonProperty(PropertyName = "otc")]
        public string order_type_code;
        [JsonProperty(PropertyName = "ptc")]
        public string payment_type_code;
        [JsonProperty(PropertyName = "key")]
        public string key_order;
        [JsonProperty(PropertyName = "gid")]
        public string gps_id;
        [JsonProperty(PropertyName = "pu")]
        public long price_update;
        [JsonProperty(PropertyName = "a")]
        public bool active;
        /// <summary>
        /// Declared for the "tt" key, the same key the parser reads the lines from.
        /// </summary>
        [JsonProperty(PropertyName = "tt")]
        public Object[] table;
        

        public override string getTableName() {
            return TABLE_NAME;
        }
        /// <summary>
        /// Returns an empty list when "data" is absent. Every key read below must exist on each
        /// order, because a missing key gives a null token and ToString on it throws.
        /// </summary>
        public static List<order> getOrdersFromJSON(string s) {
            List<order> l = new List<order>();
            JObject d = JObject.Parse(s);
            if (d["data"] != null) {
                JObject[] ords = JsonConvert.DeserializeObject<JObject[]>(d["data"].ToString());
                foreach (JObject ord in ords) {
                    order or = new order();
                    // Numbers pass through their string form. For example, "cr": 1700 gives "1700"
                    // and then 1700L, while a non-numeric string throws FormatException.
                    or.created = Convert.ToInt64(ord["cr"].ToString());
                    or.updated = Convert.ToInt64(ord["up"].ToString());
                    or.id = ord["id"].ToString();
                    or.code = ord["c"].ToString();
                    or.user_id = ord["ui"].ToString();
                    or.ws_id = ord["w"].ToString();
                    or.delivery_date = Convert.ToInt64(ord["dd"].ToString());
                    or.client_code = ord["cc"].ToString();
                    or.address_code = ord["ac"].ToString();
                    or.company_code = ord["coc"].ToString();
                    or.storage_code = ord["sc"].ToString();
                    or.price_code = ord["pc"].ToString();
                    or.order_type_code = ord["otc"].ToString();
                    or.payment_type_code = ord["ptc"].ToString();
                    or.key_order = ord["key"].ToString();
                    or.price_update = Convert.ToInt64(ord["pu"].ToString());                       
                    // A JSON true token prints as "True", which Convert.ToBoolean accepts in any
                    // letter case.
                    or.active = Convert.ToBoolean(ord["a"].ToString());

                    //Может быть пустой во всяких тестовых примерах из комманды GETORDERS 
                    Object d3 = ord["tt"];
                    if (d3 != null) {
                        JObject[] ord_strs = JsonConvert.DeserializeObject<JObject[]>(ord["tt"].ToString());
                         // A "tt" set to JSON null still passes the earlier check, but its text is
                         // empty and deserializes to null, which this test catches. An empty array
                         // adds no lines.
                         if (ord_strs!=null && ord_strs.Length>0) {
                            foreach(JObject ord_str in ord_strs) {
                                order_string osc = new order_string();
                                osc.code = ord_str["c"].ToString();
                                osc.order_code = ord_str["oc"].ToString();
                                osc.barcode = ord_str["bc"].ToString();
                                osc.good_code = ord_str["gc"].ToString();
                                // Each line's numbers go through text into double; for example,
                                // "q": 2 becomes 2.0. The line's own "tt" is its total, not the
                                // order's line array.
                                osc.cost = Convert.ToDouble(ord_str["co"].ToString());
                                osc.quantity = Convert.ToDouble(ord_str["q"].ToString());
                                osc.amount = Convert.ToDouble(ord_str["am"].ToString());
                                osc.discount = Convert.ToDouble(ord_str["ds"].ToString());
                                osc.total = Convert.ToDouble(ord_str["tt"].ToString());
                                // Lines are appended in the order they appear in the array.
                                or.t.Add(osc);
                            }
                            
                        }
                    }
                    
                    l.Add(or);
                }
            }
            
            return l;
        }
    }
}
