// Part of the nanoCAD stand-in (plain replacement of the CAD host for this project's bridge).
using System.Collections.Concurrent;

namespace HostMgd.ApplicationServices;

/// <summary>
/// The host's one UI thread: runs posted work, ticks the UI timers and raises Application.Idle
/// until stopped.
/// </summary>
public static class UiLoop
{
    static readonly BlockingCollection<Action> Work = new();
    static readonly List<System.Windows.Forms.Timer> Timers = new();
    static volatile bool _stopping;

    public static int ThreadId { get; private set; }
    public static bool Stopping => _stopping;

    /// <summary>Queues work for the UI thread (safe from any thread).</summary>
    public static void Post(Action action) { if (!Work.IsAddingCompleted) Work.Add(action); }

    public static void Stop() { _stopping = true; Post(() => { }); }

    internal static void Register(System.Windows.Forms.Timer timer) { lock (Timers) if (!Timers.Contains(timer)) Timers.Add(timer); }
    internal static void Unregister(System.Windows.Forms.Timer timer) { lock (Timers) Timers.Remove(timer); }

    /// <summary>Marks the calling thread as the UI thread (before the plug-in is initialized).</summary>
    public static void Enter() => ThreadId = Environment.CurrentManagedThreadId;

    /// <summary>Runs the loop on the calling thread until Stop.</summary>
    public static void Run()
    {
        Enter();
        var idle = DateTime.UtcNow;
        while (!_stopping)
        {
            if (Work.TryTake(out var action, 20)) { Invoke(action); continue; }
            System.Windows.Forms.Timer[] due;
            var now = DateTime.UtcNow;
            lock (Timers) due = Timers.Where(t => t.Due(now)).ToArray();
            foreach (var timer in due) Invoke(timer.Fire);
            if (now - idle >= TimeSpan.FromMilliseconds(50)) { idle = now; Invoke(Application.RaiseIdle); }
        }
        while (Work.TryTake(out var rest)) Invoke(rest);
    }

    static void Invoke(Action action)
    {
        try { action(); }
        catch (Exception error) { Console.Error.WriteLine("UI loop: " + error); }
    }
}
