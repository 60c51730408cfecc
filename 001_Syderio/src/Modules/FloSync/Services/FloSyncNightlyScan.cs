/*
 * Decides whether the nightly scan may start now: only inside the local 01:00–06:00 window, and at
 * most once per night.
 */
using System;

namespace Syderio.Modules.FloSync.Services;

public static class FloSyncNightlyScan
{
	public static readonly TimeSpan StartAt = TimeSpan.FromHours(1);

	public static readonly TimeSpan LatestStart = TimeSpan.FromHours(6);

	public static bool IsDue(DateTime nowLocal, DateTime? lastRunLocal)
	{
		TimeSpan timeOfDay = nowLocal.TimeOfDay;
		if (timeOfDay < StartAt || timeOfDay >= LatestStart)
		{
			return false;
		}
		DateTime nightStart = nowLocal.Date + StartAt;
		if (lastRunLocal.HasValue)
		{
			// A run at 01:30 today makes a 03:00 check false, while one from yesterday makes it
			// true.
			return lastRunLocal.Value < nightStart;
		}
		return true;
	}
}
