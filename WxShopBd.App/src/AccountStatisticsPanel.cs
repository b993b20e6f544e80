using WxShopBd.Core.Data;

namespace WxShopBd.App;

/// <summary>「数据统计」页：按店铺与日期的联系方式采集数，以及发送统计。</summary>
public sealed class AccountStatisticsPanel : UserControl
{
    private const int ContactDays = 30;
    private const int RunLimit = 50;
    private const int TargetLimit = 500;

    private readonly AccountStatisticsStore _accounts;
    private readonly SendStatisticsStore _sends;
    private readonly Label _status = new() { AutoSize = true, Margin = new Padding(Ui.Px(8), Ui.Px(7), 0, 0) };
    private readonly Label _summary = new()
    {
        Name = "statisticsSummary", Dock = DockStyle.Top, AutoSize = false, Height = Ui.Px(46),
        Padding = new Padding(Ui.Px(8), Ui.Px(4), 0, 0)
    };
    private readonly DataGridView _contacts = NewGrid("statisticsContacts");
    private readonly DataGridView _runs = NewGrid("statisticsRuns");
    private readonly DataGridView _targets = NewGrid("statisticsTargets");
    private readonly GroupBox _contactsBox = new() { Dock = DockStyle.Fill, Text = $"近{ContactDays}天采集到联系方式的达人（按店铺与日期）" };
    private readonly GroupBox _runsBox = new() { Dock = DockStyle.Fill, Text = "最近执行" };
    private readonly GroupBox _targetsBox = new() { Dock = DockStyle.Fill, Text = "该轮目标" };
    // Null shows the latest run; a click on a run row pins that run.
    private string? _runId;
    private int _version;
    private bool _binding;

    public AccountStatisticsPanel(AccountStatisticsStore accounts, SendStatisticsStore sends)
    {
        _accounts = accounts; _sends = sends;
        Dock = DockStyle.Fill;

        Col(_contacts, "Day", "日期", 90);
        Col(_contacts, "Shop", "店铺", 160);
        Col(_contacts, "Contacts", "联系方式", 80);
        Col(_runs, "Started", "开始时间", 120);
        Col(_runs, "Flow", "发送序列", 130);
        Col(_runs, "State", "状态", 60);
        Col(_runs, "Maximum", "上限", 50);
        Col(_runs, "Filter", "筛选条件", 160);
        Col(_runs, "Detail", "说明", 200);
        Col(_targets, "Nickname", "昵称", 120);
        Col(_targets, "Appid", "达人ID", 120);
        Col(_targets, "Shop", "店铺", 90);
        Col(_targets, "State", "结果", 60);
        Col(_targets, "Messages", "已确认消息", 80);
        Col(_targets, "Position", "页/位", 60);
        Col(_targets, "Detail", "说明", 200);
        Col(_targets, "Updated", "更新时间", 120);
        _runs.SelectionChanged += (_, _) =>
        {
            if (_binding || !IsHandleCreated || _runs.CurrentRow?.DataBoundItem is not RunRow row || row.RunId == _runId) return;
            _runId = row.RunId;
            // The grid is still changing its current cell; it is rebound after that change.
            BeginInvoke(new Action(() => _ = RefreshAsync()));
        };

        _contactsBox.Controls.Add(_contacts);
        _runsBox.Controls.Add(_runs);
        _targetsBox.Controls.Add(_targets);
        var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
        split.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        split.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
        split.Controls.Add(_contactsBox, 0, 0);
        split.SetRowSpan(_contactsBox, 2);
        split.Controls.Add(_runsBox, 1, 0);
        split.Controls.Add(_targetsBox, 1, 1);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(Ui.Px(6), Ui.Px(3), 0, 0) };
        var refresh = new Button { Text = "刷新", AutoSize = true };
        refresh.Click += async (_, _) => await RefreshAsync();
        var latest = new Button { Text = "看最近一轮", AutoSize = true };
        latest.Click += async (_, _) => { _runId = null; await RefreshAsync(); };
        bar.Controls.Add(refresh);
        bar.Controls.Add(latest);
        bar.Controls.Add(_status);

