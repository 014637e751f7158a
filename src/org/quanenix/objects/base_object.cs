/*
 * Abstract base shared by the record types that derive from it. It carries the common id,
 * workspace id, created and updated stamps and deleted flag under short JSON keys. It also
 * converts records to and from JSON with Newtonsoft.Json, so subclasses only add their own fields
 * and return their table name from getTableName.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace org.quanenix.objects {
    public abstract class base_object {
        [JsonProperty(PropertyName = "id")]
        public string       id;
        [JsonProperty(PropertyName = "w")]
        public string       ws_id;
        [JsonProperty(PropertyName = "cr")]
        public long         created;
        [JsonProperty(PropertyName = "up")]
        public long         updated;
        
        [JsonProperty(PropertyName = "d")]
        public bool       deleted;

        public abstract string getTableName();

        //Метод восстановления объекта из строки json
        public base_object getObjectFromJson(string s) {
            // The target type is the runtime type of this instance, so an empty subclass instance
            // serves as a factory; the result is a new object, and this instance is left
            // unchanged.
            return (base_object)JsonConvert.DeserializeObject(s,this.GetType());
        }
        //Метод восстановления списка объектов из JSON строки.
        //Не получается сразу распарсить строку json в объект пришлось делать через промежуточное представление
        
        public List<base_object> getObjectListFromJSON(string s) {
            List<base_object> l = new List<base_object>();
            JObject d = JObject.Parse(s);

            // Expects an object whose "data" member is an array, read as an array of this
            // instance's runtime type: called on a client, it yields a client[] that array
            // covariance lets the code cast to base_object[].
            base_object[] obj_arr = (base_object[])JsonConvert.DeserializeObject(d["data"].ToString(), this.GetType().MakeArrayType());
            foreach(base_object obj in obj_arr) {
                l.Add(obj);
            }
            return l;
        }
        
        public string toJSONString() {
            return JsonConvert.SerializeObject(this);
        }
        /// <summary>
        /// Serializes the whole list as one JSON array, each element by its own runtime type and
        /// JSON attributes.
        /// </summary>
        public static string toJSONArrayList(List<object> lo) {
            return JsonConvert.SerializeObject(lo);
        }

    }
}
