// Stand-in for Eto.Forms' UITimer and Clipboard: the timer ticks on a background thread,
// the clipboard keeps its text in memory.
namespace Eto.Forms;

public class UITimer
{
    Timer _timer;

    /// Seconds between two Elapsed events.
    public double Interval { get; set; } = 1;

    public event EventHandler<EventArgs> Elapsed;

    public void Start()
    {
        Stop();
        var period = TimeSpan.FromSeconds(Interval);
        _timer = new Timer(_ => Elapsed?.Invoke(this, EventArgs.Empty), null, period, period);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }
}

public class Clipboard : IDisposable
{
    static string s_text;

    public string Text { get => s_text; set => s_text = value; }

    public void Dispose() { }
}
