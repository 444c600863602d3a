/*
 * Limits how fast bytes may be consumed: callers await ConsumeAsync before each read, and it
 * returns once enough tokens have built up from time elapsed since the last refill, otherwise it
 * sleeps and tries again. A lock guards the shared token count so concurrent callers draw on one
 * budget.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace PelvaVex.Core.Download;

public class TokenBucket
{
    private readonly int _bytesPerSecond;
    private readonly Stopwatch _stopwatch;
    private long _availableTokens;
    private readonly object _lock = new();

    public TokenBucket(int bytesPerSecond)
    {
        _bytesPerSecond = bytesPerSecond;
        // The bucket starts full, so one second's worth passes without waiting.
        _availableTokens = bytesPerSecond;
        _stopwatch = Stopwatch.StartNew();
    }

    public async Task ConsumeAsync(int bytes, CancellationToken cancellationToken = default)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            int delayMs;
            lock (_lock)
            {
                // At 1000 bytes per second, 0.25 s elapsed gives 250 tokens.
                long accruedTokens = (long)(_stopwatch.Elapsed.TotalSeconds * _bytesPerSecond);
                if (accruedTokens > 0)
                {
                    // The bucket holds one second of tokens, or one whole request if that is larger,
                    // so a read bigger than the per-second rate can still be let through.
                    _availableTokens = Math.Min(_availableTokens + accruedTokens, Math.Max(_bytesPerSecond, bytes));
                    _stopwatch.Restart();
                }

                if (_availableTokens >= bytes)
                {
                    _availableTokens -= bytes;
                    break;
                }

                // The wait covers the shortfall at the set rate: 300 missing bytes at 1000 per
                // second is 300 ms.
                delayMs = (int)((bytes - _availableTokens) / (double)_bytesPerSecond * 1000);
            }

            // The 10 ms floor keeps a tiny shortfall from spinning.
            await Task.Delay(Math.Max(delayMs, 10), cancellationToken);
        }
    }
}
