/*
 * Copies a native geometry preparation, reached through a handle, into managed arrays and reports
 * its native memory use. IfcPreparedGeometry owns the handle and runs Dispose, GetMemoryStats and
 * CopySnapshot under one lock, so a native query never overlaps the handle's release. CopySnapshot
 * reads the native descriptor and rejects it if its reserved field or feature flags are
 * unexpected. It then validates and decodes the packed material names and copies the remaining
 * arrays into a GeometrySnapshot.
 */
namespace SlopIfc;

/// <summary>Immutable copy of the coordinated native geometry descriptor.</summary>
public sealed record GeometrySnapshot
{
    /// <summary>Diagnostics attached to the preparation.</summary>
    public GeometryDiagnosticReport Report { get; init; } = null!;
    public required uint VertexStride { get; init; }
    public required uint[] GeometryVertexOffsets { get; init; }
    public required uint[] GeometryVertexCounts { get; init; }
    public required uint[] GeometryIndexOffsets { get; init; }
    public required uint[] GeometryIndexCounts { get; init; }
    public required uint[] GeometryVertexChunkIndices { get; init; }
    public required uint[] GeometryIndexChunkIndices { get; init; }
    /// <summary>Metres</summary>
    public required float[] GeometryBounds { get; init; }
    public required ulong[] GeometryRepresentationItemIds { get; init; }
    /// <summary>
    /// One managed array per native chunk, built by CopyChunks from the descriptor's span of chunk
    /// spans.
    /// </summary>
    public required float[][] VertexChunks { get; init; }
    public required uint[][] IndexChunks { get; init; }
    public required uint[] InstanceGeometryIndices { get; init; }
    public required uint[] InstanceMaterialIndices { get; init; }
    public required uint[] InstanceEntityIndices { get; init; }
    public required float[] InstanceMatrices { get; init; }
    public required byte[] InstanceFlags { get; init; }
    public required uint[] BatchGeometryIndices { get; init; }
    public required uint[] BatchMaterialIndices { get; init; }
    public required uint[] BatchInstanceOffsets { get; init; }
    public required uint[] BatchInstanceCounts { get; init; }
    public required byte[] BatchFlags { get; init; }
    public required float[] MaterialRgba { get; init; }
    /// <summary>
    /// Decoded as UTF-8 from one packed byte buffer that is cut by MaterialCount + 1 offsets.
    /// </summary>
    public required string[] MaterialNames { get; init; }
    public required ulong[] EntityExpressIds { get; init; }
    public required ushort[] EntityTypeIds { get; init; }
    /// <summary>Metres</summary>
    public required double[] ModelOrigin { get; init; }
    public required double[] WorldFromModel { get; init; }
    /// <summary>Metres</summary>
    public required float[] ModelBounds { get; init; }
    /// <summary>
    /// Fixed text; no copied value is converted.
    /// </summary>
    public string Units => "metres";
}

/// <summary>Runtime geometry memory statistics in bytes.</summary>
public readonly record struct GeometryMemoryStats(
    ulong DataBytes,
    ulong AllocatedBytes);

/// <summary>Immutable runtime geometry preparation.</summary>
public sealed class IfcPreparedGeometry : IDisposable
{
    /// <summary>
    /// Stored as given at construction and passed unchanged to every snapshot; it is null when the
    /// constructor received no report.
    /// </summary>
    public GeometryDiagnosticReport Report { get; }

    private readonly GeometryHandle handle;
    /// <summary>
    /// Shared by Dispose and both readers, so the handle cannot close while another thread is in a
    /// native call.
    /// </summary>
    private readonly object gate = new();

    /// <summary>
    /// The pointer is wrapped in the handle here, and Dispose releases it through that handle.
    /// </summary>
    internal IfcPreparedGeometry(IntPtr pointer, GeometryDiagnosticReport? report = null)
    {
        handle = new GeometryHandle(pointer);
        Report = report!;
    }

    /// <summary>
    /// Because Dispose takes the lock, it waits for any running GetMemoryStats or CopySnapshot to
    /// finish.
    /// </summary>
    public void Dispose() { lock (gate) handle.Dispose(); }

    public GeometryMemoryStats GetMemoryStats()
    {
        lock (gate)
        {
            // The lease is taken before the closed check and released on return, still inside the
            // lock.
            using var hold = new HandleLease(handle);
            // After Dispose, this throws ObjectDisposedException instead of passing a closed
            // handle to native code.
            ObjectDisposedException.ThrowIf(handle.IsClosed, this);
            Native.Check(Native.GeometryMemory(
                handle, out var data, out var allocated));
            return new(data, allocated);
        }
    }

    /// <summary>Copy the runtime descriptor into owning managed arrays.</summary>
    public GeometrySnapshot CopySnapshot()
    {
        lock (gate)
        {
            using var hold = new HandleLease(handle);
            ObjectDisposedException.ThrowIf(handle.IsClosed, this);
            // The descriptor is read and copied while the lock and lease are held, so copying
            // finishes before Dispose can release the handle.
            return CopySnapshot(
                Native.GeometryDescriptor(handle),
                Report);
        }
    }

