namespace SeldaFen.App.Controls;

/// <summary>
/// Bánh xe chuột cuộn control nằm dưới con trỏ (không phải control đang giữ focus).
/// Form tự lọc bánh xe (một <see cref="IMessageFilter"/>, ví dụ frmAdvance) thì để nó tự xử lý.
/// </summary>
public sealed class MouseWheelRouter : IMessageFilter
{
    private const int WM_MOUSEWHEEL = 0x020A;
    private static readonly System.Reflection.MethodInfo WndProc =
        typeof(Control).GetMethod("WndProc", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;

    public bool PreFilterMessage(ref Message m)
    {
        if (m.Msg != WM_MOUSEWHEEL) return false;
        var target = ControlAt(Cursor.Position);
        if (target is null || target.Handle == m.HWnd || target.FindForm() is IMessageFilter) return false;
        var msg = Message.Create(target.Handle, m.Msg, m.WParam, m.LParam);
        WndProc.Invoke(target, new object[] { msg });
        return true;
    }

    /// <summary>Control sâu nhất dưới điểm màn hình <paramref name="screen"/>, trong các form đang mở.</summary>
    internal static Control? ControlAt(Point screen)
    {
        Control? hit = null;
        foreach (Form f in Application.OpenForms)
            if (f.Visible && f.Bounds.Contains(screen) && (hit is null || f.TopMost || f == Form.ActiveForm)) hit = f;
        for (var c = hit; c is not null;)
        {
            var child = c.GetChildAtPoint(c.PointToClient(screen), GetChildAtPointSkip.Invisible | GetChildAtPointSkip.Disabled);
            if (child is null) break;
            hit = c = child;
        }
        return hit;
    }
}
