/*
 * Blocks a caller on a string id until another caller fires that id or ten seconds pass. Each
 * handle sits in a locked dictionary only while someone waits on it.
 */
using System.Collections.Generic;
using System.Threading;

namespace WorkServer.Notify
{
	public class NotifyPool
	{
		private static NotifyPool theoneandonly;

		protected Dictionary<string, EventWaitHandle> Events;

		public NotifyPool()
		{
			Events = new Dictionary<string, EventWaitHandle>();
		}

		public static NotifyPool Instance
		{
			get
			{
				if (theoneandonly == null)
				{
					theoneandonly = new NotifyPool();
				}

				return theoneandonly;
			}
		}

		public virtual void WaitEvent(string id)
		{
			EventWaitHandle ewe;
			lock (Events)
			{
				if (Events.ContainsKey(id))
				{
					ewe = Events[id];
				}
				else
				{
					ewe = new EventWaitHandle(false, EventResetMode.AutoReset);
					Events.Add(id, ewe);
				}
			}
			// The wait runs outside the lock so FireEvent can take it. The entry is removed
			// whether signalled or timed out, so a fire with no waiter is lost.
			ewe.WaitOne(10000);
			lock (Events)
			{
				Events.Remove(id);
			}
		}

		public virtual void FireEvent(string id)
		{
			lock (Events)
			{
				if (!Events.ContainsKey(id))
				{
					return;
				}

				Events[id].Set();
			}
		}
	}
}