    /// <summary>
    /// Works from a raw descriptor pointer alone. It takes no lock and checks no handle, so the
    /// caller must keep the pointer valid for the whole call.
    /// </summary>
    internal static GeometrySnapshot CopySnapshot(
        IntPtr pointer,
        GeometryDiagnosticReport? report = null)
    {
        // A zero pointer fails as an IfcException before any read.
        if (pointer == IntPtr.Zero)
            throw new IfcException(
                "Native geometry descriptor is missing.", default);
        var d = Native.ReadDescriptor<RenderDescriptor>(
            pointer);
        // Reserved must be zero, and only bit 0 of FeatureFlags may be set. Flags 0b1 pass; 0b10
        // or 0b11 are rejected.
        if (d.Reserved != 0 || (d.FeatureFlags & ~0b1u) != 0)
            throw new IfcException(
                "Incompatible native geometry descriptor.", default);
        var names = Native.Copy<byte>(d.MaterialNameData);
        var offsets = Native.Copy<uint>(d.MaterialNameOffsets);
        // The first offset must be 0 and the last must equal the byte count, for example 7 bytes
        // with MaterialCount 2 and offsets [0, 3, 7]. With MaterialCount 0, only [0] over an empty
        // buffer passes. The checked cast throws OverflowException if the count plus one exceeds
        // int range.
        if (offsets.Length != checked((int)d.MaterialCount + 1) ||
            offsets[0] != 0 ||
            offsets[^1] != names.LongLength)
            throw new IfcException("Invalid material name offsets.", default);
        var materialNames = new string[d.MaterialCount];
        for (var i = 0; i < materialNames.Length; i++)
        {
            // Offsets must not decrease. [0, 5, 3] fails at i = 1, before a negative length
            // reaches GetString.
            if (offsets[i] > offsets[i + 1])
                throw new IfcException("Invalid material name offsets.", default);
            // Material i takes the bytes from offsets[i] up to offsets[i+1]. With [0, 3, 7],
            // material 1 decodes bytes 3 to 6. Equal neighbouring offsets give an empty name.
            materialNames[i] = System.Text.Encoding.UTF8.GetString(
                names, checked((int)offsets[i]),
                checked((int)(offsets[i + 1] - offsets[i])));
        }

        // No lengths or indices of the other arrays are cross-checked here.
        return new()
        {
            Report = report!,
            VertexStride = d.VertexStride,
            GeometryVertexOffsets = Native.Copy<uint>(d.GeometryVertexOffsets),
            GeometryVertexCounts = Native.Copy<uint>(d.GeometryVertexCounts),
            GeometryIndexOffsets = Native.Copy<uint>(d.GeometryIndexOffsets),
            GeometryIndexCounts = Native.Copy<uint>(d.GeometryIndexCounts),
            GeometryVertexChunkIndices = Native.Copy<uint>(
                d.GeometryVertexChunkIndices),
            GeometryIndexChunkIndices = Native.Copy<uint>(
                d.GeometryIndexChunkIndices),
            GeometryBounds = Native.Copy<float>(d.GeometryBounds),
            GeometryRepresentationItemIds = Native.Copy<ulong>(
                d.GeometryRepresentationItemIds),
            VertexChunks = CopyChunks<float>(d.VertexChunks),
            IndexChunks = CopyChunks<uint>(d.IndexChunks),
            InstanceGeometryIndices = Native.Copy<uint>(
                d.InstanceGeometryIndices),
            InstanceMaterialIndices = Native.Copy<uint>(
                d.InstanceMaterialIndices),
            InstanceEntityIndices = Native.Copy<uint>(
                d.InstanceEntityIndices),
            InstanceMatrices = Native.Copy<float>(d.InstanceMatrices),
            InstanceFlags = Native.Copy<byte>(d.InstanceFlags),
            BatchGeometryIndices = Native.Copy<uint>(
                d.BatchGeometryIndices),
            BatchMaterialIndices = Native.Copy<uint>(
                d.BatchMaterialIndices),
            BatchInstanceOffsets = Native.Copy<uint>(
                d.BatchInstanceOffsets),
            BatchInstanceCounts = Native.Copy<uint>(
                d.BatchInstanceCounts),
            BatchFlags = Native.Copy<byte>(d.BatchFlags),
            MaterialRgba = Native.Copy<float>(d.MaterialRgba),
            MaterialNames = materialNames,
            EntityExpressIds = Native.Copy<ulong>(d.EntityExpressIds),
            EntityTypeIds = Native.Copy<ushort>(d.EntityTypeIds),
            ModelOrigin = Native.Copy<double>(d.ModelOrigin),
            WorldFromModel = Native.Copy<double>(d.WorldFromModel),
            ModelBounds = Native.Copy<float>(d.ModelBounds),
        };
    }

    /// <summary>
    /// First copies the array of NativeSpan entries, then copies each span into its own T array,
    /// giving one inner array per chunk in native order.
    /// </summary>
    private static T[][] CopyChunks<T>(NativeSpan span) where T : unmanaged
        => Native.Copy<NativeSpan>(span)
            .Select(Native.Copy<T>)
            .ToArray();
}
