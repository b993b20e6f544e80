/*
 * Checks an appid and a nickname against blacklist rules in list order and returns the first rule
 * that hits. Nothing is stored or changed.
 */
namespace WxShopBd.Core.Text;

public enum BlacklistKind { Appid, Nickname, Keyword }

public sealed record BlacklistRule(long Id, BlacklistKind Kind, string Value, string? Note, string CreatedAt);

/// <summary>黑名单规则的纯函数匹配器。</summary>
public sealed class BlacklistMatcher
{
    private readonly IReadOnlyList<BlacklistRule> _rules;
    public BlacklistMatcher(IReadOnlyList<BlacklistRule> rules) => _rules = rules;

    /// <summary>返回命中的规则（按给定顺序的第一条）；未命中为 null。</summary>
    public BlacklistRule? Match(string? appid, string? nickname)
    {
        // Null inputs become empty strings, and both the inputs and the rule values are trimmed,
        // so ' abc ' matches a rule value 'abc'.
        var id = appid?.Trim() ?? "";
        var nick = nickname?.Trim() ?? "";
        foreach (var rule in _rules)
        {
            var value = rule.Value?.Trim() ?? "";
            // A blank rule value would match everyone, so it matches no one.
            if (value.Length == 0) continue;
            // An Appid rule compares the whole appid, case-sensitive. A Nickname rule compares the
            // whole nickname, ignoring case. A Keyword rule, like any other kind, looks for the
            // value inside the nickname only, so Keyword 'tea' hits 'GreenTEA shop'.
            var hit = rule.Kind switch
            {
                BlacklistKind.Appid => string.Equals(id, value, StringComparison.Ordinal),
                BlacklistKind.Nickname => string.Equals(nick, value, StringComparison.OrdinalIgnoreCase),
                _ => nick.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0,
            };
            if (hit) return rule;
        }
        return null;
    }
}