        Controls.Add(split);
        Controls.Add(_summary);
        Controls.Add(bar);
    }

    /// <summary>在后台线程读库，读完回到界面线程显示；较早发起的读取结果作废。</summary>
    public async Task RefreshAsync()
    {
        var version = ++_version;
        var runId = _runId;
        _status.Text = "正在读取…";
        try
        {
            var (contacts, runs, snapshot, targets) = await Task.Run(() =>
            {
                var contacts = _accounts.ReadCollectedByShopAndDay(ContactDays);
                var runs = _sends.ListRuns(0, RunLimit);
                var snapshot = _sends.ReadSnapshot(runId);
                var targets = snapshot.Run is null ? null : _sends.ListTargets(snapshot.Run.RunId, 0, TargetLimit);
                return (contacts, runs, snapshot, targets);
            });
            if (version != _version || IsDisposed) return;
            _binding = true;
            try
            {
                _summary.Text = SendStatisticsPanel.Describe(snapshot);
                _contacts.DataSource = contacts.Select(c => new ContactRow(c.Day,
                    string.IsNullOrWhiteSpace(c.ShopName) ? c.ShopId : c.ShopName, c.Contacts)).ToList();
                _contactsBox.Text = $"近{ContactDays}天采集到联系方式的达人（按店铺与日期，共 {contacts.Sum(c => c.Contacts)} 人次）";
                var runRows = runs.Items.Select(RunRow.From).ToList();
                _runs.DataSource = runRows;
                _runsBox.Text = $"最近执行（共 {runs.Total} 轮）";
                var shown = runRows.FindIndex(r => r.RunId == snapshot.Run?.RunId);
                if (shown >= 0 && _runs.Columns.Count > 0) _runs.CurrentCell = _runs.Rows[shown].Cells[0];
                _targets.DataSource = targets?.Items.Select(TargetRow.From).ToList() ?? [];
                _targetsBox.Text = targets is null ? "该轮目标" : $"该轮目标（共 {targets.Total} 个）";
            }
            finally { _binding = false; }
            _status.Text = $"已刷新 {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            if (version == _version && !IsDisposed) _status.Text = "读取失败：" + ex.Message;
        }
    }

    private static DataGridView NewGrid(string name) => new()
    {
        Name = name, Dock = DockStyle.Fill, ReadOnly = true, AutoGenerateColumns = false,
        AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, BackgroundColor = Color.White
    };

    private static void Col(DataGridView grid, string prop, string header, int w) =>
        grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = prop, HeaderText = header, Width = Ui.Px(w) });

    private sealed record ContactRow(string Day, string Shop, int Contacts);

    private sealed record RunRow(string RunId, string Started, string Flow, string State, int Maximum, string Filter, string Detail)
    {
        public static RunRow From(SendRunRecord r) => new(r.RunId, r.StartedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
            r.FlowName, SendStatisticsPanel.RunStateText(r.State), r.Maximum, r.FilterSummary, r.Detail);
    }

    private sealed record TargetRow(string Nickname, string Appid, string Shop, string State, int Messages,
        string Position, string Detail, string Updated)
    {
        public static TargetRow From(SendTargetRecord t) => new(t.Nickname, t.TalentAppid, t.ShopId ?? "",
            t.State switch
            {
                SendTargetState.Processing => "处理中",
                SendTargetState.Completed => "已完成",
                SendTargetState.Failed => "失败",
                SendTargetState.PendingReview => "待核验",
                SendTargetState.Skipped => "已跳过",
                _ => "已中断",
            },
            t.ConfirmedMessages, $"{t.Page}/{t.Position}", t.Detail,
            t.UpdatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
    }
}
