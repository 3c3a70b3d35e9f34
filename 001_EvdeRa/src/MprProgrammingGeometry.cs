/*
 * An operation's programmed geometry is either a drilling path or a 2D sawing line with optional
 * Z, width and depth.
 */
namespace EvdeRa;
public abstract record MprProgrammingGeometry;
public sealed record MprDrillingProgrammingGeometry(MprDrillingPath Path) : MprProgrammingGeometry;
public sealed record MprSawingProgrammingGeometry(MprPoint2 Start,MprPoint2 End,double? Z,double? GrooveWidth,double? Depth) : MprProgrammingGeometry;
