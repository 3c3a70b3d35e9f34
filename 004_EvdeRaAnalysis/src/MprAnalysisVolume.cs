/*
 * Two volume modes; the zero default value is Material.
 */
namespace EvdeRa.Analysis;

public enum MprAnalysisVolume
{
    Material = 0,
    Programmed = 1,
}
