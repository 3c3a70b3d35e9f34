/*
 * Holds the eight field definitions shared by the drilling macros, built for the one owner id
 * passed to the constructor. Each drilling macro class creates its own instance, and AddTo
 * registers the fields in declaration order.
 */
namespace EvdeRa;

internal sealed class MprDrillingCommonDefinitions
{
    public MprDrillingCommonDefinitions(MprSectionDefinitionId owner)
    { X = Number(owner, "XA", "入口 X"); Y = Number(owner, "YA", "入口 Y"); Z = Number(owner, "ZA", "入口 Z"); Count = MprDefinitionFactory.Integer(owner, "AN", "孔数量", MprUnit.Count); Spacing = Number(owner, "AB", "孔组间距"); Diameter = Number(owner, "DU", "孔直径"); Depth = Number(owner, "TI", "沿钻轴路径长度"); CoordinateSystem = MprDefinitionFactory.CoordinateSystemId(owner, "KO", "坐标系引用"); }
    public MprFieldDefinition<double> X { get; }
    public MprFieldDefinition<double> Y { get; }
    public MprFieldDefinition<double> Z { get; }
    public MprFieldDefinition<int> Count { get; }
    public MprFieldDefinition<double> Spacing { get; }
    public MprFieldDefinition<double> Diameter { get; }
    public MprFieldDefinition<double> Depth { get; }
    public MprFieldDefinition<MprCoordinateSystemId> CoordinateSystem { get; }
    public void AddTo(MprDefinitionBuilder builder) { builder.Add(X); builder.Add(Y); builder.Add(Z); builder.Add(Count); builder.Add(Spacing); builder.Add(Diameter); builder.Add(Depth); builder.Add(CoordinateSystem); }
    /// <summary>
    /// Numbers built here take the factory's default unit and category, unlike the angle fields,
    /// which pass degrees explicitly.
    /// </summary>
    static MprFieldDefinition<double> Number(MprSectionDefinitionId owner, string key, string name) => MprDefinitionFactory.Number(owner, key, name);
}
