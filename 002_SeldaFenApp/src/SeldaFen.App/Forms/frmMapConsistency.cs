/*
 * Lists every scene's MAP layout so the user can see which scenes block export because their
 * layout differs. The constructor computes one reference signature from the stats. It then counts
 * the rows that failed or differ from it and builds a read-only table with one row per stat. A ✓
 * appears only on rows that loaded and match the reference. The dialog keeps no state after
 * construction.
 */
using Icons;
using SeldaFen.App.Controls;
using SeldaFen.App.Services;

namespace SeldaFen.App.Forms;

/// <summary>
/// Báo MAP của các cảnh không khớp nhau (số cổng, loại LED, số LED mỗi cổng) nên chưa xuất được.
/// Mỗi cảnh một dòng; dòng khác cấu hình tham chiếu (cảnh hợp lệ đầu tiên) hoặc lỗi đánh dấu ✗.
/// </summary>
public sealed class frmMapConsistency : Form
{
    public frmMapConsistency(List<MapStat> stats)
    {
        Text = "Kiểm tra MAP các cảnh";
        Icon = EmbeddedIcons.MapIcon();
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        ClientSize = Dpi.DpSize(this, 760, 360);
        BackColor = ControlTheme.PanelBackColor;
        ForeColor = ControlTheme.TextColor;
        Padding = Dpi.DpPad(this, 10);

        string reference = MapConsistencyChecker.ReferenceSignature(stats);
        // The label names the first entry with Ok set; when no entry is Ok, the quoted scene name
        // is left out of the sentence.
        var refScene = stats.FirstOrDefault(s => s.Ok)?.SceneName;
        // Failed entries count as different even when their Signature happens to equal the
        // reference. Example: with five stats, one failed and one with a different port count
        // gives 2.
        int bad = stats.Count(s => !s.Ok || s.Signature != reference);

        var info = new Label
        {
            Dock = DockStyle.Top, Height = Dpi.Dp(this, 44), TextAlign = ContentAlignment.MiddleLeft,
            Text = "Mọi cảnh phải dùng MAP cùng bố cục (cùng số cổng, loại LED và số LED mỗi cổng) mới xuất được.\n"
                 + $"{bad} cảnh khác cấu hình tham chiếu" + (refScene != null ? $" (cảnh \"{refScene}\")" : "") + ", đánh dấu ✗.",
        };

        // The list is only for display: the header cannot be clicked, so the rows cannot be
        // re-sorted away from the order in stats.
        var list = new PortListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
        ControlTheme.ApplyControlTheme(list);
        ControlTheme.EnableOwnerDraw(list);
        // This unnamed narrow column holds only the ✓/✗ mark.
        list.Columns.Add("", Dpi.Dp(this, 28), HorizontalAlignment.Center);
        list.Columns.Add("Cảnh", Dpi.Dp(this, 130));
        list.Columns.Add("MAP", Dpi.Dp(this, 130));
        list.Columns.Add("Cổng", Dpi.Dp(this, 50), HorizontalAlignment.Center);
        list.Columns.Add("Loại LED", Dpi.Dp(this, 110));
        list.Columns.Add("LED mỗi cổng", Dpi.Dp(this, 290));
        foreach (var s in stats)
        {
            // A row is marked ✓ only when both conditions hold; an entry that failed to load
            // always gets ✗.
            bool same = s.Ok && s.Signature == reference;
            // Failed entries have no port or LED data, so those cells show a dash and the last
            // column shows the error text instead.
            list.Items.Add(new ListViewItem(s.Ok
                ? new[] { same ? "✓" : "✗", s.SceneName, s.MapName, s.PortCount.ToString(), s.LedTypesText, s.PerPortText }
                : new[] { "✗", s.SceneName, s.MapName, "—", "—", "Lỗi: " + s.Error }));
        }

        var close = new Button
        {
            Text = "Đóng", DialogResult = DialogResult.OK, Dock = DockStyle.Right, Width = Dpi.Dp(this, 90),
            FlatStyle = FlatStyle.Flat, BackColor = ControlTheme.AccentColor, ForeColor = Color.White, UseVisualStyleBackColor = false,
        };
        close.FlatAppearance.BorderSize = 0;
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = Dpi.Dp(this, 40), Padding = Dpi.DpPad(this, 0, 8, 0, 0) };
        bottom.Controls.Add(close);

        // Docked controls are laid out from the last one added to the first. The Fill list is
        // added first, so it only gets the space left over after the Bottom panel and the Top
        // label.
        Controls.Add(list);
        Controls.Add(info);
        Controls.Add(bottom);
        // Enter and Esc both close the dialog through the same button with DialogResult.OK,
        // because it only reports and has nothing to confirm.
        AcceptButton = close;
        CancelButton = close;
    }
}
