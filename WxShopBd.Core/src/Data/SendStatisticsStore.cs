/*
 * Records send runs in SQLite, along with the per-target outcome of each run, and reports
 * statistics over them. A run is created as Running, moves its page position while running, and
 * ends once with FinishRun, which also settles any targets still marked Processing. Targets go to
 * one of two tables, depending on whether a shop id is given; reads merge the two through
 * TargetRows. ReadSnapshot, ListRuns and ListTargets each run their queries in one deferred
 * transaction so the counts and rows they return agree. Message counts come from confirmed rows in
 * bd_send_steps.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
/// <summary>发送执行、目标账号与有效消息统计的持久化边界。</summary>
namespace WxShopBd.Core.Data;
public sealed class SendStatisticsStore
{
    private readonly AppDatabase _db;
    /// <summary>
    /// Column order must match the indexes read in MapRun; ListRuns and ReadRun both select through
    /// this list.
    /// </summary>
    private const string RunColumns = "run_id,flow_name,filter_summary,maximum,started_at_utc,finished_at_utc,state,detail,current_page,page_position,page_count,total_pages";
    /// <summary>
    /// Merges shop-less and per-shop target rows into one shape, giving shop-less rows a NULL
    /// shop_id so callers filter and count both kinds alike.
    /// </summary>
    private const string TargetRows = """
        SELECT run_id,talent_appid,nickname,page,position,state,detail,updated_at_utc,NULL AS shop_id FROM bd_send_run_targets
        UNION ALL
        SELECT run_id,talent_appid,nickname,page,position,state,detail,updated_at_utc,shop_id FROM bd_send_run_shop_targets
        """;
    /// <summary>
    /// The schema uses IF NOT EXISTS, so building the store again against an existing database
    /// leaves its tables and data as they are. The CHECK lists hold the allowed state names; a
    /// SendRunState or SendTargetState name outside them makes the write fail. The indexes follow
    /// the ORDER BY columns used by ListRuns and ListTargets.
    /// </summary>
    public SendStatisticsStore(AppDatabase db){_db=db;_=new SendStepStore(db);using var c=db.OpenConnection();using var cmd=c.CreateCommand();cmd.CommandText="""
        CREATE TABLE IF NOT EXISTS bd_send_runs (
         run_id TEXT PRIMARY KEY, flow_name TEXT NOT NULL, filter_summary TEXT NOT NULL,
         maximum INTEGER NOT NULL, started_at_utc TEXT NOT NULL, finished_at_utc TEXT,
         state TEXT NOT NULL CHECK(state IN ('Running','Completed','Stopped','Interrupted')),
         detail TEXT NOT NULL DEFAULT '', current_page INTEGER NOT NULL DEFAULT 0,
         page_position INTEGER NOT NULL DEFAULT 0, page_count INTEGER NOT NULL DEFAULT 0,
         total_pages INTEGER NOT NULL DEFAULT 0
        );
        CREATE TABLE IF NOT EXISTS bd_send_run_targets (
         run_id TEXT NOT NULL, talent_appid TEXT NOT NULL, nickname TEXT NOT NULL,
         page INTEGER NOT NULL, position INTEGER NOT NULL,
         state TEXT NOT NULL CHECK(state IN ('Processing','Completed','Failed','PendingReview','Skipped','Interrupted')),
         detail TEXT NOT NULL DEFAULT '', updated_at_utc TEXT NOT NULL,
         PRIMARY KEY(run_id,talent_appid), FOREIGN KEY(run_id) REFERENCES bd_send_runs(run_id)
        );
        CREATE TABLE IF NOT EXISTS bd_send_run_shop_targets (
         run_id TEXT NOT NULL, shop_id TEXT NOT NULL, talent_appid TEXT NOT NULL, nickname TEXT NOT NULL,
         page INTEGER NOT NULL, position INTEGER NOT NULL,
         state TEXT NOT NULL CHECK(state IN ('Processing','Completed','Failed','PendingReview','Skipped','Interrupted')),
         detail TEXT NOT NULL DEFAULT '', updated_at_utc TEXT NOT NULL,
         PRIMARY KEY(run_id,shop_id,talent_appid), FOREIGN KEY(run_id) REFERENCES bd_send_runs(run_id)
        );
        CREATE INDEX IF NOT EXISTS ix_bd_runs_started ON bd_send_runs(started_at_utc,run_id);
        CREATE INDEX IF NOT EXISTS ix_bd_targets_position ON bd_send_run_targets(run_id,page,position,talent_appid);
        CREATE INDEX IF NOT EXISTS ix_bd_shop_targets_position ON bd_send_run_shop_targets(run_id,page,position,shop_id,talent_appid);
        """;cmd.ExecuteNonQuery();}
    /// <summary>
    /// Returns a new 32-character hex id ("N" format). The start time is the given time or the
    /// current UTC time, stored as a UTC round-trip string, so text order on started_at_utc follows
    /// time order. A negative maximum throws before the database is touched.
    /// </summary>
    public string CreateRun(string flowName,string filterSummary,int maximum,DateTimeOffset? now=null){ArgumentOutOfRangeException.ThrowIfNegative(maximum);string id=Guid.NewGuid().ToString("N");using var c=_db.OpenConnection();using var cmd=c.CreateCommand();cmd.CommandText="INSERT INTO bd_send_runs(run_id,flow_name,filter_summary,maximum,started_at_utc,state) VALUES($id,$flow,$filter,$max,$at,'Running')";cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$flow",flowName??"");cmd.Parameters.AddWithValue("$filter",filterSummary??"");cmd.Parameters.AddWithValue("$max",maximum);cmd.Parameters.AddWithValue("$at",Iso(now??DateTimeOffset.UtcNow));cmd.ExecuteNonQuery();return id;}
    /// <summary>
    /// Only a run still in the Running state is updated; for a finished or unknown run id the
    /// UPDATE matches no row and nothing happens, with no error.
    /// </summary>
    public void UpdatePosition(string runId,int page,int pagePosition,int pageCount,int totalPages){ArgumentException.ThrowIfNullOrWhiteSpace(runId);ArgumentOutOfRangeException.ThrowIfNegative(page);ArgumentOutOfRangeException.ThrowIfNegative(pagePosition);ArgumentOutOfRangeException.ThrowIfNegative(pageCount);ArgumentOutOfRangeException.ThrowIfNegative(totalPages);using var c=_db.OpenConnection();using var cmd=c.CreateCommand();cmd.CommandText="UPDATE bd_send_runs SET current_page=$page,page_position=$pos,page_count=$count,total_pages=$total WHERE run_id=$run AND state='Running'";cmd.Parameters.AddWithValue("$run",runId);cmd.Parameters.AddWithValue("$page",page);cmd.Parameters.AddWithValue("$pos",pagePosition);cmd.Parameters.AddWithValue("$count",pageCount);cmd.Parameters.AddWithValue("$total",totalPages);cmd.ExecuteNonQuery();}
    /// <summary>
    /// A blank or whitespace shop id is treated as null, which sends the row to bd_send_run_targets
    /// instead of the per-shop table.
    /// </summary>
    public void RecordTarget(string runId,string appid,string nickname,int page,int position,SendTargetState state,string detail,string? shopId=null){ArgumentException.ThrowIfNullOrWhiteSpace(runId);ArgumentException.ThrowIfNullOrWhiteSpace(appid);ArgumentOutOfRangeException.ThrowIfNegative(page);ArgumentOutOfRangeException.ThrowIfNegative(position);if(!Enum.IsDefined(state))throw new ArgumentOutOfRangeException(nameof(state));shopId=string.IsNullOrWhiteSpace(shopId)?null:shopId;
        using var c=_db.OpenConnection();using var cmd=c.CreateCommand();
        // Each upsert is keyed on the table's primary key, so recording the same target again
        // overwrites its nickname, position, state, detail and time. For example, Processing
        // followed by Completed leaves one Completed row.
        cmd.CommandText=shopId==null?"""
        INSERT INTO bd_send_run_targets(run_id,talent_appid,nickname,page,position,state,detail,updated_at_utc)
        VALUES($run,$appid,$name,$page,$pos,$state,$detail,$at)
        ON CONFLICT(run_id,talent_appid) DO UPDATE SET nickname=excluded.nickname,page=excluded.page,
         position=excluded.position,state=excluded.state,detail=excluded.detail,updated_at_utc=excluded.updated_at_utc
        """:"""
        INSERT INTO bd_send_run_shop_targets(run_id,shop_id,talent_appid,nickname,page,position,state,detail,updated_at_utc)
        VALUES($run,$shop,$appid,$name,$page,$pos,$state,$detail,$at)
        ON CONFLICT(run_id,shop_id,talent_appid) DO UPDATE SET nickname=excluded.nickname,page=excluded.page,
         position=excluded.position,state=excluded.state,detail=excluded.detail,updated_at_utc=excluded.updated_at_utc
        """;if(shopId!=null)cmd.Parameters.AddWithValue("$shop",shopId);
        // The state is stored by enum name. The timestamp is always the current time, unlike
        // CreateRun, which takes an optional one.
        cmd.Parameters.AddWithValue("$run",runId);cmd.Parameters.AddWithValue("$appid",appid);cmd.Parameters.AddWithValue("$name",nickname??"");cmd.Parameters.AddWithValue("$page",page);cmd.Parameters.AddWithValue("$pos",position);cmd.Parameters.AddWithValue("$state",state.ToString());cmd.Parameters.AddWithValue("$detail",detail??"");cmd.Parameters.AddWithValue("$at",Iso(DateTimeOffset.UtcNow));cmd.ExecuteNonQuery();}
    /// <summary>
    /// Running is rejected because a finished run cannot go back to that state.
    /// </summary>
    public void FinishRun(string runId,SendRunState state,string detail){ArgumentException.ThrowIfNullOrWhiteSpace(runId);if(!Enum.IsDefined(state)||state==SendRunState.Running)throw new ArgumentOutOfRangeException(nameof(state));using var c=_db.OpenConnection();using var tx=c.BeginTransaction();
        // One timestamp is shared by the run and every target reconciled below, so they show the
        // same finish time.
        using var update=c.CreateCommand();update.Transaction=tx;update.CommandText="UPDATE bd_send_runs SET state=$state,detail=$detail,finished_at_utc=$at WHERE run_id=$run AND state='Running'";update.Parameters.AddWithValue("$run",runId);update.Parameters.AddWithValue("$state",state.ToString());update.Parameters.AddWithValue("$detail",detail??"");var at=Iso(DateTimeOffset.UtcNow);update.Parameters.AddWithValue("$at",at);
        // Exactly one changed row means this call moved the run out of Running. A second call, or
        // an unknown id, changes nothing, skips reconciliation and commits an empty transaction.
        if(update.ExecuteNonQuery()==1){
        // Each target still Processing becomes PendingReview if a matching step is InFlight, and
        // Interrupted otherwise. Shop-less targets match only steps whose shop_id is NULL;
        // per-shop targets match on shop_id as well.
        using var reconcile=c.CreateCommand();reconcile.Transaction=tx;reconcile.CommandText="""
        UPDATE bd_send_run_targets SET
         state=CASE WHEN EXISTS(SELECT 1 FROM bd_send_steps s WHERE s.run_id=bd_send_run_targets.run_id
             AND s.shop_id IS NULL AND s.talent_appid=bd_send_run_targets.talent_appid AND s.state='InFlight')
           THEN 'PendingReview' ELSE 'Interrupted' END,
         detail=CASE WHEN EXISTS(SELECT 1 FROM bd_send_steps s WHERE s.run_id=bd_send_run_targets.run_id
             AND s.shop_id IS NULL AND s.talent_appid=bd_send_run_targets.talent_appid AND s.state='InFlight')
           THEN '发送结果待核验' ELSE '执行结束前未完成' END,
         updated_at_utc=$at
        WHERE run_id=$run AND state='Processing';
        UPDATE bd_send_run_shop_targets SET
         state=CASE WHEN EXISTS(SELECT 1 FROM bd_send_steps s WHERE s.run_id=bd_send_run_shop_targets.run_id
             AND s.shop_id=bd_send_run_shop_targets.shop_id AND s.talent_appid=bd_send_run_shop_targets.talent_appid AND s.state='InFlight')
           THEN 'PendingReview' ELSE 'Interrupted' END,
         detail=CASE WHEN EXISTS(SELECT 1 FROM bd_send_steps s WHERE s.run_id=bd_send_run_shop_targets.run_id
             AND s.shop_id=bd_send_run_shop_targets.shop_id AND s.talent_appid=bd_send_run_shop_targets.talent_appid AND s.state='InFlight')
           THEN '发送结果待核验' ELSE '执行结束前未完成' END,
         updated_at_utc=$at
        WHERE run_id=$run AND state='Processing';
        """;reconcile.Parameters.AddWithValue("$run",runId);reconcile.Parameters.AddWithValue("$at",at);reconcile.ExecuteNonQuery();}
        // The run state and the target reconciliation commit together or not at all.
        tx.Commit();}
    /// <summary>
    /// Same lookup as ReadRun with no id: the run with the latest start time, or null if there are
    /// no runs.
    /// </summary>
    public SendRunRecord? GetLatestRun(){using var c=_db.OpenConnection();return ReadRun(c,null);}
    /// <summary>
    /// "Today" is the calendar date of the given time (default: now) in the given zone (default:
    /// the local zone). $start and $end below are that date's midnight and the next midnight, in
    /// local-clock ticks.
    /// </summary>
    public SendStatisticsSnapshot ReadSnapshot(string? runId=null,DateTimeOffset? now=null,TimeZoneInfo? timeZone=null){var zone=timeZone??TimeZoneInfo.Local;var today=TimeZoneInfo.ConvertTime(now??DateTimeOffset.UtcNow,zone).Date;
        // The SQL function lets the query convert each step's updated_at into ticks on the same
        // local clock as $start and $end. The deferred transaction keeps the run lookup and both
        // count queries on one consistent view.
        using var c=_db.OpenConnection();c.CreateFunction<string?,long?>("bd_local_ticks",value=>LocalTicks(value,zone),isDeterministic:true);using var tx=c.BeginTransaction(deferred:true);var run=ReadRun(c,runId,tx);
        // For each (shop_id, talent_appid) pair with confirmed steps, the query counts the steps
        // in this run, the steps today and all steps. Each SendCounts pairs the number of pairs
        // with at least one step against the total steps. For example, two confirmed steps for
        // (NULL, A) in this run and one for (S1, A) in another give a session count of (1, 2) and
        // a lifetime count of (2, 3). If no run is found, $run is NULL, so the session counts are
        // 0. An aggregate with no GROUP BY always returns one row, and COALESCE turns the empty
        // SUM into 0, which is why Read is not checked.
        using var messageCmd=c.CreateCommand();messageCmd.Transaction=tx;messageCmd.CommandText="""
        WITH confirmed AS (
         SELECT shop_id,talent_appid,run_id,bd_local_ticks(updated_at) AS local_at FROM bd_send_steps WHERE state='Confirmed'
        ), scoped AS (
         SELECT shop_id,talent_appid,COUNT(CASE WHEN run_id=$run THEN 1 END) AS session_messages,
          COUNT(CASE WHEN local_at >= $start AND local_at < $end THEN 1 END) AS today_messages,
          COUNT(*) AS lifetime_messages
         FROM confirmed GROUP BY shop_id,talent_appid
        )
        SELECT
         COUNT(CASE WHEN session_messages>0 THEN 1 END),COALESCE(SUM(session_messages),0),
         COUNT(CASE WHEN today_messages>0 THEN 1 END),COALESCE(SUM(today_messages),0),
         COUNT(*),COALESCE(SUM(lifetime_messages),0) FROM scoped
        """;messageCmd.Parameters.AddWithValue("$run",(object?)run?.RunId??DBNull.Value);messageCmd.Parameters.AddWithValue("$start",today.Ticks);messageCmd.Parameters.AddWithValue("$end",today.AddDays(1).Ticks);SendCounts session,todayCounts,lifetime;using(var u=messageCmd.ExecuteReader()){u.Read();session=new SendCounts(u.GetInt32(0),u.GetInt32(1));todayCounts=new SendCounts(u.GetInt32(2),u.GetInt32(3));lifetime=new SendCounts(u.GetInt32(4),u.GetInt32(5));}using var targetCmd=c.CreateCommand();targetCmd.Transaction=tx;targetCmd.CommandText=$"""
        WITH targets AS ({TargetRows})
        SELECT COUNT(CASE WHEN state<>'Processing' THEN 1 END),COUNT(CASE WHEN state='Failed' THEN 1 END),
         COUNT(CASE WHEN state='PendingReview' THEN 1 END),COUNT(CASE WHEN state='Skipped' THEN 1 END)
        FROM targets WHERE run_id=$run
        """;targetCmd.Parameters.AddWithValue("$run",(object?)run?.RunId??DBNull.Value);SendStatisticsSnapshot snapshot;using(var v=targetCmd.ExecuteReader()){v.Read();snapshot=new SendStatisticsSnapshot(run,session,todayCounts,lifetime,v.GetInt32(0),v.GetInt32(1),v.GetInt32(2),v.GetInt32(3));}tx.Commit();return snapshot;
    }
    /// <summary>
    /// The total counts every run, not just this page. It is read in the same transaction as the
    /// page so the two agree. rowid breaks ties between runs with equal start times.
    /// </summary>
    public SendStatisticsPage<SendRunRecord> ListRuns(int offset=0,int limit=50){ValidatePage(offset,limit);using var c=_db.OpenConnection();using var tx=c.BeginTransaction(deferred:true);
        using var count=c.CreateCommand();count.Transaction=tx;count.CommandText="SELECT COUNT(*) FROM bd_send_runs";var total=Convert.ToInt32(count.ExecuteScalar());
        using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText=$"SELECT {RunColumns} FROM bd_send_runs ORDER BY started_at_utc DESC,rowid DESC LIMIT $limit OFFSET $offset";cmd.Parameters.AddWithValue("$limit",limit);cmd.Parameters.AddWithValue("$offset",offset);var items=new List<SendRunRecord>();using(var r=cmd.ExecuteReader())while(r.Read())items.Add(MapRun(r));tx.Commit();return new SendStatisticsPage<SendRunRecord>(items,total);
    }
    /// <summary>
    /// The total includes both shop-less and per-shop targets of the run.
    /// </summary>
    public SendStatisticsPage<SendTargetRecord> ListTargets(string runId,int offset=0,int limit=100){ArgumentException.ThrowIfNullOrWhiteSpace(runId);ValidatePage(offset,limit);using var c=_db.OpenConnection();using var tx=c.BeginTransaction(deferred:true);
        using var count=c.CreateCommand();count.Transaction=tx;count.CommandText=$"WITH targets AS ({TargetRows}) SELECT COUNT(*) FROM targets WHERE run_id=$run";count.Parameters.AddWithValue("$run",runId);var total=Convert.ToInt32(count.ExecuteScalar());
        // The correlated subquery counts the target's confirmed steps. IS is used so a NULL
        // shop_id on a shop-less target matches NULL in bd_send_steps, which = would not. Ordering
        // ends with talent_appid and shop_id so rows at the same page and position keep a stable
        // order across pages.
        using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText=$"""
        WITH targets AS ({TargetRows})
        SELECT t.run_id,t.talent_appid,t.nickname,t.page,t.position,t.state,t.detail,t.updated_at_utc,
         (SELECT COUNT(*) FROM bd_send_steps s WHERE s.run_id=t.run_id AND s.shop_id IS t.shop_id
             AND s.talent_appid=t.talent_appid AND s.state='Confirmed'),t.shop_id
        FROM targets t WHERE t.run_id=$run ORDER BY t.page,t.position,t.talent_appid,t.shop_id LIMIT $limit OFFSET $offset
        """;cmd.Parameters.AddWithValue("$run",runId);cmd.Parameters.AddWithValue("$limit",limit);cmd.Parameters.AddWithValue("$offset",offset);
        var items=new List<SendTargetRecord>();using(var r=cmd.ExecuteReader())while(r.Read())items.Add(new SendTargetRecord(r.GetString(0),r.GetString(1),r.GetString(2),r.GetInt32(3),r.GetInt32(4),Enum.Parse<SendTargetState>(r.GetString(5)),r.GetString(6),ParseUtc(r.GetString(7)),r.GetInt32(8),r.IsDBNull(9)?null:r.GetString(9)));tx.Commit();return new SendStatisticsPage<SendTargetRecord>(items,total);
    }
    /// <summary>
    /// With no id, returns the latest-started run (rowid breaks ties); with an id, returns that
    /// run. Either way it returns null when no row matches.
    /// </summary>
    private static SendRunRecord? ReadRun(SqliteConnection c,string? runId,SqliteTransaction? tx=null){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText=$"SELECT {RunColumns} FROM bd_send_runs "+(runId==null?"ORDER BY started_at_utc DESC,rowid DESC LIMIT 1":"WHERE run_id=$run");if(runId!=null)cmd.Parameters.AddWithValue("$run",runId);using var r=cmd.ExecuteReader();return r.Read()?MapRun(r):null;}
    private static SendRunRecord MapRun(SqliteDataReader r)=>new(r.GetString(0),r.GetString(1),r.GetString(2),r.GetInt32(3),ParseUtc(r.GetString(4)),r.IsDBNull(5)?null:ParseUtc(r.GetString(5)),Enum.Parse<SendRunState>(r.GetString(6)),r.GetString(7),r.GetInt32(8),r.GetInt32(9),r.GetInt32(10),r.GetInt32(11));
    /// <summary>
    /// Returns null unless the text ends in 'Z' or an offset of the form +hh:mm or -hh:mm and
    /// parses. For example, a value ending "+08:00" is accepted and a value with no offset gives
    /// null. A null makes both comparisons with $start and $end false, so that step counts toward
    /// lifetime totals but never toward today.
    /// </summary>
    private static long? LocalTicks(string? value,TimeZoneInfo zone)=>string.IsNullOrWhiteSpace(value)||!(value.EndsWith('Z')||(value.Length>=6&&(value[^6]=='+'||value[^6]=='-')&&value[^3]==':'))||!DateTimeOffset.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.None,out var parsed)?null:TimeZoneInfo.ConvertTime(parsed,zone).Ticks;
    /// <summary>
    /// Converts to UTC first so every stored value carries the same zero offset and the same
    /// fixed-width layout.
    /// </summary>
    private static string Iso(DateTimeOffset value)=>value.ToUniversalTime().ToString("O",CultureInfo.InvariantCulture);
    /// <summary>
    /// Parses a stored timestamp and returns it with a zero offset, whatever offset the text
    /// carried.
    /// </summary>
    private static DateTimeOffset ParseUtc(string value)=>DateTimeOffset.Parse(value,CultureInfo.InvariantCulture).ToUniversalTime();
    /// <summary>
    /// Offset may be 0; limit must be at least 1.
    /// </summary>
    private static void ValidatePage(int offset,int limit){ArgumentOutOfRangeException.ThrowIfNegative(offset);ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);}
}
