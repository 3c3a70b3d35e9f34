/*
 * Holds a drilling axis segment as an entry point, a unit direction and a length, all checked at
 * construction.
 */
using EvdeRa.Collision;
namespace EvdeRa;
public readonly record struct MprDrillingPath {
 /// <summary>
 /// Rejects a negative, NaN or infinite length, and also a non-finite entry or end point. The
 /// direction is stored normalized, so End lies exactly Length units from Entry.
 /// </summary>
 public MprDrillingPath(Point3 entry,Vector3 direction,double length,MprDrillingPathLengthSource lengthSource){ if(!double.IsFinite(length)||length<0)throw new ArgumentOutOfRangeException(nameof(length),"钻孔路径长度必须是非负有限数值。"); if(!MprMaterialBoundary.IsFinite(entry)||!MprMaterialBoundary.IsFinite(entry+direction.Normalize()*length))throw new ArgumentOutOfRangeException(nameof(entry),"轴段端点必须是有限坐标。"); Entry=entry; Direction=direction.Normalize(); Length=length; LengthSource=lengthSource; }
 public Point3 Entry { get; } public Vector3 Direction { get; } public double Length { get; } public MprDrillingPathLengthSource LengthSource { get; }
 public Point3 End => Entry+Direction*Length;
}
