namespace EvdeRa.Collision;

/// <summary>表示一个可包含任意有限求解器空间的实轴向边界体盒。</summary>
public readonly record struct Aabb(Point3 Min, Point3 Max)
{
    /// <summary>判断当前边界体盒是否与另一个边界体盒相交。</summary>
    /// <remarks>
    /// <para>边界体盒的公共边缘视为相交：只有某个坐标轴的差值严格大于 <paramref name="margin" />，两个边界体盒才被视为互不相交。</para>
    /// </remarks>
    /// <param name="other">另一个待测试的轴向边界体盒。</param>
    /// <param name="margin">传递给保守剔除步骤的不确定性余量。</param>
    /// <returns>两个边界体盒在任一坐标轴上分离时返回 <see langword="false" />；否则返回 <see langword="true" />。</returns>
    public bool Intersects(Aabb other, double margin = 0)
        => Min.X <= other.Max.X + margin
            && Max.X + margin >= other.Min.X
            && Min.Y <= other.Max.Y + margin
            && Max.Y + margin >= other.Min.Y
            && Min.Z <= other.Max.Z + margin
            && Max.Z + margin >= other.Min.Z;
}
