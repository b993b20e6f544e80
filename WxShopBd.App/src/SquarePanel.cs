/*
 * Builds the creator-marketplace automation panel. It lays out a five-row toolbar (creator scope,
 * sales filters, actions, run options, shop queue) above a grid bound to `_rows`, a statistics
 * panel and a status line. The constructor stores the injected delegates for browser access,
 * recovery, shop listing, shop selection and target switching, reads three persisted shop settings
 * from `SettingsStore`, then builds the UI and loads the saved options. Each action button passes
 * a mode string to `RunAsync` through `TryHold`. Option edits are written back through
 * `SaveCurrentOptions` or `SavePersistedOptions`, depending on the control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text.Json;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WxShopBd.Core.Cloud;
using WxShopBd.Core.Data;
using WxShopBd.Core.Domain;
using WxShopBd.Core.Recovery;
using WxShopBd.Web;

namespace WxShopBd.App;
public sealed partial class SquarePanel : UserControl
{
    /// <summary>
    /// The readonly fields from here on are injected by the constructor. Only `_getCdp` is
    /// required; the `Func` delegates after it are nullable, default to null, and are invoked with
    /// the panel's cancellation token where they accept one.
    /// </summary>
    private readonly TalentStore _talents;
    private readonly OpLogStore _log;
    private readonly Func<CdpClient> _getCdp;
    private readonly Func<Task<bool>>? _reconnect;
    private readonly Func<CancellationToken, Task<RecoveryResult>>? _recoverSquare;
    private readonly Func<CancellationToken, Task<RecoveryResult>>? _ensureSquareReady;
    private readonly Func<CancellationToken, Task<LoggedInShopSnapshot>>? _readLoggedInShops;
    private readonly Func<string, CancellationToken, Task<RecoveryResult>>? _selectShop;
    private bool _updatingShopChoices;
    /// <summary>
    /// The shop rotation queue of the run in progress, if any; it is separate from the start-shop
    /// choice shown in `_startShopBox`.
    /// </summary>
    private ShopRotationQueue? _activeShopQueue;
    /// <summary>
    /// These three keys are stored individually through `SavePersistedOptions`, unlike the filter
    /// and run options that change through `SaveCurrentOptions`.
    /// </summary>
    private const string AutoSwitchSettingKey = "square.auto-switch-shops.v1";
    private const string ContactShopLimitSettingKey = "square.contact-shop-limit.v1";
    private const string SendUntilQuotaSettingKey = "square.send-until-quota.v1";
    private readonly Func<string, string, CancellationToken, Task<(bool ok, string msg)>>? _switchTarget;
    private readonly AppDatabase _db;
    private readonly SettingsStore _settings;
    private readonly SendStatisticsStore _sendStatistics;
    private readonly AccountStatisticsStore _accountStatistics;
    private readonly SentHistoryStore _sentHistory;
    private readonly SendStatisticsPanel _statisticsPanel;
    private string? _statisticsRunId;
    private const string OptionsSettingKey = "square.smart-options.v1";
    private SquareCategories _selectedCategories;
    private SquareFilterOptions _activeFilterOptions;
    /// <summary>
    /// Cancelled when the control is disposed, so a run still in flight is told to stop once the
    /// panel goes away.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _busy;
    private bool _lastRunInterrupted;
    private bool _silent;
    private string? _lastFilterJson;
    private int _lastStartOffset;
    private readonly Func<CancellationToken, Task<(bool ok, string msg, int state)>>? _pinSquare;

    private readonly CloudService? _cloud;
    /// <summary>
    /// Throws `ActivationRequiredException` when the panel was built without a `CloudService`;
    /// otherwise it leaves the licence check to `RequireLicensedBoundary`, which can throw in turn.
    /// </summary>
    private void RequireAuthorization()
    {
        if (_cloud == null) throw new ActivationRequiredException("缺少账号授权服务，已停止操作");
        _cloud.RequireLicensedBoundary();
    }
    private bool _dailyOwned;
    private bool _dailySliceRunning;
    private readonly CheckBox _autoSwitchShops = new() { Text = "自动换店", Checked = true, AutoSize = true };
    private readonly ComboBox _startShopBox = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// The 1–10000 range here is the same range the constructor checks before restoring a saved
    /// value, so a stored number outside it is ignored rather than assigned.
    /// </summary>
    private readonly NumericUpDown _contactShopLimit = new()
    {
        Minimum = 1, Maximum = 10000, Value = 50, DecimalPlaces = 0
    };
    private readonly Label _shopsText = new()
    {
        AutoSize = false,
        AutoEllipsis = true,
        Text = "尚未读取已登录店铺"
    };
    private readonly CheckBox _sendUntilQuota = new()
    {
        Text = "发至额度用完",
        Checked = true,
        AutoSize = true
    };
    private readonly ComboBox _flowBox = new();
    private readonly CheckBox _skipSent = new();
    private readonly ComboBox _sentSkipScopeBox = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _salesMetricBox = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _creatorTypeBox = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Button _categoryButton = new() { AutoSize = true };
    private readonly ToolTip _categoryTip = new();
    private readonly CheckBox _unlimitedMaximum = new()
    {
        Text = "不限上限", Checked = true, AutoSize = true
    };
    private readonly ComboBox _platformContactBox = new()
    { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _contactDedupBox = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// The minimum and maximum are entered in units of ten thousand yuan, as the "万元" chip after
    /// them shows, with one decimal place; for example, 2.5 means 25,000.
    /// </summary>
    private readonly NumericUpDown _contactMinimum = new()
    {
        Minimum = 0, Maximum = 100000000, Value = 0, DecimalPlaces = 1, Width = 100
    };
    /// <summary>
    /// Starts disabled because `_unlimitedMaximum` is checked by default.
    /// </summary>
    private readonly NumericUpDown _contactMaximum = new()
    {
        Minimum = 0, Maximum = 100000000, Value = 1000, DecimalPlaces = 1, Width = 100
    };
    /// <summary>
    /// Collects the four editable toolbar sections (creator scope, filters, run options, shop
    /// queue); the action section with the stop button is deliberately not in this list.
    /// </summary>
    private readonly List<Control> _editableControls = new();
    private bool _loadingSettings = true;
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill, AllowUserToAddRows = false, AutoGenerateColumns = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false,
        BackgroundColor = Color.White, BorderStyle = BorderStyle.None
    };
    private readonly BindingSource _bs = new();
    private readonly List<Row> _rows = new();
    private readonly Label _status = new()
    {
        Dock = DockStyle.Bottom, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft
    };
    /// <summary>
    /// The per-run cap on creators, from 1 to 2000 in steps of 20.
    /// </summary>
    private readonly NumericUpDown _want = new()
    {
        Minimum = 1, Maximum = 2000, Value = 200, Increment = 20, Width = 70
    };
    private readonly List<string> _selfLog = new();
    private Dictionary<string, string> _lastHeaders = new();

    public SquarePanel(AppDatabase db, TalentStore talents, OpLogStore log,
        Func<CdpClient> getCdp, Func<Task<bool>>? reconnect = null,
        Func<string, string, CancellationToken, Task<(bool ok, string msg)>>? switchTarget = null,
        Func<CancellationToken, Task<(bool ok, string msg, int state)>>? pinSquare = null,
        CloudService? cloud = null,
        Func<CancellationToken, Task<RecoveryResult>>? recoverSquare = null,
        Func<CancellationToken, Task<RecoveryResult>>? ensureSquareReady = null,
        Func<CancellationToken, Task<LoggedInShopSnapshot>>? readLoggedInShops = null,
        Func<string, CancellationToken, Task<RecoveryResult>>? selectShop = null)
    {
        _db = db; _talents = talents; _log = log; _getCdp = getCdp; _reconnect = reconnect;
        _switchTarget = switchTarget; _pinSquare = pinSquare; _cloud = cloud;
        _recoverSquare = recoverSquare; _ensureSquareReady = ensureSquareReady;
        _readLoggedInShops = readLoggedInShops; _selectShop = selectShop;
        _settings = new SettingsStore(db);
        // Only the stored text "false" unchecks these boxes; any other stored value leaves them
        // checked, so the default is on.
        _autoSwitchShops.Checked = _settings.Get(AutoSwitchSettingKey) != "false";
        _sendUntilQuota.Checked = _settings.Get(SendUntilQuotaSettingKey) != "false";
        // The value is parsed with the invariant culture and range-checked before assignment,
        // because setting `NumericUpDown.Value` outside Minimum and Maximum throws
        // `ArgumentOutOfRangeException`. A stored "0" or "20000" keeps the default of 50.
        if (int.TryParse(_settings.Get(ContactShopLimitSettingKey), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var limitPerShop)
            && limitPerShop >= 1 && limitPerShop <= 10000)
            _contactShopLimit.Value = limitPerShop;
        // `_categoryTip` is a component, not a child control, so it is not disposed with
        // `Controls` and must be released here.
        Disposed += (_, _) => { _cts?.Cancel(); _categoryTip.Dispose(); };
        _sendStatistics = new SendStatisticsStore(db);
        _accountStatistics = new AccountStatisticsStore(db);
        _sentHistory = new SentHistoryStore(db);
        _statisticsPanel = new SendStatisticsPanel(_sendStatistics);
        Dock = DockStyle.Fill;
        _status.Height = Ui.Px(42);
        _status.Padding = new Padding(Ui.Px(8), 0, 0, 0);
        _status.Text = "设好筛选条件后选择动作；多店铺可先读取并选择起始店铺。";
        BuildColumns();
        _bs.DataSource = _rows;
        _grid.DataSource = _bs;
        BuildRowMenu();
        // WinForms docks the last-added control first, so the toolbar takes the top edge and the
        // status line the bottom before the fill-docked grid, which was added first, receives the
        // space that remains.
        Controls.Add(_grid);
        Controls.Add(_statisticsPanel);
        Controls.Add(_status);
        Controls.Add(BuildToolbar());
        ReloadFlows();
        LoadSavedOptions();
    }

    private Control BuildToolbar()
    {
        var panel = new TableLayoutPanel
        {
            Name = "squareSmartToolbar", Dock = DockStyle.Top, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 5,
            Padding = new Padding(Ui.Px(6)), BackColor = Color.FromArgb(248, 249, 251)
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var filterSection = Section("squareCreatorSection", "达人范围");
        _creatorTypeBox.Name = "squareCreatorType";
        _creatorTypeBox.Width = Ui.Px(116);
        _creatorTypeBox.Items.AddRange(new object[]
        {
            new Choice<SquareCreatorType>(SquareCreatorType.All, "全部带货者"),
            new Choice<SquareCreatorType>(SquareCreatorType.Live, "直播带货者"),
            new Choice<SquareCreatorType>(SquareCreatorType.Video, "短视频带货者")
        });
        _creatorTypeBox.SelectedIndex = 0;
        filterSection.Controls.Add(_creatorTypeBox);
        _categoryButton.Name = "squareCategories";
        _categoryButton.Click += (_, _) =>
        {
            using var dialog = new CategoryFilterDialog(_log, _selectedCategories);
            // Reading `Handle` forces the dialog's window handle to be created even when the panel
            // has no owner form; in that case no dialog is shown and the selection stays
            // unchanged.
            if (Owner == null) _ = dialog.Handle;
            // The selection is saved and the button caption refreshed only after the user confirms
            // with OK; Cancel leaves `_selectedCategories` as it was.
            if (Owner != null && dialog.ShowDialog(Owner) == DialogResult.OK)
            {
                _selectedCategories = dialog.Selection;
                UpdateCategoryButton();
                SaveCurrentOptions();
            }
        };
        filterSection.Controls.Add(_categoryButton);
        UpdateCategoryButton();
        _editableControls.Add(filterSection);
        panel.Controls.Add(filterSection, 0, 0);

        var contactSection = Section("squareFilterSection", "筛选条件 · 近30日");
        _salesMetricBox.Name = "squareSalesMetric";
        _salesMetricBox.Width = Ui.Px(116);
        _salesMetricBox.Items.AddRange(new object[]
        {
            new Choice<SquareSalesMetric>(SquareSalesMetric.Total, "总销售额"),
            new Choice<SquareSalesMetric>(SquareSalesMetric.Live, "直播销售额"),
            new Choice<SquareSalesMetric>(SquareSalesMetric.Video, "视频销售额")
        });
        _salesMetricBox.SelectedIndex = 0;
        contactSection.Controls.Add(_salesMetricBox);
        contactSection.Controls.Add(TextChip("最低"));
        _contactMinimum.Name = "squareMinimumWan";
        contactSection.Controls.Add(_contactMinimum);
        contactSection.Controls.Add(TextChip("至"));
        _contactMaximum.Name = "squareMaximumWan";
        contactSection.Controls.Add(_contactMaximum);
        contactSection.Controls.Add(TextChip("万元"));
        _unlimitedMaximum.Name = "squareMaximumUnlimited";
        contactSection.Controls.Add(_unlimitedMaximum);
        // This matches the default checked state of `_unlimitedMaximum`, so a maximum cannot be
        // typed while no upper limit applies.
        _contactMaximum.Enabled = false;
        contactSection.Controls.Add(TextChip("平台联系方式"));
        _platformContactBox.Name = "squarePlatformContact";
        _platformContactBox.Width = Ui.Px(90);
        _platformContactBox.Items.AddRange(new object[]
        {
            new Choice<SquareContactFilter>(SquareContactFilter.All, "全部"),
            new Choice<SquareContactFilter>(SquareContactFilter.RequireYes, "有"),
            new Choice<SquareContactFilter>(SquareContactFilter.RequireNo, "无")
        });
        _platformContactBox.SelectedIndex = 0;
        contactSection.Controls.Add(_platformContactBox);
        // The tooltip distinguishes the platform's own contact flag from contacts already
        // collected; unknown status falls under neither "有" nor "无".
        _categoryTip.SetToolTip(_platformContactBox,
            "平台是否标记有联系方式，与服务器是否已经采到不同；未知状态不纳入“有”或“无”。");
        _editableControls.Add(contactSection);
        panel.Controls.Add(contactSection, 0, 1);
        var actions = Section("squareActionSection", "执行动作");
        // The stop action runs `Stop` directly through `TryHold` instead of starting a run, and
        // uses the extra `false` argument that the run actions leave at its default.
        PrimaryAction("squareStop", "■ 急停",
            "取消当前任务；已保存的数据保留。",
            Color.FromArgb(150, 30, 30),
            (_, _) => TryHold(() => Stop()), false);
        // Each run action discards the task `RunAsync` returns, so the click handler returns at
        // once while the run continues on the UI context.
        PrimaryAction("squareRead", "读取筛选结果",
            "自动准备广场，按上方条件读取并登记达人资料。", Color.FromArgb(20, 90, 160),
            (_, _) => TryHold(() => _ = RunAsync("read")));
        PrimaryAction("squareCollect", "▶ 只采集",
            "自动准备广场，按上方条件采集详情；不建立会话、不发送消息。", Color.FromArgb(30, 90, 180),
            (_, _) => TryHold(() => _ = RunAsync("collect")));
        // Contact collection switches shops when the per-shop count in `_contactShopLimit` is
        // reached or when a quota warning appears early. Skipped creators do not count toward that
        // number.
        PrimaryAction("squareContacts", "▶ 只采联系方式",
            "按所选方式去重并自动上传。每店采集成功或实际查看达到下方设定人数即换店；"
                + "提前提示额度上限也换店。跳过的人不计数，不发送消息。", Color.FromArgb(20, 100, 110),
            (_, _) => TryHold(() => _ = RunAsync("collectcontacts", startOffset: 0)));
        PrimaryAction("squareSend", "● 真发",
            "只建立会话并发送，不查看联系方式。明确达到发送或建会话额度才换店；"
                + "操作频繁按3分钟冷却处理。", Color.FromArgb(190, 30, 30),
            (_, _) => TryHold(() => _ = RunAsync("send_only", 0)));
        // Unlike the other sections, the action row is not added to `_editableControls`.
        panel.Controls.Add(actions, 0, 2);
        var optionsSection = Section("squareRunOptions", "本次执行");
        optionsSection.Controls.Add(TextChip("最多"));
        _want.Name = "squareMaximumCount";
        optionsSection.Controls.Add(_want);
        optionsSection.Controls.Add(TextChip("位"));
        _sendUntilQuota.Name = "squareSendUntilQuota";
        // `AccessibleDescription` doubles as the tooltip text, so the quota rule is written in one
        // place: `_want` is ignored only for flows with an actual send step.
        _sendUntilQuota.AccessibleDescription =
            "仅包含实际发送步骤的真发适用。开启后不受最多人数限制；仅建会话和只采集仍按最多处理人数执行。";
        _categoryTip.SetToolTip(_sendUntilQuota, _sendUntilQuota.AccessibleDescription);
        optionsSection.Controls.Add(_sendUntilQuota);
        _contactDedupBox.Name = "squareContactDedup";
        _contactDedupBox.Width = Ui.Px(115);
        _contactDedupBox.Items.AddRange(new object[]
        {
            new Choice<ContactDedupMode>(ContactDedupMode.Local, "本地去重"),
            new Choice<ContactDedupMode>(ContactDedupMode.Server, "服务器去重")
        });
        _contactDedupBox.SelectedIndex = 0;
        Field("", _contactDedupBox);
        _flowBox.Name = "squareSendFlow";
        _flowBox.Width = Ui.Px(220);
        _flowBox.DropDownStyle = ComboBoxStyle.DropDownList;
        Field("", _flowBox);
        _flowBox.DropDownWidth = Ui.Px(220);
        // Both the run-options and shop sections recompute the contact control widths whenever
        // they resize.
        optionsSection.SizeChanged += (_, _) => AdjustContactControlWidths();
        var sentSkipField = new FlowLayoutPanel
        {
            Name = "squareSentSkipField", AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty
        };
        _skipSent.Name = "squareSkipSent";
        _skipSent.Text = "跳过已发送";
        _skipSent.Checked = true;
        _skipSent.AutoSize = true;
        _skipSent.Padding = new Padding(Ui.Px(5), Ui.Px(3), 0, 0);
        sentSkipField.Controls.Add(_skipSent);
        _sentSkipScopeBox.Name = "squareSentSkipScope";
        _sentSkipScopeBox.Width = Ui.Px(145);
        _sentSkipScopeBox.AccessibleName = "跳过已发送范围";
        _sentSkipScopeBox.Items.AddRange(new object[]
        {
            new Choice<SentSkipScope>(SentSkipScope.AllShops, "本机所有店铺"),
            new Choice<SentSkipScope>(SentSkipScope.CurrentShop, "仅当前店铺")
        });
        _sentSkipScopeBox.SelectedIndex = 0;
        // The scope affects only the skip-already-sent check. Records without a shop are still
        // skipped under either scope, and contact-collection dedup is unaffected.
        _sentSkipScopeBox.AccessibleDescription =
            "本机所有店铺：任一店发过就跳过。仅当前店铺：只跳过本店发过的达人，"
            + "其他店可以发送。旧版未记录店铺的已发送记录仍跳过。仅影响发送去重，"
            + "不改变联系方式采集去重。";
        _categoryTip.SetToolTip(_sentSkipScopeBox, _sentSkipScopeBox.AccessibleDescription);
        _categoryTip.SetToolTip(_skipSent,
            "勾选后按右侧范围跳过已发送达人；未确认的发送结果仍需核验。"
            + "旧记录未区分店铺时继续跳过。");
        sentSkipField.Controls.Add(_sentSkipScopeBox);
        optionsSection.Controls.Add(sentSkipField);
        _editableControls.Add(optionsSection);
        panel.Controls.Add(optionsSection, 0, 3);
        var shopSection = Section("squareShopQueueSection", "店铺队列");
        var startField = new FlowLayoutPanel
        {
            Name = "squareStartShopField", AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty
        };
        startField.Controls.Add(TextChip("起始店铺"));
        _startShopBox.Name = "squareStartShop";
        _startShopBox.Width = Ui.Px(190);
        _startShopBox.DropDownWidth = Ui.Px(350);
        _startShopBox.AccessibleName = "起始店铺";
        // The first entry has a null Id, which `SelectedStartShopId` turns into null to mean
        // "detect the current shop". Shops read later are meant to follow it in the list.
        _startShopBox.Items.Add(new ShopChoice(null, "当前店铺（自动识别）"));
        _startShopBox.SelectedIndex = 0;
        startField.Controls.Add(_startShopBox);
        shopSection.Controls.Add(startField);
        _categoryTip.SetToolTip(_startShopBox,
            "先读取已登录店铺，再选择从哪家店开始。选择本身不执行采集或发送；"
            + "点击动作后核验并进入所选店。关闭自动换店时只在所选店执行。");
        _autoSwitchShops.Name = "squareAutoSwitchShops";
        _categoryTip.SetToolTip(_autoSwitchShops,
            "开启：从起始店铺开始，达到换店条件后依次操作其余已登录店铺。"
            + "关闭：仅操作起始店铺。");
        shopSection.Controls.Add(_autoSwitchShops);
        var shopLimitField = new FlowLayoutPanel
        {
            Name = "squareContactShopLimitField", AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty
        };
        shopLimitField.Controls.Add(TextChip("每店采集/查看"));
        _contactShopLimit.Name = "squareContactShopLimit";
        _contactShopLimit.Width = Ui.Px(76);
        _contactShopLimit.AccessibleName = "每店采集或查看联系方式人数";
        _contactShopLimit.AccessibleDescription =
            "仅用于只采联系方式，默认50人；达到设定人数后换店。";
        shopLimitField.Controls.Add(_contactShopLimit);
        shopLimitField.Controls.Add(TextChip("人"));
        _categoryTip.SetToolTip(_contactShopLimit,
            "仅用于只采联系方式，每店本轮采集或查看达到此人数即换店。"
            + "明确额度上限提前生效；本次执行最多人数仍为所有店铺的总上限。真发不受此人数影响。");
        shopSection.Controls.Add(shopLimitField);
        Button refreshShops = new() { Name = "squareRefreshShops", Text = "读取已登录店铺", AutoSize = true };
        // The button stays disabled for the whole refresh and is re-enabled in `finally` even if
        // reading the shops throws. `ConfigureAwait(true)` resumes on the UI thread, so touching
        // `Enabled` afterwards is allowed.
        refreshShops.Click += async (_, _) =>
        {
            refreshShops.Enabled = false;
            try { await RefreshLoggedInShopsAsync().ConfigureAwait(true); }
            finally { refreshShops.Enabled = true; }
        };
        shopSection.Controls.Add(refreshShops);
        _shopsText.Name = "squareLoggedInShops";
        _shopsText.Width = Ui.Px(320);
        _shopsText.Height = Ui.Px(36);
        _shopsText.Padding = new Padding(Ui.Px(4), Ui.Px(5), 0, 0);
        shopSection.Controls.Add(_shopsText);
        shopSection.SizeChanged += (_, _) => AdjustContactControlWidths();
        // The shop-queue controls and `_sendUntilQuota` save through `SavePersistedOptions`,
        // matching their separate keys; the filter and run controls below use
        // `SaveCurrentOptions`.
        _autoSwitchShops.CheckedChanged += (_, _) => SavePersistedOptions();
        _contactShopLimit.ValueChanged += (_, _) => SavePersistedOptions();
        _startShopBox.SelectedIndexChanged += (_, _) => SavePersistedOptions();
        _editableControls.Add(shopSection);
        panel.Controls.Add(shopSection, 0, 4);
        // These handlers are attached only after every combo box has its items and `SelectedIndex`
        // set, so filling in defaults during construction does not trigger a save.
        _creatorTypeBox.SelectedIndexChanged += (_, _) => SaveCurrentOptions();
        _salesMetricBox.SelectedIndexChanged += (_, _) => SaveCurrentOptions();
        _platformContactBox.SelectedIndexChanged += (_, _) => SaveCurrentOptions();
        _contactDedupBox.SelectedIndexChanged += (_, _) => SaveCurrentOptions();
        _contactMinimum.ValueChanged += (_, _) => SaveCurrentOptions();
        _contactMaximum.ValueChanged += (_, _) => SaveCurrentOptions();
        _unlimitedMaximum.CheckedChanged += (_, _) => SaveCurrentOptions();
        _want.ValueChanged += (_, _) => SaveCurrentOptions();
        _skipSent.CheckedChanged += (_, _) => SaveCurrentOptions();
        _sentSkipScopeBox.SelectedIndexChanged += (_, _) => SaveCurrentOptions();
        _flowBox.SelectedIndexChanged += (_, _) => SaveCurrentOptions();
        // The send-until-quota box sits in the run-options section but is persisted under its own
        // key, like the shop settings.
        _sendUntilQuota.CheckedChanged += (_, _) => SavePersistedOptions();
        return panel;
    }

    /// <summary>
    /// Returns null when the "current shop" entry is selected or nothing is selected, so callers
    /// treat both as "use whatever shop is active".
    /// </summary>
    private string? SelectedStartShopId => (_startShopBox.SelectedItem as ShopChoice)?.Id;
    /// <summary>
    /// Falls back to the same label as the default entry when no `ShopChoice` is selected.
    /// </summary>
    private string StartShopDescription => (_startShopBox.SelectedItem as ShopChoice)?.Label ?? "当前店铺（自动识别）";

}
