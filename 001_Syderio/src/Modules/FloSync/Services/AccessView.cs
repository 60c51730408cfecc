/*
 * Bundles the folder lists, a per-key device lookup and a no-entry flag for forms and toggles,
 * with optional extras added through init.
 */
using System;
using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>与界面相关的访问视图（开关/表单用的量与方法）。</summary>
    public sealed record AccessView(
        IReadOnlyList<FloSyncFolder> Company,
        IReadOnlyList<FloSyncFolder> Subs,
        Func<string, IReadOnlyList<string>> DevicesOf,
        bool NoEntry)
    {
        public AccessWorld? World { get; init; }
        /// <summary>
        /// Defaults to null through null!, so creators must set it in the initializer.
        /// </summary>
        public AccessRead Read { get; init; } = null!;
        public IReadOnlyDictionary<string, IReadOnlyDictionary<string, DateTime>>? Declined { get; init; }
        /// <summary>停用的记录（含代号 HA）；让表单看得见谁正在被停用、必聚齐哪些 HA——别让沉默的 HA 卡住默默共享算成「不再共享」。</summary>
        public IReadOnlyList<FloSyncStop>? Stops { get; init; }
    }
}
