/*
 * Runs a caller-supplied job on a background thread behind a modal dialog and returns how it
 * ended. The thread starts only once the dialog is shown. The job reports progress through Report,
 * which posts updates to the UI thread. When it finishes, Work records the outcome in _done,
 * _cancelled and _error and then posts Close. Run reads those fields after ShowDialog returns. The
 * form cannot be closed until _done is set; any close attempt before that becomes a cancel request
 * instead.
 */
using SeldaFen.App.Controls;
using SeldaFen.App.Services;

namespace SeldaFen.App.Forms;

/// <summary>
/// Hộp thoại tiến trình modal: chạy một việc trên thread nền, hiện % và dòng trạng thái,
/// nút Huỷ báo huỷ qua CancellationToken.
/// </summary>
public sealed class frmProgress : Form
{
    private readonly Label _status = new();
    private readonly DarkProgressBar _bar = new();
    private readonly Button _btnCancel = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// The job receives a progress callback (percent and message) and the token. It must watch the
    /// token for cancellation to stop it.
    /// </summary>
    private readonly Action<Action<int, string>, CancellationToken> _work;
    /// <summary>
    /// These flags are written on the worker thread and read by Run only after the dialog has
    /// closed.
    /// </summary>
    private bool _done, _cancelled;
    private Exception? _error;

    private frmProgress(string title, Action<Action<int, string>, CancellationToken> work)
    {
        _work = work;
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        // The title bar has no close box, so the Cancel button and OnFormClosing are the only ways
        // a user can try to end the dialog.
        ControlBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(45, 45, 48);
        ForeColor = Color.Gainsboro;
        ClientSize = Dpi.DpSize(this, 420, 112);

        _status.SetBounds(Dpi.Dp(this, 14), Dpi.Dp(this, 12), Dpi.Dp(this, 392), Dpi.Dp(this, 20));
        _bar.SetBounds(Dpi.Dp(this, 14), Dpi.Dp(this, 38), Dpi.Dp(this, 392), Dpi.Dp(this, 20));
        _bar.ShowPercentage = true;
        _bar.ForeColor = Color.Gainsboro;
        _btnCancel.SetBounds(Dpi.Dp(this, 316), Dpi.Dp(this, 72), Dpi.Dp(this, 90), Dpi.Dp(this, 28));
        _btnCancel.Text = "Huỷ";
        _btnCancel.FlatStyle = FlatStyle.Flat;
        _btnCancel.BackColor = Color.FromArgb(60, 60, 64);
        // Cancel only signals the token and disables itself. The dialog stays open until the job
        // actually returns or throws.
        _btnCancel.Click += (_, _) => { _btnCancel.Enabled = false; _status.Text = "Đang huỷ…"; _cts.Cancel(); };
        Controls.AddRange([_status, _bar, _btnCancel]);
    }

    /// <summary>
    /// Chạy <paramref name="work"/> trên thread nền trong hộp thoại modal.
    /// Trả về (xong, đã huỷ, lỗi).
    /// </summary>
    public static (bool ok, bool cancelled, Exception? error) Run(IWin32Window owner, string title,
        Action<Action<int, string>, CancellationToken> work)
    {
        using var dlg = new frmProgress(title, work);
        dlg.ShowDialog(owner);
        // The call returns success only when the job completed without an exception and was not
        // cancelled. Example: a job that throws OperationCanceledException returns (false, true,
        // null). A job that ignores the token and returns normally still counts as ok.
        return (dlg._done && dlg._error == null && !dlg._cancelled, dlg._cancelled, dlg._error);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Starting the thread in OnShown means the window handle already exists, which Report and
        // Work need for BeginInvoke. Marking it as a background thread keeps it from holding the
        // process open.
        var thread = new Thread(Work) { IsBackground = true, Name = "frmProgress" };
        thread.Start();
    }

    private void Work()
    {
        try
        {
            _work(Report, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Only OperationCanceledException and types derived from it count as a cancellation.
            // Every other exception is kept and returned as the error.
            _cancelled = true;
        }
        catch (Exception ex)
        {
            _error = ex;
        }
        // _done must be set before Close is posted; otherwise OnFormClosing would refuse the close
        // again.
        _done = true;
        try { BeginInvoke(new Action(Close)); } catch (InvalidOperationException) { /* form đã đóng */ }
    }

    private void Report(int percent, string message)
    {
        if (IsDisposed) return;
        try
        {
            BeginInvoke(new Action(() =>
            {
                // Out-of-range percentages are clamped before they reach the bar, so 120 shows as
                // 100 and -5 shows as 0.
                _bar.Value = Math.Clamp(percent, 0, 100);
                // After a cancel request the "cancelling" text stays on screen, and later messages
                // from the job only move the bar.
                if (!_cts.IsCancellationRequested) _status.Text = message;
            }));
        }
        catch (InvalidOperationException) { /* form đã đóng */ }
    }

    /// <summary>Không cho đóng khi việc còn chạy (Huỷ thì chờ việc dừng).</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // While the job is still running, the close is cancelled and turned into a cancel request.
        // The Close posted from Work then succeeds.
        if (!_done) { e.Cancel = true; _cts.Cancel(); }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _cts.Dispose();
        base.Dispose(disposing);
    }
}
