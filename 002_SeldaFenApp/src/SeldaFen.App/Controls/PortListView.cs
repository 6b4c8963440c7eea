using System.Runtime.InteropServices;

namespace SeldaFen.App.Controls;

/// <summary>ListView vẽ đệm kép, đặt được khoảng cách lưới icon (LVM_SETICONSPACING).</summary>
public sealed class PortListView : ListView
{
    private const int LVM_SETICONSPACING = 0x1035;

    public PortListView()
    {
        DoubleBuffered = true;
    }

    /// <summary>Khoảng cách ô lưới ở dạng LargeIcon (px).</summary>
    public void SetIconSpacing(int cx, int cy)
    {
        SendMessage(Handle, LVM_SETICONSPACING, IntPtr.Zero, (IntPtr)((cy << 16) | (cx & 0xFFFF)));
        Invalidate();
    }

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
}
