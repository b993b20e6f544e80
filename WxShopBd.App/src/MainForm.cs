/*
 * Hosts the main window, which gates startup on a cloud account login, builds seven tabs over one
 * per-account local database, and coordinates the long-running jobs that drive the shop client
 * through the panels. LoginGate runs first and produces the database, talent store and cloud
 * service; the constructor shares these with every panel and starts timers for cloud push, licence
 * recheck, trigger-file polling and daily-progress refresh. Manual detail collection, the
 * trigger-file diagnostics, shop reads, plan saves and the daily-task coordinator check one
 * another's busy flags before they start. A user close hides the form to the tray. A real exit
 * detaches cloud events, stops the timers, suspends daily tasks and cancels _formLifetime, whose
 * token is handed to most background calls.
 */
using System.ComponentModel;
using System.Net.WebSockets;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;
using WxShopBd.Core.Data;
using WxShopBd.Core.Domain;
using WxShopBd.Web;
using WxShopBd.Core.Cloud;
using WxShopBd.Core.Recovery;
using WxShopBd.Core.Tasks;

namespace WxShopBd.App;

/// <summary>
/// 主窗口：达人广场 + 每日任务 + 客户端 + 达人库 + 配置 + 操作日志 + 数据统计。
/// </summary>
public sealed class MainForm : Form
{
    private readonly AppDatabase _db;
    private readonly TalentStore _talents;
    private readonly OpLogStore _oplog;
    /// <summary>
    /// Read-only, full-row grid built by MakeGrid. BuildTalentTab binds it to _rows, and
    /// RefreshTalents refills _rows one page at a time.
    /// </summary>
    private readonly DataGridView _grid = MakeGrid();
    /// <summary>
    /// Rows per talent-library page. For example, 250 talents give 3 pages: 1–100, 101–200 and
    /// 201–250.
    /// </summary>
    private const int TalentPageSize = 100;
    /// <summary>
    /// Zero-based page index. The Previous and Next buttons change it freely, and RefreshTalents
    /// then clamps it into 0..pages-1.
    /// </summary>
    private int _talentPageIndex;
    /// <summary>
    /// Set before the save dialog opens, so a second export click made while the dialog or the
    /// export is running returns at once.
    /// </summary>
    private bool _exportingTalents;
    /// <summary>
    /// Set once by DetachCloudUi and never cleared. It is volatile because cloud StateChanged
    /// callbacks read it before marshalling onto the UI thread.
    /// </summary>
    private volatile bool _cloudUiDetached;
    /// <summary>
    /// _mainWindowShown is set by the first idle after Shown. _firstRunReported is set only when
    /// the cloud reports success, so a failed report can be retried on a later state change.
    /// </summary>
    private bool _mainWindowShown;
    private bool _firstRunReporting;
    private bool _firstRunReported;
    /// <summary>
    /// Data source for _grid. Rows are TalentRow view objects, not Talent entities, so the grid
    /// only ever sees display strings.
    /// </summary>
    private readonly BindingList<TalentRow> _rows = new();
    private readonly Button _talentPreviousPage = new()
    { Name = "talentPreviousPage", Text = "上一页", AutoSize = true, Enabled = false };
    private readonly Button _talentNextPage = new()
    { Name = "talentNextPage", Text = "下一页", AutoSize = true, Enabled = false };
    private readonly Label _talentPageNumber = new()
    {
        Name = "talentPageNumber", Text = "第 1 / 1 页 · 0–0 / 0 条",
        AutoSize = true, Padding = new Padding(Ui.Px(8), Ui.Px(7), Ui.Px(8), 0)
    };
    private readonly Button _talentExportAll = new()
    { Name = "talentExportAll", Text = "导出全部", AutoSize = true };
    private readonly Button _talentCollectDetails = new()
    { Name = "talentCollectDetails", Text = "采集详情数据", AutoSize = true, Margin = new Padding(0, 0, Ui.Px(6), 0) };
    private readonly Button _talentExportContacts = new()
    { Name = "talentExportContacts", Text = "导出有联系方式", AutoSize = true };
    private readonly Label _talentExportStatus = new()
    { Name = "talentExportStatus", AutoSize = true, Padding = new Padding(Ui.Px(8), Ui.Px(7), 0, 0) };
    /// <summary>
    /// Its token is passed to cloud pushes, licence refreshes, exports, shop reads and the daily
    /// coordinator. DetachCloudUi cancels it, and Dispose releases it.
    /// </summary>
    private readonly CancellationTokenSource _formLifetime = new();
    private readonly ClientPanel _clientPanel;
    private readonly SquarePanel _squarePanel;
    private readonly ConfigPanel _configPanel;
    private readonly AccountStatisticsPanel _accountStatisticsPanel;
    private readonly DataGridView _logGrid = MakeGrid();
    private readonly Label _count = new() { AutoSize = true, Padding = new Padding(Ui.Px(8), Ui.Px(9), 0, 0), Text = "达人 0" };

    private readonly CloudService _cloud;
    private readonly System.Windows.Forms.Timer _syncTimer = new() { Interval = 8000 };   // 每 8 秒推一次
    private readonly System.Windows.Forms.Timer _licenseTimer = new() { Interval = 60000 }; // 每 60 秒重验一次授权
    /// <summary>
    /// Polls the _probe_captures folder for trigger files every 900 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer _trigTimer = new() { Interval = 900 };
    private readonly Label _barAccount = new();
    private readonly Label _barLicense = new();
    /// <summary>
    /// Refreshes daily-task progress every 2.5 s, but only while the coordinator runs or the daily
    /// panel is visible.
    /// </summary>
    private readonly System.Windows.Forms.Timer _dailyRefreshTimer = new() { Interval = 2500 };

    /// <summary>
    /// True while a batch of trigger diagnostics runs. Daily start, shop reading, plan saving and
    /// message editing all refuse to proceed while it is set.
    /// </summary>
    private bool _checkingTriggers;
    /// <summary>
    /// True while manual detail collection runs. The daily-task entry points check it alongside
    /// _checkingTriggers.
    /// </summary>
    private bool _collectingDetail;
    private NotifyIcon? _tray;
    private bool _reallyExit;
    /// <summary>
    /// Set only by the exit trigger. It skips the unsaved-configuration prompt in FormClosing, so
    /// the close cannot be cancelled by a dialog.
    /// </summary>
    private bool _forceExit;
    private bool _existingSessionTesting;
    /// <summary>
    /// One reentrance flag for each trigger handler. Each is set after its trigger file is found
    /// and cleared in that handler's finally block.
    /// </summary>
    private bool _pagedTesting;
    private bool _tabCleanTesting;
    private bool _seqChecking;
    private bool _tabTesting;
    private bool _detailTesting;
    private bool _navTesting;
    private bool _selfTesting;
    /// <summary>
    /// Assigned in InitializeDailyTasks, which the constructor calls before anything reads them;
    /// hence the null-forgiving initialisers.
    /// </summary>
    private DailyTaskStore _dailyStore = null!;
    private DailyTasksPanel _dailyTasksPanel = null!;
    private DailyTaskCoordinator _dailyCoordinator = null!;
    /// <summary>
    /// Makes RefreshDailyDisplayAsync single-flight. Overlapping calls from the timer, coordinator
    /// events or tab switches return immediately.
    /// </summary>
    private bool _dailyRefreshing;
    /// <summary>
    /// True from the point StartDailyTasksAsync passes its first checks until its finally block. It
    /// covers the window before the coordinator reports IsRunning.
    /// </summary>
    private bool _dailyStarting;

