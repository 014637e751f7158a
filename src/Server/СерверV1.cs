/*
 * Serves one accepted socket with a small binary protocol. It reads an integer command through
 * Приемник and acknowledges it with 1 through Передатчик. Then it either stores the rest of the
 * stream as a new XML file or sends a file back. Commands 1 and 4 save incoming orders and session
 * data, 2 sends one named data file from a per-client folder, and 3 sends a fixed agents file with
 * a different framing. The stream is closed at the end whichever branch ran.
 */
using System;

namespace Server
{
    class СерверV1
    {
        internal void Старт(System.Net.Sockets.Socket s1)
        {
            System.Net.Sockets.NetworkStream ns = new System.Net.Sockets.NetworkStream(s1);
            var приемник = new ServerService.Приемник(ns, s1);
            Передатчик передатчик = new Передатчик(ns, s1);

            //Интеграционная часть для приема документов из Sales для интеграции.
            string Каталог_для_заказов = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Quanenix\GARVORO", "FolderForOrders", "C:\\");
            // Registry.GetValue returns the "C:\\" default only when the key exists but lacks the
            // value; if the key itself is missing it returns null, and the later Trim call throws.
            string Каталог_для_файлов = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Quanenix\GARVORO", "FolderForData", "C:\\");
            string Каталог_для_авторизаций = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Quanenix\GARVORO", "FolderForSessions", "C:\\");
            int code = 0;

            // The acknowledgement is sent before the code is checked, so an unknown code also gets
            // 1 and the stream is then simply closed.
            int ii = приемник.ПолучитьЦелоеЧисло();
            передатчик.ПередатьЦелоеЧисло(1);
            code = ii;
            if (code == 1)
            {
                //Обработка документов.
                var guid = Каталог_для_заказов.Trim() + @"\_" + System.Guid.NewGuid().ToString() + ".xml";
                // The file is named "_" plus a new GUID with .xml, and CreateNew refuses to
                // overwrite; bytes are copied one at a time until ReadByte returns -1, which
                // happens only after the client ends its sending side.
                using (var writer = new System.IO.FileStream(guid, System.IO.FileMode.CreateNew))
                {
                    while ((ii = ns.ReadByte()) > -1)
                    {
                        writer.WriteByte((byte)ii);
                    }
                    writer.Flush();
                    writer.Close();
                }
            }
            else if (code == 4)
            {
                //Обработка данных по авторизации.
                var guid = Каталог_для_авторизаций.Trim() + @"\_" + System.Guid.NewGuid().ToString() + ".xml";
                // Same handling as command 1, but the file goes into the sessions folder.
                using (var writer = new System.IO.FileStream(guid, System.IO.FileMode.CreateNew))
                {
                    while ((ii = ns.ReadByte()) > -1)
                    {
                        writer.WriteByte((byte)ii);
                    }
                    writer.Flush();
                    writer.Close();
                }
            }
            else if (code == 2)
            {
                //Передача файлов
                var guid = приемник.ПолучитьСтроку();
                // The received string names a subfolder of the data folder; after acknowledging
                // it, the client sends a file-type code from 1 to 8 that picks the file name.
                передатчик.ПередатьЦелоеЧисло(1);
                var имяФайла = Каталог_для_файлов.Trim() + @"\" + guid + @"\";

                var типФайла = приемник.ПолучитьЦелоеЧисло();
                if (типФайла == 1)
                {
                    //Товары
                    имяФайла += "goods.txt";
                }
                else if (типФайла == 2)
                {
                    //Контрагенты
                    имяФайла += "clients.txt";
                }
                else if (типФайла == 3)
                {
                    //Справочник "Адреса доставки"
                    имяФайла += "addresses.txt";
                }
                else if (типФайла == 4)
                {
                    //Справочник "Склады"
                    имяФайла += "storages.txt";
                }
                else if (типФайла == 5)
                {
                    имяФайла += "prices.txt";
                }
                else if (типФайла == 6)
                {
                    имяФайла += "companies.txt";
                }
                else if (типФайла == 7)
                {
                    имяФайла += "stocks.txt";
                }
                else if (типФайла == 8)
                {
                    имяФайла += "rates.txt";
                }
                // An unknown type leaves the path ending in a backslash, which File.Exists
                // rejects, so the client gets 0; the path must also pass Документ.ВнутриКаталога
                // against the data folder before anything is sent.
                if (System.IO.File.Exists(имяФайла) && Документ.ВнутриКаталога(Каталог_для_файлов.Trim(), имяФайла))
                {
                    передатчик.ПередатьЦелоеЧисло(1);
                    // The size goes out as text: one byte with the digit count, then each digit as
                    // a byte; a 1300-byte file gives 4 followed by '1', '3', '0', '0'.
                    var размер = ПолучитьРазмерФайла(имяФайла);
                    var ll = размер.ToString().Length;
                    char[] размер22 = размер.ToString().ToCharArray();
                    ns.WriteByte((byte)ll);
                    for (int i = 0; i < ll; i++)
                    {
                        ns.WriteByte((byte)размер22[i]);
                    }
                    ns.Flush();
                    using (var Файл = new System.IO.FileStream(имяФайла, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        int chunkSize = 512;
                        // Full 512-byte chunks are sent first and the remainder after: for 1300
                        // bytes numberOfSize is (1300 - 276) / 512 = 2, so 1024 bytes go in the
                        // loop and the last 276 in the tail block.
                        int numberOfSize = (размер - (размер % chunkSize)) / chunkSize;
                        byte[] confirm = new Byte[chunkSize];
                        int Передано = 0;
                        for (int i = 0; i < numberOfSize; i++)
                        {
                            if (Файл.Read(confirm, 0, chunkSize) > -1)
                            {
                                ns.Write(confirm, 0, chunkSize);
                                Передано += +chunkSize;
                            }
                        }
                        if (Передано < размер)
                        {
                            chunkSize = размер - Передано;
                            confirm = new Byte[chunkSize];
                            Файл.Read(confirm, 0, chunkSize);
                            ns.Write(confirm, 0, chunkSize);
                        }
                        Файл.Flush();
                        Файл.Close();
                    }
                }
                else
                {
                    передатчик.ПередатьЦелоеЧисло(0);
                }
            }
            else if (code == 3)
            {
                // Command 3 answers with one status byte (1 found, 0 missing) rather than through
                // Передатчик; on success BinaryWriter writes the file name as a length-prefixed
                // string and the size as an 8-byte long, then the content follows in blocks of up
                // to 2048 bytes.
                var имяФайла = @"C:\Pocket PC\Данные\Агенты.xml";
                if (System.IO.File.Exists(имяФайла))
                {
                    ns.WriteByte(1);
                    using (System.IO.FileStream fileStream = System.IO.File.OpenRead(имяФайла))
                    using (System.IO.BinaryWriter binaryWriter = new System.IO.BinaryWriter(ns))
                    {
                        long longLength = fileStream.Length;
                        long longWritten = 0;
                        int intBytesRead = 0;
                        byte[] bytes = new byte[2048];
                        binaryWriter.Write(System.IO.Path.GetFileName(имяФайла));
                        binaryWriter.Write(longLength);
                        do
                        {
                            // Copying stops when the whole length has been written or the socket
                            // reports it is no longer connected.
                            intBytesRead = fileStream.Read(bytes, 0, bytes.Length);
                            ns.Write(bytes, 0, intBytesRead);
                            longWritten += intBytesRead;
                        } while (s1.Connected && (longWritten < longLength));
                    }
                }
                else
                {
                    ns.WriteByte(0);
                }
            }

            ns.Close();
            ns.Dispose();
        }

        /// <summary>
        /// Gets the file length by reading the file byte by byte to its end, so the cost grows with
        /// the file size; an empty file gives 0.
        /// </summary>
        private int ПолучитьРазмерФайла(string ИмяФайла)
        {
            int результат = 0;
            System.IO.FileStream Файл = new System.IO.FileStream(ИмяФайла, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
            while (Файл.ReadByte() > -1)
                результат++;

            Файл.Close();
            return результат;
        }
    }
}
