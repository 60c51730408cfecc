using System;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What one share can be shown as. A row per OTHER share, of each of this man's own devices — not per request, because a
/// request is thrown away once it has been answered and the row has to go on being drawn.
/// </summary>
public sealed record ResilioRemoveRow(
	string Share,
	string DeviceId,
	string PcName,
	ResilioRemoveRequest? Request,
	ResilioRemoveAnswer? Answer,
	bool Waiting,
	string Note)
{
	/// <summary>The answer IF it is for this request. One from before it is a stranger's reply, and no button follows from it.</summary>
	public ResilioRemoveAnswer? Current => Answer != null && Request != null && Answer.RequestId == Request.Id ? Answer : null;

	/// <summary>THIS request, a look, came back finished with a verdict that makes removal safe, and no longer ago than
	/// the removal's maximum age.</summary>
	public bool CanRemove => Current is { State: ResilioRemoveState.Looked } c && ResilioShareRemoval.MayRemove(c.Verdict)
		&& Request?.Kind == ResilioRemoveKind.Look
		&& DateTime.UtcNow - c.AnsweredUtc <= ResilioShareRemoval.MaxAge;

	/// <summary>A new look can be asked for whenever none is waiting.</summary>
	public bool CanLook => !Waiting;

	/// <summary>
	/// Removed counts only when the answer belongs to the current request, the same as CanRemove.
	/// </summary>
	public bool Done => Current is { State: ResilioRemoveState.Removed };
}
