using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Syderio.Modules.AiAssistant.Services
{
    /// <summary>
    /// Controller-scoped exclusivity per normalized thread ID. Host or WebView dispatch
    /// can deliver adjacent notifications concurrently; this queue owns ordering after
    /// stable conversation identity is available and deliberately excludes the renderer.
    /// A full lifecycle lease ends only after provider/action work ends, so a Stop click
    /// cannot admit the next message while cancelled work is still unwinding.
    /// </summary>
    internal sealed class AssistantTurnQueue
    {
        internal sealed class QueueState
        {
            internal Task Tail { get; set; } = Task.CompletedTask;
            /// <summary>
            /// Counts leases handed out and not yet released on this thread, queued ones included.
            /// </summary>
            internal int Outstanding { get; set; }
        }

        internal sealed class TurnLease : IDisposable
        {
            private readonly AssistantTurnQueue _owner;
            internal readonly string ThreadId;
            internal readonly QueueState State;
            internal readonly TaskCompletionSource Completion;
            internal int Released; // 0, or 1 exactly once after the first release

            internal TurnLease(AssistantTurnQueue owner, string threadId, QueueState state, TaskCompletionSource completion)
            { _owner = owner; ThreadId = threadId; State = state; Completion = completion; }

            public void Dispose() => _owner.Release(this);
        }

        private readonly object _sync = new object();
        private readonly Dictionary<string, QueueState> _states = new Dictionary<string, QueueState>(StringComparer.Ordinal);

        /// <summary>
        /// Admits a turn whenever the dispatcher observes it; execution is serialized by
        /// chaining continuations per target thread. The caller owns the returned lease
        /// until the provider-serving and WebView/host publication attempt has unwound,
        /// so a visible Stop operation and queue exclusivity share the same lifetime.
        /// </summary>
        internal Task<TurnLease> EnterAsync(string threadId)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(threadId);
            // Continuations run asynchronously so releasing a lease never runs the next turn
            // inline inside Release.
            Task predecessor; var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            QueueState state;
            lock (_sync)
            {
                if (!_states.TryGetValue(threadId, out state)) { state = new QueueState(); _states[threadId] = state; }
                // Swapping the tail under the lock chains each turn strictly after the one
                // admitted just before it, in call order.
                predecessor = state.Tail; state.Tail = gate.Task;
                state.Outstanding++;
            }
            return WaitForTurnAsync(threadId, state, predecessor, gate);
        }

        /// <summary>Deterministic-test affordance: completed, accepted-started and queued turns still held.</summary>
        internal int OutstandingCount(string threadId)
        {
            if (string.IsNullOrWhiteSpace(threadId)) return 0;
            lock (_sync) return _states.TryGetValue(threadId, out var state) ? state.Outstanding : 0;
        }

        /// <summary>
        /// Waits for the predecessor turn on the same thread, then hands the caller the lease for this turn.
        /// </summary>
        private async Task<TurnLease> WaitForTurnAsync(
            string threadId, QueueState state, Task predecessor, TaskCompletionSource completion)
        {
            // The predecessor is a gate that is only ever completed, never faulted, so this await
            // does not throw; it resumes on the captured context.
            await predecessor.ConfigureAwait(true); return new TurnLease(this, threadId, state, completion);
        }

        private void Release(TurnLease lease)
        {
            // Double Dispose is harmless: only the first release decrements and completes the
            // gate.
            if (System.Threading.Interlocked.Exchange(ref lease.Released, 1) != 0) return;
            lock (_sync)
            {
                // The state is dropped only when nothing is outstanding and this lease is the last
                // in the chain; otherwise a later EnterAsync would start a fresh chain and run
                // alongside queued work.
                if (lease.State.Outstanding > 0) lease.State.Outstanding--;
                // Prevent abort/publication failure from keeping one empty state forever.
                // Only retire the current tail; an earlier released gate must not erase work
                // that has already chained behind it.
                if (lease.State.Outstanding == 0 && ReferenceEquals(lease.State.Tail, lease.Completion.Task))
                    _states.Remove(lease.ThreadId);
            }
            // Completed outside the lock; this is what admits the next queued turn on the same
            // thread.
            lease.Completion.TrySetResult();
        }
    }
}
