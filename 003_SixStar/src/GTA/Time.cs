using System;

namespace GTA
{
	public static class Time
	{
		public static int Current
		{
			get
			{
				return Game.GameTime;
			}
		}

		public static int Step
		{
			get
			{
				// Seconds become whole milliseconds, truncated, so 0.0166 s gives 16.
				return (int) (Game.LastFrameTime * 1000);
			}
		}

		public static int FutureTimespan(TimeSpan length)
		{
			return Current + (int) length.TotalMilliseconds;
		}

		public static int Future(int minutes, int seconds, int milliseconds)
		{
			// For example, Future(1, 30, 250) is Current + 90250.
			return FutureFromMilliseconds((1000 * (minutes * 60 + seconds)) + milliseconds);
		}

		public static int FutureFromSeconds(int seconds)
		{
			return FutureFromMilliseconds(1000 * seconds);
		}

		public static int FutureFromMinutes(int minutes)
		{
			// Stays within int only up to 35791 minutes.
			return FutureFromMilliseconds(minutes * 60000);
		}

		public static int FutureFromMilliseconds(int milliseconds)
		{
			return Current + milliseconds;
		}
	}
}
