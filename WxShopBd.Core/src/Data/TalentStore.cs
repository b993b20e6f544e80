/*
 * Stores talent rows in SQLite, keyed by talent_appid, and reads them back. Each public method
 * opens its own connection from AppDatabase, and only Upsert wraps its work in a transaction.
 * Upsert inserts new rows or overwrites the collected columns of existing ones, while
 * UpdateContact, SaveDetail, UpdateRoomId, SetBlacklist and MarkSent each write their own set of
 * columns. UpdateContact and SaveDetail use COALESCE(NULLIF(x,''), col), so an empty input keeps
 * the stored value. GetByAppid and List select the same 45 columns in a fixed order that
 * ReadTalent reads by position, and the Count methods return simple aggregates.
 */
using Microsoft.Data.Sqlite;
using WxShopBd.Core.Domain;
using WxShopBd.Core.Text;
using WxShopBd.Core.Time;

namespace WxShopBd.Core.Data;

public sealed class TalentStore
{
    /// <summary>
    /// The only state this store holds; no connection stays open between calls.
    /// </summary>
    private readonly AppDatabase _db;
    public TalentStore(AppDatabase db) => _db = db;

    /// 批量 upsert，返回 (新增, 更新) 数。
    /// 「更新」只刷新采集刷新才有的字段（粉丝数/授信/GMV…），绝不碰可编辑区（BdStatus/Note/微信/电话/直播间…）。
    public (int inserted, int updated) Upsert(IEnumerable<Talent> talents)
    {
        int ins = 0, upd = 0;
        using var conn = _db.OpenConnection();
        // Every insert and update in the batch commits together; if any statement throws, the
        // transaction is disposed without Commit and the whole batch is rolled back.
        using var tx = conn.BeginTransaction();

        foreach (var t in talents)
        {
            // A blank appid is skipped and counted as neither inserted nor updated.
            if (string.IsNullOrWhiteSpace(t.TalentAppid)) continue;

            // The timestamp is taken per talent, so rows in one batch can carry slightly different
            // times.
            var now = TimeScope.NowIso();
            // This lookup runs on the same connection inside the open transaction, so it sees rows
            // inserted earlier in this batch. A batch holding the same appid twice therefore
            // yields one insert followed by one update.
            var existingId = ExistingId(conn, t.TalentAppid);

            if (existingId > 0)
            {
                using var cmd = conn.CreateCommand();
                // The WHERE clause matches on id, so talent_appid, bd_status, collected_at and all
                // contact, room and detail columns keep their stored values. Unlike the COALESCE
                // updates, a null collected value here writes NULL over the old one.
                cmd.CommandText = @"UPDATE talents SET
                    open_finder_id=@ofi, finder_username=@fu, nickname=@nk, head_img=@hi, sex_type=@sx,
                    fans_number=@fn, has_contact=@hc, can_invoice=@ci, official_certification=@oc, top_cats_json=@tc,
                    gmv=@gmv, per_uv_price=@puv, live_gmv=@lg, video_gmv=@vg, windows_score=@ws, biz_pay_gmv=@biz,
                    updated_at=@now WHERE id=@id";

                BindCollectFields(cmd, t);
                cmd.Parameters.AddWithValue("@now", now);
                cmd.Parameters.AddWithValue("@id", existingId);
                cmd.ExecuteNonQuery();
                upd++;
                continue;
            }

            using var insCmd = conn.CreateCommand();
            // A new row starts with bd_status set to '待联系', and collected_at and updated_at both
            // get this same timestamp.
            insCmd.CommandText = @"INSERT INTO talents
                    (talent_appid, open_finder_id, finder_username, nickname, head_img, sex_type,
                     fans_number, has_contact, can_invoice, official_certification, top_cats_json,
                     gmv, per_uv_price, live_gmv, video_gmv, windows_score, biz_pay_gmv,
                     bd_status, collected_at, updated_at)
                    VALUES
                    (@appid, @ofi, @fu, @nk, @hi, @sx,
                     @fn, @hc, @ci, @oc, @tc,
                     @gmv, @puv, @lg, @vg, @ws, @biz,
                     '待联系', @now, @now)";

            // Only the insert binds @appid, because the update finds its row by id.
            insCmd.Parameters.AddWithValue("@appid", t.TalentAppid);
            BindCollectFields(insCmd, t);
            insCmd.Parameters.AddWithValue("@now", now);
            insCmd.ExecuteNonQuery();
            ins++;
        }

        tx.Commit();
        return (ins, upd);
    }

