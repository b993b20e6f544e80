namespace WxShopBd.Core.Text;

public enum BlacklistKind { Appid, Nickname, Keyword }

public sealed record BlacklistRule(long Id, BlacklistKind Kind, string Value, string? Note, string CreatedAt);

/// <summary>黑名单规则的纯函数匹配器。</summary>
public sealed class BlacklistMatcher
{
    private readonly IReadOnlyList<BlacklistRule> _rules;
    public BlacklistMatcher(IReadOnlyList<BlacklistRule> rules) => _rules = rules;

    /// <summary>返回命中的规则；未命中为 null。</summary>
    public BlacklistRule? Match(string? appid, string? nickname) => throw new NotImplementedException("[core-stores]");
}
