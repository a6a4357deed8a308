/*
 * Turns a valid, oriented, manifold mesh into one Brep made of planar faces. It copies and welds
 * the mesh, groups coplanar faces into ngons, and gives each face a region index. For each region
 * it keeps only the edges not shared inside that region, with their original direction. It chains
 * those edges into closed polyline loops and builds one planar patch per region, flipped to match
 * the mesh winding. The patches are then joined and appended into one Brep. A limit or failure
 * returns a null Brep with a status text, and finally blocks dispose all intermediate geometry
 * except the returned Brep.
 */
using Rhino.Geometry;

namespace SlopIfc.Rhino;

public static class PlanarBrepConverter
{
    /// <summary>
    /// Size caps that are checked before or during the work; going over one returns a status
    /// instead of throwing.
    /// </summary>
    public const int MaxInputFaces = 20_000;
    public const int MaxInputVertices = 80_000;
    public const int MaxPlanarRegions = 256;
    public const int MaxBoundaryEdges = 40_000;
    public const int MaxBoundaryLoops = 512;

    public static PlanarBrepResult Convert(
        Mesh mesh,
        double tolerance,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        if (!double.IsFinite(tolerance) || tolerance <= 0) throw new ArgumentOutOfRangeException(nameof(tolerance));
        cancellationToken.ThrowIfCancellationRequested();
        if (mesh.Faces.Count > MaxInputFaces) return new(null, "Face limit");
        if (mesh.Vertices.Count > MaxInputVertices) return new(null, "Vertex limit");
        if (mesh.Faces.Count == 0 || !mesh.IsValid) return new(null, "Invalid mesh");

        using var source = mesh.DuplicateMesh();
        // Existing ngons are dropped so every region comes only from the AddPlanarNgons call
        // below.
        source.Ngons.Clear();
        // Welding coincident vertices makes neighbouring faces share indices; without it, no
        // shared edge would cancel in AddEdge and every face edge would count as boundary.
        source.Vertices.CombineIdentical(true, true);
        if (!source.IsValid) return new(null, "Invalid mesh");
        // Manifold and oriented input means each shared edge is used once in each direction, which
        // the loop chaining depends on.
        if (!source.IsManifold(true, out var oriented, out _) || !oriented) return new(null, "Non-manifold or unoriented mesh");
        cancellationToken.ThrowIfCancellationRequested();
        source.Ngons.AddPlanarNgons(tolerance, 3, 1, true);
        cancellationToken.ThrowIfCancellationRequested();

        // Maps face index to region, with -1 meaning unassigned; for example, two ngons and three
        // leftover faces give regions 0, 1, then 2, 3, 4, and regionCount 5.
        var regions = Enumerable.Repeat(-1, source.Faces.Count).ToArray();
        var regionCount = 0;
        foreach (var ngon in source.Ngons)
        {
            foreach (var faceIndex in ngon.FaceIndexList())
            {
                // Masking with 0x3ff checks cancellation once per 1024 indices, keeping the check
                // cheap.
                if ((faceIndex & 0x3ff) == 0) cancellationToken.ThrowIfCancellationRequested();
                regions[faceIndex] = regionCount;
            }
            regionCount++;
        }
        for (var index = 0; index < regions.Length; index++)
        {
            if ((index & 0x3ff) == 0) cancellationToken.ThrowIfCancellationRequested();
            if (regions[index] == -1) regions[index] = regionCount++;
        }
        if (regionCount > MaxPlanarRegions) return new(null, "Region limit");

        // One dictionary per region, keyed by the undirected edge with the smaller index first,
        // holding the edge's directed form.
        var edges = Enumerable.Range(0, regionCount).Select(_ => new Dictionary<(int From, int To), (int From, int To)>()).ToArray();
        // The first face's (B−A)×(C−A) records the winding direction for its region; a zero length
        // means unset, so a degenerate first face leaves it for a later face.
        var expectedNormals = new Vector3d[regionCount];
        for (var index = 0; index < source.Faces.Count; index++)
        {
            if ((index & 0x3ff) == 0) cancellationToken.ThrowIfCancellationRequested();
            BoundaryState state;
            var face = source.Faces[index];
            var region = regions[index];
            state.Edges = edges[region];
            AddEdge(face.A, face.B, ref state);
            AddEdge(face.B, face.C, ref state);
            if (face.IsTriangle)
                AddEdge(face.C, face.A, ref state);
            else
            {
                AddEdge(face.C, face.D, ref state);
                AddEdge(face.D, face.A, ref state);
            }
            if (expectedNormals[region].SquareLength == 0)
                expectedNormals[region] = Vector3d.CrossProduct(
                    source.Vertices.Point3dAt(face.B) - source.Vertices.Point3dAt(face.A),
                    source.Vertices.Point3dAt(face.C) - source.Vertices.Point3dAt(face.A));
        }
        if (edges.Sum(item => item.Count) > MaxBoundaryEdges) return new(null, "Boundary limit");

        var breps = new List<Brep>();
        Brep[]? joined = null;
        Brep? result = null;
        var loopCount = 0;
        try
        {
            for (var region = 0; region < edges.Length; region++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Maps each boundary edge's start vertex to its end vertex; a vertex that starts
                // two boundary edges, as where loops touch, is rejected.
                var nextByLocation = new Dictionary<int, int>();
                foreach (var edge in edges[region].Values)
                    if (!nextByLocation.TryAdd(edge.From, edge.To))
                        return new(null, "Invalid planar boundary");

                var curves = new List<Curve>();
                try
                {
                    // Keys are copied because the walk removes entries as it goes.
                    foreach (var start in nextByLocation.Keys.ToArray())
                    {
                        // Skips vertices already used by an earlier loop.
                        if (!nextByLocation.ContainsKey(start)) continue;
                        if (++loopCount > MaxBoundaryLoops) return new(null, "Boundary limit");
                        var location = start;
                        var points = new List<Point3d>();
                        do
                        {
                            if ((points.Count & 0x3ff) == 0) cancellationToken.ThrowIfCancellationRequested();
                            points.Add(source.Vertices.Point3dAt(location));
                            // Remove yields the next vertex; a missing entry means the chain is
                            // open.
                            if (!nextByLocation.Remove(location, out location))
                                return new(null, "Invalid planar boundary");
                        }
                        while (location != start);
                        if (points.Count < 3) return new(null, "Invalid planar boundary");
                        // Repeating the first point closes the polyline.
                        points.Add(points[0]);
                        var curve = new PolylineCurve(points);
                        curves.Add(curve);
                        if (!curve.TryGetPlane(out _, tolerance)) return new(null, "Invalid planar boundary");
                    }
                    if (curves.Count == 0) return new(null, "Invalid planar boundary");
                    // All loops of the region (outer boundary and holes) must form exactly one
                    // patch.
                    var patches = Brep.CreatePlanarBreps(curves, tolerance);
                    if (patches is null || patches.Length != 1)
                    {
                        if (patches is not null) foreach (var patch in patches) patch.Dispose();
                        return new(null, "Conversion failed");
                    }
                    var current = patches[0];
                    // The patch is added before it is checked so the outer finally disposes it on
                    // every path.
                    breps.Add(current);
                    if (!current.IsValid || !current.Faces[0].TryGetPlane(out var plane, tolerance))
                        return new(null, "Conversion failed");
                    // A negative dot product means the patch faces against the mesh winding.
                    if (plane.Normal * expectedNormals[region] < 0) current.Flip();
                }
                finally
                {
                    foreach (var curve in curves) curve.Dispose();
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            joined = Brep.JoinBreps(breps, tolerance);
            cancellationToken.ThrowIfCancellationRequested();
            if (joined is null || joined.Length == 0) return new(null, "Conversion failed");
            // Appending every joined piece gives one Brep even when the pieces stay disconnected.
            result = new Brep();
            foreach (var brep in joined) result.Append(brep);
            // A closed mesh must give a solid Brep.
            if (!result.IsValid || (source.IsClosed && !result.IsSolid)) return new(null, "Conversion failed");
            cancellationToken.ThrowIfCancellationRequested();
            var converted = new PlanarBrepResult(result, "Converted");
            // Clearing result keeps the finally block from disposing the Brep being returned.
            result = null;
            return converted;
        }
        finally
        {
            result?.Dispose();
            if (joined is not null) foreach (var brep in joined) brep.Dispose();
            foreach (var brep in breps) brep.Dispose();
        }
    }

    /// <summary>
    /// Toggles an edge: its first use adds it and its second use removes it, so edges inside a
    /// region cancel. For example, faces (0,1,2) and (0,2,3) give 2→0 and 0→2, both keyed (0,2),
    /// leaving 0→1, 1→2, 2→3 and 3→0.
    /// </summary>
    private static void AddEdge(int from, int to, ref BoundaryState state)
    {
        var canonical = from < to ? (from, to) : (to, from);
        if (!state.Edges.Remove(canonical))
            state.Edges.Add(canonical, (from, to));
    }

    private struct BoundaryState
    {
        public Dictionary<(int From, int To), (int From, int To)> Edges;
    }
}