    /// <summary>
    /// 完成云端登录/试用后再创建账号工作区。未登录禁止用默认库启动；
    /// 账号库打开失败或状态无法应用时停止并退出登录。
    /// </summary>
    public static bool LoginGate(out AppDatabase? db, out TalentStore? talents, out CloudService? cloud)
    {
        // The out values start as null so that every false return is well defined. The committed
        // flag flips only after the account status applies and the agreement is recorded.
        db = null; talents = null; cloud = null;
        var api = new SoftwareAccountClient();
        using var login = new LoginForm(api);
        var committed = false;
        try
        {
            // A cancelled dialog, or an OK result without a positive user id, ends the gate. The
            // finally block then signs the API session out.
            if (login.ShowDialog() != DialogResult.OK || api.UserId <= 0) return false;
            // Each account gets its own database under the program folder. For example, user 42
            // maps to data/accounts/42/wxshop.db, and the invariant culture keeps the id formatted
            // as plain digits.
            var path = Path.Combine(AppContext.BaseDirectory,
                "data", "accounts", api.UserId.ToString(
                    System.Globalization.CultureInfo.InvariantCulture), "wxshop.db");
            db = new AppDatabase(path);
            talents = new TalentStore(db);
            cloud = new CloudService(db, talents, Ui.Version, api);
            // The status and request time captured by the login dialog decide whether the term is
            // still valid. If they do not apply, the gate warns, returns false and signs out in
            // finally.
            if (!cloud.ApplyAccountStatus(login.AccountStatus, null, login.RequestedAt).Ok)
            {
                MessageBox.Show("软件使用期已结束，请重新登录后刷新状态。",
                    "微信小店BD助手", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            cloud.MarkAgreed("software-account-v1");
            committed = true;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or Microsoft.Data.Sqlite.SqliteException)
        {
            MessageBox.Show("无法打开此账号的本地工作区，请检查软件目录的写入权限和磁盘状态。",
                "微信小店BD助手", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        finally { if (!committed) api.SignOutAsync().GetAwaiter().GetResult(); }
    }

    /// <summary>
    /// With nulls, the second constructor opens the shared data/wxshop.db and builds a CloudService
    /// that has no account API client.
    /// </summary>
    public MainForm() : this(null, null, null) { }  // 兼容：无参时自建

    public MainForm(AppDatabase? db, TalentStore? talents, CloudService? cloud)
    {
        Text = Ui.TitleWithVersion();
        try { Icon = TryGetIcon(); } catch { }
        // 默认窗口按屏幕工作区的 60%（列较多，留宽一些）。
        var wa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, Ui.Px(1200), Ui.Px(820));
        Size = new Size(wa.Width * 3 / 5, wa.Height * 3 / 5);
        MinimumSize = new Size(Ui.Px(760), Ui.Px(540));
        StartPosition = FormStartPosition.CenterScreen;

        // Each null argument is replaced with a workspace-independent instance. Non-null arguments
        // from LoginGate are used as given.
        _db = db ?? new AppDatabase(Path.Combine(AppContext.BaseDirectory, "data", "wxshop.db"));
        _talents = talents ?? new TalentStore(_db);
        _oplog = new OpLogStore(_db);
        _cloud = cloud ?? new CloudService(_db, _talents, Ui.Version, null);

        // ClientPanel owns the CDP connection. SquarePanel receives lambdas instead of the
        // connection, so every call reads the current _clientPanel.Cdp even after a reconnect has
        // replaced it.
        _clientPanel = new ClientPanel(_talents, _oplog, _cloud, new SettingsStore(_db)) { Dock = DockStyle.Fill };
        _squarePanel = new SquarePanel(_db, _talents, _oplog,
            () => _clientPanel.Cdp,
            () => _clientPanel.EnsureConnectedAsync(),
            (kw, ex, ct) => _clientPanel.SwitchToTargetAsync(kw, ex, ct),
            ct => _clientPanel.PinSquareTargetAsync(ct),
            _cloud,
            ct => _clientPanel.RecoverSquareAsync(ct),
            ct => _clientPanel.EnsureSquareReadyAsync(ct),
            ct => _clientPanel.ReadLoggedInShopsAsync(ct),
            (shopId, ct) => _clientPanel.SelectShopAndEnsureSquareAsync(shopId, ct))
        { Dock = DockStyle.Fill };
        _configPanel = new ConfigPanel(_db) { Dock = DockStyle.Fill };
        _accountStatisticsPanel = new AccountStatisticsPanel(
            new AccountStatisticsStore(_db), new SendStatisticsStore(_db));
        // This must follow the SquarePanel construction, because the coordinator's work delegate
        // and the DailyStopRequested subscription use _squarePanel. It must also precede the tab
        // setup, because it creates _dailyTasksPanel.
        InitializeDailyTasks();

        var tabs = new TabControl
        {
            Name = "mainNavigation",
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            Padding = new Point(Ui.Px(12), Ui.Px(6))
        };
        tabs.TabPages.Add(WrapPanel("达人广场", _squarePanel));
        tabs.TabPages.Add(WrapPanel("每日任务", _dailyTasksPanel));
        tabs.TabPages.Add(WrapPanel("客户端", _clientPanel));
        tabs.TabPages.Add(BuildTalentTab());
        tabs.TabPages.Add(WrapPanel("配置", _configPanel));
        tabs.TabPages.Add(BuildLogTab());
        tabs.TabPages.Add(WrapPanel("数据统计", _accountStatisticsPanel));
        // The reload is chosen by tab text, so these cases must match the titles passed to
        // WrapPanel, BuildTalentTab and BuildLogTab exactly.
        tabs.SelectedIndexChanged += (_, _) =>
        {
            switch (tabs.SelectedTab?.Text)
            {
                case "达人库": RefreshTalents(); break;
                case "操作日志": RefreshLogs(); break;
                case "配置": _configPanel.ReloadData(); break;
                case "达人广场": _squarePanel.ReloadFlows(); break;
                case "数据统计": _ = _accountStatisticsPanel.RefreshAsync(); break;
                case "每日任务": _ = RefreshDailyDisplayAsync(); break;
            }
        };
        Controls.Add(tabs);
        // 账号信息摆在主 TabControl 的右侧（不放独立顶栏，以免常驻占一整行），随窗口大小自动对齐。
        var accBar = BuildAccountBar();
        Controls.Add(accBar);
        accBar.BringToFront();
        // Guards against PlaceAccountBar re-entering itself through the Resize and SizeChanged
        // events that its own layout changes can raise.
        var placingAccBar = false;
        // 页签右侧放不下账号栏时，让 TabControl 下移一行；否则与页签同行靠右。
        void PlaceAccountBar()
        {
            if (placingAccBar) return;
            placingAccBar = true;
            try
            {
                // GetTabRect needs a window handle. Until one exists, an estimated 580 px is used
                // for the right edge of the last tab.
                var tabsRight = tabs.TabCount > 0 && tabs.IsHandleCreated
                    ? tabs.GetTabRect(tabs.TabCount - 1).Right : Ui.Px(580);
                // Example: with a client width of 1000, a bar width of 300 and a 20 px gap, the
                // bar starts at 680. If the last tab ends at 700, the tabs drop by the bar height
                // plus 8 px; otherwise they start at the top.
                var top = ClientSize.Width - accBar.Width - Ui.Px(20) < tabsRight ? accBar.Height + Ui.Px(8) : 0;
                tabs.SetBounds(0, top, ClientSize.Width, Math.Max(0, ClientSize.Height - top));
                accBar.Location = new Point(ClientSize.Width - accBar.Width - Ui.Px(10), Ui.Px(4));
            }
            finally { placingAccBar = false; }
        }
        PlaceAccountBar();
        Resize += (_, _) => PlaceAccountBar();
        accBar.SizeChanged += (_, _) => PlaceAccountBar();
        tabs.HandleCreated += (_, _) => PlaceAccountBar();

        // Cloud push and licence recheck run on UI timers. Their exceptions are swallowed so that
        // a network failure cannot end the message loop.
        _syncTimer.Tick += async (_, _) => { try { await _cloud.PushOnceAsync(_formLifetime.Token); } catch { } };
        _syncTimer.Start();
        _licenseTimer.Tick += async (_, _) => { try { await _cloud.RefreshLicenseAsync(_formLifetime.Token); } catch { } };
        _licenseTimer.Start();

        SetupTray();
        // A user close without _reallyExit only hides the window to the tray. Tray exit, sign-out,
        // the exit trigger and closes for other reasons continue into the real shutdown path.
        FormClosing += (_, e) =>
        {
            if (!_reallyExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                _tray?.ShowBalloonTip(2500, "微信小店BD助手", "已最小化到托盘。双击托盘图标可重新打开。", ToolTipIcon.Info);
                return;
            }
            if (!_forceExit)
            {
                // The window is shown before the configuration panel asks about unsaved edits, so
                // the prompt has a visible owner. Declining the prompt cancels the close.
                if (!Visible) Show();
                if (!_configPanel.ConfirmDiscardChanges()) { e.Cancel = true; return; }
            }
            if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); }
            DetachCloudUi();
        };
        // 探针触发器：轮询 _probe_captures：exit.trigger=退出，selftest.trigger=广场自检
        _trigTimer.Tick += async (_, _) =>
        {
            // The exit trigger is checked on every tick, before the busy and licence gates, so the
            // exit trigger is acted on even while a daily task or diagnostic runs.
            CheckExitTrigger();
            if (_checkingTriggers || _dailyStarting || _dailyCoordinator.IsRunning || !_cloud.Licensed) return;
            var captureDir = Path.Combine(AppContext.BaseDirectory, "_probe_captures");
            // This is a cheap existence check for the eight trigger names. It comes before the
            // online licence refresh, so the refresh only happens when a trigger is waiting.
            if (!new[] { "selftest", "detailtest", "phaseb", "navtest", "tabtest", "paged", "seqcheck", "tabclean" }
                    .Any(name => File.Exists(Path.Combine(captureDir, name + ".trigger")))) return;
            _checkingTriggers = true;
            try
            {
                // The refresh awaits, and a daily start may begin during that await. For that
                // reason the daily checks are repeated right after it.
                var verification = await _cloud.RefreshLicenseAsync();
                if (!verification.Ok) return;
                if (_dailyStarting || _dailyCoordinator.IsRunning) return;
                // The handlers run one after another in this fixed order. Each handler deletes its
                // own trigger file and writes its own <name>.log into _probe_captures.
                await CheckSelfTestTrigger();
                await CheckDetailTrigger();
                await CheckExistingSessionTrigger();
                await CheckNavTrigger();
                await CheckTabTestTrigger();
                await CheckPagedTrigger();
                await CheckSeqCheckTrigger();
                await CheckTabCleanTrigger();
            }
            finally { _checkingTriggers = false; }
        };
        _trigTimer.Start();

        // 首次显示后静默尝试连接 CDP
        Shown += async (_, _) =>
        {
            // The first connection attempt is silent. The user can still connect from the client
            // tab later.
            try { await _clientPanel.EnsureConnectedAsync(); } catch { }
        };
        // 主窗口首次空闲时回报首次运行。
        Shown += (_, _) => Application.Idle += OnFirstRunWindowIdle;
        // Daily resume runs only after the startup update check has completed. A prompted update
        // therefore happens before any automatic daily work starts.
        Shown += async (_, _) => { try { await CloudStartupAsync(); await ResumeDailyTasksAtStartupAsync(); } catch (OperationCanceledException) { } catch { } };
    }

    private static TabPage WrapPanel(string title, Control panel)
    {
        var page = new TabPage(title);
        page.Controls.Add(panel);
        return page;
    }

    /// <summary>
    /// Builds the talent-library tab: a toolbar of actions and counts, the paged grid, and a pager
    /// bar with the export status.
    /// </summary>
    private TabPage BuildTalentTab()
    {
        var page = new TabPage("达人库");
        var bar = new FlowLayoutPanel { Name = "talentToolbar", Dock = DockStyle.Top, WrapContents = true, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(Ui.Px(6), Ui.Px(3), 0, 0), BackColor = Color.FromArgb(248, 249, 251) };
        var refresh = new Button { Text = "刷新", AutoSize = true, Margin = new Padding(0, 0, Ui.Px(6), 0) };
        refresh.Click += (_, _) => RefreshTalents();
        bar.Controls.Add(refresh);
        // 采集详情数据：对没详情的达人是首次采集，对已有详情的达人是更新
        var collect = _talentCollectDetails;
        collect.ForeColor = Color.FromArgb(20, 90, 160);
        new ToolTip().SetToolTip(collect,
            "补采或更新达人概览、粉丝画像、直播与短视频汇总；保存到本地达人库，可查看详情及导出表格。");
        collect.Click += async (_, _) => await CollectDetails();
        bar.Controls.Add(collect);
        var detail = new Button { Name = "talentViewDetail", Text = "查看详情", AutoSize = true,
                                  Margin = new Padding(0, 0, Ui.Px(6), 0) };
        detail.Click += (_, _) => ShowSelectedTalentDetail();
        bar.Controls.Add(detail);
        // The row index is -1 when a header is double-clicked, and such clicks are ignored.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) ShowSelectedTalentDetail(); };
        _talentExportAll.Click += async (_, _) => await ExportTalentsAsync(TalentExportScope.All);
        _talentExportContacts.Click += async (_, _) => await ExportTalentsAsync(TalentExportScope.WithContactInfo);
        bar.Controls.Add(_talentExportAll);
        bar.Controls.Add(_talentExportContacts);
        bar.Controls.Add(_count);

        // Columns are added by hand while AutoGenerateColumns is off. Each DataPropertyName must
        // match a TalentRow property, which nameof enforces.
        _grid.DataSource = _rows;
        _grid.Columns.Clear();
        void Col(string prop, string header, int w) =>
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = prop, HeaderText = header, Width = Ui.Px(w) });
        Col(nameof(TalentRow.Nickname), "昵称", 150);
        Col(nameof(TalentRow.FansNumber), "粉丝数", 90);
        Col(nameof(TalentRow.Gmv), "带货销售额", 100);
        Col(nameof(TalentRow.Wechat), "微信号", 130);
        Col(nameof(TalentRow.Phone), "手机", 110);
        Col(nameof(TalentRow.HasRoom), "已建会话", 70);
        Col(nameof(TalentRow.BdStatus), "状态", 80);
        Col(nameof(TalentRow.CollectedLocal), "记录时间", 130);
        Col(nameof(TalentRow.PerUvPrice), "客单价", 100);
        Col(nameof(TalentRow.FansSex), "粉丝性别", 90);
        Col(nameof(TalentRow.FansAge), "粉丝年龄", 110);
        Col(nameof(TalentRow.FansPrefCate), "粉丝购物偏好", 120);
        Col(nameof(TalentRow.DetailCollectedLocal), "详情采集时间", 140);

