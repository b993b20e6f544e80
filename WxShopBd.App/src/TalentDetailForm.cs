/*
 * Shows one creator's detail in a read-only dialog. A header label gives the nickname, appid and
 * detail collection time, a grid lists the TalentDetailSnapshot fields, and a bottom bar holds the
 * close button.
 */
using WxShopBd.Core.Domain;
using WxShopBd.Core.Text;

namespace WxShopBd.App;

/// <summary>达人详情（只读）。</summary>
public sealed class TalentDetailForm : Form
{
    public TalentDetailForm(Talent talent)
    {
        // The snapshot is built once and feeds both the header text and the grid rows.
        var detail = TalentDetailSnapshot.From(talent);
        Text = $"达人详情 — {talent.Nickname}";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(Ui.Px(620), Ui.Px(640));

        var head = new Label
        {
            Name = "talentDetailHead", Dock = DockStyle.Top, AutoSize = false, Height = Ui.Px(48),
            Padding = new Padding(Ui.Px(8), Ui.Px(4), 0, 0),
            Text = $"{talent.Nickname}（{talent.TalentAppid}）\r\n详情采集时间：" +
                   (detail.CollectedLocal.Length == 0 ? "尚未采集" : detail.CollectedLocal)
        };
        var grid = new DataGridView
        {
            Name = "talentDetailGrid", Dock = DockStyle.Fill, ReadOnly = true, AutoGenerateColumns = false,
            AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Color.White
        };
        // AutoGenerateColumns is off, so only these four properties appear, each column sized
        // through Ui.Px.
        void Col(string prop, string header, int w) =>
            grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = prop, HeaderText = header, Width = Ui.Px(w) });
        Col(nameof(TalentDetailField.Group), "分组", 90);
        Col(nameof(TalentDetailField.Name), "项目", 140);
        Col(nameof(TalentDetailField.Value), "数值", 220);
        Col(nameof(TalentDetailField.Period), "口径", 130);
        grid.DataSource = detail.Fields.ToList();

        var close = new Button { Text = "关闭", AutoSize = true, DialogResult = DialogResult.Cancel };
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
            Padding = new Padding(Ui.Px(6))
        };
        bar.Controls.Add(close);
        // CancelButton together with DialogResult.Cancel lets Esc or the button close the dialog.
        CancelButton = close;

        // Docking is laid out in reverse order of adding, so the Fill grid is added first and
        // takes the space the top label and bottom bar leave.
        Controls.Add(grid);
        Controls.Add(head);
        Controls.Add(bar);
    }
}
