/*
 * Reads from one client socket through its NetworkStream: newline-terminated text, integers, whole
 * files of known length, fixed-length byte blocks and framed packets. ПолучитьПакет reads a
 * 160-byte header with ПолучитьМассивБайт, takes text fields from fixed offsets, then reads the
 * announced number of data bytes and unpacks them when flagged. Every reader loops only while the
 * socket reports Connected, and all of them consume the same stream in sequence, so calls have to
 * match the order in which the peer writes.
 */
using System;
using System.Net.Sockets;
namespace ServerService
{
    class Приемник
    {
        public static Object Блокировка = new Object();
        NetworkStream ns;
        Socket s1;
        public Приемник(NetworkStream ns, Socket _s1)
        {
            this.ns = ns;
            this.s1 = _s1;
        }
        /// <summary>
        /// Returns 0 when the line is empty or is not a valid Int32, so a real 0 and a read failure
        /// look the same.
        /// </summary>
        public Int32 ПолучитьЦелоеЧисло()
        {
            String Строка = ПолучитьСтроку();
            Int32 st = 0;
            try
            {
                st = Int32.Parse(Строка);
            }
            catch
            {

            }
            return st;
        }
        public String ПолучитьСтроку()
        {
            String Строка = "";
            Int32 ПрочитаноРезультат;
            int ЕдиничныйРазмер = 1;
            // Reads one byte at a time so that no bytes past the line ending are taken from the
            // stream; they stay there for the next read.
            Byte[] data = new Byte[ЕдиничныйРазмер];
            System.IO.MemoryStream Байты = new System.IO.MemoryStream();
            Boolean Цикл = true;
            {
                try
                {
                    while (Цикл && s1.Connected)
                    {
                        ПрочитаноРезультат = ns.Read(data, 0, data.Length);
                        // Zero bytes means the peer closed the stream, so the partial text is
                        // dropped and "" is returned; an exception also gives "".
                        if (ПрочитаноРезультат == 0)
                        {
                            Строка = "";
                            break;
                        }
                        Байты.Write(data, 0, ПрочитаноРезультат);
                        // The collected bytes are decoded again after each byte until
                        // Environment.NewLine appears, and the terminator is then removed; e.g.
                        // "42" followed by the newline gives "42".
                        Строка = System.Text.Encoding.Default.GetString(Байты.ToArray());
                        if (Строка.IndexOf(Environment.NewLine) >= 0)
                        {
                            Строка = Строка.Replace(Environment.NewLine, "");
                            Цикл = false;
                        }
                    }
                }
                catch
                {
                    Строка = "";
                }
            }
            return Строка;
        }
        internal bool ПолучитьФайл(String КаталогФайла, String ИмяФайла, Int32 РазмерФайла)
        {
            Boolean Результат = false;
            // The concatenation expects КаталогФайла to end with a separator. Data goes to the
            // name with "_" in front and is moved to the final name only after all РазмерФайла
            // bytes have arrived, so the final name never holds a partial file.
            String ПолноеИмяВременногоФайла = КаталогФайла + "_" + ИмяФайла;
            String ПолноеИмяИтогового = КаталогФайла + ИмяФайла;
            try
            {
                if (System.IO.File.Exists(ПолноеИмяВременногоФайла))
                {
                    System.IO.File.Delete(ПолноеИмяВременногоФайла);
                }
            }
            catch
            {

            }
            System.IO.FileStream ВременныйФайл = null;
            try
            {
                ВременныйФайл = new System.IO.FileStream(ПолноеИмяВременногоФайла, System.IO.FileMode.Create);
                Int32 ЕдиничныйРазмер = 1024;
                Byte[] data = new Byte[ЕдиничныйРазмер];
                Boolean Цикл = true;
                Int32 СуммаПринятыхБайт = 0;
                while (Цикл && s1.Connected)
                {
                    // Each read is capped at the remaining count so that no bytes past the file
                    // are consumed; e.g. 2500 bytes arrive as at most 1024, 1024 and 452. With
                    // РазмерФайла 0 the first Read asks for 0 bytes, the loop ends, and an empty
                    // file is published.
                    Int32 ПолученоБайт = ns.Read(data, 0, Math.Min(data.Length, РазмерФайла - СуммаПринятыхБайт));
                    if (ПолученоБайт == 0)
                    {
                        break;
                    }
                    ВременныйФайл.Write(data, 0, ПолученоБайт);
                    СуммаПринятыхБайт = СуммаПринятыхБайт + ПолученоБайт;
                    if (СуммаПринятыхБайт >= РазмерФайла)
                    {
                        Цикл = false;
                    }
                }
                // If the stream closes early, the result is false and the temporary file stays in
                // place.
                Результат = СуммаПринятыхБайт >= РазмерФайла;

            }
            finally
            {
                try
                {
                    ВременныйФайл.Flush();
                    ВременныйФайл.Close();
                }
                catch
                {
                    // A failed flush or close marks the transfer as failed, so the file is not
                    // moved.
                    Результат = false;
                }
            }
            if (Результат)
            {
                // Any existing final file is replaced, since File.Move throws when the target
                // exists.
                if (System.IO.File.Exists(ПолноеИмяИтогового))
                {
                    System.IO.File.Delete(ПолноеИмяИтогового);
                }
                System.IO.File.Move(ПолноеИмяВременногоФайла, ПолноеИмяИтогового);
            }
            return Результат;
        }
        /// <summary>
        /// Fills the whole array the caller supplies; its length is the number of bytes to read. It
        /// returns true only when every byte has arrived.
        /// </summary>
        internal bool ПолучитьМассивБайт(Byte[] Данные)
        {
            Boolean Результат = false;
            Int32 РазмерДанных = Данные.Length;
            Int32 ЕдиничныйРазмер = 1024;
            Byte[] data = new Byte[ЕдиничныйРазмер];
            Boolean Цикл = true;
            Int32 СуммаПринятыхБайт = 0;
            int пустых_получено = 0;
            while (Цикл && s1.Connected)
            {
                int Разница = РазмерДанных - СуммаПринятыхБайт;
                if (Разница == 0) {
                    break;
                }
                // The last chunk shrinks the buffer to the remaining count so Read cannot take
                // bytes that belong to the next message; e.g. a 3000-byte block, when each Read is
                // full, is read as 1024, 1024 and 952.
                if (ЕдиничныйРазмер > Разница)
                {
                    ЕдиничныйРазмер = Разница;
                    data = new byte[ЕдиничныйРазмер];
                }
                // Exceptions from Read are swallowed, and the loop tries again as long as the
                // socket reports Connected.
                try
                {
                    Int32 ПолученоБайт = ns.Read(data, 0, ЕдиничныйРазмер);
                    // Bytes are copied to Данные at the running offset, so short reads still fill
                    // the array in order.
                    for (int i = 0; i < ПолученоБайт; i++)
                    {
                        Данные[СуммаПринятыхБайт] = data[i];
                        СуммаПринятыхБайт++;
                    }
                    if (ПолученоБайт == 0)
                    {
                        пустых_получено++;
                    }
                    else
                    {
                        пустых_получено = 0;
                    }
                    // After more than 100 zero-byte reads in a row the socket is closed and false
                    // is returned; any non-empty read resets the count.
                    if (пустых_получено > 100)
                    {
                        Server.LOG.NEW(1, "Получение пакета", "", "Server", "", true, false, "Превышено максимальное количество пустых приемов", "");
                        try
                        {
                            s1.Close();
                        }
                        catch
                        {
                        }
                        break;
                    }
                    if (СуммаПринятыхБайт >= РазмерДанных)
                    {
                        Цикл = false;
                        Результат = true;
                    }
                }
                catch
                {
                }
            }
            return Результат;
        }
        internal Server.Пакет ПолучитьПакет()
        {
            Server.Пакет Результат = new Server.Пакет();

            // вычисляем количество байт обслуживающей инфы...
            Int32 size = 160;

            // The header holds ID (32 bytes), Session (47), packed flag (1), command ID (48) and
            // data length (32), 160 bytes in total.
            Byte[] РезультатБайты = new Byte[size];
            if (ПолучитьМассивБайт(РезультатБайты))
            {

                // делаем массив байт т.е. получаем флаги(байты) информации о пакете
                String st = "";
                int Позиция = 0;
                // Each byte becomes one char, zero bytes are skipped, and the result is trimmed,
                // so both NUL and space padding are removed.
                for (int i = 0; i < 32; i++)
                {
                    if (РезультатБайты[Позиция] != 0)
                        st = st + Convert.ToString((Char)РезультатБайты[Позиция]);
                    Позиция++;
                }
                Результат.ID = st.Trim();
                st = "";
                for (int i = 0; i < 47; i++)
                {
                    if (РезультатБайты[Позиция] != 0)
                        st = st + Convert.ToString((Char)РезультатБайты[Позиция]);
                    Позиция++;
                }
                Результат.Session = st.Trim();
                st = "";
                for (int i = 0; i < 1; i++)
                {
                    if (РезультатБайты[Позиция] != 0)
                        st = st + Convert.ToString((Char)РезультатБайты[Позиция]);
                    Позиция++;
                }
                // The flag is one byte, and the packet counts as packed when it is '1'.
                Результат.Упаковано = st.Contains("1");
                st = "";
                for (int i = 0; i < 48; i++)
                {
                    if (РезультатБайты[Позиция] > 0)
                        st = st + Convert.ToString((Char)РезультатБайты[Позиция]);
                    Позиция++;
                }
                Результат.IDКоманды = st.Trim();

                // Получаем размер данных
                st = "";
                for (int i = 0; i < 32; i++)
                {
                    if (РезультатБайты[Позиция] > 0)
                        st = st + Convert.ToString((Char)РезультатБайты[Позиция]);
                    Позиция++;
                }
                int ПолучаемоеЧисло = 0;
                try
                {
                    // The length is decimal text, e.g. "1500" makes the next step read 1500 bytes.
                    // If it is empty or unparseable it becomes 0, no data is read, data stays
                    // unset, and ДанныеЗагружены stays true.
                    ПолучаемоеЧисло = Convert.ToInt32(st);
                }
                catch { }
                Результат.ДанныеЗагружены = true;
                if (ПолучаемоеЧисло > 0)
                {
                    Результат.data = new Byte[ПолучаемоеЧисло];
                    Результат.ДанныеЗагружены = ПолучитьМассивБайт(Результат.data);
                }
                if (Результат.ДанныеЗагружены && Результат.Упаковано)
                {
                    // Unpacking runs only when all the data bytes have arrived and the packed flag
                    // is set.
                    Результат.Распаковать();
                }
            }
            // A PAUSE packet is discarded and the next packet is read recursively, so the caller
            // is not handed a PAUSE packet; each PAUSE in a row adds a call frame.
            if (
                (Результат.ID != null) &&
                Результат.ID.Equals("PAUSE")
                )
            {
                return ПолучитьПакет();
            }
            else
            {
                return Результат;
            }
        }
    }
}
