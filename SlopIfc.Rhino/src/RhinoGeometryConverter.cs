/*
 * Turns a GeometrySnapshot of flat parallel tables into RhinoCommon meshes grouped by entity
 * express id. Convert validates the tables, builds the world matrix and reads the materials, then
 * walks the instances. SnapshotDecoder.ReadGeometry decodes each referenced geometry once, and
 * CreateMesh turns it into a cached Mesh. Each kept instance gets a duplicate of that mesh, which
 * takes the instance's unit-scaled transform, is flipped when mirrored, and is appended with its
 * material to its entity's lists. Cached meshes are disposed on every exit, while placed copies
 * are disposed only when an exception escapes.
 */
using System.Drawing;
using Rhino.Geometry;
using SlopIfc;

namespace SlopIfc.Rhino;

/// <summary>Converts a native geometry snapshot into double-precision RhinoCommon objects.</summary>
public static class RhinoGeometryConverter
{
    /// <summary>Builds one shared mesh per geometry payload and a placed mesh plus material for every selected opaque placement.</summary>
    public static RhinoGeometryResult Convert(
        GeometrySnapshot snapshot,
        double metresToUnits = 1.0,
        IReadOnlyCollection<ulong>? expressIds = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // NaN fails IsFinite, so this one test rejects NaN, infinities, zero and negative scales.
        if (!double.IsFinite(metresToUnits) || metresToUnits <= 0)
            throw new ArgumentOutOfRangeException(nameof(metresToUnits), "Unit scale must be finite and positive.");
        cancellationToken.ThrowIfCancellationRequested();
        // The loop indexes the per-instance and per-geometry arrays in parallel, so their lengths
        // must agree before any of them is read.
        SnapshotDecoder.ValidateTables(snapshot);
        // Only the translation of the world matrix is scaled here; placed meshes carry their own
        // scale.
        var world = FromColumnMajor(SnapshotDecoder.WorldMatrix(snapshot, metresToUnits));
        // A null collection keeps every entity, while an empty one keeps none.
        HashSet<ulong>? selection = expressIds?.ToHashSet();
        var builders = new Dictionary<ulong, (List<Mesh> Meshes, List<RhinoMaterial> Materials)>();
        // Keyed by geometry index, so instances that share a geometry decode it only once.
        var sharedMeshes = new Dictionary<uint, Mesh>();
        var materials = ReadMaterials(snapshot);
        try
        {
            for (int instance = 0; instance < snapshot.InstanceGeometryIndices.Length; instance++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                uint entity = snapshot.InstanceEntityIndices[instance], geometry = snapshot.InstanceGeometryIndices[instance], material = snapshot.InstanceMaterialIndices[instance];
                // The geometry index is checked against GeometryVertexCounts, which ValidateTables
                // has already made the same length as every other per-geometry table.
                if (entity >= (uint)snapshot.EntityExpressIds.Length || geometry >= (uint)snapshot.GeometryVertexCounts.Length || material >= (uint)materials.Length)
                    throw Invalid("Instance references a missing entity, geometry or material.");
                ulong id = snapshot.EntityExpressIds[entity];
                // An instance is skipped when bit value 8 of its flags is set. Because && binds
                // tighter than ||, the selection test applies only when a selection was given.
                if ((snapshot.InstanceFlags[instance] & 8) != 0 || selection is not null && !selection.Contains(id)) continue;
                // Geometry is decoded lazily, so geometry used only by skipped instances is never
                // read.
                if (!sharedMeshes.TryGetValue(geometry, out var shared))
                {
                    shared = CreateMesh(SnapshotDecoder.ReadGeometry(snapshot, checked((int)geometry), cancellationToken), cancellationToken);
                    sharedMeshes.Add(geometry, shared);
                }
                // Each instance owns 16 consecutive floats of InstanceMatrices, widened to double
                // by the float overload.
                Transform transform = FromColumnMajor(snapshot.InstanceMatrices.AsSpan(instance * 16, 16));
                // Scaling the top three rows across all four columns scales both the linear part
                // and the translation, and leaves the bottom row at 0 0 0 1. For example, a factor
                // of 1000 turns a translation of 2 into 2000 and an identity rotation into a
                // uniform scale of 1000.
                for (int row = 0; row < 3; row++)
                for (int column = 0; column < 4; column++)
                {
                    transform[row, column] *= metresToUnits;
                    if (!double.IsFinite(transform[row, column])) throw Invalid("Unit conversion overflowed an instance transform.");
                }
                // This is the determinant of the 3x3 linear part. Unit scaling multiplies it by
                // the factor cubed, so a tiny factor can underflow it to zero, which is rejected
                // just like a truly singular matrix.
                double instanceDeterminant = LinearDeterminant(transform);
                if (!double.IsFinite(instanceDeterminant) || instanceDeterminant == 0) throw Invalid("Instance transform is singular or too large.");
                cancellationToken.ThrowIfCancellationRequested();
                // The copy is transformed so that the cached mesh stays in model space for later
                // instances.
                Mesh copy = shared.DuplicateMesh();
                try
                {
                    if (!copy.Transform(transform)) throw Invalid("Instance transform failed.");
                    // A negative determinant means a mirroring transform, which reverses triangle
                    // winding. Flipping vertex normals, face normals and face orientation makes
                    // the faces point outward again.
                    if (instanceDeterminant < 0) copy.Flip(true, true, true);
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!builders.TryGetValue(id, out var builder))
                    {
                        builder = (new(), new());
                        builders.Add(id, builder);
                    }
                    builder.Meshes.Add(copy);
                    builder.Materials.Add(materials[material]);
                }
                catch { copy.Dispose(); throw; }
            }
            // For each entity, Meshes[i] pairs with Materials[i], because both are appended
            // together.
            return new RhinoGeometryResult(builders.Select(pair => new RhinoEntityGeometry(pair.Key, pair.Value.Meshes.AsReadOnly(), pair.Value.Materials.AsReadOnly())).ToArray(), world);
        }
        catch
        {
            // Placed copies never reach the caller on failure, so they are released here.
            foreach (var builder in builders.Values) foreach (var mesh in builder.Meshes) mesh.Dispose();
            throw;
        }
        finally
        {
            // Only duplicates leave this method, so the cached meshes are disposed on success and
            // on failure alike.
            foreach (var shared in sharedMeshes.Values) shared.Dispose();
        }
    }

    /// <summary>
    /// Builds a double-precision mesh from decoded data and disposes it if any step, including
    /// cancellation, throws.
    /// </summary>
    private static Mesh CreateMesh(SnapshotDecoder.MeshData data, CancellationToken cancellationToken)
    {
        var mesh = new Mesh();
        try
        {
            // This is set before any vertex is added, so coordinates are stored without float
            // rounding.
            mesh.Vertices.UseDoublePrecisionVertices = true;
            for (int i = 0; i < data.Vertices.Length; i += 3)
            {
                // Since i steps by 3, i & 0xFFF is zero only at multiples of 12288 floats, so
                // cancellation is checked once every 4096 vertices.
                if ((i & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                mesh.Vertices.Add(data.Vertices[i], data.Vertices[i + 1], data.Vertices[i + 2]);
            }
            for (int i = 0; i < data.Indices.Length; i += 3)
            {
                if ((i & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                mesh.Faces.AddFace(data.Indices[i], data.Indices[i + 1], data.Indices[i + 2]);
            }
            // Supplied normals exist only for stride-6 vertex data; otherwise RhinoCommon computes
            // them from the faces.
            if (data.Normals.Length != 0)
                for (int i = 0; i < data.Normals.Length; i += 3)
                {
                    if ((i & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                    mesh.Normals.Add(data.Normals[i], data.Normals[i + 1], data.Normals[i + 2]);
                }
            else mesh.Normals.ComputeNormals();
            cancellationToken.ThrowIfCancellationRequested();
            return mesh;
        }
        catch { mesh.Dispose(); throw; }
    }

    internal static RhinoMaterial[] ReadMaterials(GeometrySnapshot snapshot)
    {
        // Each material name owns four floats (RGBA). The multiplication is checked so that a huge
        // name count throws instead of wrapping.
        if (snapshot.MaterialRgba.Length != checked(snapshot.MaterialNames.Length * 4)) throw Invalid("Invalid material table.");
        return snapshot.MaterialNames.Select((name, i) =>
        {
            int offset = i * 4;
            for (int c = 0; c < 4; c++) if (!float.IsFinite(snapshot.MaterialRgba[offset + c])) throw Invalid("Material contains a non-finite colour.");
            // The value is clamped to [0,1], scaled to 255 and rounded to even. For example, 0.5
            // gives 127.5, which rounds to 128.
            int Channel(int o) => (int)Math.Round(Math.Clamp(snapshot.MaterialRgba[offset + o], 0f, 1f) * 255f);
            // Alpha stays a separate clamped float rather than going into the Color, which is
            // built from RGB only.
            return new RhinoMaterial(name, Color.FromArgb(Channel(0), Channel(1), Channel(2)), Math.Clamp(snapshot.MaterialRgba[offset + 3], 0f, 1f));
        }).ToArray();
    }

    /// <summary>Converts column-major input to Rhino's row-major Transform values.</summary>
    internal static Transform FromColumnMajor(ReadOnlySpan<double> matrix)
    {
        // The input must have 16 finite values, and elements 3, 7, 11 and 15 must be 0, 0, 0 and
        // 1.
        SnapshotDecoder.ValidateMatrix(matrix);
        var t = Transform.Identity;
        for (int row = 0; row < 4; row++)
            for (int column = 0; column < 4; column++) t[row, column] = matrix[column * 4 + row];
        return t;
    }
    private static Transform FromColumnMajor(ReadOnlySpan<float> matrix) { Span<double> values = stackalloc double[16]; for (int i = 0; i < 16; i++) values[i] = matrix[i]; return FromColumnMajor(values); }
    /// <summary>
    /// This is a cofactor expansion along the first row of the upper-left 3x3; translation does not
    /// affect it.
    /// </summary>
    private static double LinearDeterminant(Transform t) => t.M00 * (t.M11 * t.M22 - t.M12 * t.M21) - t.M01 * (t.M10 * t.M22 - t.M12 * t.M20) + t.M02 * (t.M10 * t.M21 - t.M11 * t.M20);
    /// <summary>
    /// The exception names the snapshot parameter, since bad table contents are treated as an
    /// invalid argument.
    /// </summary>
    private static ArgumentException Invalid(string message) => new(message, "snapshot");
}

/// <summary>
/// Validates snapshot tables and copies one geometry's slice out of the shared vertex and index
/// chunks.
/// </summary>
internal static class SnapshotDecoder
{
    /// <summary>
    /// Vertices and Normals hold xyz triples, and Normals is empty for stride 3. Indices are
    /// rebased to the geometry's own vertices.
    /// </summary>
    internal sealed record MeshData(double[] Vertices, float[] Normals, int[] Indices);
    internal static MeshData ReadGeometry(GeometrySnapshot snapshot, int geometry, CancellationToken cancellationToken = default)
    {
        // A stride of 3 means position only; a stride of 6 means position followed by normal.
        if (snapshot.VertexStride is not (3 or 6)) throw Invalid("Vertex stride must be 3 or 6.");
        int stride = checked((int)snapshot.VertexStride);
        uint vertexChunk = snapshot.GeometryVertexChunkIndices[geometry], indexChunk = snapshot.GeometryIndexChunkIndices[geometry];
        if (vertexChunk >= (uint)snapshot.VertexChunks.Length || indexChunk >= (uint)snapshot.IndexChunks.Length) throw Invalid("Missing geometry chunk.");
        var vertices = snapshot.VertexChunks[vertexChunk];
        var triangles = snapshot.IndexChunks[indexChunk];
        uint vertexOffset = snapshot.GeometryVertexOffsets[geometry], vertexCount = snapshot.GeometryVertexCounts[geometry], triangleOffset = snapshot.GeometryIndexOffsets[geometry], triangleCount = snapshot.GeometryIndexCounts[geometry];
        // Vertex offsets and counts are in vertices and are multiplied by the stride; index ranges
        // are in indices. The ulong arithmetic avoids overflow. For example, offset 10, count 4
        // and stride 6 need at least 84 floats.
        if (((ulong)vertexOffset + vertexCount) * (ulong)stride > (ulong)vertices.Length || (ulong)triangleOffset + triangleCount > (ulong)triangles.Length || triangleCount % 3 != 0) throw Invalid("Invalid geometry range or triangle index count.");
        // Normals are taken only when the stride is 6.
        var modelVertices = new double[checked((int)vertexCount * 3)]; var normals = stride == 6 ? new float[modelVertices.Length] : Array.Empty<float>();
        for (int i = 0; i < vertexCount; i++)
        {
            if ((i & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
            int source = checked(((int)vertexOffset + i) * stride);
            for (int c = 0; c < stride; c++) if (!float.IsFinite(vertices[source + c])) throw Invalid("Geometry contains a non-finite vertex or normal.");
            for (int c = 0; c < 3; c++) { modelVertices[i * 3 + c] = vertices[source + c]; if (stride == 6) normals[i * 3 + c] = vertices[source + 3 + c]; }
        }
        var localIndices = new int[checked((int)triangleCount)];
        for (int i = 0; i < localIndices.Length; i++)
        {
            if ((i & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
            uint global = triangles[checked((int)triangleOffset + i)];
            // Chunk indices are global to the chunk and are rebased by subtracting vertexOffset.
            // For example, with offset 100 and count 10, index 103 becomes 3, and index 110 is
            // rejected.
            if (global < vertexOffset || global >= (ulong)vertexOffset + vertexCount) throw Invalid("Triangle references a vertex outside its geometry range.");
            localIndices[i] = checked((int)(global - vertexOffset));
        }
        return new(modelVertices, normals, localIndices);
    }
    internal static double[] WorldMatrix(GeometrySnapshot snapshot, double metresToUnits)
    {
        if (!double.IsFinite(metresToUnits) || metresToUnits <= 0) throw new ArgumentOutOfRangeException(nameof(metresToUnits), "Unit scale must be finite and positive.");
        ValidateMatrix(snapshot.WorldFromModel);
        // The matrix is cloned so that the snapshot's own array is not changed by the scaling.
        var result = (double[])snapshot.WorldFromModel.Clone();
        // In column-major order, elements 12 to 14 are the translation, and only they are scaled.
        for (int i = 0; i < 3; i++) { result[12 + i] *= metresToUnits; if (!double.IsFinite(result[12 + i])) throw Invalid("Unit conversion overflowed the world placement."); }
        return result;
    }
    internal static void ValidateMatrix(ReadOnlySpan<double> matrix) { if (matrix.Length != 16) throw Invalid("A transform must have 16 elements."); foreach (var value in matrix) if (!double.IsFinite(value)) throw Invalid("Transform contains a non-finite value."); if (matrix[3] != 0 || matrix[7] != 0 || matrix[11] != 0 || matrix[15] != 1) throw Invalid("Expected an affine transform."); }
    internal static void ValidateTables(GeometrySnapshot s)
    {
        int g = s.GeometryVertexCounts.Length;
        // Every per-geometry table must match GeometryVertexCounts in length.
        if (s.GeometryVertexOffsets.Length != g || s.GeometryIndexOffsets.Length != g || s.GeometryIndexCounts.Length != g || s.GeometryVertexChunkIndices.Length != g || s.GeometryIndexChunkIndices.Length != g) throw Invalid("Geometry table lengths differ.");
        int instances = s.InstanceGeometryIndices.Length;
        // The instance tables must be equal in length, and InstanceMatrices must hold 16 floats
        // per instance.
        if (s.InstanceEntityIndices.Length != instances || s.InstanceMaterialIndices.Length != instances || s.InstanceFlags.Length != instances || s.InstanceMatrices.Length != checked(instances * 16)) throw Invalid("Instance table lengths differ.");
    }
    private static ArgumentException Invalid(string message) => new(message, "snapshot");
}
