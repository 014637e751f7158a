using System.Net;

namespace org.quanenix.cloud {
    //Ответ облака на запрос
    public class ResultQuery {
        //true, если облако ответило 200
        public bool result;
        /// <summary>
        /// Stays at its default, with data null, when no HTTP response was received.
        /// </summary>
        public HttpStatusCode code;
        //Тело ответа
        public byte[] data;
    }
}
