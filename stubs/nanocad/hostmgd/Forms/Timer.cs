// Part of the nanoCAD stand-in (plain replacement of the CAD host for this project's bridge).
namespace System.Windows.Forms;

/// <summary>A UI timer: Tick is raised on the host's UI thread by its loop every Interval ms.</summary>
public class Timer : IDisposable
{
    DateTime _next;
    public int Interval { get; set; } = 100;
    public bool Enabled { get; private set; }
    public event EventHandler Tick;

    public void Start()
    {
        _next = DateTime.UtcNow.AddMilliseconds(Interval);
        Enabled = true;
        HostMgd.ApplicationServices.UiLoop.Register(this);
    }

    public void Stop()
    {
        Enabled = false;
        HostMgd.ApplicationServices.UiLoop.Unregister(this);
    }

    public void Dispose() { Stop(); Tick = null; }

    internal bool Due(DateTime now) => Enabled && now >= _next;

    internal void Fire()
    {
        if (!Enabled) return;
        _next = DateTime.UtcNow.AddMilliseconds(Math.Max(1, Interval));
        Tick?.Invoke(this, EventArgs.Empty);
    }
}
