/*
 * Appends one semicolon-separated line per call to log.txt in the data folder taken from
 * Настройки. The fields are the current time, type, device, serial, software, command, the error
 * and OK flags, the message and the IP.
 */
namespace Server{

	using System.IO;
                using System;

	/// <summary>    Заголовок логирования
	///    </summary>	
	class LOG {
                    public static object Блокировка = new object();

                    public static void NEW(int Тип, string DeviceID, string Serial, string Soft, string Command, bool Error, bool OK, string Message, string IP) {
                        string КаталогДанных = Настройки.КаталогДанных;

                        String ИмяФайла = КаталогДанных + @"\log.txt";
                        // The shared static lock stops concurrent callers in this process from
                        // opening the file at the same time, so their lines do not interleave.
                        lock (Блокировка)
                        {
                            using (StreamWriter Писатель = new StreamWriter(ИмяФайла, true))
                            {
                                Писатель.WriteLine(DateTime.Now.ToString() + ";" + Тип+";"+ DeviceID + ";"+ Serial + ";"+ Soft + ";"+ Command + ";"+ Error + ";"+ OK + ";"+ Message+ ";"+ IP);
                                Писатель.Close();
                            }
                        }
                    }
	    }
}
