/*
 * Opens and prepares the program's own SQLite file: the constructor makes the folder, builds a
 * connection string and runs Init once, so every store built on this object can assume the tables,
 * added columns and indexes exist. Each caller gets a fresh, already opened connection from
 * OpenConnection and must dispose it, since no connection is kept here. Init creates missing
 * tables, then adds missing columns to older files through EnsureColumn, and only then builds
 * indexes, some of which name those added columns.
 */
using Microsoft.Data.Sqlite;

namespace WxShopBd.Core.Data;

/// <summary>
/// 软件自己记账用的本地库。只写自己的库，不碰微信核心。
/// 表：settings、op_logs、scripts、materials、send_flows、send_flow_steps、
///     name_cards、sync_queue、blacklist、talents。
/// </summary>
public sealed class AppDatabase
{
    /// <summary>
    /// Connection string holding only the data source path; it is the sole shared state, and every
    /// connection is built from it.
    /// </summary>
    private readonly string _connStr;

    public AppDatabase(string dbPath)
    {
        // SQLite cannot create the file in a folder that does not exist; CreateDirectory does
        // nothing if the folder is already there.
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
        _connStr = new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString();
        // Schema setup runs in the constructor, so building this object touches the file and any
        // schema error surfaces here rather than in a later query.
        Init();
    }

    public SqliteConnection OpenConnection()
    {
        // A new connection per call; the caller owns it and disposes it, usually with a using
        // statement.
        var c = new SqliteConnection(_connStr);
        c.Open();
        // 并发写：采集线程写，界面读，开 WAL
        using var cmd = c.CreateCommand();
        // foreign_keys is a per-connection setting in SQLite, so it must be sent on every opened
        // connection; without it the ON DELETE CASCADE rules on send_flow_steps and
        // bd_daily_shop_messages would not fire. journal_mode=WAL is kept in the file once set, so
        // repeating it changes nothing.
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;";
        cmd.ExecuteNonQuery();
        return c;
    }

