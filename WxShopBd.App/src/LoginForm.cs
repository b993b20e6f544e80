/*
 * A fixed-size dialog that signs the user in to a software account, can claim a free trial, and
 * closes with OK once the server reports an active licence with time left. Every button routes
 * through RunAsync, which sets a busy flag, calls the account client with a token cancelled on
 * close, then always fetches status. UpdateControls derives which inputs are enabled from the busy
 * flag, the client's sign-in state and the last status. Callers read AccountStatus and RequestedAt
 * after the dialog returns.
 */
namespace WxShopBd.App;

using System.ComponentModel;
using System.Diagnostics;
using Diagnostics = System.Diagnostics.Stopwatch;
using System.Threading;
using System.Windows.Forms;
using WxShopBd.Core.Cloud;

public sealed class LoginForm : Form
{
    public const string AgreementVersion = "software-account-v1";
    private readonly SoftwareAccountClient _account;
    private readonly TextBox _accountInput = new()
    {
        MaxLength = 254,
        PlaceholderText = "注册手机号或邮箱",
        Dock = DockStyle.Top,
    };
    private readonly TextBox _password = new()
    {
        MaxLength = 256,
        PlaceholderText = "密码",
        UseSystemPasswordChar = true,
        Dock = DockStyle.Top,
    };
    private readonly CheckBox _agree = new() { Text = "我已阅读并同意用户协议与隐私政策", AutoSize = true };
    private readonly Button _signIn = new()
    {
        Text = "登录",
        Height = Ui.Px(38),
        Dock = DockStyle.Top,
    };
    /// <summary>
    /// The trial and refresh buttons start disabled; only UpdateControls enables them, after a
    /// sign-in succeeds.
    /// </summary>
    private readonly Button _trial = new()
    {
        Text = "免费领取 7 天试用",
        AutoSize = true,
        Enabled = false,
    };
    private readonly Button _refresh = new()
    {
        Text = "刷新使用状态",
        AutoSize = true,
        Enabled = false,
    };
    private readonly Label _message = new()
    {
        Height = Ui.Px(66),
        Dock = DockStyle.Top,
    };
    /// <summary>
    /// Re-entry guard: the click handlers are async, so a second click while a request is pending
    /// returns at once instead of starting a parallel call.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Cancelled when the form closes and passed to every account call, so pending requests stop
    /// and their continuations see IsCancellationRequested.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    public SoftwareAccountClient.Status? AccountStatus { get; private set; }
    /// <summary>
    /// Stopwatch timestamp taken just before the status request, used to subtract the request's own
    /// duration from the remaining licence time.
    /// </summary>
    public long RequestedAt { get; private set; }

    public LoginForm(CloudService cloud) : this(new SoftwareAccountClient((HttpClient?)null))
    {
    }

    public LoginForm(SoftwareAccountClient account)
    {
        _account = account;
        Text = $"登录 — {Ui.TitleWithVersion()}";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new(Ui.Px(560), Ui.Px(470));
        Font = new("Microsoft YaHei UI", 9.5f);
        BackColor = Color.White;
        Padding = new(Ui.Px(28), Ui.Px(22), Ui.Px(28), Ui.Px(16));

        // Rows stack top to bottom in the order Add is called; AutoScroll lets the column scroll
        // if they outgrow the fixed client area.
        var content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true };
        content.ColumnStyles.Add(new(SizeType.Percent, 100));
        var title = new Label
        {
            Text = "使用 VeltaVel 账号登录",
            AutoSize = true,
            Font = new(Font, FontStyle.Bold),
        };
        Add(title, 10);
        Add(_accountInput, 10);
        Add(_password, 10);
        Add(new Label
        {
            Text = "采集结果会自动上传并记在当前账号下，包括平台授权返回的联系方式。网站公开页面不展示联系方式。",
            AutoSize = true,
            MaximumSize = new(Ui.Px(475), 0),
        }, 10);
        // A 2px gap keeps the checkbox visually attached to the policy link below it.
        Add(_agree, 2);
        var policy = new LinkLabel { Text = "用户协议与隐私政策", AutoSize = true };
        policy.LinkClicked += (_, _) => AccountPanel.ShowAgreement(this);
        Add(policy, 10);
        Add(_signIn, 10);
        var links = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        var register = new LinkLabel { Text = "去官网注册", AutoSize = true, Margin = new(0, Ui.Px(5), Ui.Px(20), 0) };
        register.LinkClicked += (_, _) => OpenUrl("https://www.veltavel.com/register");
        var recharge = new LinkLabel { Text = "积分与软件使用期", AutoSize = true, Margin = new(0, Ui.Px(5), 0, 0) };
        recharge.LinkClicked += (_, _) => OpenUrl("https://www.veltavel.com/account#software");
        var download = new LinkLabel { Text = "官网软件下载", AutoSize = true, Margin = new(Ui.Px(20), Ui.Px(5), 0, 0) };
        download.LinkClicked += (_, _) => OpenUrl("https://www.veltavel.com/software/wxstore-bd");
        links.Controls.Add(register);
        links.Controls.Add(recharge);
        links.Controls.Add(download);
        Add(links, 10);
        var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        actions.Controls.Add(_trial);
        actions.Controls.Add(_refresh);
        Add(actions, 10);
        Add(_message, 0);
        Controls.Add(content);

