/*
 * Reads creators page by page by reusing the list request that the creator square page itself
 * sends. CaptureFilterAsync injects a script that wraps the page's fetch and XMLHttpRequest. It
 * then waits until a list request is recorded on window, and Keep stores that request's URL,
 * method, headers, JSON body and starting page. FetchTalentsAsync works only after a successful
 * capture. It clones the stored body, sets pageNum for each page and sends it from inside the page
 * through RequestInPageAsync, collecting creators not seen before. Every step that touches the
 * page first calls RequireAuthorization.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using WxShopBd.Core.Domain;
using WxShopBd.Core.Text;
using WxShopBd.Web;

namespace WxShopBd.App;

/// <summary>复用达人广场页自己的列表请求，按页读取达人。</summary>
public sealed class SquareReader(CdpClient cdp)
{
    /// <summary>列表接口地址里的名字（AppDatabase 记为 getSquareTalentList，TalentListParser 记为 GetFinderList）。</summary>
    private static readonly string[] ListApiKeywords = ["getSquareTalentList", "GetFinderList"];
    /// <summary>列表请求体里的页码字段。</summary>
    private const string PageNumberField = "pageNum";

    private readonly CdpClient _cdp = cdp;
    /// <summary>
    /// _url, _method, _body and _headers are all set together by Keep from one captured request.
    /// FetchTalentsAsync refuses to run while _body or _url is still null.
    /// </summary>
    private string? _url;
    private string _method = "POST";
    private JsonObject? _body;
    private Dictionary<string, string> _headers = new();
    /// <summary>
    /// This is the page number reading starts at: the captured pageNum minus any page the reload
    /// turned. For example, a captured pageNum of 3 after one reload gives 2.
    /// </summary>
    private int _firstPage;

    public event Action<string>? Progress;
    /// <summary>
    /// This must be set. RequireAuthorization throws ActivationRequiredException when it is null
    /// and otherwise runs it, so anything it throws stops the current operation.
    /// </summary>
    public Action? CheckAuthorization { get; init; }
    public bool HasFilter => _body is not null;
    /// <summary>页面发列表请求时自己设的请求头；详情采集带着它们请求。</summary>
    public IReadOnlyDictionary<string, string> Headers => _headers;

    /// <summary>
    /// Installed once per page: the page's own fetch and XHR calls are wrapped so that the last
    /// list request (URL, method, headers it set, string body) is kept on window.
    /// </summary>
    private const string CaptureScript = """
        (function(){
          function reply(v){return JSON.stringify(v);}
          var h=location.href;
          if(h.indexOf(__SQUARE__)<0||h.indexOf(__DETAIL__)>=0)return reply({state:'scope',url:h.slice(0,120)});
          var keys=__KEYS__;
          function rec(url,method,headers,body){
            url=String(url||'');if(typeof body!=='string'||!keys.some(function(k){return url.indexOf(k)>=0;}))return;
            window.__wxbdListCapture={url:new URL(url,location.href).href,method:String(method||'POST').toUpperCase(),headers:headers,body:body};
          }
          if(!window.__wxbdListHook){
            window.__wxbdListHook=true;
            var of=window.fetch;window.__wxbdFetch=of;
            window.fetch=function(input,init){
              try{
                var h={},src=(init&&init.headers)||(input&&input.headers);
                if(src&&typeof src.forEach==='function'&&!Array.isArray(src))src.forEach(function(v,k){h[k]=v;});
                else if(Array.isArray(src))src.forEach(function(p){h[p[0]]=String(p[1]);});
                else if(src)Object.keys(src).forEach(function(k){h[k]=String(src[k]);});
                rec(typeof input==='string'?input:input&&input.url,(init&&init.method)||(input&&input.method),h,init&&init.body);
              }catch(_){}
              return of.apply(this,arguments);
            };
            var xo=XMLHttpRequest.prototype.open,xh=XMLHttpRequest.prototype.setRequestHeader,xs=XMLHttpRequest.prototype.send;
            XMLHttpRequest.prototype.open=function(m,u){this.__wxbd={method:m,url:u,headers:{}};return xo.apply(this,arguments);};
            XMLHttpRequest.prototype.setRequestHeader=function(k,v){if(this.__wxbd)this.__wxbd.headers[k]=String(v);return xh.apply(this,arguments);};
            XMLHttpRequest.prototype.send=function(b){try{var r=this.__wxbd;if(r)rec(r.url,r.method,r.headers,b);}catch(_){}return xs.apply(this,arguments);};
          }
          var c=window.__wxbdListCapture;
          return reply(c?{state:'captured',capture:c}:{state:'waiting'});
        })();
        """;

    /// <summary>
    /// Polls the page every 300 ms with the capture script and returns either the raw captured body
    /// or an error message. If nothing is captured within 1 s, it turns the list one page forward
    /// once to make the page send a fresh request, then waits up to 10 s more. A 'scope' answer
    /// ends at once and reports the current URL.
    /// </summary>
    public async Task<(bool ok, string? rawOrError)> CaptureFilterAsync()
    {
        RequireAuthorization();
        // Each placeholder is replaced with JSON-serialized text, so the keywords enter the script
        // as quoted JavaScript string and array literals.
        var script = CaptureScript.Replace("__SQUARE__", JsonSerializer.Serialize(ClientOps.SquareUrlKeyword))
            .Replace("__DETAIL__", JsonSerializer.Serialize(ClientOps.DetailUrlKeyword))
            .Replace("__KEYS__", JsonSerializer.Serialize(ListApiKeywords));
        // This instance is used only to turn list pages, for the one reload and the turn back.
        var ops = new ClientOps(_cdp, null, () => _cdp);
        var timer = Stopwatch.StartNew();
        bool reloaded = false;
        while (true)
        {
            // Each evaluation installs the hooks only if the window flag is not yet set. It
            // answers 'scope', 'captured' or 'waiting'; a null result is treated as no answer.
            var r = await ClientOps.EvalAsync(_cdp, script, 5000, default);
            if (r is null) return (false, "达人广场页没有应答，未能取得列表请求");
            var state = r.Value.GetProperty("state").GetString();
            if (state == "scope") return (false, $"当前页面不是达人广场（{r.Value.GetProperty("url").GetString()}）");
            if (state == "captured")
            {
                // The reload turned the list one page on; it is turned back, and reading starts
                // at the page shown before it.
                if (reloaded)
                {
                    RequireAuthorization();
                    // The turn back uses the previous-page text. If it fails, nothing is kept and
                    // the capture fails.
                    var (back, detail) = await ops.NextListPageAsync(default, ClientOps.PreviousPageText);
                    if (!back) return (false, "重新加载后未能翻回原来的一页：" + detail);
                }
                // The turned count is passed to Keep so the starting page is moved back by the one
                // page the reload advanced.
                return Keep(r.Value.GetProperty("capture"), reloaded ? 1 : 0);
            }
            // The page's request may have gone out before the hook; the list is reloaded once.
            if (!reloaded && timer.ElapsedMilliseconds >= 1000)
            {
                // This is set before turning, so the reload is tried at most once; later rounds
                // can only reach the 10-second limit below.
                reloaded = true;
                RequireAuthorization();
                Progress?.Invoke("重新加载一次列表以取得筛选条件…");
                if (!(await ops.NextListPageAsync(default)).ok)
                    return (false, "页面还没发出列表请求，也没有可用的“下一页”来重新加载；请在客户端里翻一页或改一次筛选后重试");
                // The 10-second limit after the reload is counted from here, not from the first
                // poll.
                timer.Restart();
            }
            else if (reloaded && timer.ElapsedMilliseconds > 10000)
                return (false, "重新加载后 10 秒内没有看到列表请求");
            await Task.Delay(300);
        }
    }

    /// <summary>
    /// The capture is accepted only if the body parses as a JSON object with an integer pageNum. On
    /// any failure nothing is stored and an earlier capture stays in effect. On success the raw
    /// body text is returned.
    /// </summary>
    private (bool ok, string? rawOrError) Keep(JsonElement capture, int turned)
    {
        var body = capture.GetProperty("body").GetString() ?? "";
        JsonObject? parsed;
        try { parsed = JsonNode.Parse(body) as JsonObject; }
        catch (JsonException) { parsed = null; }
        if (parsed is null) return (false, "列表请求的请求体不是 JSON 对象");
        // A missing or non-integer pageNum fails the capture, because every fetched page rewrites
        // this field.
        if (parsed[PageNumberField] is not JsonValue page || !page.TryGetValue<int>(out _))
            return (false, $"列表请求里没有页码字段 {PageNumberField}，无法按页读取");
        _url = capture.GetProperty("url").GetString();
        _method = capture.GetProperty("method").GetString() ?? "POST";
        // Only headers whose values are JSON strings are copied. These are the headers later sent
        // with each page request and exposed through Headers.
        _headers = capture.GetProperty("headers").EnumerateObject()
            .Where(p => p.Value.ValueKind == JsonValueKind.String).ToDictionary(p => p.Name, p => p.Value.GetString()!);
        _body = parsed;
        _firstPage = page.GetValue<int>() - turned;
        return (true, body);
    }

    /// <summary>
    /// Reads successive pages from the page shown when the filter was captured. Stops at want, at
    /// the answer's total, at an empty page, or at a page that brings no creator not seen before (a
    /// request whose page field the server ignores would otherwise loop).
    /// </summary>
    public async Task<(List<Talent> talents, int total, string? error)> FetchTalentsAsync(int want)
    {
        var list = new List<Talent>();
        if (_body is null || _url is null) return (list, 0, "还没有取得列表请求，请先停在达人广场页读取筛选条件");
        var seen = new HashSet<string>();
        int total = 0;
        // Starts at _firstPage and reads one page per round until want creators are collected,
        // unless a break or return ends the loop first.
        for (int page = _firstPage; list.Count < want; page++)
        {
            // Once creators have been collected, a random pause of 500 to 1199 ms comes before
            // each further request.
            if (list.Count > 0) await Task.Delay(Random.Shared.Next(500, 1200));
            RequireAuthorization();
            Progress?.Invoke($"读取第 {page} 页（已读 {list.Count} 位）…");
            // DeepClone leaves the stored body unchanged, so the next call starts again from the
            // captured filter.
            var body = (JsonObject)_body.DeepClone();
            body[PageNumberField] = page;
            var (status, text, error) = await RequestInPageAsync(_cdp, _method, _url, _headers, body.ToJsonString(), default);
            // A transport error or any status other than 200 ends reading. The creators read so
            // far are returned together with the error.
            if (error is not null || status != 200) return (list, total, $"第 {page} 页读取失败：{error ?? "HTTP " + status}");
            if (!IsList(text)) return (list, total, $"第 {page} 页答复不是达人列表：{Short(text)}");
            var (talents, totalNum) = TalentListParser.Parse(text);
            // Only the latest page's total is kept.
            total = totalNum;
            // Creators with an empty TalentAppid are always kept and never de-duplicated; the
            // others are counted once across pages. For example, a page of 20 with 5 already seen
            // gives 15 fresh.
            var fresh = talents.Where(t => string.IsNullOrEmpty(t.TalentAppid) || seen.Add(t.TalentAppid)).ToList();
            // Take caps the list at want. With want 50, 45 already read and 15 fresh, only 5 are
            // added.
            list.AddRange(fresh.Take(want - list.Count));
            // A total of 0 or less never stops the loop by itself; only an empty fresh set, want,
            // or an error does.
            if (fresh.Count == 0 || (total > 0 && list.Count >= total)) break;
        }
        Progress?.Invoke($"读取完成：{list.Count} 位（平台共 {total}）");
        return (list, total, null);
    }

    /// <summary>
    /// The answer counts as a list only when its root is a JSON object holding a 'list' array. Text
    /// that is not valid JSON returns false instead of throwing.
    /// </summary>
    private static bool IsList(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("list", out var l) && l.ValueKind == JsonValueKind.Array;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Shortens text longer than 80 characters to its first 80 plus an ellipsis for use in error
    /// messages.
    /// </summary>
    private static string Short(string s) => s.Length > 80 ? s[..80] + "…" : s;

    private void RequireAuthorization()
    {
        if (CheckAuthorization is null) throw new ActivationRequiredException("缺少使用权限校验，已停止操作");
        CheckAuthorization();
    }

    /// <summary>
    /// Sends a request from inside the page with the page's own fetch (so the client's cookies
    /// and origin apply) and polls for its answer; the answer is kept on window under a one-time
    /// key. Returns the HTTP status and text, or an error.
    /// </summary>
    internal static async Task<(int status, string text, string? error)> RequestInPageAsync(CdpClient cdp, string method,
        string url, IReadOnlyDictionary<string, string> headers, string? body, CancellationToken ct)
    {
        // The key is a fresh GUID-based name serialized as a quoted JS string, so each request
        // gets its own slot on window.
        var key = JsonSerializer.Serialize("__wxbd_req_" + Guid.NewGuid().ToString("N"));
        // The fetch saved before the hook is used when it exists, so these requests are not
        // recorded as a list capture. URL, method, headers and body are all JSON-serialized into
        // literals.
        var start = "(function(){var k=" + key + ";window[k]={done:false};var f=window.__wxbdFetch||window.fetch;" +
            "f.call(window," + JsonSerializer.Serialize(url) + ",{method:" + JsonSerializer.Serialize(method) +
            ",headers:" + JsonSerializer.Serialize(headers) + ",body:" + JsonSerializer.Serialize(body) + ",credentials:'include'})" +
            ".then(function(r){return r.text().then(function(t){window[k]={done:true,status:r.status,text:t};});})" +
            ".catch(function(e){window[k]={done:true,status:0,error:String(e&&e.message||e)};});" +
            "return JSON.stringify({state:'started'});})();";
        // A finished answer is deleted from window as it is read, so it is returned only once. A
        // missing slot is reported as 'lost'.
        var poll = "(function(){var k=" + key + ",v=window[k];if(!v)return JSON.stringify({state:'lost'});" +
            "if(!v.done)return JSON.stringify({state:'pending'});delete window[k];" +
            "return JSON.stringify({state:'done',status:v.status,text:v.text||'',error:v.error||''});})();";
        // Any result other than 'started', including no answer at all, fails at once with status
        // 0.
        if ((await ClientOps.EvalAsync(cdp, start, 5000, ct))?.GetProperty("state").GetString() != "started")
            return (0, "", "页面没有应答");
        var timer = Stopwatch.StartNew();
        // Polls every 200 ms for up to 20 s; each poll can itself wait up to 5 s.
        while (timer.ElapsedMilliseconds < 20000)
        {
            await Task.Delay(200, ct);
            var r = await ClientOps.EvalAsync(cdp, poll, 5000, ct);
            var state = r?.GetProperty("state").GetString();
            if (state == "pending") continue;
            // Both 'lost' and a null result end with status 0.
            if (state != "done") return (0, "", "页面没有应答或已刷新");
            // An empty error string from the page means success. A rejected fetch gives status 0
            // together with its message.
            var error = r!.Value.GetProperty("error").GetString();
            return (r.Value.GetProperty("status").GetInt32(), r.Value.GetProperty("text").GetString() ?? "",
                string.IsNullOrEmpty(error) ? null : error);
        }
        return (0, "", "20 秒内没有答复");
    }
}
