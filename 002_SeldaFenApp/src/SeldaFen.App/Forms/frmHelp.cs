using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SeldaFen.App.Forms
{
    /// <summary>
    /// Cửa sổ help ĐỘC LẬP, KHÔNG modal: hiển thị HTML trong WebBrowser, mở bằng
    /// <see cref="Form.Show()"/> (không phải ShowDialog), có thể move/resize/minimize.
    /// </summary>
    [ComVisible(true)] // WebBrowser.ObjectForScripting xuất interop COM
    public sealed class frmHelp : Form, IMessageFilter
    {
        private readonly WebBrowser _browser;

        public void EscClose() { Close(); }

        /// <summary>
        /// The first Navigating event comes from loading DocumentText, so it must not be handled as
        /// a link click.
        /// </summary>
        private bool _firstNav = true;

        private frmHelp(string title, string html)
        {
            SeldaFen.App.Services.WebBrowserCompat.EnableModernRendering();
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            Size = Services.Dpi.DpSize(this, 1040, 720);
            MinimumSize = Services.Dpi.DpSize(this, 720, 480);
            BackColor = System.Drawing.Color.FromArgb(30, 30, 30);
            ShowInTaskbar = false;
            try { Icon = global::Icons.EmbeddedIcons.AppIcon(); } catch { }

            _browser = new WebBrowser
            {
                Dock = DockStyle.Fill,
                AllowWebBrowserDrop = false,
                IsWebBrowserContextMenuEnabled = false,
                ScriptErrorsSuppressed = true,
                WebBrowserShortcutsEnabled = true,
            };
            // Links that ask for a new window are blocked instead of opening a separate browser
            // window.
            _browser.NewWindow += (_, ev) => ev.Cancel = true;
            _browser.Navigating += OnNavigating;
            // Page script can call public members such as EscClose through window.external, which
            // needs the ComVisible attribute.
            _browser.ObjectForScripting = this;
            Controls.Add(_browser);

            _browser.DocumentText = html;

            // ESC ở level form.
            KeyPreview = true;
            KeyDown += OnKeyDown;
            // IMessageFilter bắt ESC TRƯỚC khi WebBrowser nuốt phím.
            Application.AddMessageFilter(this);
            FormClosed += OnFormClosed;
        }

        bool IMessageFilter.PreFilterMessage(ref Message m)
        {
            // The filter sees keys for the whole application, so ContainsFocus limits it to this
            // window; returning true swallows the Escape key.
            if (m.Msg == 0x0100 /*WM_KEYDOWN*/ && (int)m.WParam == (int)Keys.Escape
                && ContainsFocus)
            { Close(); return true; }
            return false;
        }

        private void OnNavigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            // Lần điều hướng đầu tiên là nạp DocumentText gốc.
            if (_firstNav)
            {
                _firstNav = false;
                return;
            }

            // Link http* mở trong trình duyệt thật.
            var url = e.Url?.ToString() ?? "";
            if (url.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase))
                return;
            // URLs that are not http or https stay inside the help window.
            if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                try
                {
                    // UseShellExecute is needed so the URL opens in the default browser.
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch { /* không mở được thì thôi */ }
            }
        }

        /// <summary>
        /// Mở một help document độc lập (HTML). <paramref name="owner"/> là cửa sổ cha,
        /// <paramref name="title"/> là title cửa sổ.
        /// </summary>
        public static void Show(IWin32Window owner, string title, string html) =>
            new frmHelp(title, html).Show(owner);

        #region Cảnh báo ESC
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) { Close(); }
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            // The filter must be removed here, or Application keeps calling this closed form's
            // filter.
            Application.RemoveMessageFilter(this);
        }
		#endregion
    }
}
