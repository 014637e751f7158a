/*
 * Holds process-wide settings in public static fields and reloads them from one registry key.
 * ОбновитьНастройки reads each value under the lock Блокировка and uses the built-in default when
 * a value name is absent. When the sync type is Web1C, it also points the shared Общий.Web1C
 * client at the configured address with the stored login and password. Until that method has run,
 * readers see the fields' initial values.
 */
using System;
using Microsoft.Win32;
using System.Net;

namespace Server
{
	internal class Настройки
	{
		private const string RegMainPath = "HKEY_LOCAL_MACHINE\\Software\\Quanenix\\GARVORO";
		public static string КаталогЗаказов = "";
		public static string КаталогДанных = "";
		public static string КаталогСессий = "";
		public static string КаталогGPS = "";
		public static bool УдалятьФайлыПослеУспешнойСинхронизации = false;
		public static bool DemoРежим = false;
		public static string WebService1CURL = "";
		public static string WebService1CLogin = "";
		public static string WebService1CPassword = "";
		public static bool ЦентральныйСерверВРаспределеннойСистеме = false;
		public static bool ОтправлятьЗаказыНаЭлектронку = false;
		/// <summary>
		/// Starts as the folder-based type; ОбновитьНастройки replaces it with the stored TypeSync
		/// value, whose default is 1.
		/// </summary>
		public static int ТипСинхронизации = ТипыСинхронизации.Папки;
		public static string СтрокаПодключения = "";
		/// <summary>
		/// Lock held by ОбновитьНастройки for the whole reload, so the fields are rewritten as one
		/// batch.
		/// </summary>
		public static object Блокировка = new object();
		public static void ОбновитьНастройки()
		{
			 lock (Блокировка) {
				ТипСинхронизации = (int)Microsoft.Win32.Registry.GetValue(RegMainPath, "TypeSync", 1);
				КаталогЗаказов = (string)Microsoft.Win32.Registry.GetValue(RegMainPath, "FolderForOrders", "C:\\");
				КаталогДанных = (string)Microsoft.Win32.Registry.GetValue(RegMainPath, "FolderForData", "C:\\");
				КаталогСессий = (string)Microsoft.Win32.Registry.GetValue(RegMainPath, "FolderForSessions", "C:\\");
				КаталогGPS = (string)Microsoft.Win32.Registry.GetValue(RegMainPath, "FolderForGPS", "C:\\");
				WebService1CURL = (string)Microsoft.Win32.Registry.GetValue(RegMainPath, "Web1CURL", "http://192.168.5.14/ut/ws/GARVORO.1cws");
				WebService1CLogin = (string)Microsoft.Win32.Registry.GetValue(RegMainPath, "Web1CUser", "Login");
				WebService1CPassword = (string)Microsoft.Win32.Registry.GetValue(RegMainPath, "Web1CPassword", "Password");
				// Flags pass through Convert.ToBoolean, so a stored number (zero is false,
				// anything else true) or a string such as "True" is accepted, and a missing value
				// gives false.
				ОтправлятьЗаказыНаЭлектронку = Convert.ToBoolean(Microsoft.Win32.Registry.GetValue(RegMainPath, "SMTPSend", false));
				УдалятьФайлыПослеУспешнойСинхронизации = Convert.ToBoolean(Microsoft.Win32.Registry.GetValue(RegMainPath, "DeleteFiles", false));
				DemoРежим = Convert.ToBoolean(Microsoft.Win32.Registry.GetValue(RegMainPath, "DEMO", false));
				СтрокаПодключения = (string)Microsoft.Win32.Registry.GetValue(RegMainPath, "ConnectionString", "Persist Security Info=False;Integrated Security=true;Initial Catalog=GARVORO;Server=localhost");
				ЦентральныйСерверВРаспределеннойСистеме = Convert.ToBoolean(Microsoft.Win32.Registry.GetValue(RegMainPath, "CentralServer", false));
				// The shared web client is reconfigured only for the Web1C sync type; with any
				// other type it keeps its previous address and credentials.
				if (ТипСинхронизации == ТипыСинхронизации.Web1C) {
					Общий.Web1C.Url = WebService1CURL;
					Общий.Web1C.Credentials = new NetworkCredential(WebService1CLogin, WebService1CPassword);
				}
			 }
		}
	}
}
