/*
 * Stores the state of the daily shop tasks in SQLite: per-shop plans, a single run-configuration
 * row, one progress row per shop, day and kind, view and message reservations, per-talent
 * deferrals and rate-limit cooldowns. Each public method opens its own connection through Open.
 * Open registers the bd_daily_name and bd_daily_ticks SQL functions that many of the queries call.
 * Steps that must agree with each other run inside one transaction. A caller picks work with
 * GetDueWork, claims it with MarkRunning, sends ReportProgress updates, and finishes with
 * RecordResult; RecoverInterrupted turns rows left Running into retries. Contact and message
 * totals come from bd_contact_collection_events and bd_send_steps only when those tables exist,
 * joined through bd_daily_identities to map shop ids to the trimmed shop names used as keys.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using WxShopBd.Core.Tasks;

namespace WxShopBd.Core.Data;

/// <summary>
/// The shop name, in its trimmed form, is the key that ties every table together. Days are stored
/// as yyyy-MM-dd strings and timestamps as round-trip UTC strings, so bd_daily_ticks can compare
/// them.
/// </summary>
public sealed class DailyTaskStore
{
    /// <summary>
    /// Supplies a fresh connection for every call. Connections are never shared or kept between
    /// methods.
    /// </summary>
    private readonly AppDatabase _db;
    /// <summary>
    /// Creates every table it needs, so the store works on an empty database.
    /// bd_daily_configuration only accepts id=1, which keeps it to a single row.
    /// </summary>
    public DailyTaskStore(AppDatabase db)
    {
        _db = db;
        using var c = Open();
        Execute(c, null, """
CREATE TABLE IF NOT EXISTS bd_daily_plans (
 shop_name TEXT PRIMARY KEY COLLATE BINARY, contact_target INTEGER NOT NULL,
 message_target INTEGER NOT NULL, view_limit INTEGER NOT NULL, enabled INTEGER NOT NULL,
 execution_json TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS bd_daily_configuration (
 id INTEGER PRIMARY KEY CHECK(id=1), enabled INTEGER NOT NULL,
 repeat_daily INTEGER NOT NULL, start_day TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS bd_daily_progress (
 shop_name TEXT NOT NULL COLLATE BINARY, day TEXT NOT NULL, kind INTEGER NOT NULL,
 state INTEGER NOT NULL, failure_count INTEGER NOT NULL DEFAULT 0, retry_at_utc TEXT,
 detail TEXT NOT NULL DEFAULT '', page INTEGER NOT NULL DEFAULT 0, position INTEGER NOT NULL DEFAULT 0,
 last_attempt_ticks INTEGER, baseline_completed INTEGER NOT NULL DEFAULT 0,
 PRIMARY KEY(shop_name,day,kind)
);
CREATE TABLE IF NOT EXISTS bd_daily_views (
 shop_name TEXT NOT NULL COLLATE BINARY, day TEXT NOT NULL, talent_appid TEXT NOT NULL,
 confirmed INTEGER NOT NULL DEFAULT 0, updated_at_utc TEXT NOT NULL,
 PRIMARY KEY(shop_name,day,talent_appid)
);
CREATE TABLE IF NOT EXISTS bd_daily_deferred (
 shop_name TEXT NOT NULL COLLATE BINARY, day TEXT NOT NULL, kind INTEGER NOT NULL,
 talent_appid TEXT NOT NULL, failures INTEGER NOT NULL, retry_at_utc TEXT NOT NULL, detail TEXT NOT NULL,
 PRIMARY KEY(shop_name,day,kind,talent_appid)
);
CREATE TABLE IF NOT EXISTS bd_daily_frequency (
 shop_name TEXT NOT NULL COLLATE BINARY, day TEXT NOT NULL, waits INTEGER NOT NULL,
 PRIMARY KEY(shop_name,day)
);
CREATE TABLE IF NOT EXISTS bd_daily_frequency_resume (
 shop_name TEXT NOT NULL COLLATE BINARY, day TEXT NOT NULL, resume_at_utc TEXT NOT NULL,
 PRIMARY KEY(shop_name,day)
);
CREATE TABLE IF NOT EXISTS bd_daily_identities (
 shop_id TEXT PRIMARY KEY COLLATE BINARY, shop_name TEXT NOT NULL COLLATE BINARY
);
CREATE TABLE IF NOT EXISTS bd_daily_messages (
 step_key TEXT PRIMARY KEY COLLATE BINARY, shop_name TEXT NOT NULL COLLATE BINARY,
 day TEXT NOT NULL, talent_appid TEXT NOT NULL, created_at_utc TEXT NOT NULL
);
""");
        // CREATE TABLE IF NOT EXISTS leaves an existing bd_daily_progress untouched, so the
        // progress columns missing from the statement above are requested here one by one.
        AppDatabase.EnsureColumn(c,"bd_daily_progress","total_pages","INTEGER NOT NULL DEFAULT 0");
        AppDatabase.EnsureColumn(c,"bd_daily_progress","page_size","INTEGER NOT NULL DEFAULT 0");
        AppDatabase.EnsureColumn(c,"bd_daily_progress","talent_name","TEXT NOT NULL DEFAULT ''");
        AppDatabase.EnsureColumn(c,"bd_daily_progress","updated_at_utc","TEXT");
        AppDatabase.EnsureColumn(c,"bd_daily_progress","progress_token","TEXT NOT NULL DEFAULT ''");
    }

    public void SavePlans(IReadOnlyList<DailyShopPlan> plans)
    {
        // Names are trimmed before the duplicate check. This means " A" and "A" count as the same
        // shop and are rejected together, while names differing only in case are both allowed
        // (ordinal comparison).
        ArgumentNullException.ThrowIfNull(plans); var values=plans.Select(p=>p with{ShopName=Shop(p.ShopName)}).ToArray();
        if(values.Select(p=>p.ShopName).Distinct(StringComparer.Ordinal).Count()!=values.Length) throw new ArgumentException("同名店铺只能保存一个每日计划。",nameof(plans));
        foreach(var p in values){ArgumentOutOfRangeException.ThrowIfNegative(p.ContactTarget); ArgumentOutOfRangeException.ThrowIfNegative(p.MessageTarget); ArgumentOutOfRangeException.ThrowIfNegative(p.ViewLimit); ArgumentNullException.ThrowIfNull(p.ExecutionJson);}
        // The whole plan set is replaced: rows for shops missing from the list are deleted.
        // Because this happens in one transaction, a failing insert leaves the previous plans
        // intact.
        using var c=Open(); using var tx=c.BeginTransaction(); Execute(c,tx,"DELETE FROM bd_daily_plans");
        foreach(var p in values) Execute(c,tx,"""
INSERT INTO bd_daily_plans(shop_name,contact_target,message_target,view_limit,enabled,execution_json)
VALUES($shop,$contacts,$messages,$views,$enabled,$json)
""",("$shop",p.ShopName),("$contacts",p.ContactTarget),("$messages",p.MessageTarget),("$views",p.ViewLimit),("$enabled",p.Enabled),("$json",p.ExecutionJson));
        tx.Commit();
    }
    /// <summary>
    /// Plans come back ordered by binary shop name, and the tie-break in GetDueWork relies on that
    /// order.
    /// </summary>
    public IReadOnlyList<DailyShopPlan> ReadPlans(){using var c=Open();return Plans(c,null);}

    public void SetConfiguration(bool enabled,bool repeatDaily,DateTimeOffset now)
    {
        using var c=Open(); using var tx=c.BeginTransaction();
        // The start day moves to today only when switching from disabled to enabled. Re-saving
        // while already enabled keeps the original start day, which matters when repeatDaily is
        // false.
        var old=Configuration(c,tx); var start=enabled && !old.Enabled ? DailyTaskClock.Day(now) : old.StartDay;
        // With no configuration row yet, Configuration returns a default StartDay, so the first
        // save always records today.
        if(start==default) start=DailyTaskClock.Day(now);
        Execute(c,tx,"""
INSERT INTO bd_daily_configuration(id,enabled,repeat_daily,start_day) VALUES(1,$enabled,$repeat,$day)
ON CONFLICT(id) DO UPDATE SET enabled=excluded.enabled,repeat_daily=excluded.repeat_daily,start_day=excluded.start_day
""",("$enabled",enabled),("$repeat",repeatDaily),("$day",Day(start)));
        // Enabling revives Stopped rows on every day, not only today. Their retry time is cleared
        // so they become due at once.
        if(enabled) Execute(c,tx,"UPDATE bd_daily_progress SET state=$pending,retry_at_utc=NULL WHERE state=$stopped",("$pending",(int)DailyTaskState.Pending),("$stopped",(int)DailyTaskState.Stopped));
        tx.Commit();
    }
    public DailyRunConfiguration ReadConfiguration(){using var c=Open();return Configuration(c,null);}
    /// <summary>
    /// Runs in a transaction and commits even though it only reads. Work inserts missing progress
    /// rows and Counts freezes identities, and both write.
    /// </summary>
    public IReadOnlyList<DailyTaskProgress> ReadProgress(DateTimeOffset now){using var c=Open();using var tx=c.BeginTransaction();var values=Work(c,tx,DailyTaskClock.Day(now)).Select(w=>w.Item.Progress).ToArray();tx.Commit();return values;}
    /// <summary>
    /// Committed for the same reason as ReadProgress: Counts may insert identity mappings.
    /// </summary>
    public DailyCounts ReadCounts(string shopName,DateOnly day){using var c=Open();using var tx=c.BeginTransaction();var values=Counts(c,tx,Shop(shopName),day);tx.Commit();return values;}

    public DailyWorkItem? GetDueWork(DateTimeOffset now)
    {
        using var c=Open();using var tx=c.BeginTransaction(); var config=Configuration(c,tx); var today=DailyTaskClock.Day(now);
        // When repeatDaily is false, work is only offered on the start day. On any other day this
        // returns null even though the plans are enabled.
        if(!config.Enabled || (!config.RepeatDaily && config.StartDay!=today)) return null;
        // Only one task may run at a time across all shops and days. Among due items, ones never
        // attempted sort first because their missing last attempt becomes long.MinValue. Ties
        // break by ordinal shop name, then kind. Example: two items last tried at ticks 100 and 50
        // are taken in the order 50, then 100.
        var all=Work(c,tx,today); DailyWorkItem? due = HasRunning(c,tx) ? null : all.Where(w=>IsDue(w.Item.Progress,now)).OrderBy(w=>w.LastAttempt??long.MinValue).ThenBy(w=>w.Item.Plan.ShopName,StringComparer.Ordinal).ThenBy(w=>w.Item.Kind).Select(w=>w.Item).FirstOrDefault();
        tx.Commit(); return due;
    }
    public void MarkRunning(DailyWorkItem work,DateTimeOffset now)
    {
        // Reloads the item inside the transaction, so a stale DailyWorkItem from GetDueWork is
        // checked against current data.
        using var c=Open();using var tx=c.BeginTransaction(); var config=Configuration(c,tx); var current=Work(c,tx,work.Day).SingleOrDefault(w=>w.Item.Plan.ShopName==Shop(work.Plan.ShopName)&&w.Item.Kind==work.Kind)?.Item;
        // Rechecks every condition GetDueWork used, plus record equality of the plan. Any edit to
        // the targets or the execution JSON after the item was fetched makes the claim fail
        // instead of running outdated settings.
        if(!config.Enabled || work.Day!=DailyTaskClock.Day(now) || (!config.RepeatDaily && config.StartDay!=work.Day) || current is null || current.Plan!=work.Plan || !IsDue(current.Progress,now) || HasRunning(c,tx)) throw new InvalidOperationException("每日任务已经变更或不可执行，请重新取得待办任务。");
        // baseline_completed records the completed count at claim time. RecordResult compares
        // against it to tell whether the run made progress. The token ties later ReportProgress
        // calls to this claim.
        Execute(c,tx,"""
UPDATE bd_daily_progress SET state=$state,retry_at_utc=NULL,last_attempt_ticks=$at,baseline_completed=$completed,
 detail='准备中',page=0,position=0,total_pages=0,page_size=0,talent_name='',updated_at_utc=$updated,progress_token=$token
WHERE shop_name=$shop AND day=$day AND kind=$kind
""",Key(work).Concat([("$state",(int)DailyTaskState.Running),("$at",now.UtcTicks),("$completed",current.Progress.Completed),("$updated",Iso(now)),("$token",work.ProgressToken)]).ToArray());
        tx.Commit();
        // The in-memory diagnostic snapshot is updated only after the commit succeeded, so it
        // never shows a claim that was rolled back.
        work.RememberDiagnosticProgress(new DailyTaskDiagnosticProgress(DailyTaskState.Running,0,0,0,0,current.Progress.FailureCount),"准备中",now);
    }
    public bool ReportProgress(DailyWorkItem work,string detail,int page,int position,int totalPages,int pageSize,string talentName,DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(work);ArgumentNullException.ThrowIfNull(detail);ArgumentNullException.ThrowIfNull(talentName);
        ArgumentOutOfRangeException.ThrowIfNegative(page);ArgumentOutOfRangeException.ThrowIfNegative(position);ArgumentOutOfRangeException.ThrowIfNegative(totalPages);ArgumentOutOfRangeException.ThrowIfNegative(pageSize);
        // Zero is treated as unknown: page and position bounds are only enforced once a total or a
        // page size is known.
        if(totalPages>0 && page>totalPages) throw new ArgumentOutOfRangeException(nameof(page),"当前页不能大于总页数。");
        if(pageSize>0 && position>pageSize) throw new ArgumentOutOfRangeException(nameof(position),"本页位置不能大于本页人数。");
        // After midnight the work item belongs to a past day and reports are dropped. The update
        // only applies while the row is Running with the same token, and only if the stored
        // timestamp is not later than now, so an older report cannot overwrite a newer one. The
        // plan must also still be enabled with unchanged JSON. True means exactly one row changed.
        if(work.Day!=DailyTaskClock.Day(now)) return false; using var c=Open(); var changed=Execute(c,null,"""
UPDATE bd_daily_progress SET detail=$detail,page=$page,position=$position,total_pages=$total,
 page_size=$size,talent_name=$talent,updated_at_utc=$updated
WHERE shop_name=$shop AND day=$day AND kind=$kind AND state=$running AND progress_token=$token
 AND (updated_at_utc IS NULL OR bd_daily_ticks(updated_at_utc)<=$ticks)
 AND EXISTS(SELECT 1 FROM bd_daily_plans p WHERE p.shop_name=$shop AND p.enabled=1 AND p.execution_json=$json)
""",Key(work).Concat([("$detail",detail),("$page",page),("$position",position),("$total",totalPages),("$size",pageSize),("$talent",talentName),("$updated",Iso(now)),("$ticks",now.UtcTicks),("$running",(int)DailyTaskState.Running),("$token",work.ProgressToken),("$json",work.Plan.ExecutionJson)]).ToArray())==1; if(changed) work.RememberDiagnosticProgress(new DailyTaskDiagnosticProgress(DailyTaskState.Running,page,position,totalPages,pageSize,work.DiagnosticProgress?.FailureCount ?? work.Progress.FailureCount),detail,now); return changed;
    }
    public void RecordResult(DailyWorkItem work,DailyWorkResult result,DateTimeOffset now)
    {
        // EnsureProgress guarantees the row exists, so Progress does not throw even if the row was
        // never created by Work.
        using var c=Open(); using var tx=c.BeginTransaction(); EnsureProgress(c,tx,Shop(work.Plan.ShopName),work.Day,work.Kind); var old=Progress(c,tx,work.Plan.ShopName,work.Day,work.Kind); var counts=Counts(c,tx,Shop(work.Plan.ShopName),work.Day);
        // The current count is compared with the target for this kind only. Counts for the other
        // kind do not affect the outcome.
        var kindCount=work.Kind==DailyTaskKind.Contacts?counts.Contacts:counts.Messages;
        var target=work.Kind==DailyTaskKind.Contacts?work.Plan.ContactTarget:work.Plan.MessageTarget;
        // Defaults to Pending with the stored failure count kept and no retry time. Any case below
        // that does not set these values leaves them as they are.
        DailyTaskState state=DailyTaskState.Pending; int failures=old.Failures; DateTimeOffset? retry=null;
        switch(result.Outcome)
        {
            case DailyWorkOutcome.Progress: case DailyWorkOutcome.TargetReached:
                // Reaching the target completes the task and clears failures. A count above the
                // MarkRunning baseline means progress, which stays Pending with failures reset.
                // Otherwise the run counts as a failure. Example: with baseline 4, count 4 and 1
                // prior failure, failures becomes 2 and the retry is 180 seconds away.
                if(kindCount>=target){state=DailyTaskState.Completed;failures=0;} else if(kindCount>old.Baseline){failures=0;} else { state=DailyTaskState.WaitingRetry; retry=now.AddSeconds(Backoff(++failures)); }
                break;
            // An exhausted list waits a fixed 30 minutes and leaves the failure count unchanged.
            case DailyWorkOutcome.ListExhausted: state=DailyTaskState.WaitingRetry; retry=now.AddMinutes(30); break;
            case DailyWorkOutcome.Retry: state=DailyTaskState.WaitingRetry; retry=now.AddSeconds(Backoff(++failures)); break;
            case DailyWorkOutcome.LocalViewLimit: state=DailyTaskState.Pending; break;
            case DailyWorkOutcome.QuotaExhausted: state=DailyTaskState.QuotaExhausted; break;
            case DailyWorkOutcome.FrequencyStopped: state=DailyTaskState.FrequencyStopped; break;
            case DailyWorkOutcome.NeedsAttention: case DailyWorkOutcome.StorageFailure: case DailyWorkOutcome.AuthorizationFailure: state=DailyTaskState.NeedsAttention; break;
            case DailyWorkOutcome.Stopped: state=DailyTaskState.Stopped; break;
            default: throw new ArgumentOutOfRangeException(nameof(result));
        }
        // QuotaExhausted and FrequencyStopped are sticky: once stored, no result overwrites them.
        // RetryAttention does not clear them either.
        if(old.State is DailyTaskState.QuotaExhausted or DailyTaskState.FrequencyStopped) state=old.State;
        // Page and position only move forward when the result supplies them. Example: Page 3 with
        // Position 0 stores page 3 and position 0. Page 0 with Position 5 keeps the page and
        // stores position 5. Page 0 with Position 0 keeps both.
        Execute(c,tx,"""
UPDATE bd_daily_progress SET state=$state,failure_count=$failures,retry_at_utc=$retry,detail=$detail,
 page=CASE WHEN $page>0 THEN $page ELSE page END,
 position=CASE WHEN $page>0 THEN $position WHEN $position>0 THEN $position ELSE position END,
 updated_at_utc=$updated WHERE shop_name=$shop AND day=$day AND kind=$kind
""",Key(work).Concat([("$state",(int)state),("$failures",failures),("$retry",(object?)retry?.ToUniversalTime().ToString("O",CultureInfo.InvariantCulture)??DBNull.Value),("$detail",result.Detail),("$page",result.Page),("$position",result.Position),("$updated",Iso(now))]).ToArray());
        tx.Commit();
    }
    public void RecoverInterrupted(DateTimeOffset now)
    {
        using var c=Open();
        // Covers Running rows on every day, such as after a crash. Each gets one more failure and
        // a fixed 30-second retry. baseline_completed and the counts already used are left alone.
        Execute(c,null,"UPDATE bd_daily_progress SET state=$retry,failure_count=failure_count+1,retry_at_utc=$at,\n detail='上次运行中断，保留已用预算后重试' WHERE state=$running",("$retry",(int)DailyTaskState.WaitingRetry),("$at",Iso(now.AddSeconds(30))),("$running",(int)DailyTaskState.Running));
    }

    public void RetryAttention(DateTimeOffset now)
    {
        using var c=Open();
        // Only today's rows in NeedsAttention, WaitingRetry or Stopped are reset. A shop that has
        // any FrequencyStopped row for today is skipped entirely. QuotaExhausted rows are not
        // touched.
        Execute(c,null,"""
UPDATE bd_daily_progress SET state=$pending,retry_at_utc=NULL,detail='等待重新执行'
WHERE day=$day AND state IN ($attention,$waiting,$stopped)
 AND NOT EXISTS(SELECT 1 FROM bd_daily_progress terminal WHERE terminal.shop_name=bd_daily_progress.shop_name
  AND terminal.day=bd_daily_progress.day AND terminal.state=$frequency)
""",("$pending",(int)DailyTaskState.Pending),("$day",Day(DailyTaskClock.Day(now))),("$attention",(int)DailyTaskState.NeedsAttention),("$waiting",(int)DailyTaskState.WaitingRetry),("$stopped",(int)DailyTaskState.Stopped),("$frequency",(int)DailyTaskState.FrequencyStopped));
    }

    /// <summary>
    /// Reserves one distinct talent for the shop+day.
    /// </summary>
    public bool TryReserveView(string shopName,DateOnly day,string talentAppid,DateTimeOffset now)
    {
        // Returns true only when this call inserted the row. An existing reservation, confirmed or
        // not, gives false, so each talent is counted once toward the day's views.
        ArgumentException.ThrowIfNullOrWhiteSpace(talentAppid);
        using var c=Open();
        return Execute(c,null,"""
INSERT INTO bd_daily_views(shop_name,day,talent_appid,updated_at_utc)
VALUES($shop,$day,$appid,$at)
ON CONFLICT(shop_name,day,talent_appid) DO NOTHING
""",("$shop",Shop(shopName)),("$day",Day(day)),("$appid",talentAppid),("$at",Iso(now)))==1;
    }
    public void ConfirmView(string shopName,DateOnly day,string talentAppid,DateTimeOffset now)
    {
        // Marks the reservation as used, which keeps ReleaseUnclickedView from deleting it. Does
        // nothing if no reservation exists.
        using var c=Open(); Execute(c,null,"UPDATE bd_daily_views SET confirmed=1,updated_at_utc=$at WHERE shop_name=$shop AND day=$day AND talent_appid=$appid",("$shop",Shop(shopName)),("$day",Day(day)),("$appid",talentAppid),("$at",Iso(now)));
    }
    public bool HasReservedView(string shopName,DateOnly day,string appid)
    {
        using var c=Open();
        // Counts confirmed and unconfirmed reservations alike.
        return Scalar(c,null,"SELECT COUNT(*) FROM bd_daily_views WHERE shop_name=$shop AND day=$day AND talent_appid=$appid",("$shop",Shop(shopName)),("$day",Day(day)),("$appid",appid))>0;
    }
    public void ReleaseUnclickedView(string shopName,DateOnly day,string talentAppid,DateTimeOffset now)
    {
        // Only unconfirmed rows are removed, so a view that was confirmed stays counted.
        using var c=Open();Execute(c,null,"DELETE FROM bd_daily_views WHERE shop_name=$shop AND day=$day AND talent_appid=$appid AND confirmed=0",("$shop",Shop(shopName)),("$day",Day(day)),("$appid",talentAppid));
    }

    public bool CanStartMessage(string shopName,DateOnly day,int target)
    { ArgumentOutOfRangeException.ThrowIfNegative(target); var counts=ReadCounts(shopName,day); return counts.Messages + counts.PendingMessages < target; }
    /// <summary>
    /// Reserves a distinct appid.
    /// </summary>
    public bool TryReserveMessage(string shopName,DateOnly day,string stepKey,string appid,int target,DateTimeOffset now)
    {
        // All checks and the insert share one transaction. Returning false before the commit means
        // the transaction is disposed without being committed, so nothing from this call is kept.
        ArgumentException.ThrowIfNullOrWhiteSpace(stepKey); ArgumentException.ThrowIfNullOrWhiteSpace(appid); ArgumentOutOfRangeException.ThrowIfNegative(target);
        var shop=Shop(shopName); using var c=Open(); using var tx=c.BeginTransaction();
        var counts=Counts(c,tx,shop,day);
        // The budget check matches CanStartMessage but runs inside the transaction, so the count
        // and the insert are consistent with each other.
        if(counts.Messages + counts.PendingMessages >= target) return false; bool hasSteps=TableExists(c,tx,"bd_send_steps");
        // The step key must be new, and the talent must not have an InFlight send step anywhere.
        if(hasSteps && Scalar(c,tx,"SELECT COUNT(*) FROM bd_send_steps WHERE step_key=$key OR (talent_appid=$appid AND state='InFlight')",("$key",stepKey),("$appid",appid))>0) return false;
        // This lookup has no shop or day filter. Any reservation of this appid that is not yet
        // Confirmed blocks a new one. Without bd_send_steps, any reservation at all blocks it.
        if(Scalar(c,tx,hasSteps?"SELECT COUNT(*) FROM bd_daily_messages m LEFT JOIN bd_send_steps s ON s.step_key=m.step_key\nWHERE m.talent_appid=$appid AND (s.step_key IS NULL OR s.state<>'Confirmed')":"SELECT COUNT(*) FROM bd_daily_messages WHERE talent_appid=$appid",("$appid",appid))>0) return false;
        var n=Execute(c,tx,"INSERT OR IGNORE INTO bd_daily_messages(step_key,shop_name,day,talent_appid,created_at_utc)\nVALUES($key,$shop,$day,$appid,$at)",("$key",stepKey),("$shop",shop),("$day",Day(day)),("$appid",appid),("$at",Iso(now)));
        // INSERT OR IGNORE gives 0 when the step key already exists, which is reported as false.
        tx.Commit(); return n==1;
    }
    public void ReleaseUnstartedMessage(string shopName,DateOnly day,string stepKey)
    {
        using var c=Open(); using var tx=c.BeginTransaction();
        // Once a send step exists for the key, the message has started. The reservation is kept so
        // it still counts as confirmed or pending.
        if(TableExists(c,tx,"bd_send_steps") && Scalar(c,tx,"SELECT COUNT(*) FROM bd_send_steps WHERE step_key=$key",("$key",stepKey))>0) return;
        Execute(c,tx,"DELETE FROM bd_daily_messages WHERE step_key=$key AND shop_name=$shop AND day=$day",("$key",stepKey),("$shop",Shop(shopName)),("$day",Day(day)));
        tx.Commit();
    }
    public void RememberExecutionIdentity(string shopName,string shopId)
    {
        // The shop name is normalised with Shop after the id check. A blank name throws before any
        // connection is opened.
        ArgumentException.ThrowIfNullOrWhiteSpace(shopId);
        var shop=Shop(shopName);
        using var c=Open();
        using var tx=c.BeginTransaction();
        // Identities are copied from bd_account_names first, so a mapping from there wins over the
        // one passed in.
        FreezeIdentities(c,tx);
        Execute(c,tx,"INSERT OR IGNORE INTO bd_daily_identities(shop_id,shop_name) VALUES($id,$shop)",("$id",shopId),("$shop",shop));
        // INSERT OR IGNORE keeps any earlier name for this shop id. If that name differs, no row
        // matches, and the throw rolls everything back without changing the mapping.
        if(Scalar(c,tx,"SELECT COUNT(*) FROM bd_daily_identities WHERE shop_id=$id AND shop_name=$shop COLLATE BINARY",("$id",shopId),("$shop",shop))!=1)
            throw new InvalidOperationException("店铺登录身份的历史名称与每日计划不一致，需人工核实。");
        tx.Commit();
    }
    public bool HasCompletedTalent(string shopName,DateOnly day,DailyTaskKind kind,string appid)
    {
        var shop=Shop(shopName); using var c=Open();
        using var tx=c.BeginTransaction(); FreezeIdentities(c,tx);
        // The day window is half-open: from the start of the day up to, but not including, the
        // start of the next day.
        var args=new (string,object)[]{("$shop",shop),("$appid",appid),("$start",DailyTaskClock.Start(day).UtcTicks),("$end",DailyTaskClock.Start(day.AddDays(1)).UtcTicks)};
        // Contacts: any collection event for this appid by a shop id mapped to this shop within
        // the day. Messages: a Confirmed send step that is either reserved in bd_daily_messages
        // for this shop and day, or unreserved and attributed through the identity map within the
        // window. A missing table or shop_id column yields false.
        var result=kind==DailyTaskKind.Contacts && TableExists(c,tx,"bd_contact_collection_events") && Scalar(c,tx,"""
SELECT COUNT(*) FROM bd_contact_collection_events e JOIN bd_daily_identities n ON n.shop_id=e.shop_id
WHERE n.shop_name=$shop COLLATE BINARY AND e.talent_appid=$appid
 AND bd_daily_ticks(e.collected_at_utc)>=$start AND bd_daily_ticks(e.collected_at_utc)<$end
""",args)>0 || kind==DailyTaskKind.Messages && TableExists(c,tx,"bd_send_steps") && HasShopColumn(c,tx) && Scalar(c,tx,"""
SELECT COUNT(*) FROM bd_send_steps s LEFT JOIN bd_daily_messages m ON m.step_key=s.step_key
LEFT JOIN bd_daily_identities n ON n.shop_id=s.shop_id
WHERE s.state='Confirmed' AND s.talent_appid=$appid AND
 ((m.step_key IS NOT NULL AND m.shop_name=$shop COLLATE BINARY AND m.day=$day) OR
 (m.step_key IS NULL AND n.shop_name=$shop COLLATE BINARY
 AND bd_daily_ticks(s.updated_at)>=$start AND bd_daily_ticks(s.updated_at)<$end))
""",[.. args,("$day",Day(day))])>0;
        tx.Commit(); return result;
    }

    public bool IsTalentDeferred(string shopName,DateOnly day,DailyTaskKind kind,string appid,DateTimeOffset now)
    {
        using var c=Open();using var tx=c.BeginTransaction();
        // For messages, an unconfirmed reservation of this appid in any shop or day makes the
        // talent deferred, matching the block in TryReserveMessage.
        if(kind==DailyTaskKind.Messages && Scalar(c,tx,TableExists(c,tx,"bd_send_steps")?"SELECT COUNT(*) FROM bd_daily_messages m LEFT JOIN bd_send_steps s ON s.step_key=m.step_key\nWHERE m.talent_appid=$appid AND (s.step_key IS NULL OR s.state<>'Confirmed')":"SELECT COUNT(*) FROM bd_daily_messages WHERE talent_appid=$appid",("$appid",appid))>0) return true;
        // The deferral lasts only until retry_at_utc. A timestamp that bd_daily_ticks cannot parse
        // gives NULL, and that row does not count as deferred.
        return Scalar(c,tx,"""
SELECT COUNT(*) FROM bd_daily_deferred WHERE shop_name=$shop AND day=$day AND kind=$kind
 AND talent_appid=$appid AND bd_daily_ticks(retry_at_utc)>$now
""",("$shop",Shop(shopName)),("$day",Day(day)),("$kind",(int)kind),("$appid",appid),("$now",now.UtcTicks))!=0;
    }
    public void DeferTalent(string shopName,DateOnly day,DailyTaskKind kind,string appid,DateTimeOffset now,string detail)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appid);using var c=Open();using var tx=c.BeginTransaction();
        // Failures grow by one on each deferral of the same talent, shop, day and kind, starting
        // at 1. checked makes an overflowing count throw instead of wrapping.
        var failures=checked((int)Scalar(c,tx,"SELECT COALESCE(MAX(failures),0)+1 FROM bd_daily_deferred WHERE shop_name=$shop AND day=$day AND kind=$kind AND talent_appid=$appid",("$shop",Shop(shopName)),("$day",Day(day)),("$kind",(int)kind),("$appid",appid)));
        // The retry follows Backoff. Example: the first deferral waits 30 seconds, the second 180,
        // the third and later 600.
        Execute(c,tx,"""
INSERT INTO bd_daily_deferred(shop_name,day,kind,talent_appid,failures,retry_at_utc,detail)
VALUES($shop,$day,$kind,$appid,$failures,$retry,$detail)
ON CONFLICT(shop_name,day,kind,talent_appid) DO UPDATE SET
 failures=excluded.failures,retry_at_utc=excluded.retry_at_utc,detail=excluded.detail
""",("$shop",Shop(shopName)),("$day",Day(day)),("$kind",(int)kind),("$appid",appid),("$failures",failures),("$retry",Iso(now.AddSeconds(Backoff(failures)))),("$detail",detail));
        tx.Commit();
    }

    public void DeferKnownContact(string shopName,DateOnly day,string appid,DateTimeOffset now)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appid);using var c=Open();
        // Defers until the start of the next day. On conflict the later of the stored and new
        // retry times is kept, so an existing longer deferral is not shortened. The failure count
        // of an existing row is left as it is.
        Execute(c,null,"""
INSERT INTO bd_daily_deferred(shop_name,day,kind,talent_appid,failures,retry_at_utc,detail)
VALUES($shop,$day,$kind,$appid,0,$retry,'已有可用联系方式，当日跳过')
ON CONFLICT(shop_name,day,kind,talent_appid) DO UPDATE SET
 retry_at_utc=CASE WHEN bd_daily_ticks(bd_daily_deferred.retry_at_utc)>bd_daily_ticks(excluded.retry_at_utc)
 THEN bd_daily_deferred.retry_at_utc ELSE excluded.retry_at_utc END,
 detail=excluded.detail
""",("$shop",Shop(shopName)),("$day",Day(day)),("$kind",(int)DailyTaskKind.Contacts),("$appid",appid),("$retry",Iso(DailyTaskClock.Start(day.AddDays(1)))));
    }

    public int ReadFrequencyWaits(string shopName,DateOnly day)
    {using var c=Open();return Frequency(c,null,Shop(shopName),day);}
    public void SetFrequencyWaits(string shopName,DateOnly day,int waits)
    {ArgumentOutOfRangeException.ThrowIfNegative(waits);using var c=Open();WriteFrequency(c,null,Shop(shopName),day,waits);}
    public DateTimeOffset? ReadFrequencyResumeAt(string shopName,DateOnly day)
    {using var c=Open();return FrequencyResume(c,null,Shop(shopName),day);}
    public void SetFrequencyResumeAt(string shopName,DateOnly day,DateTimeOffset? resumeAt)
    {using var c=Open();WriteFrequencyResume(c,null,Shop(shopName),day,resumeAt);}
    public void SetFrequencyCooldown(string shopName,DateOnly day,int waits,DateTimeOffset? resumeAt)
    {ArgumentOutOfRangeException.ThrowIfNegative(waits);var shop=Shop(shopName);using var c=Open();using var tx=c.BeginTransaction();WriteFrequency(c,tx,shop,day,waits);WriteFrequencyResume(c,tx,shop,day,resumeAt);tx.Commit();}
    private static void WriteFrequency(SqliteConnection c,SqliteTransaction? tx,string shop,DateOnly day,int waits)=>Execute(c,tx,"INSERT INTO bd_daily_frequency(shop_name,day,waits) VALUES($shop,$day,$waits)\nON CONFLICT(shop_name,day) DO UPDATE SET waits=excluded.waits",("$shop",shop),("$day",Day(day)),("$waits",waits));
    /// <summary>
    /// A resume time does not change stored progress. Work folds it into the item's retry time when
    /// building each item.
    /// </summary>
    private static void WriteFrequencyResume(SqliteConnection c,SqliteTransaction? tx,string shop,DateOnly day,DateTimeOffset? resumeAt){if(resumeAt is null){Execute(c,tx,"DELETE FROM bd_daily_frequency_resume WHERE shop_name=$shop AND day=$day",("$shop",shop),("$day",Day(day)));return;}Execute(c,tx,"INSERT INTO bd_daily_frequency_resume(shop_name,day,resume_at_utc) VALUES($shop,$day,$at)\nON CONFLICT(shop_name,day) DO UPDATE SET resume_at_utc=excluded.resume_at_utc",("$shop",shop),("$day",Day(day)),("$at",Iso(resumeAt.Value)));}

    private List<StoredWork> Work(SqliteConnection c,SqliteTransaction? tx,DateOnly day)
    {
        var result=new List<StoredWork>();
        foreach(var plan in Plans(c,tx).Where(p=>p.Enabled))
        {
            // A FrequencyStopped row on either kind stops both kinds of the shop for that day.
            var counts=Counts(c,tx,plan.ShopName,day); bool frequencyStopped=Scalar(c,tx,"SELECT COUNT(*) FROM bd_daily_progress WHERE shop_name=$shop AND day=$day AND state=$state",("$shop",plan.ShopName),("$day",Day(day)),("$state",(int)DailyTaskState.FrequencyStopped))>0; var resumeAt=FrequencyResume(c,tx,plan.ShopName,day);
            foreach(var kind in new[]{DailyTaskKind.Contacts,DailyTaskKind.Messages})
            {
                // Inserts a Pending row the first time a shop, day and kind is seen, so reading
                // progress also creates rows.
                EnsureProgress(c,tx,plan.ShopName,day,kind); var p=Progress(c,tx,plan.ShopName,day,kind);
                var target=kind==DailyTaskKind.Contacts?plan.ContactTarget:plan.MessageTarget;
                var kindCount=kind==DailyTaskKind.Contacts?counts.Contacts:counts.Messages;
                var state=p.State; var detail=p.Detail;
                // Checks run in priority order: a zero target means Completed; then the shop-wide
                // frequency stop; then the derived cases, which apply only when the stored state
                // is not one of the two sticky states.
                if(target==0){state=DailyTaskState.Completed;detail="目标为 0，不执行";}
                else if(frequencyStopped){state=DailyTaskState.FrequencyStopped;detail="连续 10 次限频等待后仍未恢复，暂停该店";}
                else if(state is not (DailyTaskState.QuotaExhausted or DailyTaskState.FrequencyStopped))
                {
                    if(kindCount>=target){state=DailyTaskState.Completed;detail="今日目标已完成";}
                    else if(kind==DailyTaskKind.Messages && counts.Messages+counts.PendingMessages>=target){state=DailyTaskState.NeedsAttention;detail="未确认消息占用剩余预算，请核实发送回执";}
                    else if(state==DailyTaskState.LocalViewLimit){state=DailyTaskState.Pending;detail="等待按今日目标继续采集";}
                    else if(state is DailyTaskState.Completed or DailyTaskState.Stopped){state=DailyTaskState.Pending;}
                }
                // A LocalViewLimit row's retry time is ignored. The item uses whichever is later,
                // the resume time or the retry time. Example: retry 10:00 and resume 10:05 gives
                // 10:05; with no resume time the retry time is used.
                var retryAt=p.State==DailyTaskState.LocalViewLimit?null:p.RetryAt; var item=new DailyWorkItem(day,plan,kind,new DailyTaskProgress(day,plan.ShopName,kind,target,kindCount,counts.Views,state,p.Failures,resumeAt is not null && resumeAt>(retryAt??DateTimeOffset.MinValue)?resumeAt:retryAt,detail,p.Page,p.Position,p.TotalPages,p.PageSize,p.TalentName,p.UpdatedAtUtc));
                // The last attempt is kept next to the item only for ordering in GetDueWork.
                result.Add(new StoredWork(item,p.LastAttempt));
            }
        }
        return result;
    }
    private static DailyCounts Counts(SqliteConnection c,SqliteTransaction? tx,string shop,DateOnly day)
    {
        // Refreshes the identity map first so that new shop ids in bd_account_names are included
        // in the joins below.
        FreezeIdentities(c,tx);
        var args=new (string,object)[]{("$shop",shop),("$start",DailyTaskClock.Start(day).UtcTicks),("$end",DailyTaskClock.Start(day.AddDays(1)).UtcTicks)};
        // Contacts count distinct talents, so several events for one talent in the window add only
        // 1.
        var contacts=TableExists(c,tx,"bd_contact_collection_events") ? Scalar(c,tx,"""
SELECT COUNT(DISTINCT e.talent_appid) FROM bd_contact_collection_events e
JOIN bd_daily_identities n ON n.shop_id=e.shop_id
WHERE n.shop_name=$shop COLLATE BINARY
 AND bd_daily_ticks(e.collected_at_utc)>=$start AND bd_daily_ticks(e.collected_at_utc)<$end
""",args) : 0L;
        long messages=0,pending=0;
        bool hasSteps=TableExists(c,tx,"bd_send_steps");
        // Send steps without a reservation are attributed to the shop through the identity map and
        // the day window. Confirmed ones count as sent and InFlight ones as pending. This needs
        // the shop_id column.
        if(hasSteps && HasShopColumn(c,tx))
        using(var unreserved=Command(c,tx,"SELECT COUNT(CASE WHEN s.state='Confirmed' THEN 1 END),COUNT(CASE WHEN s.state='InFlight' THEN 1 END)\nFROM bd_send_steps s JOIN bd_daily_identities n ON n.shop_id=s.shop_id\nWHERE n.shop_name=$shop COLLATE BINARY\n AND bd_daily_ticks(s.updated_at)>=$start AND bd_daily_ticks(s.updated_at)<$end\n AND NOT EXISTS(SELECT 1 FROM bd_daily_messages m WHERE m.step_key=s.step_key)",args))
        using(var r=unreserved.ExecuteReader()){r.Read();messages=r.GetInt64(0);pending=r.GetInt64(1);}
        // Reserved messages are counted by the shop and day stored on the reservation. A Confirmed
        // step is counted as sent. A missing step or any other state is counted as pending.
        // Without bd_send_steps, every reservation is pending.
        if(hasSteps){using var cmd=Command(c,tx,"SELECT COUNT(CASE WHEN s.state='Confirmed' THEN 1 END),\n COUNT(CASE WHEN s.step_key IS NULL OR s.state<>'Confirmed' THEN 1 END)\nFROM bd_daily_messages m LEFT JOIN bd_send_steps s ON s.step_key=m.step_key\nWHERE m.shop_name=$shop AND m.day=$day",("$shop",shop),("$day",Day(day)));using var r=cmd.ExecuteReader();r.Read();messages+=r.GetInt64(0);pending+=r.GetInt64(1);}
        else pending+=Scalar(c,tx,"SELECT COUNT(*) FROM bd_daily_messages WHERE shop_name=$shop AND day=$day",("$shop",shop),("$day",Day(day)));
        // Views include unconfirmed reservations.
        long views=Scalar(c,tx,"SELECT COUNT(*) FROM bd_daily_views WHERE shop_name=$shop AND day=$day",("$shop",shop),("$day",Day(day)));
        return new DailyCounts(contacts,messages,views,pending);
    }
    private static void FreezeIdentities(SqliteConnection c,SqliteTransaction? tx)
    {
        if(!TableExists(c,tx,"bd_account_names")) return;
        // Names are trimmed through bd_daily_name, and blank ids or names are skipped. INSERT OR
        // IGNORE never replaces a mapping that already exists, so the first name recorded for a
        // shop id stays.
        Execute(c,tx,"""
INSERT OR IGNORE INTO bd_daily_identities(shop_id,shop_name)
SELECT shop_id,bd_daily_name(name) FROM bd_account_names
WHERE shop_id IS NOT NULL AND bd_daily_name(shop_id)<>'' AND name IS NOT NULL AND bd_daily_name(name)<>''
""");
    }
    private static List<DailyShopPlan> Plans(SqliteConnection c,SqliteTransaction? tx)
    {using var cmd=Command(c,tx,"SELECT shop_name,contact_target,message_target,view_limit,enabled,execution_json FROM bd_daily_plans ORDER BY shop_name COLLATE BINARY");using var r=cmd.ExecuteReader();var result=new List<DailyShopPlan>();while(r.Read())result.Add(new DailyShopPlan(r.GetString(0),r.GetInt32(1),r.GetInt32(2),r.GetInt32(3),r.GetBoolean(4),r.GetString(5)));return result;}
    /// <summary>
    /// With no row, the configuration is disabled, not repeating, and has a default start day.
    /// </summary>
    private static DailyRunConfiguration Configuration(SqliteConnection c,SqliteTransaction? tx){using var cmd=Command(c,tx,"SELECT enabled,repeat_daily,start_day FROM bd_daily_configuration WHERE id=1");using var r=cmd.ExecuteReader();return r.Read()?new(r.GetBoolean(0),r.GetBoolean(1),DateOnly.ParseExact(r.GetString(2),"yyyy-MM-dd",CultureInfo.InvariantCulture)):new(false,false,default);}
    /// <summary>
    /// Called before Progress in Work and RecordResult, because Progress throws when the row is
    /// missing.
    /// </summary>
    private static void EnsureProgress(SqliteConnection c,SqliteTransaction? tx,string shop,DateOnly day,DailyTaskKind kind)=>Execute(c,tx,"INSERT OR IGNORE INTO bd_daily_progress(shop_name,day,kind,state) VALUES($shop,$day,$kind,$pending)",("$shop",shop),("$day",Day(day)),("$kind",(int)kind),("$pending",(int)DailyTaskState.Pending));
    private static StoredProgress Progress(SqliteConnection c,SqliteTransaction? tx,string shop,DateOnly day,DailyTaskKind kind)
    {
        using var cmd=Command(c,tx,"""
SELECT state,failure_count,retry_at_utc,detail,page,position,last_attempt_ticks,baseline_completed,
 total_pages,page_size,talent_name,updated_at_utc
FROM bd_daily_progress WHERE shop_name=$shop AND day=$day AND kind=$kind
""",("$shop",Shop(shop)),("$day",Day(day)),("$kind",(int)kind));using var r=cmd.ExecuteReader();if(!r.Read())throw new InvalidOperationException("每日任务状态缺失。");
        // Columns are read by position in the SELECT order, so the select list and this
        // constructor must stay in step.
        return new((DailyTaskState)r.GetInt32(0),r.GetInt32(1),r.IsDBNull(2)?null:DateTimeOffset.Parse(r.GetString(2),CultureInfo.InvariantCulture),r.GetString(3),r.GetInt32(4),r.GetInt32(5),r.IsDBNull(6)?null:r.GetInt64(6),r.GetInt64(7),r.GetInt32(8),r.GetInt32(9),r.GetString(10),r.IsDBNull(11)?null:DateTimeOffset.Parse(r.GetString(11),CultureInfo.InvariantCulture));
    }
    private static int Frequency(SqliteConnection c,SqliteTransaction? tx,string shop,DateOnly day)=>checked((int)Scalar(c,tx,"SELECT COALESCE(MAX(waits),0) FROM bd_daily_frequency WHERE shop_name=$shop AND day=$day",("$shop",shop),("$day",Day(day))));
    private static DateTimeOffset? FrequencyResume(SqliteConnection c,SqliteTransaction? tx,string shop,DateOnly day)
    {using var cmd=Command(c,tx,"SELECT resume_at_utc FROM bd_daily_frequency_resume WHERE shop_name=$shop AND day=$day\nORDER BY bd_daily_ticks(resume_at_utc) DESC LIMIT 1",("$shop",shop),("$day",Day(day)));return cmd.ExecuteScalar() is string resume?DateTimeOffset.Parse(resume,CultureInfo.InvariantCulture):null;}
    /// <summary>
    /// Looks at every shop and day, so a Running row left over from an earlier day blocks all new
    /// work until RecoverInterrupted runs.
    /// </summary>
    private static bool HasRunning(SqliteConnection c,SqliteTransaction? tx)=>Scalar(c,tx,"SELECT COUNT(*) FROM bd_daily_progress WHERE state=$running",("$running",(int)DailyTaskState.Running))>0;
    /// <summary>
    /// A zero target is never due. Only Pending and WaitingRetry are runnable, and only once their
    /// retry time has passed or when there is none.
    /// </summary>
    private static bool IsDue(DailyTaskProgress p,DateTimeOffset now)=> p.Target>0 && p.State is DailyTaskState.Pending or DailyTaskState.WaitingRetry && (p.RetryAtUtc is null || p.RetryAtUtc<=now);

    private SqliteConnection Open()
    { var c=_db.OpenConnection(); c.CreateFunction("bd_daily_name",(string? value)=>value?.Trim(),true); c.CreateFunction<string?,long?>("bd_daily_ticks",UtcTicks,true); return c; }
    private static long? UtcTicks(string? value)
    {
        // Only strings with an explicit zone are accepted: a trailing Z or a ±hh:mm suffix. Others
        // give null, and SQL comparisons with null are never true, so such rows fall out of every
        // time-window query.
        if(string.IsNullOrWhiteSpace(value) || (!value.EndsWith('Z') && (value.Length<6 || value[^6] is not ('+' or '-') || value[^3]!=':')) ||
           !DateTimeOffset.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.None,out var parsed)) return null;
        return parsed.UtcTicks;
    }
    private static bool TableExists(SqliteConnection c,SqliteTransaction? tx,string table)=>Scalar(c,tx,"SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$table",("$table",table))!=0;
    private static bool HasShopColumn(SqliteConnection c,SqliteTransaction? tx)=>Scalar(c,tx,"SELECT COUNT(*) FROM pragma_table_info('bd_send_steps') WHERE name='shop_id'")!=0;
    private static SqliteCommand Command(SqliteConnection c,SqliteTransaction? tx,string sql,params (string,object)[] args)
    {var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText=sql;foreach(var(p,v)in args)cmd.Parameters.AddWithValue(p,v);return cmd;}
    private static int Execute(SqliteConnection c,SqliteTransaction? tx,string sql,params (string,object)[] args){using var cmd=Command(c,tx,sql,args);return cmd.ExecuteNonQuery();}
    /// <summary>
    /// Used only with COUNT or COALESCE queries, which always return one integer value.
    /// </summary>
    private static long Scalar(SqliteConnection c,SqliteTransaction? tx,string sql,params (string,object)[] args){using var cmd=Command(c,tx,sql,args);return Convert.ToInt64(cmd.ExecuteScalar(),CultureInfo.InvariantCulture);}
    /// <summary>
    /// The parameters every progress-row update needs. The shop is trimmed the same way as when the
    /// row was created.
    /// </summary>
    private static (string,object)[] Key(DailyWorkItem w)=>[("$shop",Shop(w.Plan.ShopName)),("$day",Day(w.Day)),("$kind",(int)w.Kind)];
    /// <summary>
    /// Blank names throw. All callers go through here, so stored keys are never padded.
    /// </summary>
    private static string Shop(string value){ArgumentException.ThrowIfNullOrWhiteSpace(value);return value.Trim();}
    private static string Day(DateOnly value)=>value.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
    /// <summary>
    /// Converts to UTC first, so the same instant always produces the same string and sorts
    /// correctly.
    /// </summary>
    private static string Iso(DateTimeOffset value)=>value.ToUniversalTime().ToString("O",CultureInfo.InvariantCulture);
    /// <summary>
    /// Retry delay in seconds by failure count: 1 or fewer gives 30, 2 gives 180, and 3 or more
    /// gives 600.
    /// </summary>
    private static int Backoff(int failures)=>failures switch{<=1=>30,2=>180,_=>600};
    private sealed record StoredWork(DailyWorkItem Item,long? LastAttempt);
    /// <summary>
    /// A snapshot of one progress row. Baseline is the completed count recorded by MarkRunning, and
    /// LastAttempt holds UTC ticks.
    /// </summary>
    private sealed record StoredProgress(DailyTaskState State,int Failures,DateTimeOffset? RetryAt,string Detail,int Page,int Position,long? LastAttempt,long Baseline,int TotalPages,int PageSize,string TalentName,DateTimeOffset? UpdatedAtUtc);
}
