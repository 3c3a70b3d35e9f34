/*
 * Hashes the geometry input, execution scope, used budget, options and tool catalogue with SHA-256
 * into a hex snapshot id.
 */
using System.Globalization; using System.Security.Cryptography; using System.Text;
namespace EvdeRa;
/// <summary>
/// Tools are sorted by number with ordinal comparison, so catalogue order does not change the hash.
/// A flag separates a null catalogue from an empty one. The leading version tag changes every hash
/// whenever the written layout changes. Only the written length of the buffer is hashed, after the
/// writer has flushed on disposal.
/// </summary>
internal static class MprGeometryFingerprint { public static MprGeometrySnapshotId Create(string input, MprGeometryOptions options, (int Instances,int Segments,int PreviewSegments) usedBudget = default, string? executionScope = null) { using var stream = new MemoryStream(); using(var writer=new BinaryWriter(stream,Encoding.UTF8,true)){ writer.Write("EvdeRa.Geometry/16"); writer.Write(input); writer.Write(executionScope ?? ""); writer.Write(usedBudget.Instances); writer.Write(usedBudget.Segments); writer.Write(usedBudget.PreviewSegments); writer.Write(options.BuildContourMillingMaterial); writer.Write(options.MaxFeatureInstances); writer.Write(options.MaxPathSegments); writer.Write(options.ToolCatalog is not null); foreach(var tool in (options.ToolCatalog?.Tools ?? Array.Empty<MprTool>()).OrderBy(static item=>item.Number,StringComparer.Ordinal)){writer.Write(tool.Number);writer.Write(tool.Radius);writer.Write(tool.EffectiveLength?.ToString("R",CultureInfo.InvariantCulture)??"");writer.Write((int)tool.GeometryKind);}} return new MprGeometrySnapshotId(Convert.ToHexString(SHA256.HashData(stream.GetBuffer().AsSpan(0,(int)stream.Length)))); } }
