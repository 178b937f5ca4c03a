// Stand-in for Eto.Forms' UITimer and Clipboard: the timer ticks on a background thread (and once on
// the host's thread before it prints a panel), the clipboard keeps its text in memory.
namespace Eto.Forms;

public class UITimer
{
    static readonly HashSet<UITimer> s_started = [];
    Timer _timer;

    /// Seconds between two Elapsed events.
    public double Interval { get; set; } = 1;

    public event EventHandler<EventArgs> Elapsed;

    public void Start()
    {
        Stop();
        var period = TimeSpan.FromSeconds(Interval);
        _timer = new Timer(_ => Tick(), null, period, period);
        lock (s_started) s_started.Add(this);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
        lock (s_started) s_started.Remove(this);
    }

    /// Raises Elapsed of each started timer once, on the calling thread.
    internal static void TickStarted()
    {
        UITimer[] started;
        lock (s_started) started = [.. s_started];
        foreach (var t in started) t.Tick();
    }

    void Tick()
    {
        lock (this) Elapsed?.Invoke(this, EventArgs.Empty);
    }
}

public class Clipboard : IDisposable
{
    static string s_text;

    public string Text { get => s_text; set => s_text = value; }

    public void Dispose() { }
}
