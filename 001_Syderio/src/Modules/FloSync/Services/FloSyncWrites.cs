using System;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The seam every file this module WRITES passes through, so that what must follow a write can be added in one place
/// rather than in every caller. The window sets the handler once an account is known; until then — and in every test —
/// a write means exactly what it always meant.
/// </summary>
public static class FloSyncWrites
{
	/// <summary>
	/// Volatile so a handler set by the window is seen by writes on other threads.
	/// </summary>
	private static volatile Action<string>? _handler;
	public static Action<string>? Handler { get => _handler; set => _handler = value; }

	/// <summary>
	/// Called after a write has finished; blank paths are ignored and no handler means nothing
	/// happens.
	/// </summary>
	public static void Written(string fullPath)
	{
		if (string.IsNullOrWhiteSpace(fullPath))
		{
			return;
		}
		try
		{
			_handler?.Invoke(fullPath);
		}
		catch
		{
			// A handler that fails must not make a write that already HAPPENED look failed.
		}
	}
}
