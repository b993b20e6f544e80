using System.Text.Json;
using WxShopBd.Core.Data;
using WxShopBd.Core.Domain;
using WxShopBd.Core.Text;
using WxShopBd.Web;

namespace WxShopBd.App;

/// <summary>带着广场页的请求头在页面里请求达人的核心、粉丝、销售三份详情并保存。</summary>
public sealed class DetailCollector(CdpClient cdp, TalentStore talents, OpLogStore log)
{
    /// <summary>详情接口（AppDatabase 记为 fullusercard/get_list）的路径，与页面同源。</summary>
    private const string DetailApiPath = "/shop/fullusercard/get_list";
    /// <summary>请求体里区分三份答复的字段及其取值，顺序即 核心、粉丝、销售。</summary>
    private const string CardTypeField = "cardType";
    private static readonly string[] CardTypes = ["core", "fans", "sales"];

    private readonly CdpClient _cdp = cdp;
    private readonly TalentStore _talents = talents;
    private readonly OpLogStore _log = log;

    public event Action<string>? Progress;
    public Action? CheckAuthorization { get; init; }

    /// <summary>
    /// Asks for the three answers and saves them when at least one carries usable data; a
    /// creator without any identity, or whose answers are all empty or refused, saves nothing.
    /// </summary>
    public async Task<bool> CollectOneAsync(IReadOnlyDictionary<string, string> headers, Talent talent, CancellationToken ct)
    {
        if (talent.Id <= 0 || string.IsNullOrWhiteSpace(talent.TalentAppid)) return false;
        var answers = new string?[CardTypes.Length];
        for (int i = 0; i < CardTypes.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            RequireAuthorization();
            var body = JsonSerializer.Serialize(new Dictionary<string, string?>
            {
                ["talentAppid"] = talent.TalentAppid, ["finderUsername"] = talent.FinderUsername, [CardTypeField] = CardTypes[i]
            });
            var (status, text, error) = await SquareReader.RequestInPageAsync(_cdp, "POST", DetailApiPath, headers, body, ct);
            answers[i] = error is null && status == 200 ? text : null;
        }
        if (!answers.Any(TalentDetailParser.HasUsableData)) return false;
        _talents.SaveDetail(talent.Id, TalentDetailParser.Parse(answers[0], answers[1], answers[2]), answers[0], answers[1], answers[2]);
        return true;
    }

    public async Task<(int ok, int failed, string summary)> RunAsync(IReadOnlyList<Talent> talents, bool onlyPending, CancellationToken ct)
    {
        // The headers come from the square page's own list request, captured first.
        var reader = new SquareReader(_cdp) { CheckAuthorization = CheckAuthorization };
        reader.Progress += m => Progress?.Invoke(m);
        var (_, rawOrError) = await reader.CaptureFilterAsync();
        if (!reader.HasFilter)
        {
            _log.Add("采集详情", null, false, "未能取得达人广场的请求头：" + rawOrError);
            return (0, 0, "未开始采集：未能取得达人广场的请求头（请停留在达人广场页）。" + rawOrError);
        }
        var todo = talents.Where(t => !onlyPending || string.IsNullOrWhiteSpace(t.DetailCollectedAt)).ToList();
        int ok = 0, failed = 0;
        string? stop = null;
        for (int i = 0; i < todo.Count; i++)
        {
            if (ct.IsCancellationRequested) { stop = "已停止"; break; }
            if (!_cdp.IsConnected) { stop = "与客户端的连接已断开"; break; }
            var t = todo[i];
            RequireAuthorization();
            Progress?.Invoke($"[{i + 1}/{todo.Count}] {t.Nickname}：采集详情…");
            bool saved;
            try { saved = await CollectOneAsync(reader.Headers, t, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { stop = "已停止"; break; }
            if (saved) ok++;
            else { failed++; _log.Add("采集详情", t.Nickname, false, "详情接口没有返回可用数据"); }
            // Paced like a person browsing, and never after the last creator.
            if (i < todo.Count - 1)
                try { await Task.Delay(Random.Shared.Next(1000, 2000), ct); }
                catch (OperationCanceledException) { stop = "已停止"; break; }
        }
        var summary = $"采集详情：成功 {ok} 位｜无可用数据 {failed} 位｜共 {todo.Count} 位";
        if (stop is not null) summary += $"\r\n\r\n⚠ {stop}，其余 {todo.Count - ok - failed} 位未处理";
        _log.Add("采集详情", null, failed == 0 && stop is null, summary);
        return (ok, failed, summary);
    }

    private void RequireAuthorization()
    {
        if (CheckAuthorization is null) throw new ActivationRequiredException("缺少使用权限校验，已停止操作");
        CheckAuthorization();
    }
}
