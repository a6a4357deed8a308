/*
 * Turns user-facing geometry settings into the values passed to the native extractor. Flags packs
 * seven booleans from GeometryOptions into one word using the MeshExtractionFlags bits, and
 * CurveQualityOptions converts itself into a native curve-quality descriptor. Filtering and
 * diagnostic settings travel alongside as plain properties.
 */
using System.Diagnostics.CodeAnalysis;

namespace SlopIfc;

/// <summary>
/// Bits of the flags word that the native geometry extractor reads.
/// </summary>
[Flags]
public enum MeshExtractionFlags : uint
{
    /// <summary>
    /// Each member is a distinct power of two, so flags combine with bitwise OR without overlap.
    /// </summary>
    Building = 1,
    Analytical = 2,
    IncludeVoids = 4,
    SubtractOpenings = 8,
    CoordinateToOrigin = 16,
    IncludeBounds = 32,
    IncludeNormals = 64,
}

public sealed record CurveQualityOptions
{
    /// <summary>
    /// Marks the parameterless constructor as setting required members, so the plain new() used for
    /// GeometryOptions.CurveQuality compiles without naming ChordErrorMetres.
    /// </summary>
    [SetsRequiredMembers]
    public CurveQualityOptions() { }

    public required double ChordErrorMetres { get; init; } = 0.1;
    public double MaxAngleRadians { get; init; }
    public uint MaxSegments { get; init; } = 4096;

    /// <summary>
    /// Stamps fixed ABI version and descriptor size header values alongside the three user
    /// settings.
    /// </summary>
    internal NativeCurveQuality ToNative() => new()
    {
        AbiVersion = 1,
        DescriptorSize = 32,
        ChordErrorMetres = ChordErrorMetres,
        MaxAngleRadians = MaxAngleRadians,
        MaxSegments = MaxSegments,
    };
}

public sealed record GeometryOptions
{
    public GeometryOptions() { }

    public bool Building { get; init; } = true;
    public bool Analytical { get; init; }
    public bool Voids { get; init; }
    public bool SubtractOpenings { get; init; } = true;
    public bool CoordinateToOrigin { get; init; } = true;
    public bool IncludeBounds { get; init; } = true;
    public bool IncludeNormals { get; init; } = true;
    /// <summary>
    /// Null means no filtering by id or by entity type; an empty list selects nothing.
    /// </summary>
    public IReadOnlyList<ulong>? ExpressIds { get; init; }
    public IReadOnlyList<string>? EntityTypes { get; init; }
    public bool IncludeSubtypes { get; init; } = true;
    public GeometryDiagnosticMode Diagnostics { get; init; }
    public ulong DiagnosticCapacity { get; init; }
    public CurveQualityOptions CurveQuality { get; init; } = new();

    /// <summary>
    /// With defaults, Building, SubtractOpenings, CoordinateToOrigin, IncludeBounds and
    /// IncludeNormals are set, giving 1 | 8 | 16 | 32 | 64 = 121.
    /// </summary>
    internal uint Flags =>
        (Building ? (uint)MeshExtractionFlags.Building : 0) |
        (Analytical ? (uint)MeshExtractionFlags.Analytical : 0) |
        (Voids ? (uint)MeshExtractionFlags.IncludeVoids : 0) |
        (SubtractOpenings ? (uint)MeshExtractionFlags.SubtractOpenings : 0) |
        (CoordinateToOrigin ? (uint)MeshExtractionFlags.CoordinateToOrigin : 0) |
        (IncludeBounds ? (uint)MeshExtractionFlags.IncludeBounds : 0) |
        (IncludeNormals ? (uint)MeshExtractionFlags.IncludeNormals : 0);
}
