// Stand-in for RhinoCommon's Mesh and its vertex, face, normal and ngon lists: a plain managed mesh
// of double-precision vertices and triangle or quad faces.
using System.Collections;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    /// <summary>A face on vertex indices; a triangle repeats C as D.</summary>
    public readonly record struct MeshFace(int A, int B, int C, int D)
    {
        public bool IsTriangle => C == D;

        internal int[] Corners => IsTriangle ? [A, B, C] : [A, B, C, D];
    }

    /// <summary>A group of faces of one mesh.</summary>
    public sealed class MeshNgon
    {
        private readonly uint[] faces;

        internal MeshNgon(IEnumerable<int> faces) => this.faces = faces.Select(face => (uint)face).ToArray();

        public uint[] FaceIndexList() => (uint[])faces.Clone();
    }

    public class Mesh : GeometryBase
    {
        internal List<Point3d> points = new();
        internal List<MeshFace> faces = new();
        internal List<Vector3d> normals = new();
        internal List<MeshNgon> ngons = new();
        internal bool doublePrecision;

        public Mesh()
        {
            Vertices = new(this);
            Faces = new(this);
            Normals = new(this);
            Ngons = new(this);
        }

        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }
        public MeshVertexNormalList Normals { get; }
        public MeshNgonList Ngons { get; }

        /// <summary>
        /// Has faces, finite vertices, faces on distinct existing vertices, and either no vertex
        /// normals or one per vertex.
        /// </summary>
        public bool IsValid =>
            faces.Count > 0 &&
            (normals.Count == 0 || normals.Count == points.Count) &&
            points.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z)) &&
            faces.All(face => face.Corners.All(v => v >= 0 && v < points.Count) && face.Corners.Distinct().Count() == face.Corners.Length);

        /// <summary>Has faces and no naked edge: every edge (coincident vertices taken as one) borders two faces or more.</summary>
        public bool IsClosed => faces.Count > 0 && Edges(true).Values.All(uses => uses.Count >= 2);

        /// <summary>
        /// True when every edge borders at most two faces. Oriented: every edge with two faces is
        /// run in opposite directions by them. Boundary: some edge borders a single face.
        /// </summary>
        public bool IsManifold(bool topologicalTest, out bool isOriented, out bool hasBoundary)
        {
            var edges = Edges(topologicalTest).Values;
            var manifold = edges.All(uses => uses.Count <= 2);
            isOriented = manifold && edges.All(uses => uses.Count < 2 || uses[0] != uses[1]);
            hasBoundary = manifold && edges.Any(uses => uses.Count == 1);
            return manifold;
        }

        public Mesh DuplicateMesh() => new()
        {
            points = new(points),
            faces = new(faces),
            normals = new(normals),
            ngons = new(ngons),
            doublePrecision = doublePrecision,
        };

        /// <summary>Moves the vertices and turns the vertex normals; false when a result is not finite.</summary>
        public bool Transform(Transform xform)
        {
            for (var i = 0; i < points.Count; i++) points[i] = xform.Apply(points[i]);
            for (var i = 0; i < normals.Count; i++) normals[i] = xform.ApplyToNormal(normals[i]);
            return points.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z));
        }

        /// <summary>Reverses vertex normals and face winding as asked; face normals are not kept, so that flag has nothing to turn.</summary>
        public void Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
        {
            if (vertexNormals)
                for (var i = 0; i < normals.Count; i++) normals[i] = -normals[i];
            if (faceOrientation)
                for (var i = 0; i < faces.Count; i++)
                    faces[i] = faces[i] is var f && f.IsTriangle ? new(f.A, f.C, f.B, f.B) : new(f.A, f.D, f.C, f.B);
        }

        /// <summary>Face normal from the winding: the cross product of two edges of the face, zero when degenerate.</summary>
        internal Vector3d FaceNormal(MeshFace face) =>
            Vector3d.PolygonNormal(face.Corners.Select(v => points[v]).ToArray());

        /// <summary>
        /// Each undirected edge, keyed by its vertex pair, with the faces using it: true where a face
        /// runs it from the lower vertex to the higher. Topological keys take coincident vertices as one.
        /// </summary>
        internal Dictionary<(int, int), List<bool>> Edges(bool topological)
        {
            var first = new Dictionary<Point3d, int>();
            var map = points.Select((p, i) => topological ? first.TryAdd(p, i) ? i : first[p] : i).ToArray();
            var edges = new Dictionary<(int, int), List<bool>>();
            foreach (var face in faces)
            {
                var corners = face.Corners;
                for (var i = 0; i < corners.Length; i++)
                {
                    int from = map[corners[i]], to = map[corners[(i + 1) % corners.Length]];
                    var key = from < to ? (from, to) : (to, from);
                    if (!edges.TryGetValue(key, out var uses)) edges.Add(key, uses = new());
                    uses.Add(from < to);
                }
            }
            return edges;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public sealed class MeshVertexList
    {
        private readonly Mesh mesh;

        internal MeshVertexList(Mesh mesh) => this.mesh = mesh;

        public int Count => mesh.points.Count;

        /// <summary>Vertices are always kept as doubles here; the flag is only remembered.</summary>
        public bool UseDoublePrecisionVertices
        {
            get => mesh.doublePrecision;
            set => mesh.doublePrecision = value;
        }

        public int Add(double x, double y, double z)
        {
            mesh.points.Add(new(x, y, z));
            return mesh.points.Count - 1;
        }

        public Point3d Point3dAt(int index) => mesh.points[index];

        /// <summary>
        /// Merges vertices at exactly the same location (and, unless normals are ignored, with the
        /// same normal) into the first of them and renumbers the faces. Nothing else is kept per
        /// vertex, so ignoreAdditional changes nothing.
        /// </summary>
        public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
        {
            var hasNormals = mesh.normals.Count == mesh.points.Count;
            var kept = new Dictionary<(Point3d, Vector3d), int>();
            var points = new List<Point3d>();
            var normals = new List<Vector3d>();
            var map = new int[mesh.points.Count];
            for (var i = 0; i < map.Length; i++)
            {
                var normal = hasNormals ? mesh.normals[i] : default;
                if (kept.TryGetValue((mesh.points[i], ignoreNormals ? default : normal), out map[i])) continue;
                map[i] = points.Count;
                kept.Add((mesh.points[i], ignoreNormals ? default : normal), map[i]);
                points.Add(mesh.points[i]);
                if (hasNormals) normals.Add(normal);
            }
            mesh.faces = mesh.faces.Select(f => new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D])).ToList();
            mesh.points = points;
            if (hasNormals) mesh.normals = normals;
            return true;
        }
    }

    public sealed class MeshFaceList
    {
        private readonly Mesh mesh;

        internal MeshFaceList(Mesh mesh) => this.mesh = mesh;

        public int Count => mesh.faces.Count;

        public MeshFace this[int index] => mesh.faces[index];

        public int AddFace(int vertex1, int vertex2, int vertex3)
        {
            mesh.faces.Add(new(vertex1, vertex2, vertex3, vertex3));
            return mesh.faces.Count - 1;
        }
    }

    public sealed class MeshVertexNormalList
    {
        private readonly Mesh mesh;

        internal MeshVertexNormalList(Mesh mesh) => this.mesh = mesh;

        public int Add(double x, double y, double z)
        {
            mesh.normals.Add(new(x, y, z));
            return mesh.normals.Count - 1;
        }

        /// <summary>One unit normal per vertex: the sum of the area-weighted normals of its faces.</summary>
        public bool ComputeNormals()
        {
            var sums = new Vector3d[mesh.points.Count];
            foreach (var face in mesh.faces)
            {
                var normal = mesh.FaceNormal(face);
                foreach (var vertex in face.Corners) sums[vertex] += normal;
            }
            mesh.normals = sums.Select(sum => sum.Unit()).ToList();
            return true;
        }
    }

    public sealed class MeshNgonList : IEnumerable<MeshNgon>
    {
        private readonly Mesh mesh;

        internal MeshNgonList(Mesh mesh) => this.mesh = mesh;

        public int Count => mesh.ngons.Count;

        public void Clear() => mesh.ngons.Clear();

        /// <summary>
        /// Groups faces that join at shared edges (by vertex index) and lie, with every vertex,
        /// within planarTolerance of the plane of the group's first face, facing its way. Faces
        /// already in an ngon stay out. A group becomes an ngon when it has at least the given
        /// numbers of vertices and faces and, unless holes are allowed, no hole (a connected
        /// region without holes has vertices - edges + faces = 1). Returns the number added.
        /// </summary>
        public int AddPlanarNgons(double planarTolerance, int minimumNgonVertexCount, int minimumNgonFaceCount, bool allowHoles)
        {
            var taken = new bool[mesh.faces.Count];
            foreach (var ngon in mesh.ngons)
                foreach (var face in ngon.FaceIndexList()) taken[face] = true;
            var neighbours = new Dictionary<(int, int), List<int>>();
            for (var index = 0; index < mesh.faces.Count; index++)
                foreach (var edge in EdgesOf(mesh.faces[index]))
                {
                    if (!neighbours.TryGetValue(edge, out var list)) neighbours.Add(edge, list = new());
                    list.Add(index);
                }

            var added = 0;
            for (var seed = 0; seed < mesh.faces.Count; seed++)
            {
                var normal = mesh.FaceNormal(mesh.faces[seed]).Unit();
                if (taken[seed] || normal.SquareLength == 0) continue;
                var plane = new Plane(mesh.points[mesh.faces[seed].A], normal);
                var group = new List<int> { seed };
                taken[seed] = true;
                for (var next = 0; next < group.Count; next++)
                    foreach (var edge in EdgesOf(mesh.faces[group[next]]))
                        foreach (var other in neighbours[edge])
                        {
                            var face = mesh.faces[other];
                            if (taken[other] || mesh.FaceNormal(face) * normal <= 0 ||
                                face.Corners.Any(v => plane.DistanceTo(mesh.points[v]) > planarTolerance)) continue;
                            taken[other] = true;
                            group.Add(other);
                        }
                var vertices = group.SelectMany(f => mesh.faces[f].Corners).Distinct().Count();
                var edges = group.SelectMany(f => EdgesOf(mesh.faces[f])).Distinct().Count();
                if (vertices < minimumNgonVertexCount || group.Count < minimumNgonFaceCount ||
                    (!allowHoles && vertices - edges + group.Count < 1)) continue;
                mesh.ngons.Add(new MeshNgon(group));
                added++;
            }
            return added;
        }

        public IEnumerator<MeshNgon> GetEnumerator() => mesh.ngons.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private static IEnumerable<(int, int)> EdgesOf(MeshFace face)
        {
            var corners = face.Corners;
            for (var i = 0; i < corners.Length; i++)
            {
                int a = corners[i], b = corners[(i + 1) % corners.Length];
                yield return a < b ? (a, b) : (b, a);
            }
        }
    }
}
