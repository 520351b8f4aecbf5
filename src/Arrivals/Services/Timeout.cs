/*
 * Timer that, once started, runs the action after delay milliseconds, repeating only with
 * autoReset.
 */
using System;
using System.Timers;

namespace Brarovo.Front.Api.Arrivals.Services
{
	internal class Timeout : Timer
	{
		public Timeout(Action action, double delay, bool autoReset = false)
		{
			AutoReset = autoReset;
			Interval = delay;
			Elapsed += (sender, args) => action();
		}
	}
}
