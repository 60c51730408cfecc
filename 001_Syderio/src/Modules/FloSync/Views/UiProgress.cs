/*
 * Passes progress reports to a display callback on the dispatcher's thread: it calls the callback
 * directly when already on that thread, and otherwise queues it asynchronously with BeginInvoke.
 */
using System;
namespace Syderio.Modules.FloSync.Views
{
    internal sealed class UiProgress : System.IProgress<Syderio.Modules.FloSync.Services.MoveProgress>
    {
        private readonly System.Windows.Threading.Dispatcher _d;
        private readonly Action<Syderio.Modules.FloSync.Services.MoveProgress> _show;
        public UiProgress(System.Windows.Threading.Dispatcher dispatcher, Action<Syderio.Modules.FloSync.Services.MoveProgress> show) { _d = dispatcher; _show = show; }
        public void Report(Syderio.Modules.FloSync.Services.MoveProgress value)
        {
            try
            {
                // Exceptions from the callback or from the dispatcher are caught and dropped, so
                // Report never throws back into the code that reports progress.
                if (_d.CheckAccess()) _show(value);
                else _d.BeginInvoke(new Action(() => { try { _show(value); } catch { } }));
            }
            catch { }
        }
    }
}
