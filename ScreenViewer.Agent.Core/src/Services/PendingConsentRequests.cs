namespace ScreenViewer.Agent.Core.Services;

/// <summary>
/// Consent prompts open on the current broker connection, keyed by request id. A request the broker
/// repeats joins the prompt already open; a prompt dropped by <see cref="Clear"/> (connection lost or
/// replaced) is answered to nobody, since the broker that asked has forgotten it.
/// </summary>
public sealed class PendingConsentRequests
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Task<bool>> _pending = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns the prompt already open for the request id, or starts one through <paramref name="show"/>.
    /// </summary>
    public Task<bool> GetOrStart(string requestId, Func<Task<bool>> show)
    {
        lock (_gate)
        {
            if (_pending.TryGetValue(requestId, out var open)) return open;
            var prompt = show();
            _pending[requestId] = prompt;
            return prompt;
        }
    }

    /// <summary>
    /// Takes the answered prompt off the list. True only for the first caller while the prompt was
    /// still pending, so each request is reported once and never after a Clear.
    /// </summary>
    public bool TryComplete(string requestId, Task<bool> prompt)
    {
        lock (_gate)
        {
            if (!_pending.TryGetValue(requestId, out var open) || !ReferenceEquals(open, prompt)) return false;
            _pending.Remove(requestId);
            return true;
        }
    }

    public void Clear()
    {
        lock (_gate) _pending.Clear();
    }
}
