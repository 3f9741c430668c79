using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace OnlineBase
{
	/// <summary>
	/// Simple class to use for timing code. Useful for performance testing method execution.
	///
	/// Creating an instance starts the timer. Call Ping() to record intermediate
	/// times and Stop() to stop the clock. GetDuration() returns the total
	/// elapsed time in milliseconds.
	/// </summary>
	public class CodeTimer
	{
		/// <summary>
		/// Timing starts at construction, so no explicit Start() call is needed.
		/// </summary>
		public CodeTimer()
		{
			Start();
		}

		private List<long> m_timingList = new List<long>();
		private Stopwatch m_StopWatch = new Stopwatch();

		/// <summary>
		/// Records the milliseconds elapsed since Start() in the timing list.
		/// </summary>
		public void Ping()
		{
			// Stores cumulative milliseconds since the last Start(), not the gap since the
			// previous ping.
			m_timingList.Add(m_StopWatch.ElapsedMilliseconds);
		}

		/// <summary>
		/// Begins timing a piece of code - by resetting the stop watch.
		///
		/// Always pair with a call to Stop().
		/// </summary>
		public void Start()
		{
			// A fresh Stopwatch resets elapsed time, but earlier pings stay in the list and may
			// then exceed later ones.
			m_StopWatch = new Stopwatch();
			m_StopWatch.Start();
		}

		/// <summary>
		/// Call this method to stop the stop watch clock.
		/// </summary>
		public void Stop()
		{
			m_StopWatch.Stop();
		}

		/// <summary>
		/// Stops the timer if it is running, otherwise restarts it from zero.
		/// </summary>
		public void Pause()
		{
			// Restarting from zero means Pause() cannot resume; elapsed time before the pause is
			// lost.
			if (m_StopWatch.IsRunning)
				this.Stop();
			else
				this.Start();
		}

		/// <summary>
		/// Returns a list of pings as a ping number/duration pair
		/// </summary>
		/// <param name="minDuration"></param>
		/// <returns></returns>
		public List<KeyValuePair<int, long>> GetTimes(long minDuration = -1)
		{
			// Returns gaps between consecutive pings, numbered from 1. Pings at 100, 250 and 260
			// give 1:100, 2:150, 3:10.
			var list = new List<KeyValuePair<int, long>>();
			long lastTime = 0;
			int ct = 0;
			foreach (var time in m_timingList)
			{
				ct++;
				// The default of -1 keeps every gap, including zero-length ones. Skipped pings
				// still advance lastTime and the number.
				if (time - lastTime >= minDuration)
					list.Add(new KeyValuePair<int, long>(ct, time - lastTime));
				lastTime = time;
			}

			return list;
		}

		/// <summary>
		/// Captures timer pings and outputs them as an id
		/// ping time value pair.
		/// </summary>
		/// <param name="minDuration"></param>
		/// <returns></returns>
		public string GetTimesString(long minDuration)
		{
			var list = this.GetTimes(minDuration);
			// Returns null rather than an empty string when no gap passes the filter.
			if (list.Count == 0)
				return null;

			string output = "";
			foreach (var item in list)
			{
				if (output != "")
					output += ", ";

				output += item.Key + ":" + item.Value;
			}

			return output;
		}

		/// <summary>
		/// Returns duration from start to end
		/// </summary>
		/// <returns></returns>
		public long GetDuration()
		{
			// Still running if Stop() was not called, so the value keeps growing.
			return m_StopWatch.ElapsedMilliseconds;
		}

		/// <summary>
		/// Returns a list of all the elapsed time intervals
		/// that were pinged (recorded) using Ping().
		/// </summary>
		public List<long> TimeList
		{
			// Uses the default filter, so every gap is included.
			get { return GetTimes().Select(cc => cc.Value).ToList(); }
		}
	}
}