        // Enter triggers sign-in through the same RunAsync checks as a click.
        AcceptButton = _signIn;
        _signIn.Click += async (_, _) => await RunAsync(signIn: true);
        _refresh.Click += async (_, _) => await RunAsync();
        _trial.Click += async (_, _) => await RunAsync(claimTrial: true);
        FormClosed += (_, _) => _lifetime.Cancel();

        // Sets only a DPI-scaled bottom margin, which becomes the gap to the next row.
        void Add(Control control, int bottom = 10)
        {
            control.Margin = new(0, 0, 0, Ui.Px(bottom));
            content.Controls.Add(control);
        }
    }

    private async Task RunAsync(bool signIn = false, bool claimTrial = false)
    {
        if (_busy) return;
        if (!_agree.Checked)
        {
            SetMessage("请先阅读并同意用户协议与隐私政策。", error: true);
            return;
        }
        if (signIn && (string.IsNullOrWhiteSpace(_accountInput.Text) || _password.Text.Length == 0))
        {
            SetMessage("请输入注册手机号或邮箱和密码。", error: true);
            return;
        }
        // Refresh or trial without a session returns without any message.
        if (!signIn && !_account.SignedIn)
        {
            return;
        }
        _busy = true;
        UpdateControls();
        try
        {
            string? error = null;
            if (signIn)
            {
                SetMessage("正在登录…");
                var signInTask = _account.SignInAsync(_accountInput.Text.Trim(), _password.Text, _lifetime.Token);
                // The password string was already passed to SignInAsync, so clearing the box here
                // does not affect the request; on failure the user must retype it.
                _password.Clear();
                error = await signInTask;
                // The form may have closed while awaiting; returning here avoids touching disposed
                // controls.
                if (IsDisposed || _lifetime.IsCancellationRequested) return;
                if (error != null)
                {
                    SetMessage(error, error: true);
                    return;
                }
            }

            if (claimTrial)
            {
                SetMessage("正在领取试用…");
                // A trial error does not stop the flow; status is still fetched, and the error is
                // shown only if the dialog stays open.
                error = await _account.ClaimTrialAsync(_lifetime.Token);
            }
            RequestedAt = Diagnostics.GetTimestamp();
            var (status, message) = await _account.GetStatusAsync(_lifetime.Token);
            if (IsDisposed || _lifetime.IsCancellationRequested) return;
            AccountStatus = status;
            // Requires the remaining time to outlast the request's round trip. Example: expiry 3
            // days after server time with a 2 s request gives 3 days > 2 s, so the dialog closes;
            // expiry 1 s after server time with a 2 s request keeps it open.
            if (status?.Active == true && status.ExpiresAt is { } expiresAt && expiresAt - status.ServerTime > Diagnostics.GetElapsedTime(RequestedAt))
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            // Precedence is trial error, then server message, then a trial offer, then the expired
            // text with points defaulting to 0 and 1900. Red text is used only when an error or
            // message came back.
            SetMessage(error ?? message
                ?? (status?.TrialAvailable == true
                    ? "登录成功。当前软件可免费领取 7 天试用。"
                    : $"当前软件未开通或已到期。余额 {status?.Points ?? 0} 积分，每月 {status?.MonthlyPoints ?? 1900} 积分。"), error is not null || message is not null);
        }
        finally
        {
            _busy = false;
            // Runs on every exit path, including the early returns, so buttons are re-enabled
            // after failures.
            if (!IsDisposed) UpdateControls();
        }
    }

    private void SetMessage(string text, bool error = false)
    {
        _message.ForeColor = error ? Color.FromArgb(180, 40, 40) : Color.FromArgb(42, 53, 69);
        _message.Text = text;
    }

    private void UpdateControls()
    {
        // Account fields and sign-in stay disabled once signed in; there is no way to switch
        // accounts here.
        _accountInput.Enabled = _password.Enabled = _signIn.Enabled = !_busy && !_account.SignedIn;
        _refresh.Enabled = !_busy && _account.SignedIn;
        // Trial requires everything refresh requires, plus a last status that offers a trial.
        _trial.Enabled = _refresh.Enabled && AccountStatus?.TrialAvailable == true;
    }

    /// <summary>
    /// UseShellExecute hands the URL to the shell so the default handler opens it; shell failures
    /// are swallowed without feedback.
    /// </summary>
    public static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
        }
    }
}
