using System;
using System.Collections.Generic;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// Writes each distinct error (exception type and message) only once. After <see cref="MaxRemembered"/>
/// distinct errors the remembered set is cleared and starts over.
/// </summary>
internal sealed class DistinctErrorLog
{
    internal const int MaxRemembered = 50;

    private readonly Action<string> _write;
    private readonly object _gate = new();
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);

    public DistinctErrorLog(Action<string> write)
    {
        _write = write ?? throw new ArgumentNullException(nameof(write));
    }

    public int DistinctCount
    {
        get
        {
            lock (_gate)
            {
                return _seen.Count;
            }
        }
    }

    /// <summary>Writes the error when it was not seen before; returns true when it was written.</summary>
    public bool Log(string what, Exception ex)
    {
        try
        {
            // Two errors are the same when full type name and message match; the stack trace is
            // ignored, so one failure at different places logs once.
            var key = ex.GetType().FullName + "|" + ex.Message;
            lock (_gate)
            {
                if (_seen.Contains(key)) return false;
                // Clearing the whole set bounds memory, but errors seen before the reset are
                // written again once.
                if (_seen.Count >= MaxRemembered) _seen.Clear();
                _seen.Add(key);
            }

            // Runs outside the lock so a slow writer does not block other callers.
            _write(what + " (" + ex.GetType().Name + "): " + ex.Message);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