    private void Init()
    {
        using var c = OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS settings (
              key   TEXT PRIMARY KEY,
              value TEXT
            );

            CREATE TABLE IF NOT EXISTS op_logs (
              id         INTEGER PRIMARY KEY AUTOINCREMENT,
              at_utc     TEXT NOT NULL,
              category   TEXT NOT NULL,
              target     TEXT,
              ok         INTEGER NOT NULL DEFAULT 1,
              detail     TEXT
            );

            CREATE TABLE IF NOT EXISTS scripts (
              id         INTEGER PRIMARY KEY AUTOINCREMENT,
              title      TEXT NOT NULL,
              body       TEXT NOT NULL,
              sort_no    INTEGER NOT NULL DEFAULT 0,
              created_at TEXT NOT NULL,
              updated_at TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS materials (
              id         INTEGER PRIMARY KEY AUTOINCREMENT,
              title      TEXT NOT NULL,
              file_path  TEXT NOT NULL,
              sort_no    INTEGER NOT NULL DEFAULT 0,
              created_at TEXT NOT NULL,
              updated_at TEXT NOT NULL
            );

            -- 发送序列模板：表达“第1步发什么、第2步发什么…”。纯配置，不依赖页面结构。
            CREATE TABLE IF NOT EXISTS send_flows (
              id         INTEGER PRIMARY KEY AUTOINCREMENT,
              name       TEXT NOT NULL,
              created_at TEXT NOT NULL,
              updated_at TEXT NOT NULL
            );

            -- 序列步骤：kind = TEXT(话术) | FILE(文件) | CARD(名片) | WAIT(等待)。
            -- ref_id：TEXT→scripts.id，FILE→materials.id，CARD→(待名片表就绪，Phase A 先用 ref_text 存名片昵称占位)。
            CREATE TABLE IF NOT EXISTS send_flow_steps (
              id         INTEGER PRIMARY KEY AUTOINCREMENT,
              flow_id    INTEGER NOT NULL,
              step_no    INTEGER NOT NULL,
              kind       TEXT NOT NULL,
              ref_id     INTEGER,
              ref_text   TEXT,
              FOREIGN KEY(flow_id) REFERENCES send_flows(id) ON DELETE CASCADE
            );

            -- 名片表（会话台「同事名片」弹窗抓来的同事列表）。发名片时按 nickname 在弹窗里定位。
            -- 只存昵称与头像；发送动作永远由用户明确触发，软件不自动发。
            CREATE TABLE IF NOT EXISTS name_cards (
              id          INTEGER PRIMARY KEY AUTOINCREMENT,
              nickname    TEXT NOT NULL UNIQUE,
              head_img    TEXT,
              captured_at TEXT NOT NULL DEFAULT ''
            );

            -- 云端上传队列（2026-07-25）：采集时入队，后台攒批推送到服务器。
            -- 不去重：用户要求不管重复与否都推，由服务端按 appid + srcAt 合并。
            -- 不写 op_logs：同步过程不出现在软件的操作日志里。
            CREATE TABLE IF NOT EXISTS sync_queue (
              id         INTEGER PRIMARY KEY AUTOINCREMENT,
              appid      TEXT NOT NULL,
              payload    TEXT NOT NULL,
              tries      INTEGER NOT NULL DEFAULT 0,
              last_err   TEXT,
              created_at TEXT NOT NULL DEFAULT ''
            );

            -- 黑名单规则（2026-07-25 用户要求：要能【提前】设，而不是只能对已出现的达人右键拉黑）。
            -- 独立于达人表：规则里的达人可以还没被采集过，照样生效。
            -- kind：APPID=达人ID精确 / NICK=昵称精确(归一后比较) / KEYWORD=昵称包含关键词
            CREATE TABLE IF NOT EXISTS blacklist (
              id         INTEGER PRIMARY KEY AUTOINCREMENT,
              kind       TEXT NOT NULL,
              value      TEXT NOT NULL,
              note       TEXT,
              created_at TEXT NOT NULL DEFAULT '',
              UNIQUE(kind, value)
            );

            -- 达人表（字段来自 getSquareTalentList 接口真实结构·2026-07-18 探明）。
            -- 唯一键=talent_appid（继承教训：联系方式/昵称相同不算重复，只认唯一ID）。区间值存原文。
            CREATE TABLE IF NOT EXISTS talents (
              id                     INTEGER PRIMARY KEY AUTOINCREMENT,
              talent_appid           TEXT NOT NULL UNIQUE,
              open_finder_id         TEXT,
              finder_username        TEXT,
              nickname               TEXT NOT NULL DEFAULT '',
              head_img               TEXT,
              sex_type               INTEGER,
              fans_number            TEXT,
              has_contact            INTEGER,
              can_invoice            INTEGER,
              official_certification INTEGER,
              top_cats_json          TEXT,
              gmv                    TEXT,
              per_uv_price           TEXT,
              live_gmv               TEXT,
              video_gmv              TEXT,
              windows_score          TEXT,
              biz_pay_gmv            TEXT,
              room_id                TEXT,
              bd_status              TEXT NOT NULL DEFAULT '待联系',
              last_contacted_at      TEXT,
              note                   TEXT,
              collected_at           TEXT NOT NULL DEFAULT '',
              updated_at             TEXT NOT NULL DEFAULT ''
            );
            """;
        // All CREATE TABLE statements run as one batch; a table that already exists is left as it
        // is, old column list included.
        cmd.ExecuteNonQuery();

        // 轻量列迁移：已有库补列（CREATE TABLE IF NOT EXISTS 不会给旧表加列）。
        EnsureColumn(c, "talents", "wechat_id", "TEXT");
        // Each call checks for the column by name and skips it if present, so the whole list can
        // run on every start, for a brand-new file and an old one alike.
        EnsureColumn(c, "talents", "phone", "TEXT");
        EnsureColumn(c, "talents", "contact_note", "TEXT");
        EnsureColumn(c, "talents", "contact_got_at", "TEXT");
        EnsureColumn(c, "talents", "pay_product_cnt", "TEXT");
        EnsureColumn(c, "talents", "pay_uv", "TEXT");
        EnsureColumn(c, "talents", "repeat_customer_uv", "TEXT");

        // 焦点号详情字段（fullusercard/get_list 实测）。
        // 达人画像 fans_sex_distr 等以 JSON 存原文。
        EnsureColumn(c, "talents", "fans_sex", "TEXT");
        EnsureColumn(c, "talents", "fans_age", "TEXT");
        EnsureColumn(c, "talents", "fans_city_level", "TEXT");
        EnsureColumn(c, "talents", "fans_ecom_level", "TEXT");
        EnsureColumn(c, "talents", "fans_pref_price", "TEXT");
        EnsureColumn(c, "talents", "fans_pref_cate", "TEXT");
        EnsureColumn(c, "talents", "live_avg_pay_gmv", "TEXT");
        EnsureColumn(c, "talents", "live_avg_uv", "TEXT");
        EnsureColumn(c, "talents", "live_cnt", "TEXT");
        EnsureColumn(c, "talents", "video_cnt", "TEXT");
        // 详情接口原样响应（自己库成立，不做聚合）。
        EnsureColumn(c, "talents", "detail_core_json", "TEXT");
        EnsureColumn(c, "talents", "detail_fans_json", "TEXT");
        EnsureColumn(c, "talents", "detail_sales_json", "TEXT");
        EnsureColumn(c, "talents", "detail_collected_at", "TEXT");
        // 达人行上的拉黑标记。
        EnsureColumn(c, "talents", "blacklisted", "INTEGER NOT NULL DEFAULT 0");
        // 私信发送时间。
        EnsureColumn(c, "talents", "sent_at", "TEXT");
        // 上传批次。
        EnsureColumn(c, "sync_queue", "batch_id", "TEXT");
        // Rows that existed before a column was added read NULL in it, since these declarations
        // give no default; only blacklisted fills old rows with 0.
        EnsureColumn(c, "sync_queue", "batch_version", "TEXT");

        // Indexes come after the column migration because ix_talents_black and ix_syncq_batch name
        // blacklisted and batch_id, which an older file only has once EnsureColumn has added them;
        // creating them earlier would fail on such a file.
        using var idx = c.CreateCommand();
        idx.CommandText = """
            CREATE INDEX IF NOT EXISTS ix_oplogs_at    ON op_logs(at_utc);
            CREATE INDEX IF NOT EXISTS ix_steps_flow   ON send_flow_steps(flow_id, step_no);
            CREATE INDEX IF NOT EXISTS ix_talents_status ON talents(bd_status);
            CREATE INDEX IF NOT EXISTS ix_talents_black  ON talents(blacklisted);
            CREATE INDEX IF NOT EXISTS ix_syncq_tries    ON sync_queue(tries, id);
            CREATE INDEX IF NOT EXISTS ix_syncq_batch    ON sync_queue(batch_id, id);
            """;
        idx.ExecuteNonQuery();
    }

    /// <summary>表不存在该列则补上（SQLite 的 ADD COLUMN 不支持 IF NOT EXISTS，需先探查）。</summary>
    public static void EnsureColumn(SqliteConnection c, string table, string column, string typeDecl)
    {
        // The reader is closed at the end of this block, before the ALTER TABLE runs on the same
        // connection.
        using (var q = c.CreateCommand())
        {
            // table_info yields one row per column with the name at position 1, compared ignoring
            // case as SQLite identifiers are. Table and column are put into the text directly
            // because SQLite takes no parameters for identifiers, so callers pass fixed names.
            q.CommandText = $"PRAGMA table_info({table})";
            using var r = q.ExecuteReader();
            while (r.Read())
                if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return;
        }
        // Reached only when no row matched; a table with no columns listed, as for a missing
        // table, also lands here and the ALTER TABLE then fails.
        using var a = c.CreateCommand();
        // SQLite accepts NOT NULL on an added column only together with a non-NULL default, which
        // is why blacklisted is declared with DEFAULT 0.
        a.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {typeDecl}";
        a.ExecuteNonQuery();
    }
}
