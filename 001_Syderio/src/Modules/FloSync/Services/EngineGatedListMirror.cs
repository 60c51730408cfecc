using System;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// Switches the list mirror off while the company's engine is not FloSync.
    /// </summary>
    /// <remarks>
    /// A company whose engine is another one never gets the mirror run from this PC; the inner
    /// mirror runs only when the company's engine reads as FloSync.
    /// </remarks>
    public sealed class EngineGatedListMirror : IFloSyncCloudListMirror
    {
        private readonly IFloSyncCloudListMirror _inner;
        private readonly ICompanyEngineSource _engine;

        public EngineGatedListMirror(IFloSyncCloudListMirror inner, ICompanyEngineSource engine)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        }

        /// <summary>Skips unless the company's engine is FloSync; otherwise runs the inner mirror.</summary>
        public CloudListMirrorResult Run(CloudListMirrorInput input, DateTime nowUtc)
        {
            var drive = false;
            try
            {
                // The engine is read on every run, so a switch to or from FloSync takes effect on
                // the next run.
                drive = _engine.Read(nowUtc).IsFlosync;
            }
            catch
            {
                // Any exception, including a network failure, means skip; the inner mirror never
                // runs on an unknown engine.
                drive = false; // a failed read counts as not FloSync
            }

            return drive
                ? _inner.Run(input, nowUtc)
                : CloudListMirrorResult.Skipped("the company is not switched to FloSync");
        }
    }
}