        var pagerBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = Ui.Px(38), WrapContents = false,
            Padding = new Padding(Ui.Px(6), Ui.Px(3), 0, 0),
            BackColor = Color.FromArgb(248, 249, 251)
        };
        // The index may step out of range here. RefreshTalents clamps it before it is used.
        _talentPreviousPage.Click += (_, _) => { _talentPageIndex--; RefreshTalents(); };
        _talentNextPage.Click += (_, _) => { _talentPageIndex++; RefreshTalents(); };
        pagerBar.Controls.Add(_talentPreviousPage);
        pagerBar.Controls.Add(_talentPageNumber);
        pagerBar.Controls.Add(_talentNextPage);
        pagerBar.Controls.Add(_talentExportStatus);

        // The Fill grid is added first, so it is laid out last and takes only the space left after
        // the Top toolbar and the Bottom pager are placed.
        page.Controls.Add(_grid);  // Fill
        page.Controls.Add(bar);    // Top
        page.Controls.Add(pagerBar); // Bottom
        return page;
    }

    private void ShowSelectedTalentDetail()
    {
        // The current row may be missing or still unbound, and in that case nothing happens.
        if (_grid.CurrentRow?.DataBoundItem is not TalentRow row) return;
        // The full Talent entity is reloaded by app id, because a TalentRow holds only display
        // strings.
        var talent = _talents.GetByAppid(row.TalentAppid);
        // If the talent no longer exists in the store, the grid is refreshed instead of opening an
        // empty dialog.
        if (talent is null) { RefreshTalents(); return; }
        using var dialog = new TalentDetailForm(talent);
        dialog.ShowDialog(this);
    }

    private async Task ExportTalentsAsync(TalentExportScope scope)
    {
        // The flag is set before the dialog opens and is cleared on the cancel path and in
        // finally.
        if (_exportingTalents) return;
        _exportingTalents = true;
        // The default file name carries the scope and a local timestamp, for example
        // 达人库全部_20240101-093000.xlsx.
        using var dialog = new SaveFileDialog
        {
            Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
            DefaultExt = "xlsx", AddExtension = true, OverwritePrompt = true,
            Title = "选择导出文件",
            FileName = (scope == TalentExportScope.All ? "达人库全部" : "达人库有联系方式") +
                       "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".xlsx"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            _exportingTalents = false;
            return;
        }

        var outputPath = dialog.FileName;
        var busyText = scope == TalentExportScope.All ? "正在导出全部达人…" : "正在筛选并导出…";
        _talentExportAll.Enabled = false;
        _talentExportContacts.Enabled = false;
        _talentExportStatus.Text = busyText;
        try
        {
            // The workbook is written on the thread pool with the form-lifetime token, so closing
            // the form cancels the export, which reports "导出已取消".
            var count = await Task.Run(() => TalentExport.WriteXlsx(
                _db, outputPath, scope, _formLifetime.Token), _formLifetime.Token);
            _talentExportStatus.Text = $"已导出 {count} 位达人";
            MessageBox.Show(this, $"已导出 {count} 位达人：\r\n{outputPath}", "导出完成",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (OperationCanceledException) { _talentExportStatus.Text = "导出已取消"; }
        catch (Exception ex)
        { MessageBox.Show(this, "导出失败：" + ex.Message, "微信小店BD助手", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally
        {
            _exportingTalents = false;
            _talentExportAll.Enabled = true;
            _talentExportContacts.Enabled = true;
            // The busy text is cleared only if it is still showing. The success or cancellation
            // text stays visible afterwards.
            if (_talentExportStatus.Text == busyText) _talentExportStatus.Text = "";
        }
    }

    private async Task CollectDetails()
    {
        // Manual collection is refused while another collection or any daily run is starting or
        // running. The flag is cleared in finally even when the core returns early.
        if (_collectingDetail || _dailyStarting || _dailyCoordinator.IsRunning) return;
        _collectingDetail = true;
        try { await CollectDetailsCoreAsync(); }
        finally
        {
            _collectingDetail = false;
            // Restores the plain title, which progress messages had extended during collection.
            Text = Ui.TitleWithVersion();
        }
    }

    private async Task CollectDetailsCoreAsync()
    {
        // Requires an online licence check that may show a dialog. Daily state is checked again
        // after the await.
        if (!await _cloud.RequireOnlineLicenseAsync(this)) return;
        if (_dailyStarting || _dailyCoordinator.IsRunning) return;
        var cdp = _clientPanel.Cdp;
        // If there is no connection yet, one connection attempt is made before the user is told to
        // connect manually.
        if (cdp is null) { await _clientPanel.EnsureConnectedAsync(); cdp = _clientPanel.Cdp; }
        if (cdp is null)
        { MessageBox.Show(this, "还没连上小店客户端。请到「客户端」页签点「连接客户端」。", "微信小店BD助手"); return; }

        // Asks the store for up to 20000 talents and keeps only those with a FinderUsername.
        // Talents without one cannot have details collected.
        var talents = _talents.List(20000).Where(t => !string.IsNullOrWhiteSpace(t.FinderUsername)).ToList();
        if (talents.Count == 0)
        { MessageBox.Show(this, "达人库中还没有可采集详情的达人，请先读取达人广场。", "微信小店BD助手"); return; }
        // Pending means the talent has no DetailCollectedAt yet. Yes collects only these; No
        // recollects every eligible talent.
        var pending = talents.Where(t => string.IsNullOrWhiteSpace(t.DetailCollectedAt)).ToList();

        var choice = MessageBox.Show(this,
            $"库中 {talents.Count} 位可采集达人，其中 {pending.Count} 位尚未采过详情。\r\n\r\n" +
            $"是：补采尚未采过的达人\r\n" +
            $"否：重新采集全部，更新或补齐已有详情\r\n" +
            $"取消：不采集\r\n\r\n" +
            $"采集带货概览、粉丝画像、直播与短视频汇总，纯本地保存。\r\n" +
            $"带货数据使用近30日，粉丝画像使用平台默认口径。\r\n" +
            $"请先停留在达人广场；准备期间会触发列表请求，可能翻页。",
            "采集详情数据", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (choice == DialogResult.Cancel) return;
        var onlyPending = choice == DialogResult.Yes;
        var todo = onlyPending ? pending : talents;
        // Choosing Yes with nothing pending shows a hint instead of starting an empty run.
        if (todo.Count == 0)
        { MessageBox.Show(this, "没有尚未采过的达人。需要补齐或更新时，请选择“否：重新采集全部”。", "微信小店BD助手"); return; }

        // A single collection run is cancelled after at most three hours.
        using var cts = new CancellationTokenSource(TimeSpan.FromHours(3));
        try
        {
            var collector = new DetailCollector(cdp, _talents, _oplog) { CheckAuthorization = _cloud.RequireLicensedBoundary };
            // Progress may be raised off the UI thread, so BeginInvoke posts each title update to
            // the UI thread.
            collector.Progress += m => BeginInvoke(() => Text = Ui.TitleWithVersion() + "  —  " + m);
            var result = await collector.RunAsync(todo, onlyPending, cts.Token);
            Text = Ui.TitleWithVersion();
            RefreshTalents();
            MessageBox.Show(this, result.summary + $"\r\n\r\n达人库已采详情：{_talents.CountWithDetail()} 位",
                "采集完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { MessageBox.Show(this, "采集异常：" + ex.Message, "微信小店BD助手"); }
        finally { Text = Ui.TitleWithVersion(); }
    }

    private void RefreshTalents()
    {
        // Example: 250 talents give 3 pages. Index 2 reads 50 rows at offset 200, and the pager
        // shows "第 3 / 3 页 · 201–250 / 250 条". An empty store still has 1 page and shows 0–0 / 0.
        var total = _talents.Count();
        var pages = Math.Max(1, (int)Math.Ceiling(total / (double)TalentPageSize));
        _talentPageIndex = Math.Clamp(_talentPageIndex, 0, pages - 1);
        var page = _talents.List(TalentPageSize, _talentPageIndex * TalentPageSize);
        // Notifications are switched off while the list is cleared and refilled, so the grid is
        // not redrawn once per row. ResetBindings then repaints it once.
        _rows.RaiseListChangedEvents = false;
        try
        {
            _rows.Clear();
            foreach (var t in page) _rows.Add(TalentRow.From(t));
        }
        finally { _rows.RaiseListChangedEvents = true; }
        _rows.ResetBindings();
        _talentPreviousPage.Enabled = _talentPageIndex > 0;
        _talentNextPage.Enabled = _talentPageIndex + 1 < pages;
        var first = page.Count == 0 ? 0 : _talentPageIndex * TalentPageSize + 1;
        var last = page.Count == 0 ? 0 : _talentPageIndex * TalentPageSize + page.Count;
        _talentPageNumber.Text = $"第 {_talentPageIndex + 1} / {pages} 页 · {first}–{last} / {total} 条";
        // The counts shown here come from four separate store queries run on each refresh.
        _count.Text = $"达人 {total}｜有联系方式 {TalentExport.CountWithContact(_db)}｜有会话 {_talents.CountWithRoom()}｜已采详情 {_talents.CountWithDetail()}";
    }

    private TabPage BuildLogTab()
    {
        var page = new TabPage("操作日志");
        _logGrid.Columns.Clear();
        _logGrid.AutoGenerateColumns = false;
        _logGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(LogRow.Time), HeaderText = "时间", Width = Ui.Px(140) });
        _logGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(LogRow.Category), HeaderText = "类别", Width = Ui.Px(80) });
        _logGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(LogRow.Ok), HeaderText = "结果", Width = Ui.Px(50) });
        _logGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(LogRow.Detail), HeaderText = "详情", Width = Ui.Px(680) });
        page.Controls.Add(_logGrid);
        return page;
    }

    /// <summary>
    /// Shows the 300 most recent log entries. A fresh list replaces the DataSource on each switch
    /// to the log tab.
    /// </summary>
    private void RefreshLogs() => _logGrid.DataSource = _oplog.Recent(300).Select(LogRow.From).ToList();

    private static DataGridView MakeGrid() => new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
        AllowUserToDeleteRows = false, AutoGenerateColumns = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false, BackgroundColor = Color.White,
        BorderStyle = BorderStyle.None
    };

    private void SetupTray()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("打开主界面", null, (_, _) => RestoreFromTray());
        menu.Items.Add(new ToolStripSeparator());
        // Setting _reallyExit first makes FormClosing take the real shutdown path instead of
        // hiding to the tray.
        menu.Items.Add("退出程序", null, (_, _) => { _reallyExit = true; Close(); });
        _tray = new NotifyIcon
        {
            Icon = TryGetIcon(SystemInformation.SmallIconSize.Width), Text = "微信小店BD助手",
            Visible = true, ContextMenuStrip = menu
        };
        _tray.DoubleClick += (_, _) => RestoreFromTray();
    }

    /// <summary>
    /// Tries, in order: app.ico beside the executable (at preferSize when positive), the
    /// executable's associated icon, and then the system default application icon.
    /// </summary>
    private static Icon TryGetIcon(int preferSize = 0)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "app.ico");
        if (File.Exists(path))
        {
            try { return preferSize > 0 ? new Icon(path, new Size(preferSize, preferSize)) : new Icon(path); }
            catch { }
        }
        try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application; }
        catch { return SystemIcons.Application; }
    }

    private void RestoreFromTray()
    {
        // Show is followed by a Normal window state, so a window minimised before hiding comes
        // back at its full size.
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    /// <summary>
    /// Grid view of one talent. Every column is a ready-made display string, so the grid does no
    /// formatting of its own.
    /// </summary>
    private sealed class TalentRow
    {
        public string TalentAppid { get; init; } = "";
        public string Nickname { get; init; } = "";
        public string FansNumber { get; init; }
        public string Gmv { get; init; }
        public string Wechat { get; init; } = "";
        public string Phone { get; init; } = "";
        public string HasRoom { get; init; } = "";
        public string BdStatus { get; init; } = "";
        public string CollectedLocal { get; init; } = "";
        // 详情（空 = 未采集/不适用）
        public string PerUvPrice { get; init; } = "";
        public string FansSex { get; init; } = "";
        public string FansAge { get; init; } = "";
        public string FansPrefCate { get; init; } = "";
        public string DetailCollectedLocal { get; init; } = "";
        public static TalentRow From(Talent t)
        {
            // 字段规格集中到 TalentDetailSnapshot，表格列与详情对话框再按同一顺序取 Value，
            // 两处天然一致。
            var detail = WxShopBd.Core.Text.TalentDetailSnapshot.From(t);
            // First throws InvalidOperationException if the snapshot has no field with that name.
            // The four names used below must exist in TalentDetailSnapshot.
            string Field(string name) => detail.Fields.First(f => f.Name == name).Value;
            return new TalentRow
            {
                TalentAppid = t.TalentAppid,
                Nickname = t.Nickname,
                FansNumber = t.FansNumber,
                Gmv = t.Gmv,
                Wechat = t.WechatId ?? "",
                Phone = t.Phone ?? "",
                HasRoom = string.IsNullOrWhiteSpace(t.RoomId) ? "" : "✓",
                BdStatus = t.BdStatus,
                CollectedLocal = WxShopBd.Core.Time.TimeScope.Local(t.CollectedAt, "yyyy-MM-dd HH:mm"),
                PerUvPrice = Field("客单价"),
                FansSex = Field("粉丝性别"),
                FansAge = Field("粉丝年龄"),
                FansPrefCate = Field("粉丝购物偏好"),
                DetailCollectedLocal = detail.CollectedLocal
            };
        }
    }

    private sealed class LogRow
    {
        public string Time { get; init; } = "";
        public string Category { get; init; } = "";
        public string Ok { get; init; } = "";
        public string Detail { get; init; } = "";
        /// <summary>
        /// Example: a log with target "shopA" and detail "ok" shows "[shopA] ok". A null target
        /// shows the detail alone.
        /// </summary>
        public static LogRow From(OpLog l) => new()
        {
            Time = WxShopBd.Core.Time.TimeScope.Local(l.AtUtc, "yyyy-MM-dd HH:mm"),
            Category = l.Category,
            Ok = l.Ok ? "✓" : "✗",
            Detail = (l.Target is null ? "" : $"[{l.Target}] ") + l.Detail
        };
    }

    /// <summary>
    /// 账号栏：账号 · 使用期 · 账号管理，靠主 TabControl 右上角摆放。
    /// </summary>
    private Panel BuildAccountBar()
    {
        var face = new FlowLayoutPanel
        {
            Name = "mainAccountBar",
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.Transparent,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Margin = Padding.Empty, Padding = Padding.Empty
        };
        _barAccount.AutoSize = true;
        _barAccount.ForeColor = Color.FromArgb(96, 102, 112);
        _barAccount.Margin = new Padding(0, Ui.Px(7), Ui.Px(10), 0);
        face.Controls.Add(_barAccount);
        _barLicense.AutoSize = true;
        _barLicense.Font = new Font("Microsoft YaHei UI", 9, FontStyle.Bold);
        _barLicense.Margin = new Padding(0, Ui.Px(7), Ui.Px(12), 0);
        face.Controls.Add(_barLicense);
        var btn = new Button
        {
            Text = "账号管理", AutoSize = true, FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand, BackColor = Color.White,
            ForeColor = Color.FromArgb(22, 119, 255),
            Margin = new Padding(0, Ui.Px(2), 0, 0),
            Padding = new Padding(Ui.Px(8), Ui.Px(2), Ui.Px(8), Ui.Px(2))
        };
        btn.FlatAppearance.BorderColor = Color.FromArgb(190, 212, 255);
        btn.Click += (_, _) => ShowAccountCenter();
        face.Controls.Add(btn);
        // This is unsubscribed in DetachCloudUi. The handler marshals onto the UI thread before
        // touching the labels.
        _cloud.StateChanged += OnCloudStateChanged;
        RefreshAccountBar();
        return face;

    }

    private void RefreshAccountBar()
    {
        // A UserId of zero or less leaves the account label empty.
        _barAccount.Text = _cloud.UserId > 0 ? "账号 #" + _cloud.UserId : "";
        if (_cloud.Licensed)
        {
            _barLicense.Text = $"使用期 · 剩 {_cloud.RemainingDays} 天";
            // Seven or fewer remaining days turn the licence label amber; more days keep it green,
            // and an unlicensed state turns it red.
            _barLicense.ForeColor = _cloud.RemainingDays <= 7
                ? Color.FromArgb(212, 136, 6) : Color.FromArgb(16, 142, 86);
        }
        else
        {
            _barLicense.Text = "使用权限待确认";
            _barLicense.ForeColor = Color.FromArgb(196, 48, 48);
        }
    }

    /// <summary>账号中心：复用登录窗里写好的 AccountPanel，放进小弹窗（退出登录会关闭主程序）。</summary>
    private void ShowAccountCenter()
    {
        using var dialog = new Form
        {
            Text = "账号管理", StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
            MinimizeBox = false, ClientSize = new Size(Ui.Px(700), Ui.Px(520)),
            BackColor = Color.FromArgb(245, 246, 248)
        };
        try { dialog.Icon = Icon; } catch { }
        // The AccountPanel callback sets the dialog result to Abort. That is the only result
        // treated as sign-out here.
        var panel = new AccountPanel(_cloud, () => dialog.DialogResult = DialogResult.Abort)
        { Dock = DockStyle.Fill };
        dialog.Controls.Add(panel);
        if (dialog.ShowDialog(this) == DialogResult.Abort)
        {
            // 退出登录：真正关闭主窗口；关闭被取消时恢复“关闭即最小化到托盘”。
            _reallyExit = true;
            Close();
            // If the close was cancelled, for example because unsaved configuration edits were
            // kept, and the form survived, _reallyExit is reset so the next user close hides to
            // the tray again.
            if (!IsDisposed && !_cloudUiDetached) _reallyExit = false;
        }
        RefreshAccountBar();
    }

    // ---- 云端：同步 + 授权 + 升级 ----

    /// <summary>刷新账号栏并静默查更新，有更新时提示升级。</summary>
    private async Task CloudStartupAsync()
    {
        // Returns at once after shutdown. Update-check failures are swallowed so startup can
        // continue to the daily resume.
        if (_cloudUiDetached) return;
        RefreshAccountBar();
        try
        {
            var update = await _cloud.CheckUpdateAsync();
            if (update is not null) await new Updater(_cloud).PromptAndUpdateAsync(this, update);
        }
        catch { }
    }

    private void OnCloudStateChanged()
    {
        // The cloud may raise StateChanged on any thread. It is ignored before the window handle
        // exists or after detach.
        if (_cloudUiDetached || !IsHandleCreated) return;
        try
        {
            BeginInvoke(() =>
            {
                if (_cloudUiDetached || IsDisposed || Disposing) return;
                RefreshAccountBar();
                _ = ReportFirstRunAsync();
            });
        }
        catch (InvalidOperationException) { }
    }

    private void OnFirstRunWindowIdle(object? sender, EventArgs e)
    {
        // Idle can fire while the form is hidden in the tray. The handler waits until the form is
        // visible and then unsubscribes itself, so it acts once.
        if (!Visible || _cloudUiDetached) return;
        Application.Idle -= OnFirstRunWindowIdle;
        _mainWindowShown = true;
        _ = ReportFirstRunAsync();
    }

    private async Task ReportFirstRunAsync()
    {
        // Reports only after the window has been shown and while licensed, and only once. Both the
        // idle handler and state changes call it, because the licence may arrive after the window
        // is shown.
        if (!_mainWindowShown || _cloudUiDetached || _firstRunReporting || _firstRunReported || !_cloud.Licensed) return;
        _firstRunReporting = true;
        // A false return leaves _firstRunReported clear, so the next state change tries again.
        try { _firstRunReported = await _cloud.ReportFirstRunAsync(_formLifetime.Token); }
        catch (OperationCanceledException) { }
        finally { _firstRunReporting = false; }
    }

    /// <summary>解除云端事件与定时器，并取消窗体生命周期内的后台任务。</summary>
    private void DetachCloudUi()
    {
        // Idempotent. FormClosing and Dispose both call it, and only the first call runs. The
        // lifetime token is cancelled last, after the timers and event sources are stopped.
        if (_cloudUiDetached) return;
        _cloudUiDetached = true;
        SuspendDailyTasksForExit();
        Application.Idle -= OnFirstRunWindowIdle;
        _cloud.StateChanged -= OnCloudStateChanged;
        _syncTimer.Stop();
        _licenseTimer.Stop();
        _trigTimer.Stop();
        _formLifetime.Cancel();
    }

    protected override void Dispose(bool disposing)
    {
        // Detaching before base disposal stops the timers and cloud callbacks from reaching a
        // disposed form.
        if (disposing) { DetachCloudUi(); _formLifetime.Dispose(); }
        base.Dispose(disposing);
    }

    private void CheckExitTrigger()
    {
        var p = Path.Combine(AppContext.BaseDirectory, "_probe_captures", "exit.trigger");
        if (!File.Exists(p)) return;
        // The file is deleted before closing, so the next launch does not exit at once.
        try { File.Delete(p); } catch { }
        // _forceExit skips the configuration prompt, which makes this close unconditional.
        _forceExit = true; _reallyExit = true; Close();
    }

    private async Task CheckExistingSessionTrigger()
    {
        // Every trigger handler follows the same pattern. An optional positive integer in the
        // trigger file overrides the default count, the file is deleted, the work runs, and the
        // lines go to a UTF-8 log beside it. For example, a file holding "8" gives take=8, while
        // "0" or "abc" keeps the default of 5.
        if (_existingSessionTesting) return;
        var dir = Path.Combine(AppContext.BaseDirectory, "_probe_captures");
        var trig = Path.Combine(dir, "phaseb.trigger");
        if (!File.Exists(trig)) return;
        _existingSessionTesting = true;
        try
        {
            var take = 5;
            try { if (int.TryParse(File.ReadAllText(trig).Trim(), out var t) && t > 0) take = t; } catch { }
            try { File.Delete(trig); } catch { }
            var lines = new List<string> { $"=== 阶段B自检（已有会话·零导航发送）{DateTime.Now:HH:mm:ss} take={take} ===" };
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                await _clientPanel.EnsureConnectedAsync();
                var cdp = _clientPanel.Cdp;
                lines.Add("客户端连接：" + (cdp is null ? "✗" : "✅"));
                if (cdp is not null)
                {
                    // Only talents that already have a stored RoomId are chosen, up to take. The
                    // first saved send flow, if any, is used as the sequence.
                    var withRoom = _talents.List(20000).Where(x => !string.IsNullOrWhiteSpace(x.RoomId)).Take(take).ToList();
                    lines.Add($"目标：{withRoom.Count} 位（全部已有会话）");
                    foreach (var w in withRoom) lines.Add($"   · {w.Nickname}  room={w.RoomId}");
                    var flow = new SendFlowStore(_db).List().FirstOrDefault();
                    lines.Add("序列：" + (flow is null ? "无" : $"{flow.Name}（{flow.Steps.Count}步）"));

                    // This is built like the regular send runner, with the same licence boundary
                    // check.
                    var runner = new BdRunner(() => _clientPanel.Cdp, _talents, _oplog, new ScriptStore(_db),
                        new MaterialStore(_db), () => _clientPanel.EnsureConnectedAsync(),
                        (kw, ex, ct) => _clientPanel.SwitchToTargetAsync(kw, ex, ct), new SendStepStore(_db))
                    { CheckAuthorization = _cloud.RequireLicensedBoundary };
                    runner.Progress += m => lines.Add("   " + m);
                    using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
                    var r = await runner.RunAsync(withRoom, true, flow, true, cts.Token);
                    lines.Add("");
                    lines.Add("结果：" + r.Summary);
                    // Math.Max keeps the average finite when no targets were found. For example,
                    // 50 s over 5 talents is 10.0 s each, and 0 targets divide by 1.
                    lines.Add($"耗时：{sw.Elapsed.TotalSeconds:F0} 秒，平均 {(sw.Elapsed.TotalSeconds / Math.Max(1, withRoom.Count)):F1} 秒/位");
                }
            }
            catch (Exception ex) { lines.Add("异常：" + ex); }
            try { File.WriteAllText(Path.Combine(dir, "phaseb.log"), string.Join("\r\n", lines), Encoding.UTF8); } catch { }
        }
        finally { _existingSessionTesting = false; }
    }

    private async Task CheckPagedTrigger()
    {
        if (_pagedTesting) return;
        var dir = Path.Combine(AppContext.BaseDirectory, "_probe_captures");
        var trig = Path.Combine(dir, "paged.trigger");
        if (!File.Exists(trig)) return;
        _pagedTesting = true;
        try
        {
            // The default is 25 talents. SquarePanel runs the paged drill itself and returns the
            // report text.
            var take = 25;
            try { if (int.TryParse(File.ReadAllText(trig).Trim(), out var t) && t > 0) take = t; } catch { }
            try { File.Delete(trig); } catch { }
            var lines = new List<string> { $"=== 页同步演练自检 {DateTime.Now:HH:mm:ss} 处理 {take} 位（跨多页）===" };
            try { lines.Add(await _squarePanel.RunPagedSelfTestAsync(take)); }
            catch (Exception ex) { lines.Add("异常：" + ex); }
            try { File.WriteAllText(Path.Combine(dir, "paged.log"), string.Join("\r\n", lines), Encoding.UTF8); } catch { }
        }
        finally { _pagedTesting = false; }
    }

    private async Task CheckTabCleanTrigger()
    {
        if (_tabCleanTesting) return;
        var dir = Path.Combine(AppContext.BaseDirectory, "_probe_captures");
        var trig = Path.Combine(dir, "tabclean.trigger");
        if (!File.Exists(trig)) return;
        _tabCleanTesting = true;
        try
        {
            // This trigger takes no count. Any content in the file is ignored.
            try { File.Delete(trig); } catch { }
            var lines = new List<string> { $"=== 标签页清理自检 {DateTime.Now:HH:mm:ss}（零账号动作）===" };
            try { lines.Add(await _squarePanel.TabCleanTestAsync()); }
            catch (Exception ex) { lines.Add("异常：" + ex); }
            try { File.WriteAllText(Path.Combine(dir, "tabclean.log"), string.Join("\r\n", lines), Encoding.UTF8); } catch { }
        }
        finally { _tabCleanTesting = false; }
    }

    private async Task CheckSeqCheckTrigger()
    {
        if (_seqChecking) return;
        var dir = Path.Combine(AppContext.BaseDirectory, "_probe_captures");
        var trig = Path.Combine(dir, "seqcheck.trigger");
        if (!File.Exists(trig)) return;
        _seqChecking = true;
        try
        {
            // Here the number in the file is a count of pages to walk, with a default of 3, rather
            // than a count of talents.
            var pagesN = 3;
            try { if (int.TryParse(File.ReadAllText(trig).Trim(), out var t) && t > 0) pagesN = t; } catch { }
            try { File.Delete(trig); } catch { }
            var lines = new List<string> { $"=== 顺序流程页对齐只读自检 {DateTime.Now:HH:mm:ss} 走 {pagesN} 页（零账号动作）===" };
            try { lines.Add(await _squarePanel.SeqAlignCheckAsync(pagesN)); }
            catch (Exception ex) { lines.Add("异常：" + ex); }
            try { File.WriteAllText(Path.Combine(dir, "seqcheck.log"), string.Join("\r\n", lines), Encoding.UTF8); } catch { }
        }
        finally { _seqChecking = false; }
    }

    private async Task CheckTabTestTrigger()
    {
        if (_tabTesting) return;
        var dir = Path.Combine(AppContext.BaseDirectory, "_probe_captures");
        var trig = Path.Combine(dir, "tabtest.trigger");
        if (!File.Exists(trig)) return;
        _tabTesting = true;
        // Cancels the tab-count sampler. It is cancelled both after the run and in finally, so an
        // exception path also ends the sampler.
        var monCts = new CancellationTokenSource();
        try
        {
            var take = 6;
            try { if (int.TryParse(File.ReadAllText(trig).Trim(), out var t) && t > 0) take = t; } catch { }
            try { File.Delete(trig); } catch { }

            var lines = new List<string> { $"=== 标签页泄漏验证 {DateTime.Now:HH:mm:ss} 处理 {take} 位新达人 ===" };
            var maxSessionTabs = 0;
            var samples = new List<int>();

            // 后台连续采样 tab 数
            var monitor = Task.Run(async () =>
            {
                while (!monCts.IsCancellationRequested)
                {
                    try
                    {
                        var n = (await CdpClient.ListTargetsAsync(_clientPanel.Port, monCts.Token))
                            .Count(x => x.Url.Contains("collab/im"));
                        maxSessionTabs = Math.Max(maxSessionTabs, n);
                        samples.Add(n);
                    }
                    catch { }
                    try { await Task.Delay(3000, monCts.Token); } catch { break; }
                }
            });

            try
            {
                await _clientPanel.EnsureConnectedAsync();
                var cdp = _clientPanel.Cdp;
                lines.Add("客户端连接：" + (cdp is null ? "✗" : "✅"));
                if (cdp is not null)
                {
                    // 先抓过滤条件 + 读前 take 个，挑出库里没有会话的新达人
                    var reader = new SquareReader(cdp) { CheckAuthorization = _cloud.RequireLicensedBoundary };
                    var (_, rawOrErr) = await reader.CaptureFilterAsync();
                    if (!reader.HasFilter) lines.Add("✗ 抓不到筛选条件（客户端要停在达人广场页）：" + rawOrErr);
                    else
                    {
                        // Reads ten more talents than needed, because known talents that already
                        // have a stored room are filtered out.
                        var (fetched, _, _) = await reader.FetchTalentsAsync(take + 10);
                        var candidates = fetched
                            .Where(x => _talents.GetByAppid(x.TalentAppid) is not { } known || string.IsNullOrWhiteSpace(known.RoomId))
                            .Take(take).ToList();
                        lines.Add($"读到 {fetched.Count} 位，其中新达人 {candidates.Count} 位（无会话）");

                        var flow = new SendFlowStore(_db).List().FirstOrDefault();
                        var runner = new BdRunner(() => _clientPanel.Cdp, _talents, _oplog, new ScriptStore(_db),
                            new MaterialStore(_db), () => _clientPanel.EnsureConnectedAsync(),
                            (kw, ex, ct) => _clientPanel.SwitchToTargetAsync(kw, ex, ct), new SendStepStore(_db))
                        { CheckAuthorization = _cloud.RequireLicensedBoundary };
                        runner.Progress += m => lines.Add("   " + m);
                        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(15));
                        var r = await runner.RunAsync(candidates, true, flow, true, cts.Token);
                        lines.Add("");
                        lines.Add("结果：" + r.Summary);
                    }
                }
            }
            catch (Exception ex) { lines.Add("异常：" + ex); }

            monCts.Cancel();
            // The sampler is awaited before the samples and the peak are read, so no sample is
            // added while the report is built.
            try { await monitor; } catch { }

            lines.Add("");
            lines.Add($"★会话台标签页峰值：{maxSessionTabs} 个");
            lines.Add("  采样序列：" + string.Join(" ", samples));
            // A peak of 3 or fewer session tabs is reported as passing.
            lines.Add(maxSessionTabs <= 3
                ? "✅ tab 数一直保持低位，泄漏已根治（旧版会一路堆到 10 个卡死）"
                : $"⚠ tab 峰值到了 {maxSessionTabs}，清理没跟上，需再查");
            try { File.WriteAllText(Path.Combine(dir, "tabtest.log"), string.Join("\r\n", lines), Encoding.UTF8); } catch { }
        }
        finally { monCts.Cancel(); _tabTesting = false; }
    }

    private async Task CheckNavTrigger()
    {
        if (_navTesting) return;
        var dir = Path.Combine(AppContext.BaseDirectory, "_probe_captures");
        var trig = Path.Combine(dir, "navtest.trigger");
        if (!File.Exists(trig)) return;
        _navTesting = true;
        try
        {
            var targetIdx = 25;
            try { if (int.TryParse(File.ReadAllText(trig).Trim(), out var t) && t > 0) targetIdx = t; } catch { }
            try { File.Delete(trig); } catch { }
            var lines = new List<string> { $"=== 翻页导航自检（零外向动作）{DateTime.Now:HH:mm:ss} 测第 {targetIdx} 位 ===" };
            try
            {
                await _clientPanel.EnsureConnectedAsync();
                var cdp = _clientPanel.Cdp;
                lines.Add("客户端连接：" + (cdp is null ? "✗" : "✅"));
                if (cdp is not null)
                {
                    // 先只读取前 N+2 位（至少 30 位）
                    var want = Math.Max(targetIdx + 2, 30);
                    var reader = new SquareReader(cdp) { CheckAuthorization = _cloud.RequireLicensedBoundary };
                    reader.Progress += m => lines.Add("   读取:" + m);
                    var (_, fOrErr) = await reader.CaptureFilterAsync();
                    // Throwing "stop" jumps to the log write without adding an exception line; the
                    // filtered catch below lets that message through to the silent catch.
                    if (!reader.HasFilter) { lines.Add("✗ 抓不到筛选条件：" + fOrErr); throw new Exception("stop"); }
                    var (list, total, _) = await reader.FetchTalentsAsync(want);
                    lines.Add($"读到 {list.Count} 位（平台共 {total}）");
                    if (list.Count < targetIdx) { lines.Add($"✗ 只读到 {list.Count} 位，不够测第 {targetIdx} 位"); throw new Exception("stop"); }
                    // The number in the trigger file is one-based, so talent N is list[N-1].
                    var target = list[targetIdx - 1];
                    lines.Add($"目标：第 {targetIdx} 位「{target.Nickname}」 appid={target.TalentAppid}");
                    lines.Add($"（这一位大概率在客户端列表第 2 页之后，会考到自动翻页）");

                    // 打开详情页；不在当前页时自动翻页重试，并校验 talentAppid。
                    var ops = new ClientOps(cdp, (kw, ex, ct) => _clientPanel.SwitchToTargetAsync(kw, ex, ct), () => _clientPanel.Cdp);
                    using var navCts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
                    var navCt = navCts.Token;
                    lines.Add("→ 打开详情页…");
                    // The returned error text drives the retry. Null means the detail page opened
                    // and the app id matched.
                    var navErr = await ops.OpenTalentDetailByClickAsync(target.Nickname, target.TalentAppid, navCt);
                    if (navErr is not null && navErr.Contains("不在客户端当前这一页"))
                    {
                        // 按已读数量估算最多翻页次数
                        var maxAdvance = Math.Max(3, list.Count / SquareSendStatistics.PageSize + 2);
                        for (var adv = 0; adv < maxAdvance; adv++)
                        {
                            // The licence is checked again before every page turn, and the loop
                            // stops when the page does not move or the error changes.
                            _cloud.RequireLicensedBoundary();
                            var (moved, info) = await ops.NextListPageAsync(navCt);
                            lines.Add($"   翻页 {adv + 1}：" + (moved ? "✅ 已翻" : "✗ " + info));
                            if (!moved) break;
                            navErr = await ops.OpenTalentDetailByClickAsync(target.Nickname, target.TalentAppid, navCt);
                            if (navErr is null || !navErr.Contains("不在客户端当前这一页")) break;
                        }
                    }
                    if (navErr is null) lines.Add("✅✅ 自动翻页找到「" + target.Nickname + "」并打开详情页，身份校验通过（talentAppid 一致）");
                    else if (navErr.Contains("不是目标达人")) lines.Add("✗✗ 身份校验拦截：" + navErr + "  ← 防发错人闸门生效，说明翻页翻错了页");
                    else lines.Add("✗ 最终失败：" + navErr);

                    // 回广场（真发前置）
                    lines.Add("→ 点回达人广场列表…");
                    using var backCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    // Always tries to return to the square list, with a 30 s limit, whatever the
                    // navigation result.
                    var backErr = await ops.BackToSquareAsync(backCts.Token);
                    lines.Add("回列表：" + (backErr is null ? "✅" : "✗ " + backErr));
                }
            }
            catch (Exception ex) when (ex.Message != "stop") { lines.Add("异常：" + ex); }
            catch { }
            try { File.WriteAllText(Path.Combine(dir, "navtest.log"), string.Join("\r\n", lines), Encoding.UTF8); } catch { }
        }
        finally { _navTesting = false; }
    }

    private async Task CheckDetailTrigger()
    {
        if (_detailTesting) return;
        var dir = Path.Combine(AppContext.BaseDirectory, "_probe_captures");
        var trig = Path.Combine(dir, "detailtest.trigger");
        if (!File.Exists(trig)) return;
        _detailTesting = true;
        try
        {
            var take = 3;
            try { if (int.TryParse(File.ReadAllText(trig).Trim(), out var t) && t > 0) take = t; } catch { }
            try { File.Delete(trig); } catch { }
            var lines = new List<string> { $"=== 采集详情自检 {DateTime.Now:HH:mm:ss} take={take} ===" };
            try
            {
                await _clientPanel.EnsureConnectedAsync();
                var cdp = _clientPanel.Cdp;
                lines.Add("客户端连接：" + (cdp is null ? "✗ 未连上" : "✅"));
                if (cdp is not null)
                {
                    // 挑库中前 take 位
                    var todo = _talents.List(20000)
                        .Where(t => !string.IsNullOrWhiteSpace(t.FinderUsername)).Take(take).ToList();
                    lines.Add($"目标 {todo.Count} 位");
                    var collector = new DetailCollector(cdp, _talents, _oplog) { CheckAuthorization = _cloud.RequireLicensedBoundary };
                    collector.Progress += m => lines.Add("  " + m);
                    // This run has no timeout token. It ends when the collector returns or throws.
                    var r = await collector.RunAsync(todo, false, CancellationToken.None);
                    lines.Add("结果：" + r.summary);
                    lines.Add($"达人库已采详情：{_talents.CountWithDetail()} 位");
                }
            }
            catch (Exception ex) { lines.Add("异常：" + ex); }
            try { File.WriteAllText(Path.Combine(dir, "detailtest.log"), string.Join("\r\n", lines), Encoding.UTF8); } catch { }
        }
        finally { _detailTesting = false; }
    }

    private async Task CheckSelfTestTrigger()
    {
        if (_selfTesting) return;
        var dir = Path.Combine(AppContext.BaseDirectory, "_probe_captures");
        var trig = Path.Combine(dir, "selftest.trigger");
        if (!File.Exists(trig)) return;
        _selfTesting = true;
        try
        {
            var take = 5;
            try { if (int.TryParse(File.ReadAllText(trig).Trim(), out var t) && t > 0) take = t; } catch { }
            try { File.Delete(trig); } catch { }
            // Connection happens outside the inner try, so a connection failure skips the report
            // and still clears _selfTesting in finally.
            await _clientPanel.EnsureConnectedAsync();
            string report;
            try { report = await _squarePanel.SelfTestAsync(take); }
            catch (Exception ex) { report = "自检崩溃：" + ex; }
            try { File.WriteAllText(Path.Combine(dir, "selftest.log"), report, Encoding.UTF8); } catch { }
        }
        finally { _selfTesting = false; }
    }

    /// <summary>初始化每日任务面板与核心协调器；不启动 WebView2、CDP 或发送动作。</summary>
    private void InitializeDailyTasks()
    {
        _dailyStore = new DailyTaskStore(_db);
        _dailyTasksPanel = new DailyTasksPanel { Dock = DockStyle.Fill };
        // The coordinator's work is run by SquarePanel.RunDailyWorkAsync against the same
        // DailyTaskStore that the panel and the progress display read.
        _dailyCoordinator = new DailyTaskCoordinator(
            _dailyStore, (work, ct) => _squarePanel.RunDailyWorkAsync(work, _dailyStore, ct));
        RefreshDailyFlowChoices();
        // The panel starts out with the saved plans, today's progress as of UtcNow, and the saved
        // configuration.
        _dailyTasksPanel.LoadPlans(_dailyStore.ReadPlans(), _dailyStore.ReadProgress(DateTimeOffset.UtcNow),
            _dailyStore.ReadConfiguration());
        _dailyTasksPanel.EditShopMessageRequested += (shop, flowId) => EditDailyShopMessage(shop, flowId);
        _dailyTasksPanel.ReadShopsRequested += async (_, _) => await ReadDailyShopsAsync();
        _dailyTasksPanel.SaveRequested += (_, _) => SaveDailyPlans();
        _dailyTasksPanel.StartRequested += async (_, _) => await StartDailyTasksAsync(false);
        _dailyTasksPanel.StopRequested += (_, _) => StopDailyTasks();
        _dailyTasksPanel.RefreshRequested += async (_, _) =>
        {
            try { RefreshDailyFlowChoices(); } catch (Exception ex) { DailyError("发送序列读取失败", ex); }
            await RefreshDailyDisplayAsync();
        };
        // Entering the panel reloads the flow choices only while idle, so a running task's choices
        // are not disturbed.
        _dailyTasksPanel.Enter += (_, _) =>
        {
            if (!_dailyCoordinator.IsRunning && !_dailyStarting)
            {
                try { RefreshDailyFlowChoices(); }
                catch (Exception ex) { DailyError("发送序列读取失败", ex); }
            }
        };
        _dailyTasksPanel.RetryRequested += async (_, _) =>
        {
            try { _dailyStore.RetryAttention(DateTimeOffset.UtcNow); await RefreshDailyDisplayAsync();
                    _dailyTasksPanel.SetStatus("已安排重新核验；平台额度和连续限频保护仍保留。", false); }
            catch (Exception ex) { DailyError("重试安排失败", ex); }
        };
        _squarePanel.DailyStopRequested += StopDailyTasks;
        // Coordinator events may come from worker threads. DailyUi posts them to the UI thread and
        // drops them once the form is detached.
        _dailyCoordinator.StatusChanged += message => DailyUi(() => _dailyTasksPanel.SetStatus(message));
        _dailyCoordinator.ProgressChanged += () => DailyUi(() => _ = RefreshDailyDisplayAsync());
        _dailyCoordinator.LifecycleChanged += QueueDailyLifecycleLog;
        _dailyRefreshTimer.Tick += async (_, _) =>
        {
            // Progress is refreshed while a run is active, even if the panel is hidden, or while
            // the panel is visible.
            if (_dailyCoordinator.IsRunning || _dailyTasksPanel.Visible) await RefreshDailyDisplayAsync();
        };
        _dailyRefreshTimer.Start();
    }

    private async Task ReadDailyShopsAsync()
    {
        // Reading shops is refused while any daily, square, trigger or collection work is busy,
        // because it drives the same client.
        if (_dailyCoordinator.IsRunning || _dailyStarting || _squarePanel.IsExecuting ||
            _checkingTriggers || _collectingDetail)
            return;
        _dailyTasksPanel.SetStatus("正在读取已登录店铺…");
        try
        {
            var snapshot = await _clientPanel.ReadLoggedInShopsAsync(_formLifetime.Token);
            // State is checked again after the await, because a daily start or shutdown may have
            // happened during the read.
            if (_dailyCoordinator.IsRunning || _dailyStarting || _cloudUiDetached || IsDisposed) return;
            if (!snapshot.Success)
            {
                // An unconfirmed read keeps the existing plans and shows the snapshot's error, or
                // a default message when there is none.
                _dailyTasksPanel.SetStatus(snapshot.Error ?? "店铺读取未确认，保留原计划。", true);
                return;
            }
            _dailyTasksPanel.UpsertShops(snapshot.Shops.Select(shop => shop.Name));
            RefreshDailyFlowChoices();
            _dailyTasksPanel.SetStatus("店铺已读取；逐店设置目标和发送话术，再保存计划。筛选条件沿用达人广场当前配置。");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { DailyError("读取店铺失败，原计划保留", ex); }
    }

    private bool SaveDailyPlans()
    {
        if (_dailyCoordinator.IsRunning || _dailyStarting || _squarePanel.IsExecuting ||
            _checkingTriggers || _collectingDetail)
            return false;
        try
        {
            RefreshDailyFlowChoices();
            // Each shop's execution JSON is captured from the square panel's current settings for
            // its chosen flow. Capture errors are rethrown with the shop name, so the status line
            // names the failing shop.
            var edited = _dailyTasksPanel.GetEditedPlans((shop, flowId) =>
            {
                try
                {
                    return _squarePanel.CaptureDailyExecutionJson(flowId);
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException)
                {
                    throw new InvalidOperationException($"[{shop}] {ex.Message}", ex);
                }
            });
            // Plans that are enabled and have a message target are validated before anything is
            // written. A bad flow aborts the save, and the stored plans stay unchanged.
            foreach (var plan in edited.Where(p => p.Enabled && p.MessageTarget > 0))
                DailyExecutionSnapshot.Parse(plan.ExecutionJson).ValidateFlow(_db, true);
            _dailyStore.SavePlans(edited);
            // Saving writes false as the first configuration value, and only a manual start in
            // StartDailyTasksAsync writes true. ResumeDailyTasksAtStartupAsync reads ReadConfiguration().Enabled,
            // so the two writes must stay paired.
            _dailyStore.SetConfiguration(false, _dailyTasksPanel.RepeatDaily, DateTimeOffset.UtcNow);
            // The panel is reloaded from the store, so it shows exactly what was saved and its
            // unsaved-changes state reflects that.
            _dailyTasksPanel.LoadPlans(_dailyStore.ReadPlans(), _dailyStore.ReadProgress(DateTimeOffset.UtcNow),
                _dailyStore.ReadConfiguration());
            _dailyTasksPanel.SetStatus("计划已保存。点击开始后按今日剩余数量执行，正常退出后重新打开可续跑；停止按钮会关闭自动续跑。");
            return true;
        }
        catch (Exception ex) { DailyError("保存计划失败", ex); return false; }
    }

    private void RefreshDailyFlowChoices()
    {
        var store = new SendFlowStore(_db);
        // Each choice label shows the name, step count and id. For example, flow 12 named A with 3
        // steps shows "A（3步 · #12）".
        _dailyTasksPanel.SetFlowChoices(store.List()
            .Select(f => new DailyFlowChoice(f.Id, $"{f.Name}（{f.Steps.Count}步 · #{f.Id}）")));
    }

    private void EditDailyShopMessage(string shopName, long? flowId)
    {
        if (_dailyCoordinator.IsRunning || _dailyStarting || _squarePanel.IsExecuting ||
            _checkingTriggers || _collectingDetail)
            return;
        try
        {
            var store = new DailyShopMessageStore(_db);
            var existing = store.GetText(flowId);
            // The third argument is true only when a flow id was given but the store returned no
            // text for it.
            using var editor = new DailyShopMessageDialog(shopName, existing ?? "", flowId.HasValue && existing is null);
            if (editor.ShowDialog(this) != DialogResult.OK) return;
            // Save returns the flow id that the text was stored under. That id is then selected
            // for the shop, and the config and square panels reload so they list it.
            var savedFlowId = store.Save(shopName, editor.MessageText, flowId);
            RefreshDailyFlowChoices();
            _dailyTasksPanel.SelectShopFlow(shopName, savedFlowId);
            _configPanel.ReloadData();
            _squarePanel.ReloadFlows();
            _dailyTasksPanel.SetStatus($"[{shopName}] 专属话术已保存并选中；点击“保存计划”后按该账号的话术执行。");
        }
        catch (Exception ex) { DailyError("专属话术保存失败，原计划保留", ex); }
    }

    private async Task ResumeDailyTasksAtStartupAsync()
    {
        // Nothing resumes after shutdown has begun, or when the saved configuration is not
        // enabled.
        if (_formLifetime.IsCancellationRequested || !_dailyStore.ReadConfiguration().Enabled) return;
        await StartDailyTasksAsync(true);
    }

    private async Task StartDailyTasksAsync(bool resumeSaved)
    {
        // Returns silently when a start is already in progress, a run is active, or the form is
        // closing.
        if (_dailyStarting || _dailyCoordinator.IsRunning || _formLifetime.IsCancellationRequested) return;
        if (_squarePanel.IsExecuting || _checkingTriggers || _collectingDetail)
        {
            _dailyTasksPanel.SetStatus("当前手动任务正在执行，结束后再开始每日任务。", true);
            return;
        }
        // A manual start saves first when there are unsaved edits or no stored plans. If the save
        // fails, nothing starts.
        if (!resumeSaved && (_dailyTasksPanel.HasUnsavedChanges || _dailyStore.ReadPlans().Count == 0))
            if (!SaveDailyPlans()) return;
        _dailyStarting = true;
        var owned = false;
        try
        {
            // At least one enabled plan needs a positive contact or message target. Otherwise the
            // start ends with a hint.
            if (!_dailyStore.ReadPlans().Any(plan => plan.Enabled && (plan.ContactTarget > 0 || plan.MessageTarget > 0)))
            {
                _dailyTasksPanel.SetStatus("请先读取店铺，至少启用一个店铺并设置大于 0 的目标。", true);
                return;
            }
            foreach (var plan in _dailyStore.ReadPlans().Where(p => p.Enabled && p.MessageTarget > 0))
            {
                // Flows are validated again at start, because saved flows may have been edited
                // since the plan was saved. The error is rethrown with the shop name and reaches
                // the general catch.
                try { DailyExecutionSnapshot.Parse(plan.ExecutionJson).ValidateFlow(_db, true); }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or
                    System.Text.Json.JsonException)
                { throw new InvalidOperationException($"[{plan.ShopName}] {ex.Message}", ex); }
            }
            // A resume uses the cached licence state and shows no dialog. A manual start requires
            // an online check that may prompt.
            if (resumeSaved
                ? !_cloud.Licensed
                : !await _cloud.RequireOnlineLicenseAsync(this))
            {
                if (resumeSaved) _dailyTasksPanel.SetStatus("确认账号使用权限后才能继续每日任务。", true);
                return;
            }
            if (_formLifetime.IsCancellationRequested) return;
            // Triggers or collection may have started during the licence await, so this is checked
            // again just before ownership is taken.
            if (_checkingTriggers || _collectingDetail)
            {
                _dailyTasksPanel.SetStatus("当前诊断任务仍在执行，结束后再开始每日任务。", true);
                return;
            }
            // owned records that BeginDailyOwnership ran, so finally calls EndDailyOwnership only
            // in that case.
            _squarePanel.BeginDailyOwnership();
            owned = true;
            // The config panel, the client panel and the collect button are disabled for the whole
            // run, so nothing edits settings or drives the client at the same time.
            _configPanel.Enabled = false;
            _clientPanel.Enabled = false;
            _talentCollectDetails.Enabled = false;
            _dailyTasksPanel.SetRunning(true);
            if (!resumeSaved) _dailyStore.SetConfiguration(true, _dailyTasksPanel.RepeatDaily, DateTimeOffset.UtcNow);
            _dailyTasksPanel.SetStatus(resumeSaved ? "正在恢复已保存的每日计划…" : "每日任务已开始，按保存的筛选与发送序列执行。可随时停止。");
            // The run continues until the coordinator stops or the form-lifetime token is
            // cancelled.
            await _dailyCoordinator.RunAsync(_formLifetime.Token);
        }
        catch (OperationCanceledException) when (_formLifetime.IsCancellationRequested) { }
        catch (Exception ex)
        {
            try { _dailyCoordinator.Stop(true); } catch { }
            DailyError("每日任务暂不可执行，进度保留", ex);
        }
        finally
        {
            _dailyStarting = false;
            if (owned && !_squarePanel.IsDisposed) _squarePanel.EndDailyOwnership();
            // The controls are re-enabled only while the form is alive, because shutdown may have
            // disposed them.
            if (!_cloudUiDetached && !IsDisposed)
            {
                _configPanel.Enabled = true;
                _clientPanel.Enabled = true;
                _talentCollectDetails.Enabled = true;
                _dailyTasksPanel.SetRunning(false);
                await RefreshDailyDisplayAsync();
            }
        }
    }

    private void StopDailyTasks()
    {
        try
        {
            // A user stop passes true and the exit path in SuspendDailyTasksForExit passes false. Per the status
            // texts, a user stop turns off automatic resume, while a normal exit keeps it for the
            // next launch.
            _dailyCoordinator.Stop(true);
            // Asks SquarePanel to interrupt its current work as well, so the stop does not wait
            // for the current step to finish.
            _squarePanel.RequestStop();
            _dailyTasksPanel.SetStatus("正在停止；已保存的进度保留，之后不会自动启动，点击开始可继续。");
        }
        catch (Exception ex) { _squarePanel.RequestStop(); DailyError("已请求停止，但停止状态写入失败，请检查本地磁盘", ex); }
    }

    private async Task RefreshDailyDisplayAsync()
    {
        if (_dailyRefreshing || _cloudUiDetached || IsDisposed) return;
        _dailyRefreshing = true;
        try
        {
            IReadOnlyList<DailyTaskProgress> progress;
            try
            {
                // Progress is read on the thread pool, and the panel update is posted back through
                // DailyUi.
                progress = await Task.Run(() => _dailyStore.ReadProgress(DateTimeOffset.UtcNow), _formLifetime.Token);
                DailyUi(() => _dailyTasksPanel.UpdateProgress(progress)); return;
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { DailyError("每日进度读取失败，保留原显示", ex); return; }
        }
        finally { _dailyRefreshing = false; }
    }

    private void DailyUi(Action update)
    {
        // Does nothing after detach or disposal, or before the handle exists. From a worker thread
        // it posts; on the UI thread it runs at once.
        if (_cloudUiDetached || IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired) { try { BeginInvoke(update); } catch (InvalidOperationException) { } }
        else update();
    }

    /// <summary>
    /// Argument and invalid-operation errors show their message. Other errors show only the type
    /// name, for example "保存计划失败：IOException".
    /// </summary>
    private void DailyError(string message, Exception ex)
        => DailyUi(() => _dailyTasksPanel.SetStatus(message + "：" + (ex is ArgumentException or InvalidOperationException
            ? ex.Message : ex.GetType().Name), true));

    private void QueueDailyLifecycleLog(DailyTaskLifecycleEvent value)
    {
        // Lifecycle events are posted to the UI thread before writing. Failures of the log write
        // are swallowed so they cannot reach the coordinator.
        if (_cloudUiDetached || IsDisposed || !IsHandleCreated) return;
        try
        {
            BeginInvoke(() =>
            {
                try
                {
                    // The ok flag relies on && binding tighter than ||. A Started event always
                    // counts as success, and a ResultRecorded event counts only when the outcome
                    // is Progress or TargetReached.
                    _oplog.Add("每日调度", value.ShopName,
                        value.Stage == DailyTaskLifecycleStage.Started ||
                        value.Stage == DailyTaskLifecycleStage.ResultRecorded &&
                            value.Outcome is DailyWorkOutcome.Progress or DailyWorkOutcome.TargetReached,
                        FormatDailyLifecycle(value));
                }
                catch { }
            });
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Builds one log line from a lifecycle event. Unknown enum values fall back to the generic
    /// default labels.
    /// </summary>
    private static string FormatDailyLifecycle(DailyTaskLifecycleEvent value)
    {
        var stage = value.Stage switch
        {
            DailyTaskLifecycleStage.Started => "本轮开始",
            DailyTaskLifecycleStage.TimedOutCancelling => "执行超时，已请求取消；原操作退出前不开始下一店",
            DailyTaskLifecycleStage.UnresponsiveCancelling => "当前阶段长时间未推进，已请求退出本轮；退出后重新核验续跑",
            DailyTaskLifecycleStage.StopCancelling => "已请求停止；等待原操作退出",
            DailyTaskLifecycleStage.StopWaitingForExit => "停止等待超时；仍等待原操作和取消回调退出，未开始下一店",
            DailyTaskLifecycleStage.ResultRecorded => "本轮结果已保存",
            _ => "调度状态"
        };
        var result = value.Outcome switch
        {
            DailyWorkOutcome.Progress => "本轮处理结束",
            DailyWorkOutcome.TargetReached => "目标已核验",
            DailyWorkOutcome.ListExhausted => "列表已遍历，等待下轮复查",
            DailyWorkOutcome.Retry => "等待退避重试",
            DailyWorkOutcome.QuotaExhausted => "平台额度已用完",
            DailyWorkOutcome.FrequencyStopped => "连续限频保护已停止",
            DailyWorkOutcome.NeedsAttention => "需要处理后重试",
            DailyWorkOutcome.Stopped => "已停止",
            DailyWorkOutcome.StorageFailure => "本地记录暂不可写",
            DailyWorkOutcome.AuthorizationFailure => "授权校验未通过",
            DailyWorkOutcome.LocalViewLimit => "已达本机查看上限",
            _ => "尚无本轮结果"
        };
        // A null page means the position could not be read, and page 0 means the list has not been
        // entered yet. For example, page 3 of 12 at position 5 of 10 gives "第 3/12 页，本页 5/10"; a
        // missing or zero total or page size is left out.
        var position = value.Page is { } sourcePage
            ? sourcePage == 0
                ? "尚未进入列表"
                : $"第 {value.Page}{(value.TotalPages is > 0 ? $"/{value.TotalPages}" : "")} 页，本页 {value.Position}{(value.PageSize is > 0 ? $"/{value.PageSize}" : "")}"
            : "进度暂不可读";
        var state = value.State switch
        {
            DailyTaskState.Pending => "待执行", DailyTaskState.Running => "执行中",
            DailyTaskState.WaitingRetry => "等待重试", DailyTaskState.Completed => "已完成",
            DailyTaskState.QuotaExhausted => "平台额度已用完",
            DailyTaskState.NeedsAttention => "需要处理", DailyTaskState.FrequencyStopped => "连续限频已停止",
            DailyTaskState.Stopped => "已停止", DailyTaskState.LocalViewLimit => "已达本机查看上限",
            _ => "未知"
        };
        // The retry time and the event time are shown at a fixed UTC+8 offset.
        var retryAt = value.RetryAtUtc is { } target
            ? target.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd HH:mm:ss '北京时间'")
            : "无";
        // Contacts tasks are labelled 采集, and every other kind is labelled 真发. An unknown failure
        // count shows 未知.
        return $"业务日 {value.Day:yyyy-MM-dd} · {(value.Kind == DailyTaskKind.Contacts ? "采集" : "真发")} · {stage}；结果：{result}；{position}；状态：{state}；连续无进展/失败：{value.FailureCount?.ToString() ?? "未知"}；下次重试：{retryAt}；事件时间：{value.AtUtc.ToOffset(TimeSpan.FromHours(8)):yyyy-MM-dd HH:mm:ss} 北京时间";
    }

    private void SuspendDailyTasksForExit()
    {
        // The refresh timer is stopped and disposed, so no progress refresh starts during
        // shutdown.
        _dailyRefreshTimer.Stop();
        _dailyRefreshTimer.Dispose();
        _dailyCoordinator?.Stop(false);
    }
}
