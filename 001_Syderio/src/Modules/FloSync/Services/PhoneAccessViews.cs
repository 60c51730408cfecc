using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Turns what the phone reader managed to read into what the window draws — and works OUT of the window, because the
/// rules (alive, fresh, which devices count) are the part worth testing, and they must change in one place for the
/// phone and the tablet alike. The ACT of telling the phone to delete is the window's; this is only the reading.
/// </summary>
public static class PhoneAccessViews
{
	/// <summary>One box per phone the lists can show — every one not removed. Empty when there is no list to show
	/// (nothing has been set up): the window draws the honest sentence, not an empty page.</summary>
	public static List<FloSyncPhoneView> Of(PhoneListRead? read, DateTime nowUtc)
	{
		if (read == null || read.Status == PhoneReadStatus.NotSetUp)
		{
			return new List<FloSyncPhoneView>();
		}
		// When the read did not succeed, nobody is shown online or transferring; stale times must
		// not light the boxes.
		bool fresh = read.Ok;
		return read.Phones.Where(p => !p.Removed).Select(p => new FloSyncPhoneView(
			p.TargetId, p.PhoneId, p.UserId, p.PersonName, p.Label, p.Platform,
			fresh && PhoneAccess.IsOnline(p.LastSeenUtc, nowUtc), p.LastSeenUtc,
			fresh && PhoneAccess.TransferLit(p.LastTransferUtc, nowUtc), p.KeptFiles, p.KeptBytes,
			read.PcsOf(p.UserId))).ToList();
	}
}
