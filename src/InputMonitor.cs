using System.Runtime.InteropServices;

namespace RetroWeatherRewind;

/// <summary>
/// Raises Triggered once at the first input after Start. The browser takes the window's input
/// itself, so the session's last input time is polled.
/// </summary>
public sealed class InputMonitor : IDisposable
{
    private Timer? _timer;
    private uint _startTime;
    private int _triggered;

    public event EventHandler? Triggered;

    public void Start()
    {
        _startTime = LastInputTime();
        _timer = new Timer(_ => Poll(), null, 100, 100);
    }

    public void Dispose() => _timer?.Dispose();

    private void Poll()
    {
        // Only the first change fires, even when polls overlap.
        if (LastInputTime() != _startTime && Interlocked.Exchange(ref _triggered, 1) == 0)
            Triggered?.Invoke(this, EventArgs.Empty);
    }

    private static uint LastInputTime()
    {
        LASTINPUTINFO info = new() { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
        GetLastInputInfo(ref info);
        return info.dwTime;
    }

    private struct LASTINPUTINFO { public uint cbSize, dwTime; }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);
}
