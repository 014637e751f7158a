/*
 * Sends one request packet to a remote server over a new TCP connection and can read back a
 * response. Each call resolves АдресСервера, connects to the first resolved address on ПортСервера
 * and writes ПакетЗапроса through a transmitter. When a reply is wanted, it is stored in
 * ОтветныйПакет, and the socket is closed on every exit. Callers set ПакетЗапроса before calling
 * and read Ошибка after a false result; Почистить drops both packets.
 */
using System;
using System.Net.Sockets;
using Server;
using ServerService;
using System.Net;

namespace Server
{
internal class Соединение
{
		public static string КонецСтроки=Environment.NewLine;
		public Пакет ОтветныйПакет;
		public Пакет ПакетЗапроса;
		/// <summary>
		/// The only constructor overwrites both of these, so their initial values are replaced on
		/// construction.
		/// </summary>
		public string АдресСервера = "sync-server.example";
		public int ПортСервера = 55000;
		public string Ошибка = "";

		public Соединение(string АдресСервера, int ПортСервера)
		{
			this.АдресСервера = АдресСервера;
			this.ПортСервера = ПортСервера;
		}

		public bool ВыполнитьКоманду()
		{
			return ВыполнитьКоманду(false);
		}

		public bool ВыполнитьКоманду(bool ТолькоПередать)
		{
			bool СтрРезультат = false;
			Socket Сокет = default(Socket);

			try
			{
				IPHostEntry ЗаписьУзла = Dns.GetHostEntry(АдресСервера);

				// Only the first DNS address is tried; an empty list throws here and ends up in
				// the catch block.
				IPEndPoint СерверныйИнтернетПротокол = new IPEndPoint(ЗаписьУзла.AddressList[0], ПортСервера);

				Сокет = new Socket(СерверныйИнтернетПротокол.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				
				Сокет.Connect(СерверныйИнтернетПротокол);
				
				var ПотокСети = new NetworkStream(Сокет);
				var Приемник = new ServerService.Приемник(ПотокСети, Сокет);
				var Передатчик = new Server.Передатчик(ПотокСети, Сокет);
				
				СтрРезультат = Передатчик.ПередатьПакет(ПакетЗапроса);
				
				if (СтрРезультат == true)
				{
					if (!ТолькоПередать)
						ОтветныйПакет = Приемник.ПолучитьПакет();
					// With ТолькоПередать true, success means only that the send succeeded;
					// otherwise the reply must also report its data as loaded.
					return ТолькоПередать || ОтветныйПакет.ДанныеЗагружены;
					
				}
				else
					return false;
			}
			catch (Exception ex)
			{
				Ошибка = ex.Message;
				LOG.NEW(1, АдресСервера + ":" + ПортСервера.ToString(), "AVTORIZATION", "Server", "AUTORIZATION", true, false, ex.Message, "");
				return false;
			}
			finally
			{
				try
				{
					if ((Сокет != null))
						Сокет.Close();
					Сокет = null;
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Does the same round trip as ВыполнитьКоманду(false), but a failure is only recorded in
		/// Ошибка and not logged.
		/// </summary>
		public bool ВыполнитьКомандуСохранивПакет(string путь)
		{
			bool СтрРезультат = false;
			Socket Сокет = default(Socket);

			try
			{
				IPHostEntry ЗаписьУзла = Dns.GetHostEntry(АдресСервера);

				IPEndPoint СерверныйИнтернетПротокол = new IPEndPoint(ЗаписьУзла.AddressList[0], ПортСервера);
				
				Сокет = new Socket(СерверныйИнтернетПротокол.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				
				Сокет.Connect(СерверныйИнтернетПротокол);
				
				var ПотокСети = new NetworkStream(Сокет);
				var Приемник = new ServerService.Приемник(ПотокСети, Сокет);
				var Передатчик = new Server.Передатчик(ПотокСети, Сокет);
				
				СтрРезультат = Передатчик.ПередатьПакет(ПакетЗапроса);
				
				if (СтрРезультат == true)
				{
					ОтветныйПакет = Приемник.ПолучитьПакет();
					
					return ОтветныйПакет.ДанныеЗагружены;
				}
				else
					return false;
			}
			catch (Exception ex)
			{
				Ошибка = ex.Message;
				return false;
			}
			finally
			{
				try
				{
					if ((Сокет != null))
						Сокет.Close();
					Сокет = null;
				}
				catch (Exception)
				{
				}
			}
		}

		public void Почистить()
		{
			ОтветныйПакет = null;
			ПакетЗапроса = null;
		}
	}
}
