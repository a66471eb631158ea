/*
 * Counts reports inside a fixed 60,000 ms window that opens at the first send. A start of 0 means
 * no window is open, so a timestamp of 0 is stored as 1 to keep that marker. Example: after sends
 * at 1000, 2000, 3000 and 4000, CanSend(5000) is false and CanSend(61000) opens a new window and
 * returns true.
 */
namespace BeldeVex.Domain;

public sealed class ChatReportWindow
{
    private int _count;
    private ulong _windowStartMs;

    public void Reset()
    {
        _count = 0;
        _windowStartMs = 0;
    }

    public bool CanSend(ulong nowMs)
    {
        Advance(nowMs);
        return _count < ChatReport.MaxPerWindow;
    }

    public void RegisterSent(ulong nowMs)
    {
        // The first send opens the window at its own timestamp.
        if (_windowStartMs == 0)
        {
            _windowStartMs = nowMs == 0 ? 1 : nowMs;
        }

        Advance(nowMs);
        _count++;
    }

    private void Advance(ulong nowMs)
    {
        if (_windowStartMs == 0)
        {
            return;
        }

        // The window is kept only while nowMs lies in [start, start + 60000). A clock that goes
        // backwards also resets the count.
        if (nowMs >= _windowStartMs && nowMs - _windowStartMs < ChatReport.WindowMs)
        {
            return;
        }

        _windowStartMs = nowMs == 0 ? 1 : nowMs;
        _count = 0;
    }
}
