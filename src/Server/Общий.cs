/*
 * Holds process-wide shared state and two file helpers. The three Hashtables are wrapped with
 * Hashtable.Synchronized, which serializes single reads and writes, but enumeration is not covered
 * by that wrapper. Web1C is one instance created with the type and shared by every caller.
 * SaveFile and ReadFile swallow every exception and report failure only through a false result.
 */
using System;
using Server.WebReferenceGARVORO;
using System.Collections;
using Server.Данные;
using System.IO;

namespace Server
{
    /// <summary>
    /// Общие данные и служебные методы сервиса.
    /// </summary>
    public class Общий
    {
        public static QuanenixGARVOROExchange Web1C = new QuanenixGARVOROExchange();
        public static Hashtable пулУстройств = Hashtable.Synchronized(new Hashtable());
        public static Hashtable пулСессий = Hashtable.Synchronized(new Hashtable());
        public static Hashtable пулАктивныхУстройств = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// Сохранение файла.
        /// </summary>
        /// <param name="Content">Содержимое файла.</param>
        /// <param name="FileName">Файл.</param>
        /// <param name="Append">Дополнить. Если @false, то файл перезаписывается.</param>
        /// <returns></returns>
        public static bool SaveFile(byte[] Content, string FileName, bool Append)
        {
            bool res = false;
            FileStream fs = null;
            try
            {
                // A directory part is required: the last '/' is tried first, then the last '\',
                // and a separator at position 0 counts as none. Example: "C:\data\a.txt" gives
                // position 7 and passes, while "/a.txt" throws and the method returns false.
                int slashpos = FileName.LastIndexOf('/');
                if (slashpos <= 0)
                    slashpos = FileName.LastIndexOf('\\');
                if (slashpos <= 0)
                    throw new Exception("Directory must be specified for the file");
                string dir = FileName.Remove(slashpos) + "/";
                bool opened = false;
                while (!opened)
                {
                    try
                    {
                        // FileShare.None blocks other opens while writing; Append adds to an
                        // existing file or creates it, and Create truncates or creates.
                        if (Append)
                            fs = File.Open(FileName, FileMode.Append, FileAccess.Write, FileShare.None);
                        else
                            fs = File.Open(FileName, FileMode.Create, FileAccess.Write, FileShare.None);
                        opened = true;
                    }
                    catch (IOException e)
                    {
                        // An IOException on open is rethrown, leaves the loop and is caught by the
                        // outer empty catch, so the result is false.
                        throw e;
                    }
                }

                fs.Write(Content, 0, Content.Length);
                fs.Close();
                res = true;

            }
            catch { }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }

            return res;
        }

        /// <summary>
        /// Чтение файла.
        /// </summary>
        /// <param name="path">Файл.</param>
        /// <param name="ПК">Пакет данных.</param>
        /// <param name="buffSize">Размер буфера.</param>
        /// <returns></returns>
        public static bool ReadFile(string path, Пакет ПК, int buffSize)
        {
            bool res = false;
            FileStream fs = null;
            try
            {
                // Loads the whole file into ПК.data in chunks of buffSize bytes. Example: a
                // 10-byte file with buffSize 4 copies 4, then 4, then shrinks buffSize to 2 for
                // the last chunk and stops at offset 10. An empty file gives a zero-length ПК.data
                // and returns true.
                fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

                long OriginalFileLength = fs.Length;
                long offset = 0;
                byte[] buff = new byte[buffSize];

                // ПК.data is replaced before reading, so after a failure partway it holds a
                // full-length array that is only partly filled.
                ПК.data = new byte[OriginalFileLength];

                do
                {
                    fs.Seek(offset, SeekOrigin.Begin);
                    fs.Read(buff, 0, buffSize);

                    if (OriginalFileLength - offset < buffSize)
                        buffSize = (int)(OriginalFileLength - offset);

                    Array.Copy(buff, 0, ПК.data, offset, buffSize);
                    offset += buffSize;
                }
                while (offset != OriginalFileLength);

                fs.Close();
                res = true;

            }
            catch (Exception)
            {
            }
            finally
            {
                if (fs != null)
                    fs.Dispose();
            }
            return res;
        }
    }
}
