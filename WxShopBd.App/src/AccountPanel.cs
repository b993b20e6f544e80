/*
 * Builds the account tab, which shows license state, expiry and points taken from the
 * CloudService, plus buttons for refresh, trial claim, sign-out, update check and the agreement
 * viewer. RefreshAll copies the service's current values into the labels. RefreshAsync runs one
 * network call and then re-renders through RefreshAll, and _busy lets only one such call run at a
 * time. The service's StateChanged event is marshalled onto the UI thread with BeginInvoke and is
 * unsubscribed on Disposed. The _toast label reports progress and errors.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;
using System.Net.WebSockets;
using WxShopBd.Core;
using WxShopBd.Core.Cloud;

namespace WxShopBd.App;

public sealed class AccountPanel : UserControl
{
    private readonly CloudService _cloud;
    private readonly Action _stateChanged;
    /// <summary>
    /// Set while RefreshAsync awaits; it blocks re-entry and keeps the trial button disabled in
    /// RefreshAll.
    /// </summary>
    private bool _busy;
    private readonly Label _state = new Label { AutoSize = true, Font = new Font("Microsoft YaHei UI", 14, FontStyle.Bold) };
    private readonly Label _expires = new Label { AutoSize = true };
    private readonly Label _points = new Label { AutoSize = true };
    private readonly Label _toast = new Label { AutoSize = false, Height = Ui.Px(52), Dock = DockStyle.Top };
    private readonly Button _trial = new Button { Text = "免费领取 7 天试用", AutoSize = true };
    private readonly Button _refresh = new Button { Text = "刷新状态", AutoSize = true };

    public AccountPanel(CloudService cloud, Action? requestSignOut = null)
    {
        _cloud = cloud;
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        Padding = new Padding(Ui.Px(28), Ui.Px(24), Ui.Px(28), Ui.Px(12));
        Font = new Font("Microsoft YaHei UI", 9.5F);
        var host = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        // Sets a DPI-scaled bottom margin and appends to the top-down flow, so controls appear in
        // the order Add is called.
        void Add(Control control, int bottom = 12) { control.Margin = new Padding(0, 0, 0, Ui.Px(bottom)); host.Controls.Add(control); }
        // The account number is shown only when UserId is positive.
        Add(new Label { Text = cloud.UserId > 0 ? $"QuaranixAI 账号 #{cloud.UserId}" : "QuaranixAI 账号", AutoSize = true });
        Add(_state);
        Add(_expires);
        Add(_points);
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        var recharge = new Button { Text = "积分与使用期", AutoSize = true };
        recharge.Click += (_, _) => LoginForm.OpenUrl("https://www.leeeai.example/account#software");
        buttons.Controls.Add(_refresh); buttons.Controls.Add(_trial); buttons.Controls.Add(recharge);
        Add(buttons);
        // Both buttons share RefreshAsync; trial: true routes the call to ClaimTrialAsync instead
        // of RefreshLicenseAsync.
        _trial.Click += async (_, _) => await RefreshAsync(trial: true); _refresh.Click += async (_, _) => await RefreshAsync();
        if (requestSignOut != null)
        {
            var signOut = new Button { Text = "退出账号", AutoSize = true };
            signOut.Click += (_, _) =>
            {
                if (MessageBox.Show(FindForm(), "退出账号将结束当前软件会话，未上传队列保留在本账号的本地目录。", "退出账号", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                    requestSignOut();
            };
            Add(signOut);
        }
        Add(new Label { Text = "软件版本 v" + _cloud.AppVersion, AutoSize = true }, 8);
        var update = new Button { Text = "检查更新", AutoSize = true };
        update.Click += async (_, _) =>
        {
            update.Enabled = false;
            try
            {
                _toast.Text = "正在检查更新…";
                var info = await _cloud.CheckUpdateAsync();
                // The panel may be disposed while the check is awaited, so no control is touched
                // afterwards.
                if (IsDisposed) return;
                if (info == null)
                {
                    _toast.Text = "暂未发现新版本。";
                    return;
                }

                // A non-null result is handed to Updater, which does the prompting and updating.
                await new Updater(_cloud).PromptAndUpdateAsync(FindForm(), info);
            }
            finally
            {
                // Runs even if the check throws, so the button is not left disabled.
                if (!IsDisposed) update.Enabled = true;
            }
        };
        Add(update);
        var link = new LinkLabel { Text = "用户协议与隐私政策", AutoSize = true };
        link.LinkClicked += (_, _) => ShowAgreement(FindForm());
        Add(link, 8);
        _toast.Width = Ui.Px(580);
        Add(_toast);
        Controls.Add(host);
        // StateChanged may fire off the UI thread. Events that arrive before the handle exists or
        // after disposal are ignored. The InvalidOperationException that BeginInvoke can throw, if
        // the handle is torn down between the check and the call, is swallowed.
        _stateChanged = () =>
        {
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            try { BeginInvoke(new Action(() => { if (!IsDisposed && !Disposing) RefreshAll(); })); } catch (InvalidOperationException) { }
        };
        _cloud.StateChanged += _stateChanged;
        // Stops the service from calling into a disposed panel.
        Disposed += (_, _) => _cloud.StateChanged -= _stateChanged;
        RefreshAll();
    }

    public void RefreshAll()
    {
        _state.Text = _cloud.LicenseMessage;
        _state.ForeColor = _cloud.Licensed ? Color.FromArgb(16, 142, 86) : Color.FromArgb(180, 40, 40);
        // Shows the expiry in local time when the last license has one; otherwise shows a note
        // that an online check is required.
        _expires.Text = _cloud.LastLicense?.ExpiresAt is { } expires ? $"到期时间：{expires.ToLocalTime():yyyy年MM月dd日 HH:mm}（以服务器时间为准）" : "每次启动及开始采集前，需要联网校验软件使用期。";
        // Left empty when the service has no AccountStatus yet.
        _points.Text = _cloud.AccountStatus is { } status ? $"余额 {status.Points} 积分 · 每月 {status.MonthlyPoints} 积分" : "";
        // A null AccountStatus or a false TrialAvailable keeps the trial button disabled.
        _trial.Enabled = !_busy && _cloud.AccountStatus?.TrialAvailable == true;
    }

    private async Task RefreshAsync(bool trial = false)
    {
        // A second click during the awaited call returns at once.
        if (_busy) return;
        _busy = true; _refresh.Enabled = false; _trial.Enabled = false;
        _toast.Text = trial ? "正在领取试用…" : "正在联网刷新…";
        try
        {
            string? error = null;
            if (trial) error = await _cloud.ClaimTrialAsync();
            else await _cloud.RefreshLicenseAsync();
            if (IsDisposed) return;
            // A non-null string from ClaimTrialAsync is an error and is shown as is. A null
            // result, and every plain refresh, shows the resulting license message.
            _toast.Text = error ?? _cloud.LicenseMessage;
        }
        finally
        {
            _busy = false;
            // The trial button is recomputed by RefreshAll rather than simply re-enabled.
            if (!IsDisposed) { _refresh.Enabled = true; RefreshAll(); }
        }
    }

    public static void ShowAgreement(IWin32Window owner)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "user-agreement.txt");
        string text = File.Exists(path) ? File.ReadAllText(path) : "协议文件缺失，请联系客服。";
        // Collapses CRLF and lone CR to LF, then expands every LF to CRLF, which the multiline
        // TextBox needs to break lines; for example "a\rb\nc" becomes "a\r\nb\r\nc".
        text = text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
        using var form = new Form
        {
            Text = "用户协议与隐私政策",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(Ui.Px(760), Ui.Px(600)),
            Font = new Font("Microsoft YaHei UI", 9F),
            BackColor = Color.White,
        };
        var box = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            Text = text,
            BackColor = Color.White,
            BorderStyle = BorderStyle.None,
            Font = new Font("Microsoft YaHei UI", 9.5F),
        };
        var container = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(Ui.Px(24), Ui.Px(16), Ui.Px(16), Ui.Px(8)),
            BackColor = Color.White,
        };
        container.Controls.Add(box);
        var ok = new Button
        {
            Text = "关 闭",
            Dock = DockStyle.Bottom,
            Height = Ui.Px(36),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
        };
        ok.Click += (_, _) => form.Close();
        form.Controls.Add(container);
        form.Controls.Add(ok);
        // Blocks until the dialog closes; the using declaration then disposes the form.
        form.ShowDialog(owner);
    }
}
