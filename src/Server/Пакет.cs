/*
 * Holds one exchange message (ID, session, command ID, payload and a compressed flag) and
 * serializes it as a fixed header followed by the payload bytes. GetBytes lays out a 32-byte ID, a
 * 47-byte session, one flag byte, a 48-byte command ID and a 32-byte decimal length, each
 * zero-padded by ПолучитьСтрокуМассивом, then the data. Упаковать and Распаковать gzip or ungzip
 * the payload in place and keep Упаковано in step, so they must run before GetBytes for the flag
 * byte to match the data.
 */
using System;
using System.Text;

namespace Server
{
    public class Пакет
    {
        public string ID;
        public string Session = "";
        public string IDКоманды = "";
        public byte[] data;
        public Boolean ДанныеЗагружены;
        public Boolean Упаковано;

        /// <summary>
        /// Copies each char as its low byte, so only single-byte characters survive unchanged, then
        /// zero-fills up to the requested size. A string longer than РазмерМассива runs past the
        /// array and throws, and a null string throws on ToCharArray.
        /// </summary>
        private byte[] ПолучитьСтрокуМассивом(String Строка, int РазмерМассива)
        {            
            char[] СтрокаМассив = Строка.ToCharArray();
            byte[] Результат = new byte[РазмерМассива];
            for (int i = 0; i < СтрокаМассив.Length; i++)
            {
                Результат[i] = (byte)СтрокаМассив[i];
            }
            for (int i = СтрокаМассив.Length; i < РазмерМассива; i++)
            {
                Результат[i] = 0;
            }
            return Результат;
        }

        /// <summary>
        /// ID has no default and must be set before calling; Session and IDКоманды default to empty
        /// and become all-zero fields.
        /// </summary>
        internal Byte[] GetBytes()
        {
            Byte[] IDМассив = ПолучитьСтрокуМассивом(ID, 32);            

            int РазмерМассива = 0;
            if (data != null)
                РазмерМассива = data.Length;
            Byte[] SessionМассив = ПолучитьСтрокуМассивом(Session, 47);
            Byte[] IDКомандыМассив = ПолучитьСтрокуМассивом(IDКоманды, 48);
            // The length is written as decimal text: a 1234-byte payload becomes the characters 1,
            // 2, 3, 4 followed by 28 zero bytes.
            Byte[] РазмерДанныхМассив = ПолучитьСтрокуМассивом(РазмерМассива.ToString(), 32);
            
            // The header is 32 + 47 + 1 + 48 + 32 = 160 bytes, so a 1234-byte payload gives a
            // 1394-byte packet.
            Int32 РазмерПакета = IDМассив.Length + SessionМассив.Length + 1+ IDКомандыМассив.Length + РазмерДанныхМассив.Length + РазмерМассива;
            Byte[] bПакет = new Byte[РазмерПакета];
            Int32 j = 0;

            for (int i = 0; i < 32; i++)
            {
                bПакет[j] = IDМассив[i];
                j++;
            }

            for (int i = 0; i < 47; i++)
            {
                bПакет[j] = SessionМассив[i];
                j++;
            }

            for (int i = 0; i < 1; i++)
            {
                // The flag byte is the character '1' when the payload is compressed and zero
                // otherwise.
                if (Упаковано == true)
                {
                    bПакет[j] = ПолучитьСтрокуМассивом("1", 1)[i];
                }
                else
                {
                    bПакет[j] = ПолучитьСтрокуМассивом("", 1)[i];
                }
                j++;
            }

            for (int i = 0; i < 48; i++)
            {
                bПакет[j] = IDКомандыМассив[i];
                j++;
            }
            
          
            for (int i = 0; i < 32; i++)
            {
                bПакет[j] = РазмерДанныхМассив[i];
                j++;
            }

            for (int i = 0; i < РазмерМассива; i++)
            {
                bПакет[j] = data[i];
                j++;
            }

            return bПакет;
        }

        /// <summary>
        /// Decodes as UTF-8 with no null check, so data must be set before calling.
        /// </summary>
        public String ПолучитьДанныеВВидеСтроки()
        {
            return System.Text.Encoding.UTF8.GetString(data);
        }
        /// <summary>
        /// Uses the same default encoding as УпаковатьСтрокуВМассив, so the two round-trip text; an
        /// unset payload reads as an empty string.
        /// </summary>
        public String ПолучитьДанныеВВидеСтрокиW()
        {
            if (data == null)
                return "";
            return System.Text.Encoding.Default.GetString(data);
        }  
        
        public void УпаковатьСтрокуВМассив(String Строка)
        {
            if (Строка == null)
                Строка = "";
            data = System.Text.Encoding.Default.GetBytes(Строка);
        }

        internal void Упаковать()
        {            
            // Compresses the current payload, so data must not be null; the flag is set only after
            // compression succeeds.
            data = Compress(data);

            Упаковано = true;
        }

        public static byte[] Compress(byte[] raw)
        {
            using (System.IO.MemoryStream memory = new System.IO.MemoryStream())
            {
                // leaveOpen is true so memory survives disposing gzip; disposing flushes the gzip
                // trailer, which is why ToArray runs only after the inner using block ends.
                using (System.IO.Compression.GZipStream gzip = new System.IO.Compression.GZipStream(memory, System.IO.Compression.CompressionMode.Compress, true))
                {
                      gzip.Write(raw, 0, raw.Length);
                }
                return memory.ToArray();
            }
        }

        public static byte[] Decompress(byte[] bSource)
        {            
            try
            {
                using (System.IO.MemoryStream msSource = new System.IO.MemoryStream(bSource))
                {
                    using (System.IO.Compression.GZipStream sr = new System.IO.Compression.GZipStream(msSource, System.IO.Compression.CompressionMode.Decompress))
                    {
                       //
                       // Read decompressed bytes from gzip stream in 4kb blocks.
                       // ... Then write those bytes into a memory stream that we can reuse.
                       // ... Then convert that memory stream to a byte array and return it.
                       //
                       using (System.IO.MemoryStream mReturn = new System.IO.MemoryStream())
                       {
                         byte[] bTemp = new byte[4096];
                         int read;
                         do
                         {
                           read = sr.Read(bTemp, 0, bTemp.Length);
                           if (read > 0)
                           {
                             mReturn.Write(bTemp, 0, read);
                           }
                         }
                         while (read > 0);

                         return mReturn.ToArray();
                       }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as input that is not gzip data, surfaces as one generic
                // exception with the original kept as InnerException.
                throw new Exception("Error decompressing byte array", ex);
            }
        }

        internal void Распаковать()
        {            
            // Clearing the flag only after a successful decompress keeps GetBytes from marking
            // plain data as compressed.
            data = Decompress(data);
            Упаковано = false;
        }
    
    }
}
