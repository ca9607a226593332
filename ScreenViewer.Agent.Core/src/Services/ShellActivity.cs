/*
 * Decides when an interactive shell has been idle long enough to close. Touch and each open
 * operation refresh a timestamp from the given TimeProvider, and TryExpire closes only when no
 * operation is open and the timeout has elapsed. All state sits behind one lock, and once
 * TryExpire or Stop closes it, further activity is refused.
 */
namespace ScreenViewer.Agent.Core.Services;

/// <summary>Tracks an interactive shell's activity for its idle timeout.</summary>
public sealed class ShellActivity
{
    private readonly TimeProvider _clock;
    private readonly object _gate;
    private long _lastActivity;
    private int _operations;
    private bool _closed;

    public ShellActivity(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        _gate = new();
        _lastActivity = _clock.GetTimestamp();
    }

    public bool Touch()
    {
        lock (_gate)
        {
            // The false result tells the caller the activity came after closing.
            if (_closed) return false;
            _lastActivity = _clock.GetTimestamp();
            return true;
        }
    }

    /// <summary>Holds the shell open until the returned operation is disposed.</summary>
    public IDisposable? BeginOperation()
    {
        lock (_gate)
        {
            if (_closed) return null;
            _operations++;
            _lastActivity = _clock.GetTimestamp();
            return new Operation(this);
        }
    }

    public bool TryExpire(TimeSpan idleTimeout)
    {
        lock (_gate)
        {
            // A zero or negative timeout disables expiry, and any open operation blocks it.
            if (_closed || idleTimeout <= TimeSpan.Zero || _operations != 0 ||
                _clock.GetElapsedTime(_lastActivity) < idleTimeout) return false;
            _closed = true;
            return true;
        }
    }

    public void Stop()
    {
        lock (_gate) _closed = true;
    }

    private sealed class Operation(ShellActivity owner) : IDisposable
    {
        private ShellActivity? _owner = owner;

        public void Dispose()
        {
            // The exchange makes Dispose idempotent, so a second call does not decrement the count
            // again.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null) return;
            lock (owner._gate)
            {
                owner._operations--;
                owner._lastActivity = owner._clock.GetTimestamp();
            }
        }
    }
}
