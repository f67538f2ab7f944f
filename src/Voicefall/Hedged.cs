using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Voicefall;

/// <summary>Bounding a slow cloud attempt: a backup attempt after a delay, and an
/// overall deadline.</summary>
public static class Hedged
{
    /// <summary>A backup starts after an audio-scaled gap.</summary>
    public static TimeSpan HedgeDelay(double audioSeconds) => TimeSpan.FromSeconds(4.5 + audioSeconds * 0.1);

    /// <summary>The last-resort cutoff, scaled with the audio length.</summary>
    public static TimeSpan Deadline(double audioSeconds) => TimeSpan.FromSeconds(10 + audioSeconds * 0.3);

    /// <summary>Thrown when the deadline fires first, so the caller can fall back instead of
    /// misreading the cut-off attempt as something else.</summary>
    public sealed class DeadlineExceededException : Exception
    {
    }

    /// <summary>One hedged invocation: the primary, an optional backup once
    /// <paramref name="hedgeAfter"/> passes without a result, the first success wins, and
    /// the loser is signalled.</summary>
    /// <param name="isTransient">Which failures warrant waiting on the other attempt. Only
    /// meaningful while an attempt remains — otherwise the exception is rethrown.</param>
    /// <param name="attempt">
    /// The int is 0 (primary) or 1 (backup).
    /// </param>
    public static async Task<T> RunAsync<T>(TimeSpan hedgeAfter, TimeSpan deadline,
        Func<Exception, bool> isTransient, Func<int, CancellationToken, Task<T>> attempt)
    {
        // Every return path — the win, the deadline, the rethrow of a transient failure —
        // signals the loser before unwinding. Cancelling the winner spuriously is safe.
        using var cts = new CancellationTokenSource();
        var hedge = Task.Delay(hedgeAfter, cts.Token);
        var timeout = Task.Delay(deadline, cts.Token);
        // Task.Run: the factory must see OUR token even if another attempt already
        // completed — otherwise a late starter kicks off the very request we cancel.
        Task<T> Start(int i) => Task.Run(() => attempt(i, cts.Token));
        var pending = new List<Task<T>> { Start(0) };
        var started = 1;

        try
        {
            while (true)
            {
                var watch = new List<Task>(pending) { timeout };
                if (started < 2) watch.Add(hedge);
                var t = await Task.WhenAny(watch).ConfigureAwait(false);

                if (t == timeout) throw new DeadlineExceededException();

                if (t == hedge)
                {
                    pending.Add(Start(started++));
                    continue;
                }

                var done = (Task<T>)t;
                pending.Remove(done);
                if (done.Status == TaskStatus.RanToCompletion) return done.Result;

                var cause = done.Exception?.InnerException ?? new OperationCanceledException();
                if (!isTransient(cause))
                    ExceptionDispatchInfo.Capture(cause).Throw();

                if (started < 2)
                    pending.Add(Start(started++));
                else if (pending.Count == 0)
                    ExceptionDispatchInfo.Capture(cause).Throw();
            }
        }
        finally
        {
            cts.Cancel();
        }
    }
}
