/*
 * Holds a session reply with a server time under "t" and a session string under "s". It does not
 * derive from base_object, so it has its own static parser that returns a new session.
 */
using System;

namespace org.quanenix.objects {

    [Serializable]
    public class session {

        [Newtonsoft.Json.JsonProperty(PropertyName = "t")]
        public long serverTime { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "s")]
        public string Session { get; set; }
        //Метод восстановления объекта из строки json
        public static session getObjectFromJson(string s) {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<session>(s);
        }
    }
}
