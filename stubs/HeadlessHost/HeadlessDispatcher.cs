// Stand-in for the WinUI host's dispatcher: no platform runs here, so this queue and these timers
// do the UI thread's part. Work from other threads waits in the queue until the host's thread runs
// it, and timers tick only while that thread runs the dispatcher.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace HeadlessHost;

/// <summary>
/// One dispatcher for the whole app, given to every thread that asks, as a single-window desktop
/// head does; the thread that builds it is the UI thread.
/// </summary>
public sealed class HeadlessDispatcher : IDispatcherProvider, IDispatcher
{
    private readonly Thread _uiThread = Thread.CurrentThread;
    private readonly ConcurrentQueue<Action> _queue = new();
    private readonly List<HeadlessTimer> _timers = new();

    public bool IsDispatchRequired => Thread.CurrentThread != _uiThread;

    /// <summary>How many timers are ticking: a view that has nothing left to do stops its own.</summary>
    public int RunningTimers
    {
        get { lock (_timers) return _timers.Count; }
    }

    public IDispatcher? GetForCurrentThread() => this;

    public bool Dispatch(Action action)
    {
        _queue.Enqueue(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        var timer = CreateTimer();
        timer.Interval = delay;
        timer.IsRepeating = false;
        timer.Tick += (_, _) => action();
        timer.Start();
        return true;
    }

    public IDispatcherTimer CreateTimer() => new HeadlessTimer(this);

    /// <summary>
    /// Runs queued work and due timers on this thread until the time is up.
    /// </summary>
    public void RunFor(TimeSpan span)
    {
        var end = DateTime.UtcNow + span;
        do
        {
            RunPending();
            Thread.Sleep(2);
        }
        while (DateTime.UtcNow < end);
        RunPending();
    }

    /// <summary>
    /// Runs the work queued so far, then each timer whose interval has passed.
    /// </summary>
    public void RunPending()
    {
        while (_queue.TryDequeue(out var action))
            action();
        var now = DateTime.UtcNow;
        HeadlessTimer[] due;
        lock (_timers)
            due = _timers.Where(t => t.DueAt <= now).ToArray();
        foreach (var timer in due)
            timer.Fire(now);
    }

    internal void Track(HeadlessTimer timer, bool running)
    {
        lock (_timers)
        {
            _timers.Remove(timer);
            if (running)
                _timers.Add(timer);
        }
    }
}

public sealed class HeadlessTimer(HeadlessDispatcher dispatcher) : IDispatcherTimer
{
    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning { get; private set; }
    internal DateTime DueAt { get; private set; }

    public event EventHandler? Tick;

    public void Start()
    {
        IsRunning = true;
        DueAt = DateTime.UtcNow + Interval;
        dispatcher.Track(this, true);
    }

    public void Stop()
    {
        IsRunning = false;
        dispatcher.Track(this, false);
    }

    internal void Fire(DateTime now)
    {
        // A handler may stop this timer, or retune its Interval, while it ticks.
        if (!IsRunning)
            return;
        if (IsRepeating)
            DueAt = now + Interval;
        else
            Stop();
        Tick?.Invoke(this, EventArgs.Empty);
    }
}
