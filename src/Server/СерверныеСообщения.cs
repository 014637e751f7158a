/*
 * Broadcasts a packet to every subscriber of onНовыйПакет. The event's add and remove accessors
 * update the backing delegate with a compare-exchange loop, so concurrent subscriptions don't
 * overwrite each other. ОтправитьВсем copies the delegate to a local before invoking it.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Server
{
	internal class СерверныеСообщения
	{
		public delegate void dОтправитьПакет(Пакет пакет);

		private dОтправитьПакет fonНовыйПакет;
		public event dОтправитьПакет onНовыйПакет {
			add {
				dОтправитьПакет onНовыйПакетEvent = fonНовыйПакет;
				dОтправитьПакет onНовыйПакетEvent2;
				// Retries whenever another thread changed the field between the read and the
				// exchange.
				do {
					onНовыйПакетEvent2 = onНовыйПакетEvent;
					dОтправитьПакет value2 = (dОтправитьПакет)Delegate.Combine(onНовыйПакетEvent2, value);
					onНовыйПакетEvent = Interlocked.CompareExchange<dОтправитьПакет>(ref fonНовыйПакет, value2, onНовыйПакетEvent2);
				} while (onНовыйПакетEvent != onНовыйПакетEvent2);
			}
			remove {
				dОтправитьПакет onНовыйПакетEvent = fonНовыйПакет;
				dОтправитьПакет onНовыйПакетEvent2;
				do {
					onНовыйПакетEvent2 = onНовыйПакетEvent;
					dОтправитьПакет value2 = (dОтправитьПакет)Delegate.Remove(onНовыйПакетEvent2, value);
					onНовыйПакетEvent = Interlocked.CompareExchange<dОтправитьПакет>(ref fonНовыйПакет, value2, onНовыйПакетEvent2);
				} while (onНовыйПакетEvent != onНовыйПакетEvent2);
			}
		}

		public void ОтправитьВсем(Пакет пакет)
		{
			// Reading the field once means a handler removed during the call can't turn the
			// invoked delegate into null.
			dОтправитьПакет onНовыйПакетEvent = fonНовыйПакет;
			if (onНовыйПакетEvent != null) {
				onНовыйПакетEvent(пакет);
			}
		}
	}
}