    /// 采集刷新才有的字段 — 共 16 个；不含 phone/wechat/直播间/BD 状态等（可编辑字段）。
    private static void BindCollectFields(SqliteCommand cmd, Talent t)
    {
        // Each null becomes DBNull so SQL stores NULL. Nickname is the exception: it is written as
        // "" because ReadTalent reads it with GetString and no null check. Both Upsert statements
        // use exactly these 16 parameter names.
        cmd.Parameters.AddWithValue("@ofi", (object?)t.OpenFinderId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@fu", (object?)t.FinderUsername ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@nk", t.Nickname ?? "");
        cmd.Parameters.AddWithValue("@hi", (object?)t.HeadImg ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@sx", (object?)t.SexType ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@fn", (object?)t.FansNumber ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@hc", (object?)t.HasContact ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ci", (object?)t.CanInvoice ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@oc", (object?)t.OfficialCertification ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tc", (object?)t.TopCatsJson ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@gmv", (object?)t.Gmv ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@puv", (object?)t.PerUvPrice ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@lg", (object?)t.LiveGmv ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@vg", (object?)t.VideoGmv ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ws", (object?)t.WindowsScore ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@biz", (object?)t.BizPayGmv ?? DBNull.Value);
    }

    /// <summary>
    /// Takes the caller's connection so Upsert can run it inside its transaction. It returns 0 when
    /// no row matches, and callers treat any value above 0 as "exists".
    /// </summary>
    private static long ExistingId(SqliteConnection c, string appid)
    {
        using var q = c.CreateCommand();
        q.CommandText = "SELECT id FROM talents WHERE talent_appid=@a LIMIT 1";
        q.Parameters.AddWithValue("@a", appid);
        var o = q.ExecuteScalar();
        return o == null ? 0 : Convert.ToInt64(o);
    }

    public int Count()
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM talents";
        // The ?? 0 fallback covers a null scalar; COUNT(*) on an empty table gives 0 anyway.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    /// 人工编辑：只 COALESCE 填 微信/电话/备注，不会清空。
    public void UpdateContact(long id, string? wechatId, string? phone, string? note)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // NULLIF turns '' into NULL, and COALESCE then keeps the stored value. For example, a null
        // phone is bound as "", becomes NULL, and the old phone stays; "138..." replaces it. These
        // fields can't be cleared this way. contact_got_at and updated_at are set even when all
        // three inputs are empty, and an unknown id changes nothing without an error.
        cmd.CommandText = @"UPDATE talents SET
            wechat_id    = COALESCE(NULLIF(@w,''), wechat_id),
            phone        = COALESCE(NULLIF(@p,''), phone),
            contact_note = COALESCE(NULLIF(@n,''), contact_note),
            contact_got_at = @t, updated_at = @t
            WHERE id=@id";
        cmd.Parameters.AddWithValue("@w", wechatId ?? "");
        cmd.Parameters.AddWithValue("@p", phone ?? "");
        cmd.Parameters.AddWithValue("@n", note ?? "");
        cmd.Parameters.AddWithValue("@t", TimeScope.NowIso());
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>采集到的联系方式交由 AccountStatisticsStore 记录，返回其结果。</summary>
    public bool SaveCollectedContact(long talentId, string? wechatId, string? phone, string? note,
        string eventId, string shopId, string shopName, DateTimeOffset? at = null)
        => new AccountStatisticsStore(_db).RecordCollectedContact(talentId, wechatId, phone, note, eventId, shopId, shopName, at);

