using System.Globalization;
using WxShopBd.Core.Tasks;

namespace WxShopBd.App;

/// <summary>每日任务里可选的发送序列。</summary>
public sealed record DailyFlowChoice(long Id, string Label)
{
    public override string ToString() => Label;
}

/// <summary>「每日任务」页：每店一行计划与进度。</summary>
public sealed class DailyTasksPanel : UserControl
{
    // Id 0 never names a stored flow (SQLite ids start at 1), so it stands for "no flow".
    private static readonly DailyFlowChoice NoFlow = new(0, "（不发送）");

    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        AutoGenerateColumns = false, RowHeadersVisible = false, BackgroundColor = Color.White,
        BorderStyle = BorderStyle.None, SelectionMode = DataGridViewSelectionMode.CellSelect
    };
    private readonly DataGridViewCheckBoxColumn _enabled = new() { HeaderText = "启用", Width = Ui.Px(44) };
    private readonly DataGridViewTextBoxColumn _shop = new() { HeaderText = "店铺", Width = Ui.Px(150), ReadOnly = true };
    private readonly DataGridViewTextBoxColumn _contactTarget = NumberColumn("采集目标");
    private readonly DataGridViewTextBoxColumn _messageTarget = NumberColumn("真发目标");
    private readonly DataGridViewTextBoxColumn _viewLimit = NumberColumn("每轮查看上限");
    private readonly DataGridViewComboBoxColumn _flow = new()
    {
        HeaderText = "发送序列", Width = Ui.Px(200), DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
        FlatStyle = FlatStyle.Flat
    };
    private readonly DataGridViewButtonColumn _message = new()
    {
        HeaderText = "专属话术", Text = "编辑…", UseColumnTextForButtonValue = true, Width = Ui.Px(70)
    };
    private readonly DataGridViewTextBoxColumn _state = ProgressColumn("状态", 170);
    private readonly DataGridViewTextBoxColumn _done = ProgressColumn("完成/目标", 190);
    private readonly DataGridViewTextBoxColumn _place = ProgressColumn("页码/位置", 190);
    private readonly DataGridViewTextBoxColumn _retry = ProgressColumn("下次重试", 150);
    private readonly DataGridViewTextBoxColumn _detail = ProgressColumn("详情", 320);
    private readonly CheckBox _repeat = new() { Text = "每天重复", AutoSize = true, Margin = new Padding(Ui.Px(12), Ui.Px(6), 0, 0) };
    private readonly Button _read = ToolButton("读取店铺");
    private readonly Button _save = ToolButton("保存计划");
    private readonly Button _start = ToolButton("开始");
    private readonly Button _stop = ToolButton("停止");
    private readonly Button _retryButton = ToolButton("重试");
    private readonly Button _refresh = ToolButton("刷新");
    private readonly Label _status = new()
    {
        Dock = DockStyle.Bottom, AutoSize = false, Height = Ui.Px(42), TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(Ui.Px(8), 0, 0, 0), Text = "读取已登录店铺后，逐店设置目标与发送序列，再保存计划。"
    };
    private readonly List<DailyFlowChoice> _choices = [NoFlow];
    private bool _loading;
    private bool _dirty;
    private bool _running;

    public DailyTasksPanel()
    {
        _grid.Columns.AddRange(_enabled, _shop, _contactTarget, _messageTarget, _viewLimit, _flow, _message,
            _state, _done, _place, _retry, _detail);
        _flow.Items.Add(NoFlow);
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // Check boxes and drop-downs commit at once, so HasUnsavedChanges sees them before focus leaves.
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell or DataGridViewComboBoxCell)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += (_, e) => { if (!_loading && e.RowIndex >= 0) _dirty = true; };
        _grid.DataError += (_, e) =>
        {
            e.ThrowException = false;
            if (e.ColumnIndex == _flow.Index) return;
            e.Cancel = true;
            SetStatus("目标和上限请输入 0 或正整数。", true);
        };
        _grid.CellContentClick += (_, e) =>
        {
            if (_running || e.RowIndex < 0 || e.ColumnIndex != _message.Index) return;
            var row = _grid.Rows[e.RowIndex];
            EditShopMessageRequested?.Invoke(ShopOf(row), FlowOf(row));
        };
        _repeat.CheckedChanged += (_, _) => { if (!_loading) _dirty = true; };
        _read.Click += (_, _) => ReadShopsRequested?.Invoke(this, EventArgs.Empty);
        _save.Click += (_, _) => SaveRequested?.Invoke(this, EventArgs.Empty);
        _start.Click += (_, _) => StartRequested?.Invoke(this, EventArgs.Empty);
        _stop.Click += (_, _) => StopRequested?.Invoke(this, EventArgs.Empty);
        _retryButton.Click += (_, _) => RetryRequested?.Invoke(this, EventArgs.Empty);
        _refresh.Click += (_, _) => RefreshRequested?.Invoke(this, EventArgs.Empty);
        var tools = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(Ui.Px(6)), BackColor = Color.FromArgb(248, 249, 251)
        };
        tools.Controls.AddRange([_read, _save, _start, _stop, _retryButton, _refresh, _repeat]);
        var hint = new Label
        {
            Dock = DockStyle.Top, AutoSize = false, Height = Ui.Px(40), Padding = new Padding(Ui.Px(8), Ui.Px(4), 0, 0),
            Text = "每店一行：采集目标为当天新增联系方式人数，真发目标为当天确认发出的消息条数，每轮查看上限到达后先轮到其他店。"
                + "筛选条件在保存计划时取自达人广场的当前配置。"
        };
        Dock = DockStyle.Fill;
        Controls.Add(_grid);
        Controls.Add(_status);
        Controls.Add(hint);
        Controls.Add(tools);
        SetRunning(false);
    }

    public event Action<string, long?>? EditShopMessageRequested;
    public event EventHandler? ReadShopsRequested;
    public event EventHandler? SaveRequested;
    public event EventHandler? StartRequested;
    public event EventHandler? StopRequested;
    public event EventHandler? RefreshRequested;
    public event EventHandler? RetryRequested;

    public bool RepeatDaily => _repeat.Checked;
    public bool HasUnsavedChanges => _dirty;

    public void LoadPlans(IReadOnlyList<DailyShopPlan> plans, IReadOnlyList<DailyTaskProgress> progress, DailyRunConfiguration configuration)
    {
        _loading = true;
        try
        {
            _grid.Rows.Clear();
            foreach (var plan in plans)
                AddRow(plan.ShopName, plan.Enabled, plan.ContactTarget, plan.MessageTarget, plan.ViewLimit, SavedFlow(plan.ExecutionJson));
            _repeat.Checked = configuration.RepeatDaily;
            UpdateProgress(progress);
            _dirty = false;
        }
        finally { _loading = false; }
    }

    public void SetFlowChoices(IEnumerable<DailyFlowChoice> choices)
    {
        // An open drop-down is committed first (and counts as an edit) before its items are replaced.
        _grid.EndEdit();
        _loading = true;
        try
        {
            var selected = _grid.Rows.Cast<DataGridViewRow>().Select(FlowOf).ToList();
            _choices.Clear();
            _choices.Add(NoFlow);
            _choices.AddRange(choices);
            _flow.Items.Clear();
            _flow.Items.AddRange([.. _choices]);
            for (var i = 0; i < selected.Count; i++)
                _grid.Rows[i].Cells[_flow.Index].Value = Choice(selected[i]);
        }
        finally { _loading = false; }
    }

    public void UpdateProgress(IReadOnlyList<DailyTaskProgress> progress)
    {
        foreach (DataGridViewRow row in _grid.Rows)
        {
            var shop = ShopOf(row);
            // Only today's rows of enabled plans come back from the store; a zero target has nothing to show.
            var items = progress.Where(p => p.ShopName == shop && p.Target > 0).OrderBy(p => p.Kind).ToList();
            string Join(Func<DailyTaskProgress, string?> text) =>
                string.Join("；", items.Select(p => text(p) is { Length: > 0 } t ? $"{KindName(p.Kind)} {t}" : null).Where(t => t is not null));
            row.Cells[_state.Index].Value = items.Count > 0 ? Join(p => StateName(p.State))
                : row.Cells[_enabled.Index].Value is not true ? "未启用"
                : row.Cells[_contactTarget.Index].Value is 0 && row.Cells[_messageTarget.Index].Value is 0 ? "未设目标" : "";
            row.Cells[_done.Index].Value = Join(p => p.Kind == DailyTaskKind.Contacts
                ? $"{p.Completed}/{p.Target}（查看 {p.Views}）" : $"{p.Completed}/{p.Target}");
            row.Cells[_place.Index].Value = Join(p => p.Page <= 0 ? null
                : $"第 {p.Page}{(p.TotalPages > 0 ? $"/{p.TotalPages}" : "")} 页，本页 {p.Position}{(p.PageSize > 0 ? $"/{p.PageSize}" : "")}"
                    + (p.TalentName.Length > 0 ? $"（{p.TalentName}）" : ""));
            row.Cells[_retry.Index].Value = Join(p => p.RetryAtUtc?.ToLocalTime().ToString("MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            row.Cells[_detail.Index].Value = Join(p => p.Detail);
        }
    }

    public void SetStatus(string message, bool error = false)
    {
        _status.Text = message;
        _status.ForeColor = error ? Color.Firebrick : SystemColors.ControlText;
    }

    public void SetRunning(bool running)
    {
        _running = running;
        _read.Enabled = _save.Enabled = _start.Enabled = _repeat.Enabled = !running;
        _stop.Enabled = running;
        // Plans cannot change under a running task: the store refuses progress of a changed plan.
        foreach (var column in new DataGridViewColumn[] { _enabled, _contactTarget, _messageTarget, _viewLimit, _flow })
            column.ReadOnly = running;
    }

    public void UpsertShops(IEnumerable<string> shopNames)
    {
        var known = new HashSet<string>(_grid.Rows.Cast<DataGridViewRow>().Select(ShopOf), StringComparer.Ordinal);
        foreach (var name in shopNames.Select(n => n?.Trim() ?? "").Where(n => n.Length > 0))
        {
            // Rows already shown keep what was typed into them.
            if (!known.Add(name)) continue;
            AddRow(name, true, 0, 0, 50, null);
            _dirty = true;
        }
    }

    public IReadOnlyList<DailyShopPlan> GetEditedPlans(Func<string, long?, string> captureExecutionJson)
    {
        _grid.EndEdit();
        var plans = new List<DailyShopPlan>();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            var shop = ShopOf(row);
            int Number(DataGridViewColumn column)
            {
                var raw = row.Cells[column.Index].Value;
                var value = raw is null or DBNull ? 0 : Convert.ToInt64(raw, CultureInfo.InvariantCulture);
                if (value is < 0 or > int.MaxValue)
                    throw new InvalidOperationException($"[{shop}] {column.HeaderText}必须是 0 或正整数。");
                return (int)value;
            }
            plans.Add(new DailyShopPlan(shop, Number(_contactTarget), Number(_messageTarget), Number(_viewLimit),
                row.Cells[_enabled.Index].Value is true, captureExecutionJson(shop, FlowOf(row))));
        }
        return plans;
    }

    public void SelectShopFlow(string shopName, long flowId)
    {
        var row = _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => ShopOf(r) == shopName.Trim());
        if (row is null) return;
        row.Cells[_flow.Index].Value = Choice(flowId);
        _dirty = true;
    }

    private void AddRow(string shop, bool enabled, int contacts, int messages, int views, long? flowId)
    {
        var index = _grid.Rows.Add();
        var cells = _grid.Rows[index].Cells;
        cells[_enabled.Index].Value = enabled;
        cells[_shop.Index].Value = shop;
        cells[_contactTarget.Index].Value = contacts;
        cells[_messageTarget.Index].Value = messages;
        cells[_viewLimit.Index].Value = views;
        cells[_flow.Index].Value = Choice(flowId);
    }

    private DailyFlowChoice Choice(long? flowId)
    {
        if (flowId is null or 0) return NoFlow;
        if (_choices.FirstOrDefault(c => c.Id == flowId) is { } known) return known;
        // A flow deleted since the plan was saved stays visible, so saving names it and its check explains.
        var missing = new DailyFlowChoice(flowId.Value, $"#{flowId}（序列已不存在）");
        _choices.Add(missing);
        _flow.Items.Add(missing);
        return missing;
    }

    private static long? SavedFlow(string executionJson)
    {
        try { return DailyExecutionSnapshot.Parse(executionJson).FlowId; }
        catch (InvalidOperationException) { return null; }
    }

    private string ShopOf(DataGridViewRow row) => row.Cells[_shop.Index].Value as string ?? "";

    private long? FlowOf(DataGridViewRow row) =>
        row.Cells[_flow.Index].Value is DailyFlowChoice { Id: > 0 } choice ? choice.Id : null;

    private static string KindName(DailyTaskKind kind) => kind == DailyTaskKind.Contacts ? "采集" : "真发";

    private static string StateName(DailyTaskState state) => state switch
    {
        DailyTaskState.Pending => "待执行", DailyTaskState.Running => "执行中",
        DailyTaskState.Completed => "已完成", DailyTaskState.WaitingRetry => "等待重试",
        DailyTaskState.QuotaExhausted => "平台额度已用完", DailyTaskState.FrequencyStopped => "连续限频已停止",
        DailyTaskState.NeedsAttention => "需要处理", DailyTaskState.Stopped => "已停止",
        DailyTaskState.LocalViewLimit => "已达本机查看上限", _ => "未知"
    };

    private static DataGridViewTextBoxColumn NumberColumn(string header) =>
        new() { HeaderText = header, Width = Ui.Px(80), ValueType = typeof(int) };

    private static DataGridViewTextBoxColumn ProgressColumn(string header, int width) =>
        new() { HeaderText = header, Width = Ui.Px(width), ReadOnly = true };

    private static Button ToolButton(string text) => new() { Text = text, AutoSize = true };
}
