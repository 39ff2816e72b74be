namespace Bridge.Kit.Ipc;

/// <summary>At most <c>count</c> takes in any <c>periodMs</c> milliseconds.</summary>
public sealed class RateLimit(int count, int periodMs)
{
    readonly Queue<long> _taken = new();

    /// <summary>The clock, in milliseconds.</summary>
    internal Func<long> Now = () => Environment.TickCount64;

    /// <summary>True when there was room, and takes it; false when the window is full.</summary>
    public bool Take()
    {
        var now = Now();
        while (_taken.Count > 0 && now - _taken.Peek() >= periodMs) _taken.Dequeue();
        if (_taken.Count >= count) return false;
        _taken.Enqueue(now);
        return true;
    }
}
