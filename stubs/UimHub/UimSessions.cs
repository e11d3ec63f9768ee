// Part of the stand-in UIM server: the agents' sessions and the replies they owe.
using System.Collections.Concurrent;

namespace UimHub;

public class UimSessions
{
    private int _lastSessionId;
    private readonly ConcurrentDictionary<string, int> _sessionsByConnection = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _pendingReplies = new();

    public int Open(string connectionId)
    {
        var sessionId = Interlocked.Increment(ref _lastSessionId);
        _sessionsByConnection[connectionId] = sessionId;
        return sessionId;
    }

    public void Close(string connectionId)
    {
        _sessionsByConnection.TryRemove(connectionId, out _);
        if (_pendingReplies.TryRemove(connectionId, out var pending))
            pending.TrySetCanceled();
    }

    /// <summary>
    /// The most recently opened session that is still connected.
    /// </summary>
    public (string ConnectionId, int SessionId)? Latest()
    {
        var sessions = _sessionsByConnection.ToArray();
        if (sessions.Length == 0)
            return null;
        var latest = sessions.MaxBy(s => s.Value);
        return (latest.Key, latest.Value);
    }

    public Task<string> WaitForReply(string connectionId)
    {
        var pending = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingReplies[connectionId] = pending;
        return pending.Task;
    }

    public void Reply(string connectionId, string message)
    {
        if (_pendingReplies.TryRemove(connectionId, out var pending))
            pending.TrySetResult(message);
    }
}
