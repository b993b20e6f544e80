/*
 * Builds the panel's controls and the grid, and keeps the filter conditions in step with the saved
 * settings. Section sets _currentSection, which PrimaryAction and Field then fill, so a section
 * must be started before its buttons and fields are added. Combo boxes hold Choice items; IndexOf,
 * Select and Selected map values to those items and back. CurrentOptions reads the controls into
 * SquareFilterOptions, and LoadSavedOptions writes the saved JSON back into them. While loading,
 * _loadingSettings and _loadingFlows keep the change handlers from saving options that are only
 * half restored.
 */
using System.Text.Json;
using WxShopBd.Core.Data;
using WxShopBd.Core.Domain;
using WxShopBd.Core.Text;

namespace WxShopBd.App;

public sealed partial class SquarePanel
{
    /// <summary>下拉框里的一项：值与显示文本。</summary>
    private sealed record Choice<T>(T Value, string Label)
    {
        /// <summary>
        /// A ComboBox shows each item's ToString, so only the label is displayed.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>起始店铺下拉框的一项；Id 为 null 表示当前店铺。</summary>
    private sealed record ShopChoice(string? Id, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>表格的一行：读到的一位达人与本轮对它的处理结果。</summary>
    private sealed class Row(int no, Talent talent, SquareSalesMetric metric)
    {
        /// <summary>
        /// One grid row. The display columns are computed from the talent, while Result and Contact
        /// are set as the run handles the creator.
        /// </summary>
        public Talent Talent { get; } = talent;
        public int No { get; } = no;
        public string Nickname => Talent.Nickname;
        public string Fans => Talent.FansNumber ?? "";
        public string Sales => SquareConditions.MetricText(Talent, metric) ?? "";
        /// <summary>
        /// Maps HasContact: 1 means yes, 0 means no, and any other value means unknown.
        /// </summary>
        public string PlatformContact => Talent.HasContact switch { 1 => "有", 0 => "无", _ => "未知" };
        public string Categories => string.Join("、", SquareConditions.CategoryNames(Talent.TopCatsJson));
        public string Result { get; set; } = "";
        public string Contact { get; set; } = "";
    }

    public event Action? DailyStopRequested;

    /// <summary>
    /// True during a manual run or a daily slice.
    /// </summary>
    public bool IsExecuting => _busy || _dailySliceRunning;

    private IWin32Window? Owner => FindForm();

    // The section being built: PrimaryAction and Field place their controls in it.
    private FlowLayoutPanel? _currentSection;
    /// <summary>
    /// Buttons to disable while the panel is held. The emergency stop is added with holdable set to
    /// false.
    /// </summary>
    private readonly List<Control> _holdableActions = new();

    private FlowLayoutPanel Section(string name, string title)
    {
        var section = new FlowLayoutPanel
        {
            Name = name, Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true, Margin = new Padding(0, 0, 0, Ui.Px(2))
        };
        var caption = (Label)TextChip(title);
        caption.Font = new Font(caption.Font, FontStyle.Bold);
        // A shared minimum width lines up the first control of every section.
        caption.MinimumSize = new Size(Ui.Px(96), 0);
        section.Controls.Add(caption);
        // Later calls to PrimaryAction and Field add their controls to this section.
        _currentSection = section;
        return section;
    }

    private void PrimaryAction(string name, string text, string tooltip, Color color, EventHandler onClick, bool holdable = true)
    {
        var button = new Button
        {
            Name = name, Text = text, AutoSize = true, ForeColor = Color.White, BackColor = color,
            FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, Ui.Px(6), 0), Padding = new Padding(Ui.Px(4), 0, Ui.Px(4), 0)
        };
        // Removes the flat border so the button shows only its colour.
        button.FlatAppearance.BorderSize = 0;
        _categoryTip.SetToolTip(button, tooltip);
        button.Click += onClick;
        // Holdable actions stay disabled while a run or the daily tasks hold the panel; 急停 never does.
        if (holdable) _holdableActions.Add(button);
        _currentSection!.Controls.Add(button);
    }

    /// <summary>
    /// The top padding lowers the text to line up with the controls next to it.
    /// </summary>
    private Control TextChip(string text) => new Label
    {
        Text = text, AutoSize = true, Padding = new Padding(0, Ui.Px(6), 0, 0), Margin = new Padding(Ui.Px(3), 0, Ui.Px(3), 0)
    };

    /// <summary>带可选标题的字段，放进正在构建的区块。</summary>
    private Control Field(string label, Control control)
    {
        var field = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty
        };
        // An empty label adds no chip, leaving the control alone.
        if (label.Length > 0) field.Controls.Add(TextChip(label));
        field.Controls.Add(control);
        _currentSection!.Controls.Add(field);
        return field;
    }

