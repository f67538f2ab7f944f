using System.Diagnostics;

namespace Voicefall.Tests;

public sealed class HedgedTests
{
    private static readonly TimeSpan Soon = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan Late = TimeSpan.FromSeconds(5);

    private static async Task<string> Hang(CancellationToken ct)
    {
        await Task.Delay(Timeout.Infinite, ct);
        return "hung";
    }

    [Fact]
    public async Task SlowPrimaryLosesToTheBackupAndIsCancelled()
    {
        var primaryToken = new TaskCompletionSource<CancellationToken>();

        var result = await Hedged.RunAsync(Soon, TimeSpan.FromSeconds(10), _ => true, (i, ct) =>
        {
            if (i == 1) return Task.FromResult("backup");
            primaryToken.SetResult(ct);
            return Hang(ct);
        });

        Assert.Equal("backup", result);
        Assert.True((await primaryToken.Task).IsCancellationRequested);
    }

    [Fact]
    public async Task DeadlineEndsAttemptsThatNeverFinish()
    {
        await Assert.ThrowsAsync<Hedged.DeadlineExceededException>(() =>
            Hedged.RunAsync(Soon, TimeSpan.FromMilliseconds(500), _ => true, (_, ct) => Hang(ct)));
    }

    [Fact]
    public async Task NonTransientFailureIsRethrownWithoutABackup()
    {
        var attempts = 0;

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Hedged.RunAsync<string>(Late, Late, _ => false, (_, _) =>
            {
                Interlocked.Increment(ref attempts);
                throw new InvalidOperationException();
            }));

        Assert.Equal(1, attempts);
    }

    [Fact]
    public async Task TransientFailureStartsTheBackupAtOnce()
    {
        var clock = Stopwatch.StartNew();

        var result = await Hedged.RunAsync(Late, TimeSpan.FromSeconds(10), _ => true, (i, _) =>
            i == 0 ? throw new TimeoutException() : Task.FromResult("backup"));

        Assert.Equal("backup", result);
        Assert.True(clock.Elapsed < Late);
    }

    [Fact]
    public async Task BothFailingRethrowsTheLastCause()
    {
        var e = await Assert.ThrowsAsync<TimeoutException>(() =>
            Hedged.RunAsync<string>(Late, TimeSpan.FromSeconds(10), _ => true, (i, _) =>
                throw new TimeoutException("attempt " + i)));

        Assert.Equal("attempt 1", e.Message);
    }
}
