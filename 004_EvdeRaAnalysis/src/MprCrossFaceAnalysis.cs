/*
 * Three cross-face outcomes; a default value reads as NotRequested.
 */
namespace EvdeRa.Analysis;

public enum MprCrossFaceAnalysis
{
    NotRequested = 0,
    Included = 1,
    Unavailable = 2,
}
