/*
 * Holds the distance and direction tolerances a solve uses, both 1e-8 by default; Validate rejects
 * values outside the allowed ranges.
 */
namespace EvdeRa.Collision;

/// <summary>表示一次求解使用的确定性几何容差。</summary>
public sealed record CollisionTolerance
{
    /// <summary>用于平面与母线重叠、轴向重叠和距离分类的有限正容差。</summary>
    public double Distance { get; init; } = 1e-8;
    /// <summary>用于方向比较的有限正容差；该数量无量纲，且必须小于 0.01。</summary>
    public double Direction { get; init; } = 1e-8;

    /// <summary>获取默认确定性容差。</summary>
    public static CollisionTolerance Default { get; } = new();

    /// <summary>确认容差是有限正数，且方向容差小于 0.01。</summary>
    internal void Validate()
    {
        // IsFinite rejects NaN, which would pass every negated comparison; a Direction of 0.01
        // fails while 0.009 passes.
        if (!double.IsFinite(Distance) || Distance <= 0
            || !double.IsFinite(Direction) || Direction <= 0 || Direction >= 0.01)
        {
            throw new ArgumentOutOfRangeException(nameof(CollisionTolerance), "数值容差必须是有效的正有限数。");
        }
    }
}
