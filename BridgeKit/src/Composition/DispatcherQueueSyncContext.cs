/*
 * Runs SynchronizationContext callbacks on a DispatcherQueue's thread: Post queues them without
 * waiting, while Send runs them inline when already there, otherwise queues them and blocks until
 * they finish, rethrowing any failure.
 */
using System.Reflection;
using Windows.System;

namespace Bridge.Kit.Composition;

/// <summary>Awaits resume on the dispatcher queue's thread: posts go onto the queue, sends run there and wait.</summary>
public class DispatcherQueueSyncContext(DispatcherQueue queue) : SynchronizationContext
{
    public override void Post(SendOrPostCallback d, object? state) => queue.TryEnqueue(() => d(state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        // Runs inline on the queue's own thread, since blocking there would wait for a callback
        // that thread could never reach.
        if (queue.HasThreadAccess) { d(state); return; }
        using var done = new ManualResetEventSlim();
        Exception? error = null;
        if (!queue.TryEnqueue(() =>
        {
            try { d(state); }
            catch (Exception ex) { error = ex; }
            finally { done.Set(); }
        })) throw new InvalidOperationException("the dispatcher queue has shut down");
        done.Wait();
        // The failure caught on the queue's thread is rethrown here, with the original exception
        // kept as InnerException.
        if (error is not null) throw new TargetInvocationException(error);
    }

    public override SynchronizationContext CreateCopy() => new DispatcherQueueSyncContext(queue);
}