    private void BuildColumns()
    {
        // DataPropertyName binds each column to a Row property through nameof. Only the fill
        // column takes up the remaining width.
        void Col(string prop, string header, int width, bool fill = false) => _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = prop, HeaderText = header, Width = Ui.Px(width), ReadOnly = true,
            AutoSizeMode = fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.NotSet
        });
        Col(nameof(Row.No), "序号", 50);
        Col(nameof(Row.Nickname), "昵称", 150);
        Col(nameof(Row.Fans), "粉丝数", 80);
        Col(nameof(Row.Sales), "销售额", 100);
        Col(nameof(Row.PlatformContact), "平台联系方式", 90);
        Col(nameof(Row.Categories), "类目", 130);
        Col(nameof(Row.Result), "结果", 220, true);
        Col(nameof(Row.Contact), "联系方式", 150);
    }

    private void BuildRowMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("拉黑", null, (_, _) => SetSelectedBlacklist(true));
        menu.Items.Add("取消拉黑", null, (_, _) => SetSelectedBlacklist(false));
        _grid.ContextMenuStrip = menu;
        // A right click selects the row under the pointer, so the menu acts on what the user sees.
        _grid.CellMouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;
            // Selection changes only when the clicked row is not already selected, so a multi-row
            // selection survives a right click on one of its rows.
            if (!_grid.Rows[e.RowIndex].Selected) { _grid.ClearSelection(); _grid.Rows[e.RowIndex].Selected = true; }
        };
    }

    private void SetSelectedBlacklist(bool on)
    {
        // Rows without an appid are left out.
        var rows = _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.DataBoundItem).OfType<Row>()
            .Where(r => !string.IsNullOrWhiteSpace(r.Talent.TalentAppid)).ToList();
        if (rows.Count == 0) return;
        try
        {
            var blacklist = new BlacklistStore(_db);
            // Every row is saved before any row is marked. If a save throws part way, the rows
            // already saved stay blacklisted, but none show a new result.
            foreach (var row in rows) SquareConditions.SetBlacklist(_talents, blacklist, row.Talent, on);
            foreach (var row in rows) row.Result = on ? "已拉黑" : "已取消拉黑";
            // Refreshes the grid so it shows the changed Result values.
            _bs.ResetBindings(false);
            _log.Add("达人广场", null, true, $"{(on ? "拉黑" : "取消拉黑")} {rows.Count} 位：" + string.Join("、", rows.Select(r => r.Nickname)));
            _status.Text = $"已{(on ? "拉黑" : "取消拉黑")} {rows.Count} 位达人。";
        }
        catch (Exception ex) { _status.Text = "黑名单保存失败：" + ex.Message; }
    }

    public void ReloadFlows()
    {
        // Keeps the selected flow through the reload. If nothing is selected, it falls back to the
        // flow of the active conditions.
        var keep = (_flowBox.SelectedItem as Choice<long?>)?.Value ?? _activeFilterOptions?.FlowId;
        // Stops SaveCurrentOptions from saving the empty or partly filled box while it is rebuilt.
        _loadingFlows = true;
        try
        {
            _flowBox.Items.Clear();
            _flowBox.Items.Add(new Choice<long?>(null, "仅建会话（不发送序列）"));
            foreach (var flow in new SendFlowStore(_db).List())
                _flowBox.Items.Add(new Choice<long?>(flow.Id, $"{flow.Name}（{flow.Steps.Count}步）"));
            // If the kept flow is gone, IndexOf returns -1 and Math.Max selects item 0, which
            // creates sessions only.
            _flowBox.SelectedIndex = Math.Max(0, IndexOf(_flowBox, keep));
        }
        finally { _loadingFlows = false; }
    }

    private bool _loadingFlows;

    private static int IndexOf<T>(ComboBox box, T value)
    {
        for (var i = 0; i < box.Items.Count; i++)
            if (box.Items[i] is Choice<T> choice && EqualityComparer<T>.Default.Equals(choice.Value, value)) return i;
        return -1;
    }

    private static void Select<T>(ComboBox box, T value)
    {
        var index = IndexOf(box, value);
        // If no item matches, the current selection stays.
        if (index >= 0) box.SelectedIndex = index;
    }

    private static T Selected<T>(ComboBox box, T fallback) => box.SelectedItem is Choice<T> choice ? choice.Value : fallback;

    /// <summary>当前界面上的广场条件。</summary>
    private SquareFilterOptions CurrentOptions() => new()
    {
        CreatorType = Selected(_creatorTypeBox, SquareCreatorType.All),
        SalesMetric = Selected(_salesMetricBox, SquareSalesMetric.Total),
        MinimumWan = _contactMinimum.Value,
        MaximumWan = _contactMaximum.Value,
        UnlimitedMaximum = _unlimitedMaximum.Checked,
        PlatformContact = Selected(_platformContactBox, SquareContactFilter.All),
        Categories = [.. (_selectedCategories ?? SquareCategories.None).Names],
        ContactDedup = Selected(_contactDedupBox, ContactDedupMode.Local),
        Want = (int)_want.Value,
        SkipSent = _skipSent.Checked,
        SentSkipScope = Selected(_sentSkipScopeBox, SentSkipScope.AllShops),
        FlowId = Selected<long?>(_flowBox, null)
    };

    /// <summary>
    /// Tells the compiler that both fields are non-null after this method returns.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(_activeFilterOptions), nameof(_selectedCategories))]
    private void LoadSavedOptions()
    {
        _loadingSettings = true;
        try
        {
            SquareFilterOptions options;
            // A missing setting deserializes "{}" into defaults. Malformed JSON or a null result
            // also falls back to defaults.
            try { options = JsonSerializer.Deserialize<SquareFilterOptions>(_settings.Get(OptionsSettingKey) ?? "{}") ?? new(); }
            catch (JsonException) { options = new(); }
            Select(_creatorTypeBox, options.CreatorType);
            Select(_salesMetricBox, options.SalesMetric);
            // Clamped because setting NumericUpDown.Value outside its range throws. For example,
            // with a range of 0–1000, a saved 5000 becomes 1000.
            _contactMinimum.Value = Math.Min(_contactMinimum.Maximum, Math.Max(_contactMinimum.Minimum, options.MinimumWan));
            _contactMaximum.Value = Math.Min(_contactMaximum.Maximum, Math.Max(_contactMaximum.Minimum, options.MaximumWan));
            _unlimitedMaximum.Checked = options.UnlimitedMaximum;
            Select(_platformContactBox, options.PlatformContact);
            _selectedCategories = new SquareCategories(options.Categories ?? []);
            Select(_contactDedupBox, options.ContactDedup);
            _want.Value = Math.Min(_want.Maximum, Math.Max(_want.Minimum, options.Want));
            _skipSent.Checked = options.SkipSent;
            Select(_sentSkipScopeBox, options.SentSkipScope);
            Select<long?>(_flowBox, options.FlowId);
            // The loaded options become active until SaveCurrentOptions replaces them.
            _activeFilterOptions = options;
        }
        finally { _loadingSettings = false; }
        // Runs after the flag is cleared and keeps the maximum disabled when it is unlimited.
        UpdateCategoryButton();
        _contactMaximum.Enabled = !_unlimitedMaximum.Checked;
    }

    private void SaveCurrentOptions()
    {
        // Updated before the early return, so the checkbox always toggles the field, even while
        // loading.
        _contactMaximum.Enabled = !_unlimitedMaximum.Checked;
        if (_loadingSettings || _loadingFlows) return;
        var options = CurrentOptions();
        // During a run, the active options stay as they were when the run started. Only the saved
        // setting changes.
        if (!_busy) _activeFilterOptions = options;
        try { _settings.Set(OptionsSettingKey, JsonSerializer.Serialize(options)); }
        catch (Exception ex) { _status.Text = "筛选条件保存失败：" + ex.Message; }
    }

    private void SavePersistedOptions()
    {
        // Skips saving while settings load or the shop choices are rebuilt.
        if (_loadingSettings || _updatingShopChoices) return;
        try
        {
            _settings.Set(AutoSwitchSettingKey, _autoSwitchShops.Checked ? "true" : "false");
            // Invariant culture keeps the stored number the same on every system locale.
            _settings.Set(ContactShopLimitSettingKey, ((int)_contactShopLimit.Value).ToString(System.Globalization.CultureInfo.InvariantCulture));
            _settings.Set(SendUntilQuotaSettingKey, _sendUntilQuota.Checked ? "true" : "false");
        }
        catch (Exception ex) { _status.Text = "执行设置保存失败：" + ex.Message; }
    }

    private void UpdateCategoryButton()
    {
        var names = (_selectedCategories ?? SquareCategories.None).Names;
        // For example, three categories show the first name followed by "等3项".
        _categoryButton.Text = names.Count == 0 ? "类目：不限"
            : names.Count == 1 ? "类目：" + names[0] : $"类目：{names[0]} 等{names.Count}项";
        _categoryTip.SetToolTip(_categoryButton, names.Count == 0 ? "未限定平台一级类目" : string.Join("、", names));
    }

    /// <summary>
    /// 面板变宽变窄时，序列下拉框与店铺说明随之伸缩。只按面板自身宽度算：按控件位置算会在
    /// 换行与不换行之间来回触发 SizeChanged。
    /// </summary>
    private void AdjustContactControlWidths()
    {
        // One fifth of the width, clamped between 160 and 320 scaled pixels. Where Px returns its
        // argument, a width of 1200 gives 240.
        var flow = Math.Max(Ui.Px(160), Math.Min(Ui.Px(320), Width / 5));
        if (_flowBox.Width != flow) _flowBox.Width = flow;
        // The width minus 820, clamped between 200 and 600. Where Px returns its argument, a width
        // of 1200 gives 380. Each width is only set when it changes.
        var shops = Math.Max(Ui.Px(200), Math.Min(Ui.Px(600), Width - Ui.Px(820)));
        if (_shopsText.Width != shops) _shopsText.Width = shops;
    }
}
