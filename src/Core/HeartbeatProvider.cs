using System;
using System.Threading;

namespace Mirorel.KC501.Studio.Core
{
	/// <summary>
	/// Sends a heartbeat only when no activity has been recorded for a full Interval; Reset marks
	/// activity and postpones the next heartbeat.
	/// </summary>
	public class HeartbeatProvider : IDisposable
	{
		private Timer timer;
		private DateTime lastDtime;
		private readonly object syncroot = new object();
		private bool stopped;

		/// <div class="en">

		/// Timing heartbeat, in milliseconds. If the value is too small, it can cause frequent heartbeats and affect normal communication work

		/// </div>

		/// <div class="zh-cn">

		/// 定时心跳，单位为毫秒。过小的值会导致频繁的心跳从而影响正常通信工作

		/// </div>

		public int Interval { get; set; }

		/// <div class="en">

		/// Reset heartbeat timer

		/// </div>

		/// <div class="zh-cn">

		/// 重置心跳定时器

		/// </div>

		/// <param name="immediately">

		/// <div class="en">

		/// Whether immediately

		/// </div>

		/// <div class="zh-cn">

		/// 是否立即

		/// </div>

		/// </param>

		/// <returns>

		/// <div class="en">

		/// Reset successfully or not

		/// </div>

		/// <div class="zh-cn">

		/// 是否重置成功

		/// </div>

		/// </returns>

		public bool Reset(bool immediately = false)
		{
			try
			{
				// Recording the time here makes the next tick skip the heartbeat unless a full
				// Interval passes with no further Reset.
				lastDtime = DateTime.Now;
				stopped = false;
				if (!immediately)
				{
					// Ticking at half the interval means the heartbeat fires between Interval and
					// 1.5 × Interval after the last activity, e.g. 10000 gives a first check at
					// 5000 ms.
					return timer.Change(Interval / 2, Interval / 2);
				}
				// The first tick comes after 200 ms, but it still sends nothing unless Interval
				// has elapsed since lastDtime, which was just set.
				return timer.Change(200, Interval);
			}
			catch
			{
				// Timer.Change throws once the timer has been disposed, so Reset returns false
				// instead of throwing.
				return false;
			}
		}

		public void Stop()
		{
			lock (syncroot)
			{
				stopped = true;
				timer.Change(-1, -1);
			}
		}

		/// <div class="en">

		/// heartbeat event

		/// </div>

		/// <div class="zh-cn">

		/// 心跳事件

		/// </div>

		public IHeartbeatAction Action { get; set; }

		/// <div class="en">

		/// Default constructor

		/// </div>

		/// <div class="zh-cn">

		/// 默认构造函数

		/// </div>

		public HeartbeatProvider()
		{
			// Created disarmed (-1, -1); nothing runs until Reset is called.
			timer = new Timer(OnTick, null, -1, -1);
			Interval = 10000;
			lastDtime = DateTime.Now;
		}

		/// <div class="en">

		/// constructor with parameter

		/// </div>

		/// <div class="zh-cn">

		/// 带参数的构造函数

		/// </div>

		/// <param name="interval">

		/// <div class="en">

		/// heartbeat interval

		/// </div>

		/// <div class="zh-cn">

		/// 心跳间隔

		/// </div>

		/// </param>

		public HeartbeatProvider(int interval)
			: this()
		{
			Interval = interval;
			// The check runs after the assignment, so an invalid value is stored before the
			// constructor throws.
			if (Interval < 1000)
			{
				throw new Exception("interval must gt 1000ms.");
			}
		}

		/// <div class="en">

		/// constructor with parameter

		/// </div>

		/// <div class="zh-cn">

		/// 带参数的构造函数

		/// </div>

		/// <param name="interval">

		/// <div class="en">

		/// heartbeat interval

		/// </div>

		/// <div class="zh-cn">

		/// 心跳间隔

		/// </div>

		/// </param>

		/// <param name="action">

		/// <div class="en">

		/// heartbeat event

		/// </div>

		/// <div class="zh-cn">

		/// 心跳事件

		/// </div>

		/// </param>

		public HeartbeatProvider(int interval, IHeartbeatAction action)
			: this(interval)
		{
			Action = action;
		}

		private void OnTick(object state)
		{
			// The timer is disarmed first so a slow DoHeartbeat cannot overlap with another tick;
			// a tick that comes after Stop or Dispose does nothing.
			lock (syncroot)
			{
				if (stopped)
				{
					return;
				}
				timer.Change(-1, -1);
			}
			DateTime now = DateTime.Now;
			if (now.Subtract(lastDtime).TotalMilliseconds >= Interval)
			{
				if (Action != null)
				{
					try
					{
						// Errors from the heartbeat action are swallowed so the timer is still
						// re-armed below.
						Action.DoHeartbeat();
					}
					catch
					{
					}
				}
				lastDtime = now;
			}
			try
			{
				// After any tick the period becomes Interval, replacing the half-interval period
				// that Reset set; a Stop during the tick keeps the timer disarmed.
				lock (syncroot)
				{
					if (!stopped)
					{
						timer.Change(Interval, Interval);
					}
				}
			}
			catch
			{
			}
		}

		/// <div class="en">

		/// Release the heartbeat timer

		/// </div>

		/// <div class="zh-cn">

		/// 释放心跳定时器

		/// </div>

		public void Dispose()
		{
			Stop();
			timer.Dispose();
		}
	}
}