    /// 把"采集详情"打开明细面板时抓到的 核心标签/粉丝/销售 写回达人表。
    /// 全部 COALESCE，不清空已有值。
    public void SaveDetail(long id, TalentDetailParser.Detail d, string? coreJson, string? fansJson, string? salesJson)
    {
        // 兜底：只有真有业务字段才存 JSON，空 metric 页不覆盖列表摘要数据
        coreJson  = TalentDetailParser.HasCoreData(coreJson)   ? coreJson  : "";
        fansJson  = TalentDetailParser.HasFansData(fansJson)   ? fansJson  : "";
        salesJson = TalentDetailParser.HasSalesData(salesJson) ? salesJson : "";
        // When none of the three payloads passes its check, the method returns before touching the
        // row, so detail_collected_at is not stamped.
        if (coreJson.Length == 0 && fansJson.Length == 0 && salesJson.Length == 0) return;
        // The caller's Detail argument is replaced by a fresh parse of the filtered JSON, so
        // values from a rejected payload never reach the row.
        d = TalentDetailParser.Parse(coreJson, fansJson, salesJson);

        using var c   = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // A rejected payload was set to "", so its JSON column keeps its previous content through
        // COALESCE. detail_collected_at is stamped on every call that gets this far.
        cmd.CommandText = @"UPDATE talents SET
            pay_product_cnt     = COALESCE(NULLIF(@ppc,''), pay_product_cnt),
            pay_uv              = COALESCE(NULLIF(@puv,''), pay_uv),
            repeat_customer_uv  = COALESCE(NULLIF(@rcu,''), repeat_customer_uv),
            fans_sex            = COALESCE(NULLIF(@fsx,''), fans_sex),
            fans_age            = COALESCE(NULLIF(@fag,''), fans_age),
            fans_city_level     = COALESCE(NULLIF(@fcl,''), fans_city_level),
            fans_ecom_level     = COALESCE(NULLIF(@fel,''), fans_ecom_level),
            fans_pref_price     = COALESCE(NULLIF(@fpp,''), fans_pref_price),
            fans_pref_cate      = COALESCE(NULLIF(@fpc,''), fans_pref_cate),
            live_avg_pay_gmv    = COALESCE(NULLIF(@lap,''), live_avg_pay_gmv),
            live_avg_uv         = COALESCE(NULLIF(@lau,''), live_avg_uv),
            live_cnt            = COALESCE(NULLIF(@lc,''),  live_cnt),
            video_cnt           = COALESCE(NULLIF(@vc,''),  video_cnt),
            detail_core_json    = COALESCE(NULLIF(@cj,''),  detail_core_json),
            detail_fans_json    = COALESCE(NULLIF(@fj,''),  detail_fans_json),
            detail_sales_json   = COALESCE(NULLIF(@sj,''),  detail_sales_json),
            detail_collected_at = @t, updated_at = @t
            WHERE id=@id";
        // Null becomes "", which the SQL's NULLIF turns into NULL, so missing parsed values leave
        // the stored ones alone.
        void P(string k, string? v) => cmd.Parameters.AddWithValue(k, v ?? "");
        P("@ppc", d.PayProductCnt);  P("@puv", d.PayUv);      P("@rcu", d.RepeatCustomerUv);
        P("@fsx", d.FansSex);        P("@fag", d.FansAge);    P("@fcl", d.FansCityLevel);
        P("@fel", d.FansEcomLevel);  P("@fpp", d.FansPrefPrice); P("@fpc", d.FansPrefCate);
        P("@lap", d.LiveAvgPayGmv);  P("@lau", d.LiveAvgUv);  P("@lc",  d.LiveCnt);   P("@vc",  d.VideoCnt);
        P("@cj",  coreJson);  P("@fj",  fansJson);  P("@sj",  salesJson);
        cmd.Parameters.AddWithValue("@t", TimeScope.NowIso());
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    public int CountWithDetail()
    {
        using var c   = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // Counts rows with a non-empty detail_collected_at; in this class only SaveDetail sets
        // that column.
        cmd.CommandText = "SELECT COUNT(*) FROM talents WHERE detail_collected_at IS NOT NULL AND detail_collected_at<>''";
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    public Talent? GetByAppid(string talentAppid)
    {
        // A blank appid returns null without opening a connection.
        if (string.IsNullOrWhiteSpace(talentAppid)) return null;
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // The order of this column list must match the ordinals in ReadTalent (0 to 44); List
        // selects the same columns in the same order.
        cmd.CommandText = @"SELECT id, talent_appid, open_finder_id, finder_username, nickname, head_img, sex_type,
            fans_number, has_contact, can_invoice, official_certification, top_cats_json,
            gmv, per_uv_price, live_gmv, video_gmv, windows_score, biz_pay_gmv,
            room_id, bd_status, last_contacted_at, note, collected_at, updated_at,
            wechat_id, phone, contact_note, contact_got_at, detail_collected_at,
            pay_product_cnt, pay_uv, repeat_customer_uv, fans_sex, fans_age, fans_city_level,
            fans_ecom_level, fans_pref_price, fans_pref_cate, live_avg_pay_gmv, live_avg_uv,
            live_cnt, video_cnt, detail_core_json, detail_fans_json, detail_sales_json
            FROM talents WHERE talent_appid=@a LIMIT 1";
        cmd.Parameters.AddWithValue("@a", talentAppid);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return ReadTalent(r);
    }

    /// 已经有联系方式（微信、电话或备注）的达人数
    public int CountWithContact()
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // A row counts once if any one of the three contact columns is non-empty.
        cmd.CommandText = "SELECT COUNT(*) FROM talents WHERE (wechat_id IS NOT NULL AND wechat_id<>'') OR (phone IS NOT NULL AND phone<>'') OR (contact_note IS NOT NULL AND contact_note<>'')";
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    public void UpdateRoomId(long id, string? roomId)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE talents SET room_id=@r, updated_at=@u WHERE id=@id";
        // Null writes NULL and clears the room. An empty string is stored as '', which
        // CountWithRoom does not count.
        cmd.Parameters.AddWithValue("@r", (object?)roomId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@u", TimeScope.NowIso());
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    public int CountWithRoom()
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM talents WHERE room_id IS NOT NULL AND room_id<>''";
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    public bool ExistsByAppid(string appid)
    {
        using var c = _db.OpenConnection();
        // There is no blank check here, so a blank appid is looked up like any other value.
        return ExistingId(c, appid) > 0;
    }

    public void SetBlacklist(string appid, bool on)
    {
        // Matches by appid, not id; an unknown appid updates nothing. The flag is stored as 1 or
        // 0, which SkipReason and CountBlacklisted test against 1.
        if (string.IsNullOrWhiteSpace(appid)) return;
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE talents SET blacklisted=@b, updated_at=@u WHERE talent_appid=@a";
        cmd.Parameters.AddWithValue("@b", on ? 1 : 0);
        cmd.Parameters.AddWithValue("@u", TimeScope.NowIso());
        cmd.Parameters.AddWithValue("@a", appid);
        cmd.ExecuteNonQuery();
    }

    public void MarkSent(string appid)
    {
        if (string.IsNullOrWhiteSpace(appid)) return;
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // sent_at, last_contacted_at and updated_at share one timestamp, and bd_status is
        // overwritten with '已发送' whatever it held before.
        cmd.CommandText = "UPDATE talents SET sent_at=@t, bd_status='已发送', last_contacted_at=@t, updated_at=@t WHERE talent_appid=@a";
        cmd.Parameters.AddWithValue("@t", TimeScope.NowIso());
        cmd.Parameters.AddWithValue("@a", appid);
        cmd.ExecuteNonQuery();
    }

    /// 群发前预检：返回跳过原因；null = 可发。黑名单 / 已发送
    public string? SkipReason(string appid)
    {
        // A blank or unknown appid returns null, which callers read as "may send".
        if (string.IsNullOrWhiteSpace(appid)) return null;
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT blacklisted, sent_at FROM talents WHERE talent_appid=@a LIMIT 1";
        cmd.Parameters.AddWithValue("@a", appid);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        // The blacklist check comes first: a row that is both blacklisted and already sent returns
        // "黑名单". A NULL flag counts as not blacklisted.
        if (!r.IsDBNull(0) && r.GetInt32(0) == 1) return "黑名单";
        // A NULL or empty sent_at means the talent has not been sent to.
        if (!r.IsDBNull(1) && !string.IsNullOrEmpty(r.GetString(1))) return "已发送过";
        return null;
    }

    public int CountBlacklisted()
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM talents WHERE blacklisted=1";
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    public int CountSent()
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM talents WHERE sent_at IS NOT NULL AND sent_at<>''";
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    /// <summary>
    /// Returns the newest 2000 rows.
    /// </summary>
    public List<Talent> List(int limit = 2000) => List(limit, 0);

    /// 带偏移的分页查询。
    public List<Talent> List(int limit, int offset)
    {
        // Only offset is checked; limit is passed as given, and SQLite treats a negative LIMIT as
        // no upper bound.
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // Newest rows come first by id. For example, limit 2000 with offset 2000 returns the
        // second page of 2000.
        cmd.CommandText = @"SELECT id, talent_appid, open_finder_id, finder_username, nickname, head_img, sex_type,
            fans_number, has_contact, can_invoice, official_certification, top_cats_json,
            gmv, per_uv_price, live_gmv, video_gmv, windows_score, biz_pay_gmv,
            room_id, bd_status, last_contacted_at, note, collected_at, updated_at,
            wechat_id, phone, contact_note, contact_got_at, detail_collected_at,
            pay_product_cnt, pay_uv, repeat_customer_uv, fans_sex, fans_age, fans_city_level,
            fans_ecom_level, fans_pref_price, fans_pref_cate, live_avg_pay_gmv, live_avg_uv,
            live_cnt, video_cnt, detail_core_json, detail_fans_json, detail_sales_json
            FROM talents ORDER BY id DESC LIMIT @n OFFSET @offset";
        cmd.Parameters.AddWithValue("@n", limit);
        cmd.Parameters.AddWithValue("@offset", offset);
        var list = new List<Talent>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadTalent(r));
        return list;
    }

    /// <summary>
    /// Reads by position, so it depends on the SELECT column order. TalentAppid, Nickname,
    /// BdStatus, CollectedAt and UpdatedAt are read with GetString and no null check, so those
    /// columns are expected to be non-NULL; Upsert's insert supplies all five.
    /// </summary>
    private static Talent ReadTalent(SqliteDataReader r)
    {
        return new()
        {
            Id = r.GetInt64(0),
            TalentAppid = r.GetString(1),
            OpenFinderId = Ns(2),
            FinderUsername = Ns(3),
            Nickname = r.GetString(4),
            HeadImg = Ns(5),
            SexType = Ni(6),
            FansNumber = Ns(7),
            HasContact = Ni(8),
            CanInvoice = Ni(9),
            OfficialCertification = Ni(10),
            TopCatsJson = Ns(11),
            Gmv = Ns(12),
            PerUvPrice = Ns(13),
            LiveGmv = Ns(14),
            VideoGmv = Ns(15),
            WindowsScore = Ns(16),
            BizPayGmv = Ns(17),
            RoomId = Ns(18),
            BdStatus = r.GetString(19),
            LastContactedAt = Ns(20),
            Note = Ns(21),
            CollectedAt = r.GetString(22),
            UpdatedAt = r.GetString(23),
            WechatId = Ns(24),
            Phone = Ns(25),
            ContactNote = Ns(26),
            ContactGotAt = Ns(27),
            DetailCollectedAt = Ns(28),
            PayProductCnt    = Ns(29),  PayUv        = Ns(30),  RepeatCustomerUv = Ns(31),
            FansSex          = Ns(32),  FansAge      = Ns(33),  FansCityLevel   = Ns(34),
            FansEcomLevel    = Ns(35),  FansPrefPrice= Ns(36),  FansPrefCate    = Ns(37),
            LiveAvgPayGmv    = Ns(38),  LiveAvgUv    = Ns(39),  LiveCnt         = Ns(40),  VideoCnt = Ns(41),
            DetailCoreJson   = Ns(42),  DetailFansJson=Ns(43),  DetailSalesJson = Ns(44),
        };

        // These local functions capture the reader. They map NULL to null for text columns and for
        // integer flags such as sex_type.
        string? Ns(int i) => r.IsDBNull(i) ? null : r.GetString(i);
        int? Ni(int i) => r.IsDBNull(i) ? null : r.GetInt32(i);
    }
}
