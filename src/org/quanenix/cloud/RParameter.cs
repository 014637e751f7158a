using System.Collections.Generic;

namespace org.quanenix.cloud {
    //Параметр запроса к облаку
    public class RParameter {
        /// <summary>
        /// A null value goes out as "name=" with nothing after it.
        /// </summary>
        public string name;
        public string value;

        public RParameter(string name, string value) {
            this.name = name;
            this.value = value;
        }
    }

    //Список параметров запроса к облаку
    public class ParametersList : List<RParameter> {
    }
}
