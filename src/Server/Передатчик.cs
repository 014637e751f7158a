/*
 * Writes to one connected peer over a NetworkStream. Text goes out as lines in the platform
 * default encoding, a file is preceded by its length as a line, and byte arrays or packets are
 * sent raw in 1024-byte blocks. Each send reports whether the whole payload was written, and the
 * socket's Connected state is checked to stop a block loop early.
 */
using System.Net.Sockets;
using Server;

namespace Server
{
    class Передатчик
    {
        NetworkStream ns;
        /// <summary>
        /// The socket behind ns, queried for Connected between blocks.
        /// </summary>
        System.Net.Sockets.Socket s1;
        public Передатчик(NetworkStream ns, System.Net.Sockets.Socket _s1)
        {
            this.ns = ns;
            this.s1 = _s1;
        }

        public bool ПередатьЦелоеЧисло(int i)
        {
            return ПередатьСтроку(i.ToString());
        }

        /// <summary>
        /// Appends a newline only when the string contains none, so text with an embedded newline
        /// is sent without a trailing one. Write or flush failures return false instead of
        /// throwing.
        /// </summary>
        public bool ПередатьСтроку(string Строка)
        {
            if (Строка.IndexOf(System.Environment.NewLine) < 0)
                Строка = Строка + System.Environment.NewLine;

            bool r = false;
            byte[] d = System.Text.Encoding.Default.GetBytes(Строка);

            try
            {
                this.ns.Write(d, 0, d.Length);
                this.ns.Flush();
                r = true;
            }
            catch
            {
                r = false;
            }



            return r;
        }

        /// <summary>
        /// Sends the file size as a text line, then the raw bytes in reads of up to 1024. Example:
        /// a 2500-byte file goes as "2500" followed by 1024, 1024 and 452 bytes. It returns true
        /// only when at least the announced count was written; a disconnect ends the loop early,
        /// and stream errors propagate.
        /// </summary>
        internal bool ПередатьФайл(string ИмяФайла)
        {
            bool r = false;
            System.IO.FileInfo file = new System.IO.FileInfo(ИмяФайла);
            long ВсегоБайт = file.Length;

            this.ПередатьСтроку(ВсегоБайт.ToString());


            int РазмерПакета = 1024;

            byte[] d = new byte[РазмерПакета];

            long ПереданоБайт = 0;
            using (System.IO.FileStream fs = new System.IO.FileStream(ИмяФайла, System.IO.FileMode.Open))
            {
                while (ПереданоБайт < ВсегоБайт && this.s1.Connected)
                {
                    int прочитано = fs.Read(d, 0, РазмерПакета);

                    if (прочитано > -1)
                    {
                        ПереданоБайт = ПереданоБайт + прочитано;
                        this.ns.Write(d, 0, прочитано);
                    }
                }

                fs.Close();
            }
            this.ns.Flush();



            if (ВсегоБайт <= ПереданоБайт)
            {
                r = true;
            }

            return r;
        }

        /// <summary>
        /// Sends the array with no length prefix. The block shrinks to the remainder at the end, so
        /// 2500 bytes go as 1024, 1024 and 452. A dropped connection is logged and stops the loop,
        /// so the result is false.
        /// </summary>
        internal bool ПередатьМассивБайт(byte[] Массив)
        {
            bool r = false;
            long ВсегоБайт = Массив.Length;
            int РазмерБлока = 1024;
            long ПереданоБайт = 0;
            long ОсталосьКПередаче = 0;
            int ПлохихПопыток=1000;
            int ПлохихПопытокСчетчик = 0;
            while (ПереданоБайт < ВсегоБайт)
            {
                if (!s1.Connected) {

                    LOG.NEW(1, "Отправка пакета", "", "Server", "", true, false, "Разрыв подключения", "");
                    break;                
                }

                ОсталосьКПередаче = ВсегоБайт - ПереданоБайт;

                if ( ОсталосьКПередаче < РазмерБлока)
                {
                    РазмерБлока = (int) ОсталосьКПередаче;
                }

                byte[] tmpArray = new byte[РазмерБлока];
 
                for (int i = 0; i < РазмерБлока; i++)
                {
                    tmpArray[i] = Массив[i + ПереданоБайт];
                }

                if (РазмерБлока > 0)
                {
                    this.ns.Write(tmpArray, 0, РазмерБлока);
                    ПереданоБайт = ПереданоБайт + РазмерБлока;
                }
                else
                {
                    ПлохихПопытокСчетчик++;
                }

                if (ПлохихПопытокСчетчик > ПлохихПопыток)
                {
                    LOG.NEW(1, "Отправка пакета", "", "Server", "", true, false, "Превышено максимальное количество пустых передач", "");
                    s1.Close();
                    break;
                }
            }




            this.ns.Flush();
            r = ПереданоБайт >= ВсегоБайт;

            return r;
        }

        /// <summary>
        /// Sends the packet's bytes through ПередатьМассивБайт without adding any framing of its
        /// own.
        /// </summary>
        public bool ПередатьПакет(Пакет пакет)
        {
            return this.ПередатьМассивБайт(пакет.GetBytes());
        }
    }
}
