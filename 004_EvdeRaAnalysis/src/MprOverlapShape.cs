/*
 * Three overlap shapes; a default value reads as Unclassified.
 */
namespace EvdeRa.Analysis;

public enum MprOverlapShape
{
    Unclassified = 0,
    OppositeCoaxialHoles = 1,
    SteppedHoles = 2,
}
