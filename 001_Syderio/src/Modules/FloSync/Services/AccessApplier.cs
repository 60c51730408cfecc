/*
 * Defines the settings, the per-round result and the per-round snapshot used when access changes
 * are applied. AccessApplierOptions is an init-only set of settings whose optional paths and waits
 * stay null when unused, while AccessOutcome carries counts back from one round. AccessRound is
 * built once per round inside the assembly from inputs that were already computed. Its constructor
 * derives the guard, path and validation lists, and RemovedPcs, SelfRemoved and SharedDisk are
 * filled in afterwards through internal setters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// Values are set only through object initializers and nothing here validates them, so
    /// consumers must treat every nullable member as possibly absent.
    /// </summary>
    public sealed class AccessApplierOptions
    {
        /// <summary>
        /// Defaults to null through the null-forgiving operator, so it has to be supplied in the
        /// initializer or its first use will fail with a null reference.
        /// </summary>
        public IAccessStore Store { get; init; } = null!;
        /// <summary>台账路径；未给则进程内存（测试用）。</summary>
        public string? LastAppliedFile { get; init; }
        /// <summary>state/ 下的 pending.json 路径；未给则推待办不落盘。</summary>
        public string? PendingFile { get; init; }
        public string? HoldsFolder { get; init; }
        /// <summary>isms 根目录；未给则不备份要删的文件夹。</summary>
        public string? Root { get; init; }
        /// <summary>没看见人时，过多久「可能停用」（需人接手）。</summary>
        public TimeSpan? IdleWait { get; init; }
        /// <summary>打算停用后，多等多久不处理（互确认前的宽限）。</summary>
        public TimeSpan? CallWait { get; init; }
        /// <summary>「打算停用后静默不处理」的宽限最长为多久。</summary>
        public TimeSpan? ScanWait { get; init; }
        /// <summary>多久没人来确认「不再共享」，退出申请重挂义务（对端用）。</summary>
        public TimeSpan? UnshareWait { get; init; }
        /// <summary>合并申请/已取/礼貌次数的时间线（不给用 DateTime.Now）。</summary>
        public Func<DateTime>? Now { get; init; }
        /// <summary>已处理「不要了」记下的文件夹 ID 写到哪（工作后台不再重开表单；删了这个文件重来再来）。</summary>
        public string? DeclinedFile { get; init; }

        /// <summary>把被停用设备上的活动文件夹挪到隔壁文件夹 <c>old_isms</c> 的下一层「<c>old_isms\isms\</c>」（.stfolder 已先去掉）；返回旧路径，null｜空=没下一层可用。
        /// 藏起来、能回来；不会自行清理。不给=不挪（折服务退回「直接删掉」）。</summary>
        public Func<string, string?>? RecycleMover { get; init; }

        /// <summary>「不再共享」跟自己 PC 确认完、真的停用前的再看一眼间隔：又要申请的话不动，等下个口子再说；null/0 即时。</summary>
        public TimeSpan? RemovedGrace { get; init; }
        /// <summary>已停用记录写到哪（盘点的源）；也是「别再提 PC」偏好的源、带它立的时间——这里记了这个 PC、检视到「不再共享」时静默停用。</summary>
        public string? StopsFile { get; init; }
        /// <summary>「不要显示」的 PC 记在哪（各 PC 自己记、不进 syncthing）；没有就无处画。</summary>
        public string? RemovedPcsFile { get; init; }

        /// <summary>盘点从盘清掉（被停用的）一台 PC：删掉 ID 和代号、揭掉被挤到 100%/docker 的文件（给对象的 ID）；<see cref="WipeResult"/> 告诉有没有动过。（给它本人的已申请不来盘点，由它的本机代办。）</summary>
        public Func<string, WipeResult>? StopCleaner { get; init; }

        /// <summary>回收站后端（<see cref="IRecycler"/>）：回收/还原/永久删/列出/清空。</summary>
        public IRecycler? Recycler { get; init; }

        /// <summary>永久关掉回收：本台确认「不再共享」后不挪走、不留全额文件夹（主机盘安全开关）。只在「确认停用」时生效。</summary>
        public bool NoRecycler { get; init; }

        public string? KeptRoot { get; init; }

        public string? NoticesFile { get; init; }
    }

    /// <summary>一轮事件相应（与 <see cref="IAccessProvider.Apply(AccessView)"/> 的结果一致，供现场留条：清了什么、有什么在等）。</summary>
    public sealed record AccessOutcome(int Wiped, int ConfigOnly, int Waiting, bool SavedLastApplied)
    {
        /// <summary>挪入回收站（已可还原；跟 <c>Wiped</c>「直接删掉」区分，旧数据该项=0）。</summary>
        public int Recycled { get; init; }
        /// <summary>自己停用落地执行的数（自毁/取停；只在确认要停用时跑，平时=0）。</summary>
        public int Stopped { get; init; }
    }

    /// <summary>一轮访问情形：先读一次世界，再从一处推得「要变成什么」与「与世界差多少」。</summary>
    public sealed class AccessRound
    {
        /// <summary>
        /// Starts as an empty array rather than null, so readers can enumerate it before the
        /// internal setter has been called.
        /// </summary>
        public IReadOnlyList<FloSyncRemovedPc> RemovedPcs { get; internal set; } = Array.Empty<FloSyncRemovedPc>();

        /// <summary>
        /// The optional removed and stops arguments fall back to empty arrays, so every list
        /// property is non-null once construction finishes.
        /// </summary>
        internal AccessRound(string myId, IReadOnlyList<FloSyncFolder> company,
            AccessRead current, AccessWorld world, AccessWanted wanted, AccessDiff diff, bool mayRemove,
            IReadOnlyDictionary<string, IReadOnlySet<string>> holds,
            IReadOnlyList<FloSyncFolder>? removed = null,
            IReadOnlyList<FloSyncStop>? stops = null)
        {
            Stops = stops ?? Array.Empty<FloSyncStop>();
            MyId = myId;
            Company = company;
            Current = current;
            World = world;
            Wanted = wanted;
            Diff = diff;
            MayRemove = mayRemove;
            Holds = holds;
            // ToList copies the sequence into a new list, so later reads see the same snapshot
            // however Wanted.All is produced.
            GuardList = wanted.All.ToList();
            Removed = removed ?? Array.Empty<FloSyncFolder>();
            // This must come after Removed is assigned, because it reads that property, which
            // would otherwise still be null and make Concat throw. Company entries come first and
            // removed ones follow, so two company folders and one removed folder give a three-item
            // list with the removed folder last.
            PathList = company.Concat(Removed).ToList();
            // Derived from both the wanted set and the company list through
            // AccessApply.ValidationListFor, so it reflects the inputs as they stood at
            // construction.
            ValidationList = AccessApply.ValidationListFor(wanted, company);
        }

        public string MyId { get; }
        public IReadOnlyList<FloSyncFolder> Company { get; }
        public AccessRead Current { get; }
        public AccessWorld World { get; }
        public AccessWanted Wanted { get; }
        public AccessDiff Diff { get; }
        /// <summary>本会话里对端删过任何一个文件夹（重挂过门槛）？否则不删文件夹——直接支持「先卸一半重传一下削弱防线」。</summary>
        public bool MayRemove { get; }
        /// <summary>
        /// Maps each key to a read-only set of strings; the dictionary is kept by reference as
        /// passed in, not copied.
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlySet<string>> Holds { get; }
        /// <summary>「谁都不能删」的盘（跟 Wanted.All：全额的不删、滤空的不删）；探测/防护分页用，不必每访问现算。</summary>
        public IReadOnlyList<FloSyncFolder> GuardList { get; }
        /// <summary>「レイアウト検証」用的层（= AccessApply.ValidationListFor）。</summary>
        public IReadOnlyList<FloSyncFolder> ValidationList { get; }
        /// <summary>真在申请里、不再共享中的盘（没跟自己 PC 确认）：谁都不能删；检视/揭起/去留会处理它。</summary>
        public IReadOnlyList<FloSyncFolder> Removed { get; }
        /// <summary>全部盘（<see cref="Company"/> + <see cref="Removed"/>）：路径查找用。</summary>
        public IReadOnlyList<FloSyncFolder> PathList { get; }
        /// <summary>停用的记录（盘点的源）；检视「Stop folder sharing」的停用快照从这里按本会话上过的盘筛。</summary>
        public IReadOnlyList<FloSyncStop> Stops { get; }

        /// <summary>自己是申请人时涉及自己停用的记录（带它盘起的 HA；没在申请/本台不是申请人=null；为空=申请在、各盘谁都没确认过）。holders 为它而读（它不在 Wanted），访问所到处能看见现状。</summary>
        public FloSyncRemovedPc? SelfRemoved { get; internal set; }
        /// <summary>挪「不再共享」的文件夹到共享盘的快照（腾地方面板）；共享盘不见（卸了/没登记）=null。平时不动。</summary>
        public SharedDiskInfo? SharedDisk { get; internal set; }
    }
}
