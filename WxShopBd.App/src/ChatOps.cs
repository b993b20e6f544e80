/*
 * Drives the platform's shop customer-service chat page over a CDP connection: it aligns the page
 * to a given conversation room, navigates to a room, reads a talent's contact details from the
 * page's popover, and sends text or a file into the current conversation. Every page action is a
 * JavaScript string run through the shared CdpClient, and the scripts reply with short JSON that
 * C# polling loops parse. Any unclear reply ends the operation instead of repeating a click or a
 * send. Room alignment, contact reading and text sending pin the current target's WebSocket URL
 * and stop if it changes. A send counts as delivered only when a SentReceiptWatch, subscribed
 * before the Enter or file dispatch, sees a matching platform room-message response; otherwise the
 * result carries an UNKNOWN reason.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using WxShopBd.Core.Text;
using WxShopBd.Web;

#nullable enable
namespace WxShopBd.App;

/// <summary>
/// 会话页内的消息发送：切换并确认会话、读取联系方式、写入文字按 Enter 发送、发送文件，
/// 每次发送都以平台会话消息接口的读回作为送达凭据。
/// </summary>
public sealed class ChatOps(CdpClient cdp)
{
    // 会话工作区、左侧状态页签和「查看联系方式」都由托管页异步渲染。没有真人可见点击源时
    // 绝不调用 Vue 方法；目标行的原生点击只做一次，之后只等待异步渲染。
    // 达人识别必须通过真实 Vue 根组件向下找到当前会话的 TalentInfoCard，并读取组件
    // 实例上挂载的属性。完整对象图只在页面内解析；C# 仅接收短字段。
    public const string ConversationNotReadyPrefix = "CONVERSATION_NOT_READY:";
    /// <summary>
    /// Page-side state machine polled by WaitForConversationAsync. It always replies {state,
    /// reason, clicked}. The states are scope (wrong page or tab), ambiguous (more than one visible
    /// workspace, tab, card, row or Vue root), pending, mismatch, blocked (draft present) and
    /// ready. Identity is read from the props of the single TalentInfoCard component whose rendered
    /// element is the visible card, found by walking the Vue vnode tree from #app. The walk gives
    /// up with pending after 20000 nodes. The target row is clicked only when __ALLOW_CLICK__ is
    /// true and every editor is empty. The __ROOM__, __APPID__, __NICK__ and __ALLOW_CLICK__
    /// placeholders must be replaced before evaluation.
    /// </summary>
    private const string ConversationAlignmentScript = """
        (function(){
          /* wxbd-conversation-alignment-v214 */
          function reply(state,reason,clicked){return JSON.stringify({state:state,reason:reason||'',clicked:!!clicked});}
          if(location.origin!=='https://store.weixin.qq.com'||location.pathname!=='/shop/kf/collab/im')return reply('scope','page-changed');
          var room=__ROOM__,expectedAppid=__APPID__,expectedNickname=__NICK__,allowClick=__ALLOW_CLICK__;
          function text(e){return(e&&e.textContent||'').trim();}
          function visible(e){if(!e||!e.isConnected)return false;for(var p=e;p;p=p.parentElement||(p.getRootNode&&p.getRootNode().host)){var s=getComputedStyle(p);if(s.display==='none'||s.visibility==='hidden')return false;}return true;}
          var roots=[document];for(var i=0;i<roots.length;i++)Array.from(roots[i].querySelectorAll('*')).forEach(function(e){if(e.shadowRoot&&roots.indexOf(e.shadowRoot)<0)roots.push(e.shadowRoot);});
          function all(selector){return roots.flatMap(function(r){return Array.from(r.querySelectorAll(selector));}).filter(visible);}
          var tabs=all('.session-tab'),sections=all('.session-section'),contents=all('.session-content');
          if(tabs.length>1||sections.length>1||contents.length>1)return reply('ambiguous','workspace');
          if(tabs.length!==1||sections.length!==1||contents.length!==1)return reply('pending','workspace-loading');
          var activeTabs=Array.from(tabs[0].querySelectorAll('.tab-list-item.active')).filter(visible);
          if(activeTabs.length>1)return reply('ambiguous','business-tab');
          if(activeTabs.length!==1||!Array.from(activeTabs[0].querySelectorAll('.tab-title')).some(function(e){return text(e)==='商务';}))return reply('scope','business-tab-changed');
          var titles=all('.chat-title'),cards=all('.talent-info-card'),panels=all('.talent-info-panel');
          if(titles.length>1||cards.length>1||panels.length>1)return reply('ambiguous','current-conversation');
          var rows=all('.session-item-container[data-room-id]');
          var targets=rows.filter(function(e){return e.getAttribute('data-room-id')===room;});
          var selected=all('.session-list-card.current').map(function(e){return e.closest('.session-item-container[data-room-id]');}).filter(function(e){return e&&rows.indexOf(e)>=0;});
          selected=Array.from(new Set(selected));
          if(targets.length>1||selected.length>1)return reply('ambiguous','room-list');
          var activeRoom=selected.length===1?selected[0].getAttribute('data-room-id'):'';
          var cardProps=null;
          if(cards.length===1){
            var apps=all('#app');if(apps.length>1)return reply('ambiguous','vue-root');
            var stack=apps.length===1&&apps[0]._vnode?[apps[0]._vnode]:[],seen=new Set(),matches=[];
            while(stack.length){
              var v=stack.pop();if(!v||typeof v!=='object'||seen.has(v))continue;seen.add(v);
              if(seen.size>20000)return reply('pending','component-tree-busy');
              var c=v.component;
              if(c&&!c.isUnmounted){
                var name=c.type&&(c.type.__name||c.type.name);
                if(name==='TalentInfoCard'&&c.subTree&&c.subTree.el===cards[0])matches.push(c);
                if(c.subTree)stack.push(c.subTree);
              }
              if(Array.isArray(v.children))for(var j=0;j<v.children.length;j++)stack.push(v.children[j]);
            }
            if(matches.length>1)return reply('ambiguous','card-component');
            if(matches.length===1)cardProps=matches[0].props;
          }
          var cardRoom=cardProps&&typeof cardProps.roomId==='string'?cardProps.roomId:'';
          var info=cardProps&&cardProps.info;
          var appid=info&&typeof info.talentAppid==='string'?info.talentAppid:'';
          var nick=info&&typeof info.nickName==='string'?info.nickName:'';
          if(cardRoom===room&&appid){
            if(expectedAppid&&appid!==expectedAppid)return reply('mismatch','talent');
            if(activeRoom&&activeRoom!==room)return reply('mismatch','active-room');
            if(!expectedAppid&&(!expectedNickname||nick!==expectedNickname))return reply('mismatch','talent-name');
            var accounts=titles.length===1?Array.from(titles[0].querySelectorAll('.chat-customer-account')).filter(visible):[];
            if(accounts.length>1)return reply('ambiguous','chat-account');
            var headerMatches=accounts.length===1&&nick.length>0&&text(accounts[0]).replace(/^@\s*/,'')===nick;
            var inputs=all('textarea,[contenteditable=true]');
            if(!headerMatches)return reply('pending','header-loading');
            if(inputs.length===0)return reply('pending','editor-missing');
            if(inputs.length>1)return reply('pending','editor-ambiguous');
            if(inputs[0].disabled)return reply('pending','editor-disabled');
            if(panels.length!==1)return reply('pending','panel-loading');
            return reply('ready','card-room-and-talent');
          }
          // 已在目标房间、或目标行已选中时只等待面板，不重复点击联系或整页导航。
          if(cardRoom===room||activeRoom===room)return reply('pending',!cardProps?'card-component-unavailable':'card-identity-loading');
          if(targets.length===1&&allowClick){
            if(all('textarea,[contenteditable=true]').some(function(e){return(e.value||e.innerText||'').trim().length>0;}))return reply('blocked','draft');
            targets[0].click();return reply('pending','selected-existing-room',true);
          }
          return reply('pending',targets.length===0?'list-not-loaded':'room-loading');
        })();
        """;
    /// <summary>
    /// Full-page conversation URL used by OpenRoomAsync; string.Format inserts the room id into {0}
    /// exactly as passed.
    /// </summary>
    private const string ImUrlFmt =
        "https://store.weixin.qq.com/shop/kf/collab/im?mode=business&roomId={0}";

    /// <summary>
    /// Network URL keyword for the platform's room-message endpoint. SentReceiptWatch uses it both
    /// to register the CDP watch and to filter response URLs, ignoring case.
    /// </summary>
    private const string RoomMsgApi = "user_get_room_msg";

    /// <summary>
    /// The single CDP connection every script, navigation and network watch goes through. Its
    /// CurrentTarget.WsUrl serves as the identity of the page an operation started on.
    /// </summary>
    private readonly CdpClient _cdp = cdp;

    /// <summary>
    /// Helper functions pasted inside other scripts' "(function(){" bodies, so they stay local to
    /// each evaluation. __tas keeps textarea.text-area elements with a positive size and a non-null
    /// offsetParent. With requireUnique it returns all of them, so callers can refuse when there is
    /// more than one; otherwise it returns only the largest by area. __setVal goes through the
    /// native HTMLTextAreaElement value setter and then fires input and change events, so the
    /// page's bindings see the new value.
    /// </summary>
    private const string Prelude = """

        function __t(e){return (e.textContent||'').trim();}
        function __vis(e){try{return !!(e.offsetParent||e.getClientRects().length);}catch(_){return false;}}
        /* ★精确挑出【当前激活会话】的输入框。
           实测（2026-07-19）：页面上恒有 2 个 textarea.text-area——
             隐藏的那个 rect 是 0×0、offsetParent=null、祖先 .chat-input 为 display:none；
             激活的那个 rect 约 435×129、offsetParent 正常、祖先 .chat-input 为 display:flex。
           旧实现只按 offsetParent 过滤，在【刚建完会话、面板切换的过渡态】两个都可见 → 判定为有歧义直接中止，
           导致发送全部失败。现在改为按真实尺寸过滤，若仍多于一个则取面积最大的（真正激活的聊天框最大），
           保证恒返回 1 个，不再因为数量问题放弃。
           注：本注释在 C# 逐字字符串里，不能出现英文双引号（会提前结束字符串）。*/
        function __tas(requireUnique){
          var all=[].slice.call(document.querySelectorAll('textarea.text-area'));
          var real=all.filter(function(e){
            try{
              var b=e.getBoundingClientRect();
              return b.width>0 && b.height>0 && e.offsetParent!==null;
            }catch(_){ return false; }
          });
          if(real.length===0) return [];
          if(real.length===1) return real;
          if(requireUnique) return real; // 文本写入/发送由调用方要求唯一输入框，不能猜最大者。
          real.sort(function(a,b){
            var ra=a.getBoundingClientRect(), rb=b.getBoundingClientRect();
            return (rb.width*rb.height)-(ra.width*ra.height);
          });
          return [real[0]];
        }
        function __setVal(el,v){
          var d=Object.getOwnPropertyDescriptor(window.HTMLTextAreaElement.prototype,'value');
          if(d&&d.set){ d.set.call(el,v); } else { el.value=v; }
          el.dispatchEvent(new Event('input',{bubbles:true}));
          el.dispatchEvent(new Event('change',{bubbles:true}));
        }
        /* 【已删除 __msgCount】它靠从输入框往上猜一个可滚动 div 数子元素来判断消息是否变多，
           违反本项目头号铁律「不许猜页面结构」，且实测消息发出后页面根本不刷新（用户原话
           「要点一下聊天框来回点一下才会显示」），导致条数恒定不变 → 发成功却判 UNKNOWN 中止后续。
           现在改由 VerifySentAsync 向平台接口要凭据（is_fail / 正文 / 时间），不再看 DOM。 */

        """;

    // 查看联系方式：点击前先保存入口、弹层和会话标题的引用，之后只认这同一组节点。
    private const string ContactReadScript = """
        (function(){
         function reply(v){if(!('clicked' in v))v.clicked=false;return JSON.stringify(v);}
         function text(e){return(e.textContent||'').trim();}
         function visible(e){for(var p=e;p;p=p.parentElement||(p.getRootNode&&p.getRootNode().host)){var s=getComputedStyle(p);if(s.display==='none'||s.visibility==='hidden')return false;}var b=e.getBoundingClientRect();return b.width>0&&b.height>0;}
         if(location.origin!=='https://store.weixin.qq.com'||location.pathname!=='/shop/kf/collab/im')return reply({err:'NEEDS_SHOP_OPEN:页面已离开当前会话'});
         var roots=[document];for(var i=0;i<roots.length;i++)Array.from(roots[i].querySelectorAll('*')).forEach(function(e){if(e.shadowRoot)roots.push(e.shadowRoot);});
         function all(selector){return roots.flatMap(function(r){return Array.from(r.querySelectorAll(selector));});}
         var key='__READ_KEY__',state=window[key];
         if(!state){
           var links=all('a.kf-link.action-link').filter(function(e){return visible(e)&&text(e)==='联系方式';});
           var titles=all('.chat-title').filter(visible);
           if(links.length>1||titles.length>1)return reply({err:'IDENTITY_UNCONFIRMED:联系方式入口或会话不唯一'});
           if(links.length===0||titles.length===0||!text(titles[0]))return reply({pending:true});
           var wrapper=links[0].closest('.weui-desktop-popover__wrp');
           if(!wrapper)return reply({err:'IDENTITY_UNCONFIRMED:联系方式弹层归属未确认'});
           var ownedPanels=Array.from(wrapper.querySelectorAll('.contact-popover'));
           if(ownedPanels.length>1)return reply({err:'IDENTITY_UNCONFIRMED:当前联系方式弹层不唯一'});
           if(ownedPanels.length===0){
             // 同一会话已经展开过时，官方不会在隐藏后把弹层移回wrapper。
             // 真实源码证实换room会卸载旧Card并删除其body弹层；仅整页唯一组件/弹层时才接受此归属。
             var infoPanels=all('.talent-info-panel'),cards=all('.talent-info-card');
             var detached=all('.contact-popover').filter(function(e){return e.isConnected;});
             if(infoPanels.length!==1||cards.length!==1||!infoPanels[0].contains(cards[0])||!cards[0].contains(links[0])||detached.length!==1)
               return reply({err:'IDENTITY_UNCONFIRMED:已展开的联系方式弹层归属不唯一'});
             ownedPanels=detached;
           }
           // 官方 MpPopover 使用 appendChild 把同一弹层移至 body；点击前保存引用，不能弹出后再全页匹配。
           state=window[key]={link:links[0],wrapper:wrapper,panel:ownedPanels[0],title:titles[0],titleText:text(titles[0]),clicked:false};
         }
         if(!state.link.isConnected||!state.wrapper.isConnected||!state.panel.isConnected||!state.title.isConnected||!visible(state.link)||!visible(state.title)||text(state.title)!==state.titleText)
           return reply({err:'IDENTITY_UNCONFIRMED:查看期间会话身份发生变化'});
         var opened=visible(state.panel);
         if(opened){
           var values=Array.from(state.panel.querySelectorAll('.contact-popover__value')).filter(visible).map(text).filter(Boolean);
           var notice=Array.from(state.panel.querySelectorAll('.contact-popover__status')).filter(visible).map(text).join(' ');
           if(values.length||notice)return reply({values:values,notice:notice.length<=240?notice:'',pending:true});
         }
         if(!state.clicked&&!opened){
           if(!__ALLOW_VIEW_CLICK__)return reply({readyToClick:true,pending:true});
           state.clicked=true;state.link.click();return reply({clicked:true,pending:true});
         }
         return reply({pending:true});})();
        """;

    /// <summary>
    /// Turns the C# values into JavaScript literals with JsonSerializer, so quotes in a room id or
    /// nickname stay inside string literals. Example: room "r1" becomes "r1" in quotes. A null
    /// appid becomes the empty string, which the script treats as "no expected appid". A null
    /// nickname becomes the literal null, which can never equal a card nickname.
    /// </summary>
    private static string BuildConversationAlignmentScript(string roomId, string? nickname, string? appid, bool allowClick)
        => ConversationAlignmentScript
            .Replace("__ROOM__", JsonSerializer.Serialize(roomId))
            .Replace("__APPID__", JsonSerializer.Serialize(appid ?? ""))
            .Replace("__NICK__", JsonSerializer.Serialize(nickname))
            .Replace("__ALLOW_CLICK__", allowClick ? "true" : "false");

    /// <summary>
    /// Runs WaitForConversationAsync against the live page with a 20 s limit and 500 ms polls,
    /// forwarding progress text to the Progress event. Each evaluation is bound to the WebSocket
    /// URL captured at entry, so results from a different tab or reconnection are never trusted.
    /// </summary>
    private async Task<(bool ok, string? failReason)> AlignRoomAsync(
        string roomId, string? nickname, string? appid, CancellationToken ct)
    {
        // Honours cancellation before any page call is made.
        ct.ThrowIfCancellationRequested();
        // A blank room id cannot be matched against data-room-id, so the call fails before
        // touching the page.
        if (string.IsNullOrWhiteSpace(roomId)) return (false, "IDENTITY_UNCONFIRMED:该达人没有会话号");
        // If there is no current target, pinnedWs is null and every evaluation below reports
        // target-changed, which ends the wait as NEEDS_SHOP_OPEN.
        string? pinnedWs = _cdp.CurrentTarget?.WsUrl;
        return await WaitForConversationAsync(async (allowClick, timeout, token) =>
        {
            token.ThrowIfCancellationRequested();
            // Builds a synthetic scope reply instead of throwing, so the shared loop maps a lost
            // or swapped connection to the same NEEDS_SHOP_OPEN outcome as a page change.
            if (!_cdp.IsConnected || string.IsNullOrWhiteSpace(pinnedWs) || _cdp.CurrentTarget?.WsUrl != pinnedWs)
                return """{"state":"scope","reason":"target-changed","clicked":false}""";
            // The script is rebuilt on every poll because allowClick flips to false after the
            // first reported click. WaitAsync lets cancellation end the wait even if EvaluateAsync
            // does not observe the token.
            string raw = await _cdp.EvaluateAsync(
                BuildConversationAlignmentScript(roomId, nickname, appid, allowClick), timeout).WaitAsync(token);
            // Checked again after evaluating: if the target changed while the script ran, the
            // reply describes another page and is discarded as a scope change.
            if (_cdp.CurrentTarget?.WsUrl != pinnedWs)
                return """{"state":"scope","reason":"target-changed","clicked":false}""";
            return raw;
        }, ct, 20000, 500, message => Progress?.Invoke(message));
    }

    /// <summary>轮询会话对齐脚本，直到目标会话的房间与达人身份都确认为止。
    /// 目标行最多点击一次；任何回执不明确都直接停止，不重复选择或联系。</summary>
    public static async Task<(bool ok, string? failReason)> WaitForConversationAsync(
        Func<bool, int, CancellationToken, Task<string>> evaluate, CancellationToken ct,
        int timeoutMilliseconds = 20000, int pollMilliseconds = 500, Action<string>? progress = null)
    {
        // Both limits must be at least 1 ms; the exception names only the timeout parameter even
        // when the poll value is the bad one.
        if (timeoutMilliseconds < 1 || pollMilliseconds < 1)
            throw new ArgumentOutOfRangeException(nameof(timeoutMilliseconds));
        Stopwatch timer = Stopwatch.StartNew();
        // The target row may be clicked at most once per call. After any reply with clicked=true,
        // later polls run the script with clicking disabled and only wait for rendering.
        bool allowClick = true;
        // Remembers whether the latest non-final reply was a mismatch, so a timeout can report an
        // identity conflict instead of plain not-ready.
        string? lastMismatch = null;
        // Starting at -2500 makes the first poll already satisfy the 2500 ms progress gap, so one
        // progress message goes out immediately.
        long lastProgress = -2500;
        (string code, string text) lastPending = PendingDiagnostic(null);
        while (timer.ElapsedMilliseconds < timeoutMilliseconds)
        {
            ct.ThrowIfCancellationRequested();
            string raw;
            try
            {
                // Each evaluation gets the remaining time capped at 6000 ms and floored at 1 ms.
                // With 20000 ms left it gets 6000; with 4200 ms left it gets 4200.
                raw = await evaluate(allowClick,
                    (int)Math.Max(1, Math.Min(6000, timeoutMilliseconds - timer.ElapsedMilliseconds)), ct).WaitAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return (false, "CONNECTION_LOST:会话对齐响应未知，未重复选择或联系"); }
            try
            {
                // EvaluateAsync results starting with "JS异常:" are script errors. Throwing here
                // routes them, like a null, into the catch below, which ends the wait without
                // another click.
                if (raw is null || raw.StartsWith("JS异常:", StringComparison.Ordinal))
                    throw new FormatException();
                using JsonDocument doc = JsonDocument.Parse(raw);
                JsonElement r = doc.RootElement;
                string state = r.GetProperty("state").GetString() ?? "";
                // GetProperty throws when state or clicked is absent, so an incomplete reply is
                // also treated as an invalid readback.
                bool clicked = r.GetProperty("clicked").GetBoolean();
                // A click reported while clicking was disabled, or a click together with a state
                // other than pending, contradicts the script's own rules and stops the loop.
                if (clicked && (!allowClick || state != "pending")) throw new FormatException();
                // From now on the script only observes and never clicks again.
                if (clicked) allowClick = false;
                if (state == "ready")
                {
                    progress?.Invoke("目标会话身份已确认，继续处理");
                    return (true, null);
                }
                // A page, tab or connection change is final; polling stops without navigating
                // back.
                if (state == "scope") return (false, "NEEDS_SHOP_OPEN:会话页面或原店铺连接已变化，未继续操作");
                // An existing draft is left untouched, and the caller is told to handle it.
                if (state == "blocked") return (false, "NEEDS_SHOP_OPEN:已有未发送草稿，已保留原文");
                // More than one candidate workspace, room row, card or component means the target
                // cannot be identified, so nothing further is done.
                if (state == "ambiguous") return (false, "IDENTITY_UNCONFIRMED:会话或达人组件不唯一，未继续操作");
                // Only pending and mismatch keep the loop running; any other state string counts
                // as an invalid reply.
                if (state is not ("pending" or "mismatch")) throw new FormatException();
                // A pending reply clears the flag, so only a mismatch seen on the last poll before
                // timeout changes the final message.
                lastMismatch = state == "mismatch" ? r.GetProperty("reason").GetString() : null;
                // The pending reason is mapped for progress text and the final timeout message; a
                // missing or non-string reason maps to the unknown diagnostic.
                if (state == "pending")
                    lastPending = PendingDiagnostic(
                        r.TryGetProperty("reason", out JsonElement reason) && reason.ValueKind == JsonValueKind.String
                            ? reason.GetString() : null);
            }
            catch { return (false, "CONNECTION_LOST:会话对齐读回无效，未重复选择或联系"); }
            // Throttles progress messages to at most one every 2.5 s, however short the poll
            // interval is.
            if (timer.ElapsedMilliseconds - lastProgress >= 2500)
            {
                lastProgress = timer.ElapsedMilliseconds;
                progress?.Invoke($"正在等待会话：{lastPending.text}（诊断：{lastPending.code}），不重复联系…");
            }
            // The sleep is cut to the time left, so the loop never overshoots its limit. With 300
            // ms left and a 500 ms poll, it sleeps 300 ms.
            int wait = (int)(timeoutMilliseconds - timer.ElapsedMilliseconds);
            if (wait > 0) await Task.Delay(Math.Min(pollMilliseconds, wait), ct);
        }
        // On timeout a recent mismatch yields IDENTITY_UNCONFIRMED. Otherwise the result starts
        // with ConversationNotReadyPrefix, followed by the last pending text and its diagnostic
        // code.
        return lastMismatch is not null
            ? (false, "IDENTITY_UNCONFIRMED:切到的会话对不上：房间或达人标识不一致，未继续操作")
            : (false, ConversationNotReadyPrefix + lastPending.text + "（诊断：" + lastPending.code + "），本位未查看、未发送");
    }

    /// <summary>
    /// Maps a pending reason from the alignment script to a (code, text) pair for progress and
    /// failure messages; the code is the reason itself. Null or unlisted reasons fall to
    /// ("unknown", …).
    /// </summary>
    private static (string code, string text) PendingDiagnostic(string? reason) => reason switch
    {
        "workspace-loading" => (reason, "会话工作区尚未加载完整"),
        "component-tree-busy" => (reason, "会话组件树尚未稳定"),
        "header-or-editor-loading" => (reason, "聊天标题或输入框尚未就绪"),
        "header-loading" => (reason, "聊天标题尚未与目标达人对齐"),
        "editor-missing" => (reason, "未找到可用的消息输入框"),
        "editor-ambiguous" => (reason, "检测到多个可见输入框，尚未确认发送区域"),
        "editor-disabled" => (reason, "消息输入框仍不可用"),
        "panel-loading" => (reason, "达人信息面板尚未就绪"),
        "card-loading" => (reason, "当前会话的达人信息尚未加载"),
        "card-component-unavailable" => (reason, "目标会话已选中，但达人卡片组件尚未识别"),
        "card-identity-loading" => (reason, "目标会话已选中，但达人身份信息尚未对齐"),
        "selected-existing-room" => (reason, "已选择目标会话，等待聊天面板切换"),
        "list-not-loaded" => (reason, "当前面板未对齐，且列表尚未出现目标会话"),
        "room-loading" => (reason, "已选择过目标会话，聊天面板仍未对齐"),
        _ => ("unknown", "会话就绪状态暂未确认"),
    };

    /// <summary>确认已进入「合作」会话工作区；菜单最多点击一次，有草稿时不动。</summary>
    public Task<(bool ok, string? failReason)> EnsureCollaborationWorkspaceAsync(CancellationToken ct)
        => WaitCollaborationWorkspaceAsync((timeout, allowClick, token) => _cdp.EvaluateAsync("""
            (function(){
             function reply(v){return JSON.stringify(v);}
             if(location.origin!=='https://store.weixin.qq.com'||(location.pathname!=='/shop/kf'&&location.pathname!=='/shop/kf/collab/im'))return reply({ready:false,reason:'page-changed'});
             function visible(e){for(var p=e;p;p=p.parentElement||(p.getRootNode&&p.getRootNode().host)){var s=getComputedStyle(p);if(s.display==='none'||s.visibility==='hidden')return false;}var b=e.getBoundingClientRect();return b.width>0&&b.height>0;}
             var roots=[document];for(var i=0;i<roots.length;i++)Array.from(roots[i].querySelectorAll('*')).forEach(function(e){if(e.shadowRoot)roots.push(e.shadowRoot);});
             function all(selector){return roots.flatMap(function(r){return Array.from(r.querySelectorAll(selector));});}
             if(all('textarea,[contenteditable=true]').some(function(e){return(e.value||e.innerText||'').trim().length>0;}))return reply({ready:false,reason:'draft'});
             var menu=all('.menu-list-tab').filter(function(e){return visible(e)&&Array.from(e.querySelectorAll('.name')).some(function(n){return n.textContent.trim()==='合作';});});
             if(menu.length>1)return reply({ready:false,reason:'ambiguous'});
             if(menu.length===0)return reply({ready:false,pending:true});
             if(location.pathname==='/shop/kf/collab/im'&&menu[0].classList.contains('active')){
               var sections=all('.session-section').filter(visible),areas=all('.session-list-area').filter(visible),tabs=all('.session-tab').filter(visible),contents=all('.session-content').filter(visible);
               if(sections.length>1||areas.length>1||tabs.length>1||contents.length>1)return reply({ready:false,reason:'ambiguous'});
               return reply({ready:sections.length===1&&areas.length===1&&tabs.length===1&&contents.length===1,pending:true});
             }
             if(!__ALLOW_CLICK__)return reply({ready:false,pending:true});
             menu[0].click();return reply({ready:false,pending:true,clicked:true});})();
            """.Replace("__ALLOW_CLICK__", allowClick ? "true" : "false"), timeout).WaitAsync(token), ct, 20000, 500);

    /// <summary>
    /// Polling loop shared by the collaboration-workspace and business-tab scripts. A reply with
    /// any reason property ends the wait at once as NEEDS_SHOP_OPEN. ready=true without a click
    /// means success. Anything else must be ready=false with pending=true, or the reply counts as
    /// invalid. Note the delegate takes (timeout, allowClick, token), unlike
    /// WaitForConversationAsync.
    /// </summary>
    private static async Task<(bool ok, string? failReason)> WaitCollaborationWorkspaceAsync(
        Func<int, bool, CancellationToken, Task<string>> evaluate, CancellationToken ct,
        int timeoutMilliseconds = 20000, int pollMilliseconds = 500)
    {
        Stopwatch timer = Stopwatch.StartNew();
        // As in the conversation loop, the menu or tab is clicked at most once; later polls run
        // with __ALLOW_CLICK__ false.
        bool allowClick = true;
        while (timer.ElapsedMilliseconds < timeoutMilliseconds)
        {
            ct.ThrowIfCancellationRequested();
            string raw;
            try
            {
                // Per-call timeout is the remaining time capped at 6000 ms and floored at 1 ms.
                raw = await evaluate(
                    (int)Math.Max(1, Math.Min(6000, timeoutMilliseconds - timer.ElapsedMilliseconds)), allowClick, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return (false, "CONNECTION_LOST:合作工作区响应未知，已停止重复点击"); }
            try
            {
                // A null or a script-error string is thrown into the catch below, which ends the
                // wait without clicking again.
                if (raw is null || raw.StartsWith("JS异常:")) throw new FormatException();
                using JsonDocument doc = JsonDocument.Parse(raw);
                JsonElement r = doc.RootElement;
                // Any reason ends polling, including one this switch does not know, which is
                // reported as an unknown workspace state.
                if (r.TryGetProperty("reason", out JsonElement reason))
                {
                    string text = reason.GetString() switch
                    {
                        "draft" => "存在未发送草稿，已保留原文",
                        "ambiguous" => "合作菜单或会话容器不唯一",
                        "page-changed" => "页面已离开原会话工作区",
                        _ => "合作工作区状态未知",
                    };
                    return (false, "NEEDS_SHOP_OPEN:" + text);
                }
                // Only a literal true counts as a click; a missing or other-typed clicked field
                // means no click.
                bool clicked = r.TryGetProperty("clicked", out JsonElement clickedEl) && clickedEl.ValueKind == JsonValueKind.True;
                // A click reported while clicking was disabled is contradictory and stops the
                // loop.
                if (clicked && !allowClick) throw new FormatException();
                if (!r.TryGetProperty("ready", out JsonElement ready)) throw new FormatException();
                // A reply that is ready but also reports a click is not accepted here; it fails
                // the ready=false check below and ends as an invalid reply.
                if (ready.ValueKind == JsonValueKind.True && !clicked) return (true, null);
                // Every non-final reply must carry ready=false and pending=true; any other shape
                // stops the loop as invalid.
                if (ready.ValueKind != JsonValueKind.False
                    || !r.TryGetProperty("pending", out JsonElement pending)
                    || pending.ValueKind != JsonValueKind.True)
                    throw new FormatException();
                // Disabled only after the reply has been checked, so the next poll just watches
                // for the click to take effect.
                if (clicked) allowClick = false;
            }
            catch { return (false, "CONNECTION_LOST:合作工作区响应未知，已停止重复点击"); }
            // Sleeps for the poll interval or the time left, whichever is shorter.
            int wait = (int)(timeoutMilliseconds - timer.ElapsedMilliseconds);
            if (wait > 0) await Task.Delay(Math.Min(pollMilliseconds, wait), ct);
        }
        // The timeout result names no click or navigation because the loop never repeats either.
        return (false, "NEEDS_SHOP_OPEN:等待合作会话工作区超时，未重复点击或导航");
    }

    /// <summary>
    /// Raised synchronously with Chinese progress text by the conversation wait in AlignRoomAsync
    /// and by the file-upload wait in VerifyFileSentAsync.
    /// </summary>
    public event Action<string>? Progress;

    /// <summary>确认左侧「商务」页签已激活；页签最多点击一次，有草稿时不动。成功返回 null。</summary>
    public async Task<string?> EnsureBusinessTabAsync(CancellationToken ct)
    {
        (bool ok, string? failReason) = await WaitCollaborationWorkspaceAsync((timeout, allowClick, token) => _cdp.EvaluateAsync("""
            (function(){
             function reply(v){return JSON.stringify(v);}
             if(location.origin!=='https://store.weixin.qq.com'||location.pathname!=='/shop/kf/collab/im')return reply({ready:false,reason:'page-changed'});
             function visible(e){for(var p=e;p;p=p.parentElement||(p.getRootNode&&p.getRootNode().host)){var s=getComputedStyle(p);if(s.display==='none'||s.visibility==='hidden')return false;}var b=e.getBoundingClientRect();return b.width>0&&b.height>0;}
             var roots=[document];for(var i=0;i<roots.length;i++)Array.from(roots[i].querySelectorAll('*')).forEach(function(e){if(e.shadowRoot)roots.push(e.shadowRoot);});
             function all(selector){return roots.flatMap(function(r){return Array.from(r.querySelectorAll(selector));});}
             if(all('textarea,[contenteditable=true]').some(function(e){return(e.value||e.innerText||'').trim().length>0;}))return reply({ready:false,reason:'draft'});
             var tabs=all('.session-tab').filter(visible);
             if(tabs.length>1)return reply({ready:false,reason:'ambiguous'});
             if(tabs.length===0)return reply({ready:false,pending:true});
             var items=Array.from(tabs[0].querySelectorAll('.tab-list-item')).filter(visible);
             var business=items.filter(function(e){return Array.from(e.querySelectorAll('.tab-title')).some(function(n){return n.textContent.trim()==='商务';});});
             if(business.length>1)return reply({ready:false,reason:'ambiguous'});
             if(business.length===0)return reply({ready:false,pending:true});
             var active=items.filter(function(e){return e.classList.contains('active');});
             if(active.length>1)return reply({ready:false,reason:'ambiguous'});
             if(active.length===1&&active[0]===business[0])return reply({ready:true});
             if(!__ALLOW_CLICK__)return reply({ready:false,pending:true});
             business[0].click();return reply({ready:false,pending:true,clicked:true});})();
            """.Replace("__ALLOW_CLICK__", allowClick ? "true" : "false"), timeout).WaitAsync(token), ct, 20000, 500);
        // Reuses the workspace wording by text replacement, changing only messages that contain
        // that exact phrase. For example, "CONNECTION_LOST:合作工作区响应未知…" becomes
        // "CONNECTION_LOST:商务会话页响应未知…". Success is reported as null.
        return ok ? null : failReason?.Replace("合作工作区", "商务会话页");
    }

    // ---------------- 会话到位：页面内选中 + 读回确认

    /// <summary>
    /// 让聊天窗口切到指定会话，并【确认已经切对】。
    /// 最容易写错的一处：切窗口之后一定要读回确认，不能导航完了就当成功，
    /// 否则会把前一个达人的消息发给后一个达人。
    /// </summary>
    /// <param name="expectNickname">期望对话的达人昵称，非空时会做昵称比对</param>
    public Task<(bool ok, string? failReason)> SwitchToRoomAsync(
        string roomId, string? expectNickname, CancellationToken ct,
        string? expectedTalentAppid = null)
        => AlignRoomAsync(roomId, expectNickname, expectedTalentAppid, ct);

    /// <summary>整页导航到会话页。
    /// 已排除 findersquare 列表页；成功条件是输入框可用且 URL 含目标房间。</summary>
    public async Task<string?> OpenRoomAsync(string roomId, CancellationToken ct)
    {
        // A blank room id would produce a URL with no room, so navigation is refused.
        if (string.IsNullOrWhiteSpace(roomId)) return "roomId 为空";
        // ★安全：这是页面内硬跳转，会把当前页整个替换掉。表格列表绑定在
        // CDP 目标上，一旦被丢弃，下一位达人的读取就会喂进一份失效的快照。
        // 当前页是达人广场列表时必须拒绝跳转。
        string? here = await _cdp.EvaluateAsync("(function(){return location.href;})()", 5000);
        // If the current URL cannot be read (null or a script error), the list-page guard is
        // skipped and navigation proceeds.
        if (here is not null && !here.StartsWith("JS异常:") && here.Contains("findersquare"))
            return "当前页是达人广场列表，已拒绝导航以保住列表页（这一位跳过，不影响后面的达人）";
        // NavigateAsync replaces the whole page; any exception is returned as text instead of
        // being thrown.
        try { await _cdp.NavigateAsync(string.Format(ImUrlFmt, roomId)); }
        catch (Exception e) { return "导航失败：" + e.Message; }

        // 读回确认：等页面稳定且当前会话出现了输入框
        for (int i = 0; i < 25; i++)
        {
            // Cancellation is reported as a reason string instead of an exception, matching this
            // method's string-or-null contract.
            if (ct.IsCancellationRequested) return "已取消";
            // A fixed 600 ms pause before each check. With 25 checks this gives at least 15 s
            // before giving up.
            try { await Task.Delay(600, ct); } catch (OperationCanceledException) { return "已取消"; }
            // The readiness check needs at least one editor (largest-area mode) and the URL to
            // contain "roomId=" plus the id, which is JSON-encoded before being pasted into the
            // script.
            string verify = "(function(){" + Prelude + @"
  var ok = __tas().length>0 && location.href.indexOf(" + JsonSerializer.Serialize("roomId=" + roomId) + @")>=0;
  return JSON.stringify({ready:ok, url:location.href.slice(0,90), ta:__tas().length});
})();";
            // Each readback has its own 6 s limit, on top of the 600 ms pause.
            string? raw = await _cdp.EvaluateAsync(verify, 6000);
            // A failed readback uses up one of the 25 attempts and is simply retried.
            if (raw is null || raw.StartsWith("JS异常:")) continue;
            try
            {
                using var doc = JsonDocument.Parse(raw);
                // GetBoolean throws on a non-boolean ready value; the catch treats that like any
                // unreadable reply and keeps waiting.
                if (doc.RootElement.TryGetProperty("ready", out var r) && r.GetBoolean())
                    return null; // 成功
            }
            catch { /* 没读回来，继续等 */ }
        }
        // Returned after all 25 checks fail; the wording reflects the minimum 25 × 600 ms of
        // pauses.
        return "15 秒内会话没就绪";
    }

    // ---------------- 读取联系方式（点"查看联系方式"再读弹层）

    /// <summary>复用当前会话托管页已有的查看联系方式入口。
    /// 本方法每一位达人最多点击一次；绝不导航、填字段、修改或发送。
    /// 读取期间会话连接一旦变化就停止。</summary>
    public Task<(string? wx, string? phone, string? content, string? failReason)> ReadContactAsync(
        CancellationToken ct = default, Action? onViewClicked = null,
        Action? onViewAttempted = null, Action? onViewNotClicked = null)
    {
        // Captured once. Every script evaluation during this read, including the final state
        // cleanup, is checked against this WebSocket URL.
        string? pinnedWs = _cdp.CurrentTarget?.WsUrl;
        // Wraps EvaluateAsync for the polling loop. When the connection is gone or switched, it
        // returns a synthetic {err:"NEEDS_SHOP_OPEN:…"} reply, which the loop treats as a final
        // error.
        async Task<string> evaluateCurrentAsync(string script, int timeout, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Checked before evaluating, so a script that might click is never sent to a different
            // page.
            if (!_cdp.IsConnected || string.IsNullOrWhiteSpace(pinnedWs) || _cdp.CurrentTarget?.WsUrl != pinnedWs)
                return """{"err":"NEEDS_SHOP_OPEN:联系方式原会话连接已变化"}""";
            // WaitAsync lets cancellation end the wait even if the evaluation itself does not
            // stop.
            string raw = await _cdp.EvaluateAsync(script, timeout).WaitAsync(token);
            // A target switch during evaluation makes the reply untrustworthy, so it is replaced
            // by an error.
            if (_cdp.CurrentTarget?.WsUrl != pinnedWs)
                return """{"err":"NEEDS_SHOP_OPEN:读取时会话连接发生变化"}""";
            return raw;
        }
        // The view-click callbacks are passed through unchanged; the polling core decides when
        // each fires.
        return ReadContactWithPollingAsync(evaluateCurrentAsync, onViewClicked, ct,
            onViewAttempted: onViewAttempted, onViewNotClicked: onViewNotClicked);
    }

    /// <summary>
    /// Polls ContactReadScript every 400 ms for up to 16 s. The first run stores the link, popover,
    /// panel and title in window[key] and never clicks. A readyToClick reply arms the next poll,
    /// which runs with __ALLOW_VIEW_CLICK__ true and clicks once. Later polls read visible values
    /// and the status notice from the saved panel. It returns the first value that looks like a
    /// phone, the first that looks like a WeChat ID, all values joined, or a failure reason.
    /// </summary>
    private static async Task<(string? wx, string? phone, string? content, string? failReason)>
        ReadContactWithPollingAsync(
            Func<string, int, CancellationToken, Task<string>> evaluate,
            Action? onViewClicked, CancellationToken ct,
            int timeoutMilliseconds = 16000, int pollMilliseconds = 400,
            Action? onViewAttempted = null, Action? onViewNotClicked = null)
    {
        // 查看入口只在得到 readyToClick 之后的下一轮才允许点击，且整个过程最多点一次。
        string contactReadKey = "__wxbd_contact_" + Guid.NewGuid().ToString("N");
        // The key is a fresh GUID per call, so this read never picks up page state from an earlier
        // read; the finally block deletes it.
        string loadScript = ContactReadScript.Replace("__READ_KEY__", contactReadKey);
        Stopwatch timer = Stopwatch.StartNew();
        // clicked records that the page actually clicked the view link; arm allows exactly the
        // next evaluation to click.
        bool clicked = false, arm = false;
        try
        {
            try
            {
                while (timer.ElapsedMilliseconds < timeoutMilliseconds)
                {
                    ct.ThrowIfCancellationRequested();
                    // Fired before the evaluation that may click, so a caller can record the
                    // attempt even if the reply is then lost.
                    if (arm) onViewAttempted?.Invoke();
                    // Per-call limit is the remaining time capped at 4000 ms and floored at 1 ms;
                    // the click permission is pasted in as a JavaScript literal.
                    string? raw = await evaluate(loadScript.Replace("__ALLOW_VIEW_CLICK__", arm ? "true" : "false"),
                        (int)Math.Max(1, Math.Min(4000, timeoutMilliseconds - timer.ElapsedMilliseconds)), ct);
                    // The page may already have clicked, so an unreadable reply ends the read
                    // instead of polling again.
                    if (raw is null || raw.StartsWith("JS异常:"))
                        return (null, null, null, "CONNECTION_LOST:查看联系方式回执未知，不重复点击");
                    using JsonDocument doc = JsonDocument.Parse(raw);
                    JsonElement r = doc.RootElement;
                    // Every reply must be an object that has pending=true or a non-blank err
                    // string. For example {values:[…],pending:true} passes, while {} or
                    // {pending:false} ends the read.
                    if (r.ValueKind != JsonValueKind.Object
                        || ((!r.TryGetProperty("pending", out JsonElement pending)
                                || pending.ValueKind != JsonValueKind.True)
                            && (!r.TryGetProperty("err", out JsonElement earlyErr)
                                || earlyErr.ValueKind != JsonValueKind.String
                                || string.IsNullOrWhiteSpace(earlyErr.GetString()))))
                        return (null, null, null, "CONNECTION_LOST:查看联系方式回执不完整，保留未确认查看占位");
                    // Only a literal true counts as the page having clicked the link.
                    if (r.TryGetProperty("clicked", out JsonElement clickedProp) && clickedProp.ValueKind == JsonValueKind.True)
                    {
                        // A second click, or a click on a poll that was not armed, breaks the
                        // one-click rule and stops the read.
                        if (clicked || !arm) return (null, null, null, "IDENTITY_UNCONFIRMED:查看动作重复或未授权，已停止");
                        clicked = true; onViewClicked?.Invoke();
                    }
                    else if (arm && r.TryGetProperty("clicked", out JsonElement clickValue)
                             && clickValue.ValueKind == JsonValueKind.False)
                    {
                        // An armed poll that explicitly reports no click tells the caller the
                        // attempted view did not happen.
                        onViewNotClicked?.Invoke();
                    }
                    // Recomputed on every poll, so arming lasts one evaluation. Example: poll 1
                    // replies readyToClick, so arm is true; poll 2 clicks, so clicked is true and
                    // arm stays false for good.
                    arm = clicked is false && r.TryGetProperty("readyToClick", out JsonElement readyProp) && readyProp.ValueKind == JsonValueKind.True;
                    // An error from the script or the connection wrapper is returned as the
                    // failure reason verbatim.
                    if (r.TryGetProperty("err", out JsonElement err))
                        return (null, null, null, err.GetString());
                    // The script blanks notices longer than 240 characters. A notice that
                    // ExplicitContactQuota recognises ends the read as QUOTA_EXHAUSTED for contact
                    // viewing.
                    if (r.TryGetProperty("notice", out JsonElement notice)
                        && notice.ValueKind == JsonValueKind.String
                        && ContactSessionResponse.ExplicitContactQuota(notice.GetString()))
                        return (null, null, null, "QUOTA_EXHAUSTED:CONTACT_VIEW:今天查看达人联系方式次数已达上限，切换下一店");
                    if (r.TryGetProperty("values", out JsonElement valuesEl) &&
                        valuesEl.ValueKind == JsonValueKind.Array)
                    {
                        // Only string entries are kept, trimmed; the script has already dropped
                        // empty and hidden values.
                        string[] values = valuesEl.EnumerateArray()
                            .Where(v => v.ValueKind == JsonValueKind.String)
                            .Select(v => v.GetString()!.Trim()).ToArray();
                        // A mainland mobile number pattern: 11 digits, starting with 1 and then
                        // 3–9, for example 13812345678.
                        string? phoneValue = values.FirstOrDefault(v => Regex.IsMatch(v, @"^1[3-9]\d{9}$"));
                        // A WeChat-ID-like value: a letter followed by 4–30 letters, digits,
                        // underscores or hyphens, so 5–31 characters in total, for example
                        // abc_12345.
                        string? wxish = values.FirstOrDefault(v => Regex.IsMatch(v, @"^[A-Za-z][A-Za-z0-9_-]{4,30}$"));
                        // If neither pattern matches, polling continues, because the popover may
                        // still be filling in.
                        if (phoneValue is not null || wxish is not null)
                            return (wxish, phoneValue, string.Join(" | ", values), null);
                    }
                    // Stops at the deadline instead of sleeping past it.
                    int pollWait = (int)(timeoutMilliseconds - timer.ElapsedMilliseconds);
                    if (pollWait <= 0) break;
                    await Task.Delay(Math.Min(pollMilliseconds, pollWait), ct);
                }
                // The timeout reason says whether a view was already used, so callers do not view
                // the same talent again.
                string timeoutReason = clicked
                    ? "已查看联系方式但未取得可用值，本位不重复查看"
                    : "会话页联系方式入口或内容未就绪，未重复查看";
                return (null, null, null, timeoutReason);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return (null, null, null, "CONNECTION_LOST:联系方式回执无法解析，本位不重复查看"); }
        }
        finally
        {
            // Runs on every exit, including cancellation, because the page-side state object would
            // otherwise stay on window.
            try
            {
                // Uses its own 2 s token because ct may already be cancelled at this point.
                using var cleanupTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                // Goes through the same evaluate delegate, so cleanup only reaches the page if the
                // pinned connection is still current.
                await evaluate($"delete window['{contactReadKey}'];", 1000, cleanupTimeout.Token);
            }
            catch { /* 只丢弃页面上的临时状态，不影响本次结果。 */ }
        }
    }

    // ---------------- 写入 + 发送 + 校验

    /// <summary>读当前会话输入框里是否已有草稿（多个可见输入框时取面积最大的那个）。</summary>
    public async Task<(bool draft, string? failReason)> HasDraftAsync()
    {
        // Uses __tas in largest-area mode, so with several sized editors only the biggest is
        // checked for a draft.
        const string js = "(function(){" + Prelude +
@"
  var tas=__tas();
  if(tas.length===0) return JSON.stringify({err:'找不到可用的输入框（会话可能还没打开）'});
  var v=(tas[0].value||'').trim();
  return JSON.stringify({draft:v.length>0, len:v.length});
})();";
        // An 8 s limit. A null or a script-error string is returned as the failure reason, with
        // draft reported as false.
        string? raw = await _cdp.EvaluateAsync(js, 8000);
        if (raw is null || raw.StartsWith("JS异常:"))
            return (false, raw ?? "执行失败");
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var r = doc.RootElement;
            // The err reply means no editor was found; it is reported as a failure, not as "no
            // draft".
            if (r.TryGetProperty("err", out var e)) return (false, e.GetString());
            // A missing draft field counts as no draft.
            return (r.TryGetProperty("draft", out var d) && d.GetBoolean(), null);
        }
        catch (Exception e) { return (false, "解析失败：" + e.Message); }
    }

    /// <summary>
    /// 写入文字 → Enter 发送 → 读回确认。
    /// 两条原则写在最前面，最容易写错：
    ///   1. 写入后必须回读确认输入框里确有内容，否则绝不发送。
    ///   2. 发送靠 keydown Enter，且必须派发在【这个输入框自己身上】。
    /// </summary>
    public async Task<(bool ok, string? failReason)> TypeAndSendAsync(
        string text, bool dryRun, string roomId = "", CancellationToken ct = default,
        Func<bool>? beforeDispatch = null)
    {
        // Blank text is refused before touching the page.
        if (string.IsNullOrWhiteSpace(text)) return (false, "内容为空");
        // Cancellation is checked before the attempt id and target are captured and any script
        // runs.
        ct.ThrowIfCancellationRequested();
        // Per-call id stored on the textarea by the write script. Later scripts act only if the
        // same id is still on the same element, which shows the editor was not replaced between
        // steps.
        string attempt = Guid.NewGuid().ToString("N");
        // The page identity at entry. The Enter is dispatched only while this target is still
        // current, and the mark is cleared only on it.
        string? target = _cdp.CurrentTarget?.WsUrl;
        // The finally block runs whether the core succeeded, failed or threw.
        try { return await TypeAndSendCoreAsync(text, dryRun, roomId, ct, beforeDispatch, attempt, target); }
        finally
        {
            // 清掉本次写入时挂在输入框上的标记，只在原会话连接仍在时做。
            if (_cdp.IsConnected && target is not null && _cdp.CurrentTarget?.WsUrl == target)
            {
                // Removes the mark only from textareas carrying this attempt's id, so a mark from
                // a concurrent attempt is left alone.
                string clearMark = "(function(){var id=" + JsonSerializer.Serialize(attempt) + ";\n" +
                    "Array.from(document.querySelectorAll('textarea.text-area')).forEach(function(ta){\n" +
                    " var mark=ta.__wxshopBdTextSendAttempt;if(mark&&mark.id===id)delete ta.__wxshopBdTextSendAttempt;\n" +
                    "});return JSON.stringify({textAttemptCleared:true});})();";
                // Cleanup failures are ignored; they do not change the send result already
                // decided.
                try { await _cdp.EvaluateAsync(clearMark, 2000); } catch { }
            }
        }
    }

    /// <summary>
    /// Three steps that must stay in order. First, write the whole text into the single empty
    /// editor and tag it with the attempt id and chat title. Second, register the receipt watch and
    /// network capture, pass the final checks and the beforeDispatch gate, then fire Enter on that
    /// editor. Third, wait for the platform receipt. A dry run stops after step one and clears the
    /// editor again.
    /// </summary>
    private async Task<(bool ok, string? failReason)> TypeAndSendCoreAsync(
        string text, bool dryRun, string roomId, CancellationToken ct,
        Func<bool>? beforeDispatch, string attempt, string? target)
    {
        // 把文字塞进当前会话的输入框，派一个 Enter 键盘事件发送。
        // ★ 关键一：派发必须落在【这个输入框自己身上】。
        //   派在 document 上时输入框根本收不到 Enter、Vue 也没反应 → 输入框一直有字，
        //   实际一条都没发。
        // ★ 关键二：推进只认平台 user_get_room_msg 响应里读回的这条消息，
        //   输入框清空不能当作已发送的证据。
        // ★ 关键三：写入前先确认输入框是空的。输入框里本来就有字的话，
        //   setValue 是把新文字【拼到后面】而不是替换，会发出拼接物。

        // Step 1：聚焦输入框，整段替换写入，回读整段真实内容。
        string write = "(function(){" + Prelude +
$@"
  var tas=__tas(true);
  if(tas.length===0) return JSON.stringify({{err:'找不到可用的输入框'}});
  if(tas.length!==1) return JSON.stringify({{err:'当前会话输入框不唯一，未写入'}});
  var ta=tas[0];
  if(ta.disabled||ta.readOnly) return JSON.stringify({{err:'输入框不可编辑'}});
  if((ta.value||'').trim().length>0) return JSON.stringify({{err:'输入框有草稿，已中止'}});
  var titles=Array.from(document.querySelectorAll('.chat-title')).filter(__vis);
  if(titles.length!==1||!__t(titles[0])) return JSON.stringify({{err:'会话标题未确认，未写入'}});
  var title=__t(titles[0]);
  var want={JsonSerializer.Serialize(text)};
  try{{ ta.focus(); }}catch(_){{}}
  __setVal(ta, want);
  Object.defineProperty(ta,'__wxshopBdTextSendAttempt',{{value:{{id:{JsonSerializer.Serialize(attempt)},title:title}},configurable:true}});
  return JSON.stringify({{written:true,got:ta.value,title:title}});
}})();";
        // The write script refuses unless there is exactly one sized editor that is enabled,
        // writable and empty, and exactly one visible non-blank chat title. It then sets the value
        // and defines the attempt mark as a configurable, non-enumerable property.
        string? raw = await _cdp.EvaluateAsync(write, 10000);
        // Before anything is written a failure is harmless, so the raw error is returned directly.
        if (raw is null || raw.StartsWith("JS异常:")) return (false, raw ?? "写入失败");
        // The exact text read back after writing and the chat title seen at write time; both bind
        // the later steps to this editor and conversation.
        string submittedText, submittedTitle;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var r = doc.RootElement;
            if (r.TryGetProperty("err", out var e)) return (false, e.GetString());
            // The reply must say written=true and include a string got and a non-blank title;
            // otherwise nothing is sent.
            if (!r.TryGetProperty("written", out var written) || written.ValueKind != JsonValueKind.True ||
                !r.TryGetProperty("got", out var got) || got.ValueKind != JsonValueKind.String ||
                !r.TryGetProperty("title", out var titleEl) || titleEl.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(titleEl.GetString()))
                return (false, "写入回执不明确，未发送");
            // The receipt matcher compares against this read-back text, not the requested text.
            submittedText = got.GetString() ?? "";
            // The press script later requires the visible title to equal this value and the mark's
            // stored title.
            submittedTitle = titleEl.GetString()!;
            // ★ 回读必须拿【整段文字】，绝不能截断！前若干字相同、仅差一个字的两段文字
            //   在截断比对下会被当成同一条。发出后用这份整段回读去匹配平台响应里的原文。
            if (string.IsNullOrWhiteSpace(submittedText)) return (false, "写入后输入框为空，未发送");
        }
        catch (Exception e) { return (false, "解析失败：" + e.Message); }
        // 演练：写入成功后把输入框清空，不发送。
        if (dryRun)
        {
            // Clears the dry-run text only if the single editor still carries this attempt's mark
            // and the single visible title matches the one stored in the mark.
            string clear = "(function(){" + Prelude + @"
  var tas=__tas(true); if(tas.length!==1) return JSON.stringify({err:'可用的输入框不唯一，未清空'});
  var mark=tas[0].__wxshopBdTextSendAttempt;
  var titles=Array.from(document.querySelectorAll('.chat-title')).filter(__vis);
  if(!mark||mark.id!==" + JsonSerializer.Serialize(attempt) + @"||titles.length!==1||__t(titles[0])!==mark.title)
    return JSON.stringify({err:'会话或输入框已切换，未清空'});
  __setVal(tas[0], '');
  return JSON.stringify({cleared:(tas[0].value||'')===''});
})();";
            // Any failure to clear is reported, because the written text would otherwise stay in
            // the editor as a draft.
            string? dryCleanup = await _cdp.EvaluateAsync(clear, 8000);
            // The returned reason includes the raw result, which may be null.
            if (dryCleanup is null || dryCleanup.StartsWith("JS异常:"))
                return (false, "演练清空失败：" + dryCleanup);
            try
            {
                using var doc = JsonDocument.Parse(dryCleanup);
                if (doc.RootElement.TryGetProperty("err", out var e)) return (false, e.GetString());
                // A dry run succeeds only when the editor reads back as empty after clearing.
                return doc.RootElement.TryGetProperty("cleared", out var cleared) &&
                    cleared.ValueKind == JsonValueKind.True ? (true, null) : (false, "演练清空回执不明确");
            }
            catch { return (false, "演练清空回执无法解析"); }
        }

        // Step 2：派发 Enter。
        long sentAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // 只匹配这条消息自己的正文；监听在发送之前注册，避免漏掉回执。
        using var textReceipt = new SentReceiptWatch(_cdp,
            body => SentMessageMatcher.Find(body, submittedText, roomId, sentAtMs));
        // Response capture is enabled after the watch is subscribed and before the Enter, so a
        // fast response is not missed.
        await _cdp.EnableNetworkAsync();
        // Rechecks, right before dispatch, that there is one editable editor, that it still has
        // this attempt's mark, that the visible title matches both the written title and the mark,
        // and that it is not empty. It then fires keydown, keypress and keyup for Enter on the
        // textarea itself. keyCode and which are redefined to 13 when the event constructor did
        // not set them.
        string press = "(function(){" + Prelude + @"
  var tas=__tas(true); if(tas.length!==1) return JSON.stringify({err:'可用的输入框不唯一，未发送'});
  var ta=tas[0];
  if(ta.disabled||ta.readOnly) return JSON.stringify({err:'输入框不可编辑，未发送'});
  var mark=ta.__wxshopBdTextSendAttempt;
  var titles=Array.from(document.querySelectorAll('.chat-title')).filter(__vis);
  if(!mark||mark.id!==" + JsonSerializer.Serialize(attempt) + @"||titles.length!==1
     ||__t(titles[0])!==" + JsonSerializer.Serialize(submittedTitle) + @"||mark.title!==__t(titles[0]))
    return JSON.stringify({err:'会话或输入框已切换，未发送'});
  if((ta.value||'').trim()==='') return JSON.stringify({err:'输入框已空，放弃发送'});
  try{ ta.focus(); }catch(_){}
  function ev(type){
    var e;
    try{ e=new KeyboardEvent(type,{key:'Enter',code:'Enter',keyCode:13,which:13,bubbles:true,cancelable:true,shiftKey:false}); }
    catch(_){ e=document.createEvent('Event'); e.initEvent(type,true,true); e.key='Enter'; e.keyCode=13; }
    try{ if(e.keyCode!==13) Object.defineProperty(e,'keyCode',{get:function(){return 13;}}); }catch(_){}
    try{ if(e.which!==13) Object.defineProperty(e,'which',{get:function(){return 13;}}); }catch(_){}
    ta.dispatchEvent(e);
  }
  ev('keydown'); ev('keypress'); ev('keyup');
  return JSON.stringify({fired:true});
})();";
        // 派发前最后一次检查全局动作预算。若预算已耗尽，绝不按 Enter、绝不清空草稿，
        // 以免在熔断后留下隐式发送状态。
        ct.ThrowIfCancellationRequested();
        // Sending into a different target than the one the text was written on is refused; nothing
        // has been dispatched yet.
        if (target is null || _cdp.CurrentTarget?.WsUrl != target)
            return (false, "CONNECTION_LOST:发送前会话页面已切换，未发送");
        // Final permission check. When it returns false, no Enter is fired and the written text
        // stays in the editor.
        if (beforeDispatch is not null && !beforeDispatch())
            return (false, "UNKNOWN:未取得步骤发送权，已阻止重复发送");
        // From here on the Enter may have been fired, so every failure below that is not a
        // script-side refusal is reported as UNKNOWN.
        string? pressRaw = await _cdp.EvaluateAsync(press, 10000);
        // An unreadable reply means the keys may have been dispatched, so the result is UNKNOWN to
        // prevent a resend.
        if (pressRaw is null || pressRaw.StartsWith("JS异常:"))
            return (false, "UNKNOWN:按 Enter 后无法确认：" + pressRaw);
        try
        {
            using var doc = JsonDocument.Parse(pressRaw);
            // err replies come only from the checks that run before any key event, so they mean
            // nothing was sent.
            if (doc.RootElement.TryGetProperty("err", out var e)) return (false, e.GetString());
            // Without fired=true it is unknown whether the keys were dispatched.
            if (!doc.RootElement.TryGetProperty("fired", out var fired) ||
                fired.ValueKind != JsonValueKind.True)
                return (false, "UNKNOWN:发送操作回执不明确，已停止自动重发");
        }
        catch
        { return (false, "UNKNOWN:发送操作回执无法解析，已停止自动重发"); }

        // Step 3：读回确认
        return await VerifySentAsync(roomId, ct, textReceipt.Completion);
    }

    /// <summary>文字消息：靠平台那条 user_get_room_msg 的响应判定送达。
    ///
    /// 这是已知代价：当前连接正好不在被解析的 WebView 页面时，CDP
    /// 收不到响应。不靠它就只能看输入框清空，而
    /// 清空只证明"输入框空了"，不证明"平台收下了"。宁可给出一个
    /// "请人工确认"，也不编造一个成功。</summary>
    private async Task<(bool ok, string? failReason)> VerifySentAsync(
        string roomId, CancellationToken ct, Task<(bool success, bool failed, string note)> receipt)
    {
        // Any exception during verification becomes an UNKNOWN result instead of escaping, since
        // the message may already be out.
        try
        {
            // Waits up to 6 s for the matched room-message response.
            Task first = await Task.WhenAny(receipt, Task.Delay(6000, ct));
            // If the receipt has not arrived, the room's own list row is clicked to make the page
            // fetch messages, followed by up to 12 s more, so the total wait is about 18 s.
            if (!ReferenceEquals(first, receipt))
            {
                // A cancelled delay can be the first task to finish; throwing here sends it to the
                // UNKNOWN cancellation result.
                ct.ThrowIfCancellationRequested();
                await PokeRefreshAsync(roomId);
                first = await Task.WhenAny(receipt, Task.Delay(12000, ct));
            }
            // Also covers cancellation during the second wait.
            ct.ThrowIfCancellationRequested();
            // Only a receipt that actually completed is read; a delay winning means no platform
            // answer.
            if (ReferenceEquals(first, receipt))
            {
                var (success, failed, note) = await receipt;
                // The platform listed the message and did not flag it as failed.
                if (success && !failed) return (true, null);
                // The message was found but flagged as failed; the note from the matcher is
                // appended.
                if (success && failed) return (false, "发送未成功：" + note);
            }
            // 没拿到平台确认：只看输入框是否已清空，用来给出更具体的人工确认提示。
            const string check = "(function(){" + Prelude + @"
  var tas=__tas(); if(tas.length===0) return JSON.stringify({empty:false,noTa:true});
  return JSON.stringify({empty:(tas[0].value||'').trim()===''});
})();";
            // Only used to choose the wording of the UNKNOWN message; an empty editor is never
            // treated as proof of delivery.
            string? checkRaw = await _cdp.EvaluateAsync(check, 6000);
            // Stays false when the check fails, there is no editor, or the reply cannot be parsed.
            bool inputCleared = false;
            if (checkRaw is not null && !checkRaw.StartsWith("JS异常:"))
            {
                try
                {
                    using var doc = JsonDocument.Parse(checkRaw);
                    // Looks at the largest editor; a reply with noTa leaves this false.
                    inputCleared = doc.RootElement.TryGetProperty("empty", out var empty) && empty.GetBoolean();
                }
                catch { }
            }
            // Both outcomes are failures with the UNKNOWN prefix, so the caller stops later steps
            // instead of resending.
            return (false, inputCleared
                ? "UNKNOWN:输入框已清空（很可能已发出），但没拿到平台的送达确认，已中止后续以免重复发送。请到会话里人工确认。"
                : "UNKNOWN:既没拿到平台确认、输入框也没清空，已中止。请到会话里人工确认。");
        }
        catch (OperationCanceledException) { return (false, "UNKNOWN:发送后核验被取消，不能确认是否已送达"); }
        catch (Exception e) { return (false, "UNKNOWN:发后校验异常：" + e.Message); }
    }

    // ---------------- 发送文件

    /// <summary>发送文件：按扩展名挑出当前会话的文件输入框（图片/视频用 collab-file1，
    /// 其它用 collab-file2），写入路径后只点确认弹窗里的「发送」，
    /// 再等平台会话消息接口读回这个文件名才算送达。
    /// 注意：不能用 :nth-of-type(N)（按标签类型序号，不是出现顺序）。
    /// </summary>
    public async Task<(bool ok, string? failReason)> SendFileAsync(
        string path, bool dryRun, string roomId, CancellationToken ct,
        Func<bool>? beforeDispatch = null)
    {
        // Cancellation is checked before any file or page work.
        ct.ThrowIfCancellationRequested();
        // A blank path is refused before the file system is touched.
        if (string.IsNullOrWhiteSpace(path)) return (false, "没有指定文件");
        // The file must exist on this machine, because its full path is handed to the page's file
        // input.
        if (!File.Exists(path)) return (false, "文件不存在：" + path);
        // Length and Name are read from this FileInfo for the upload-time budget and the receipt
        // keyword.
        var fi = new FileInfo(path);
        // Zero-byte files are refused before anything is put on the page.
        if (fi.Length == 0) return (false, "文件是空的，不发");
        // Lowercased so the extension checks below ignore case.
        string ext = fi.Extension.ToLowerInvariant();

        // Image and video extensions share one input and everything else uses the other. Example:
        // "a.PNG" becomes ".png", an image, so it goes to collab-file1, while ".pdf" goes to
        // collab-file2.
        bool isImage = ext is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".gif";
        // Video extensions recognised for the media input.
        bool isVideo = ext is ".mp4" or ".mov" or ".avi" or ".wmv" or ".mkv";
        // An id prefix, matched with indexOf(...)===0 in the page scripts.
        string wantId = isImage || isVideo ? "collab-file1" : "collab-file2";

        // id 前缀匹配 + 必须可见。id 前缀走 JSON 编码后再交给页面挑选。
        string findJs = "(function(){\n" +
            "  var want=" + JsonSerializer.Serialize(wantId) + ";\n" +
            "  var all=[].slice.call(document.querySelectorAll('input[type=file]'));\n" +
            "  var cands=all.filter(function(e){ return (e.id||'').indexOf(want)===0; });\n" +
            "  /* 可见 = 自身或祖先没有被 display:none 掉。file input 自身通常是隐藏的（靠图标触发），\n" +
            "     所以不能看它自己的尺寸，要看它挂靠的 .chat_icon 父级是否真的在布局里。 */\n" +
            "  var vis=cands.filter(function(e){\n" +
            "    var host=e.parentElement||e;\n" +
            "    try{ var b=host.getBoundingClientRect(); return b.width>0 && b.height>0 && host.offsetParent!==null; }\n" +
            "    catch(_){ return false; }\n" +
            "  });\n" +
            "  if(vis.length>0) return vis[0];\n" +
            "  return null;\n" +
            "})();";

        // dryRun 只定位、不写入。
        if (dryRun)
        {
            // Runs the same input search as findJs but only reports counts and the chosen id,
            // without returning the element or setting any file.
            string findOnly = "(function(){\n" +
                "  var want=" + JsonSerializer.Serialize(wantId) + ";\n" +
                "  var all=[].slice.call(document.querySelectorAll('input[type=file]'));\n" +
                "  var cands=all.filter(function(e){ return (e.id||'').indexOf(want)===0; });\n" +
                "  var vis=cands.filter(function(e){\n" +
                "    var host=e.parentElement||e;\n" +
                "    try{ var b=host.getBoundingClientRect(); return b.width>0 && b.height>0 && host.offsetParent!==null; }\n" +
                "    catch(_){ return false; }\n" +
                "  });\n" +
                "  return JSON.stringify({总数:all.length, 同类:cands.length, 可见:vis.length, 选中id:(vis[0]&&vis[0].id)||null});\n" +
                "})();";
            // An 8 s limit; a null or script-error reply fails the dry run.
            string? raw = await _cdp.EvaluateAsync(findOnly, 8000);
            // The raw reply is included in the reason and may be null.
            if (raw is null || raw.StartsWith("JS异常:"))
                return (false, "演练定位失败：" + raw);
            try
            {
                using var doc = JsonDocument.Parse(raw);
                // A missing 可见 field counts as zero visible inputs.
                int visible = doc.RootElement.TryGetProperty("可见", out var v) ? v.GetInt32() : 0;
                return visible == 0 ? (false, "演练：会话页上没找到可用的文件输入框（会话可能没打开）")
                                    : (true, null);
            }
            catch (Exception e) { return (false, "演练解析失败：" + e.Message); }
        }

        // 只匹配本文件自己的名字。
        long sentAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Subscribed before the file is set so the receipt cannot be missed. It matches the file
        // name as a keyword in the room's messages after sentAtMs.
        using var fileReceipt = new SentReceiptWatch(_cdp,
            body => SentMessageMatcher.FindByKeyword(body, fi.Name, roomId, sentAtMs));
        // Response capture is turned on before the file is handed to the page.
        await _cdp.EnableNetworkAsync();
        // Last cancellation point before the page is changed.
        ct.ThrowIfCancellationRequested();
        // Permission gate. When it returns false, no file is set and no dialog is clicked.
        if (beforeDispatch is not null && !beforeDispatch())
            return (false, "UNKNOWN:未取得步骤发送权，已阻止重复发送");
        (bool fileSet, string? fileSetErr) = await _cdp.SetFileInputAsync(findJs, [fi.FullName], 20000);
        // The file was not set, so no dialog can be open and nothing was sent.
        if (!fileSet) return (false, fileSetErr);
        // ↑ 设文件后，业务控件弹出确认框（.file-upload-dialog），里面有 取消 / 发送 两个按钮。
        //   设完文件后稍等 Vue 重渲确认弹窗，再点 .file-upload-dialog 里的「发送」。
        // ★不能点错按钮！点「取消」= 不发送。
        //   现在：① 多次轮询等弹窗 ② 只按文字识别按钮，绝不按位置猜 ③ 点不到发送就绝不当成功。
        (bool dialogClicked, string? dialogLabel) = (false, "没等到确认弹窗");
        // Up to 6 tries: a 1200 ms pause first, then 800 ms each. Each
        // ConfirmUploadDialogIfAnyAsync call adds its own 1 s pause. The loop stops as soon as the
        // send button is clicked.
        for (int t = 0; t < 6 && !dialogClicked; t++)
        {
            await Task.Delay(t == 0 ? 1200 : 800, ct);
            (dialogClicked, dialogLabel) = await ConfirmUploadDialogIfAnyAsync(ct);
            // An UNKNOWN label means the button may have been clicked, so trying again could send
            // twice.
            if (dialogLabel?.StartsWith("UNKNOWN:", StringComparison.Ordinal) == true)
                return (false, dialogLabel);
        }
        // Only the no-dialog and no-button outcomes reach here, so the file may still be waiting
        // in the dialog.
        if (!dialogClicked)
            return (false, "文件已选中但没能点到「发送」按钮（" + dialogLabel +
                          "）。文件可能还停在确认弹窗里，请到客户端手动点发送。");

        // 点了发送不算成功：要等"这一个"文件的回执确认为止。
        return await VerifyFileSentAsync(fi, roomId, ct, fileReceipt.Completion);
    }

    /// <summary>确认弹窗的「发送」按钮。
    /// 绝不按位置猜，只认文字。任何情形下「找不到确认按钮」都返回 false，
    /// 而不是静默通过。</summary>
    private async Task<(bool clicked, string? label)> ConfirmUploadDialogIfAnyAsync(CancellationToken ct)
    {
        // Cancellation is checked before the dialog script runs.
        ct.ThrowIfCancellationRequested();
        // Uses the first visible .file-upload-dialog. It skips any button whose text contains 取消,
        // then clicks the first button whose text starts with 发送 or equals 确定 or 确认. If no such
        // button exists, it reports the visible button texts instead of clicking.
        const string js = @"(function(){
  function t(e){return (e.textContent||'').trim();}
  /* 不看 offsetParent：弹窗是 fixed 定位，offsetParent 恒为 null */
  function vis(e){try{var b=e.getBoundingClientRect();return b.width>0&&b.height>0;}catch(_){return false;}}
  var dlg=[].slice.call(document.querySelectorAll('.file-upload-dialog')).filter(vis)[0];
  if(!dlg) return JSON.stringify({r:'no-dialog'});
  var btns=[].slice.call(dlg.querySelectorAll('button')).filter(vis);
  var ok=null;
  for(var i=0;i<btns.length;i++){
    var x=t(btns[i]);
    if(x.indexOf('取消')>=0) continue;                 /* 绝不点取消 */
    if(x.indexOf('发送')===0 || x==='确定' || x==='确认'){ ok=btns[i]; break; }
  }
  if(!ok) return JSON.stringify({r:'no-confirm-button', 按钮:btns.map(t)});
  var label=t(ok);
  ok.click();
  return JSON.stringify({r:'confirmed', 点了:label});
})();";
        // Stays null if evaluation throws, which is then reported as UNKNOWN because the click may
        // have run.
        string? res = null;
        try
        {
            // An 8 s limit; exceptions are swallowed and leave res as null.
            res = await _cdp.EvaluateAsync(js, 8000);
        }
        catch { }
        // Always pauses 1 s so a clicked dialog can close; cancellation during this pause is
        // ignored.
        try { await Task.Delay(1000, ct); } catch (OperationCanceledException) { }
        // Without a readable reply the button may or may not have been clicked, so the result must
        // not be retried automatically.
        if (res is null || res.StartsWith("JS异常:"))
            return (false, "UNKNOWN:确认按钮可能已点击，不能自动重试：" + res);
        try
        {
            using var doc = JsonDocument.Parse(res);
            // A missing r field becomes the empty string and falls through to the no-button
            // message.
            string r = doc.RootElement.TryGetProperty("r", out var rr) ? rr.GetString() ?? "" : "";
            // Success means only that the button was clicked; delivery is still checked by
            // VerifyFileSentAsync.
            if (r == "confirmed") return (true, null);
            // Not UNKNOWN, so SendFileAsync polls again for the dialog.
            if (r == "no-dialog") return (false, "没有出现文件确认弹窗");
            // Also not UNKNOWN; the loop keeps polling and the last reply is kept for the final
            // message.
            return (false, "出现了确认弹窗但没找到发送按钮：" + res);
        }
        catch { return (false, "UNKNOWN:确认弹窗返回解析失败，不能自动重试：" + res); }
    }

    /// <summary>文件发送确认：等平台会话消息接口读回"这一个文件"。
    /// 大文件不设固定限时：准备 30 秒 + 每 MB 6 秒，上限 15 分钟。
    /// 超时返回不确定结果，后续步骤不会继续推进。</summary>
    private async Task<(bool ok, string? failReason)> VerifyFileSentAsync(
        FileInfo fi, string roomId, CancellationToken ct,
        Task<(bool success, bool failed, string note)> receipt)
    {
        // Any unexpected exception becomes an UNKNOWN result, since the file may already be
        // uploading.
        try
        {
            // Size in MiB, used both for the budget and in progress text.
            double mb = fi.Length / 1.0 / 1024 / 1024;
            // Budget is 30 s plus 6 s per MiB, kept between 30 s and 15 min. A 10 MiB file gets
            // 30000 + 60000 = 90000 ms; a 200 MiB file would get 1230000 ms and is capped at
            // 900000.
            int budgetMs = (int)Math.Clamp(30000 + mb * 6000, 30000, 900000);
            // Progress text shows the size to one decimal place and the budget in whole seconds.
            Progress?.Invoke($"文件 {mb:F1}MB 上传中，最多等 {budgetMs / 1000} 秒…");
            // Measures the upload wait separately from the dialog handling that came before.
            var sw = Stopwatch.StartNew();

            // Loops in slices until the receipt arrives or the budget runs out.
            while (sw.ElapsedMilliseconds < budgetMs)
            {
                if (ct.IsCancellationRequested) return (false, "UNKNOWN:文件发送后核验被取消");
                // Each slice is at most 15 s and never past the budget. With 20 s left, the next
                // slice is 15 s, then 5 s.
                int waitMs = Math.Min(15000, budgetMs - (int)sw.ElapsedMilliseconds);
                // Whichever finishes first, the receipt or the slice delay, decides this round.
                Task first = await Task.WhenAny(receipt, Task.Delay(waitMs, ct));
                if (ReferenceEquals(first, receipt))
                {
                    // The receipt task has finished, so awaiting it returns at once.
                    var (success, failed, note) = await receipt;
                    // The platform listed a message naming this file and did not flag it as
                    // failed.
                    if (success && !failed) return (true, null);
                    // The file's message was found but flagged as failed.
                    if (success && failed) return (false, "文件发送未成功：" + note);
                    // Leaves the loop and returns the UNKNOWN timeout message.
                    break;
                }
                // A cancelled delay finishes the WhenAny in the canceled state; it is reported as
                // UNKNOWN, not thrown.
                if (first.IsCanceled || ct.IsCancellationRequested)
                    return (false, "UNKNOWN:文件发送后核验被取消");

                // Whole seconds waited so far, for the progress message.
                long sec = sw.ElapsedMilliseconds / 1000;
                Progress?.Invoke($"文件 {mb:F1}MB 上传中…已等 {sec} 秒");
                // 每轮没等到就点一下本会话自己的列表行，促使页面拉取新消息。
                await PokeRefreshAsync(roomId);
            }
            // Reports UNKNOWN with the file name, size and budget, so later steps stop instead of
            // sending the file again.
            return (false, $"UNKNOWN:文件「{fi.Name}」({mb:F1}MB) 已提交并点了发送，但 {budgetMs / 1000} 秒内没拿到平台的送达确认，" +
                          "已中止后续以免重复发送。大文件上传很慢，请到会话里人工确认是否已送达。");
        }
        catch (OperationCanceledException) { return (false, "UNKNOWN:文件发送后核验被取消"); }
        catch (Exception e) { return (false, "UNKNOWN:文件发后校验异常：" + e.Message); }
    }

    /// <summary>只点【这个会话】自己的列表行，让页面重新拉取消息。
    /// roomId 绝不得缺省：这是页面内的真实点击，点错行就会切走别人的会话。</summary>
    private async Task PokeRefreshAsync(string roomId)
    {
        // Without a room id there is no row to target, so nothing is clicked.
        if (string.IsNullOrWhiteSpace(roomId)) return;
        // Collects every element, descending into open shadow roots, and compares each
        // data-room-id attribute with the JSON-encoded id as a plain string. It clicks the first
        // match only; with no match it clicks nothing.
        string js = "(function(){\n" +
            "  var ROOM=" + JsonSerializer.Serialize(roomId) + ";\n" +
            // 不能用 CSS 属性选择器 [data-room-id="ROOM"]：不把外部值拼进选择器解析。
            // 这里对每个元素自己读属性再比字符串，从根上避开注入。
            "  function all(){var a=[];function w(r){var els=r.querySelectorAll('*');for(var i=0;i<els.length;i++){a.push(els[i]);if(els[i].shadowRoot)w(els[i].shadowRoot);}}try{w(document);}catch(_){}return a;}\n" +
            "  try{\n" +
            "    var hit=all().filter(function(e){\n" +
            "      try{ return e.getAttribute && e.getAttribute('data-room-id')===ROOM; }catch(_){ return false; }\n" +
            "    })[0];\n" +
            "    if(!hit) return 'no-match';           /* 找不到本房间 → 绝不点别的，直接放弃 */\n" +
            "    hit.click();\n" +
            "    return 'poked';\n" +
            "  }catch(e){ return 'err:'+String(e&&e.message||e); }\n" +
            "})();";
        // The outcome string and any exception are ignored; a poke only nudges the page and never
        // decides success.
        try { await _cdp.EvaluateAsync(js, 6000); } catch { }
    }

    // ---------------- 回执监听：发送之前先注册，收到可按原文或文件名匹配的接口读回即结束本轮。

    private sealed class SentReceiptWatch : IDisposable
    {
        /// <summary>
        /// The connection whose ApiResponse event is watched; it is unsubscribed in Dispose.
        /// </summary>
        private readonly CdpClient _client;
        /// <summary>
        /// Decides whether a response body contains this send's message; supplied per send with the
        /// text or file name, room and send time.
        /// </summary>
        private readonly Func<string, SentMessageMatcher.Result> _match;
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting code from running inline inside the CDP
        /// event callback that calls TrySetResult.
        /// </summary>
        private readonly TaskCompletionSource<(bool success, bool failed, string note)> _source = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Completes only when a matching message is found. If none arrives, it stays pending and
        /// callers rely on their own timeouts.
        /// </summary>
        public Task<(bool success, bool failed, string note)> Completion => _source.Task;

        /// <summary>
        /// Registers the URL keyword and subscribes at construction, which is why callers create
        /// the watch before dispatching anything.
        /// </summary>
        public SentReceiptWatch(CdpClient client, Func<string, SentMessageMatcher.Result> match)
        {
            _client = client;
            _match = match;
            // Asks the client to capture response bodies whose URL contains the room-message
            // keyword.
            _client.WatchUrlKeyword(RoomMsgApi);
            // Subscribed after the keyword is registered, so every captured response for that
            // keyword reaches OnApi.
            _client.ApiResponse += OnApi;
        }

        /// <summary>
        /// Called for each captured API response, possibly many times for one send.
        /// </summary>
        private void OnApi(string url, string body)
        {
            // 只看会话消息接口的响应。
            if (!url.Contains(RoomMsgApi, StringComparison.OrdinalIgnoreCase)) return;
            // Responses that do not mention this message leave the task pending and waiting.
            SentMessageMatcher.Result result = _match(body);
            // The first match wins; TrySetResult ignores any later matches.
            if (result.Found) _source.TrySetResult((true, result.Failed, result.Note));
        }

        /// <summary>
        /// Undoes both registrations; the using declarations at the call sites dispose the watch
        /// when the send method returns.
        /// </summary>
        public void Dispose()
        {
            // Unsubscribes first, so no callback runs after the keyword is removed.
            _client.ApiResponse -= OnApi;
            // Removes the keyword registered in the constructor.
            _client.UnwatchUrlKeyword(RoomMsgApi);
        }
    }
}
