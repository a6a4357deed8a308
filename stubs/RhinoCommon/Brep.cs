// Stand-in for RhinoCommon's Curve, PolylineCurve and Brep: polylines and Breps made only of planar
// faces bounded by polyline loops (an outer loop and its holes), which is all SlopIfc builds.
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public class Curve : GeometryBase
    {
        internal readonly Point3d[] points;

        internal Curve(IEnumerable<Point3d> points) => this.points = points.ToArray();

        /// <summary>Closed when it has three or more segments and ends where it starts.</summary>
        internal bool IsClosed => points.Length >= 4 && points[0] == points[^1];

        /// <summary>A plane holding every point within tolerance; false for collinear points.</summary>
        public bool TryGetPlane(out Plane plane, double tolerance) => Plane.TryFit(points, tolerance, out plane);
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points) : base(points)
        {
        }
    }

    /// <summary>A planar face: its plane (the normal is the face's outward side) and its loops, the outer one first.</summary>
    public sealed class BrepFace
    {
        internal BrepFace(Plane plane, Point3d[][] loops)
        {
            Plane = plane;
            Loops = loops;
        }

        internal Plane Plane { get; }
        internal Point3d[][] Loops { get; }

        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane;
            var fitted = plane;
            return Loops.All(loop => loop.All(point => fitted.DistanceTo(point) <= tolerance));
        }

        /// <summary>Each loop's segments, first point to last and back to the first.</summary>
        internal IEnumerable<(Point3d From, Point3d To)> Segments() =>
            Loops.SelectMany(loop => loop.Select((point, i) => (point, loop[(i + 1) % loop.Length])));
    }

    public sealed class Brep : GeometryBase
    {
        internal readonly List<BrepFace> faces = new();

        public Brep() => Faces = new(this);

        public BrepFaceList Faces { get; }

        /// <summary>Has faces, and every loop has at least three finite points.</summary>
        public bool IsValid => faces.Count > 0 && faces.All(face => face.Loops.All(loop =>
            loop.Length >= 3 && loop.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z))));

        /// <summary>Every edge is shared by exactly two faces (edges match at identical end points, as JoinBreps leaves them).</summary>
        public bool IsSolid => faces.Count > 0 && faces
            .SelectMany(face => face.Segments())
            .GroupBy(segment => Key(segment.From, segment.To))
            .All(uses => uses.Count() == 2);

        public void Append(Brep other) => faces.AddRange(other.faces);

        /// <summary>Turns every face over: the normal points the other way and the loops run back.</summary>
        public void Flip()
        {
            for (var i = 0; i < faces.Count; i++)
                faces[i] = new(faces[i].Plane with { Normal = -faces[i].Plane.Normal }, faces[i].Loops.Select(loop => loop.Reverse().ToArray()).ToArray());
        }

        /// <summary>
        /// Makes planar faces from closed planar loops: loops lying in one plane (within tolerance)
        /// are sorted by nesting, and each loop inside an even number of others is an outer loop
        /// whose face takes the loops directly inside it as holes. Gives one Brep per face, or null
        /// when a loop is open or not planar. The face faces the way its outer loop winds
        /// (counter-clockwise seen from the normal's side); holes are run the other way.
        /// </summary>
        public static Brep[]? CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var groups = new List<(Plane Plane, List<Point3d[]> Loops)>();
            foreach (var curve in inputLoops)
            {
                if (!curve.IsClosed || !curve.TryGetPlane(out var plane, tolerance)) return null;
                var loop = curve.points[..^1];
                var group = groups.FindIndex(g => Math.Abs(g.Plane.Normal * plane.Normal) > 0.5 && loop.All(p => g.Plane.DistanceTo(p) <= tolerance));
                if (group < 0) groups.Add((plane, new() { loop }));
                else groups[group].Loops.Add(loop);
            }
            if (groups.Count == 0) return null;

            var breps = new List<Brep>();
            foreach (var (plane, loops) in groups)
            {
                var flat = loops.Select(loop => Flatten(loop, plane)).ToArray();
                // containers[i]: the loops that loop i lies inside, tested at its first point.
                var containers = flat.Select((loop, i) => Enumerable.Range(0, flat.Length)
                    .Where(j => j != i && Inside(loop[0], flat[j])).ToArray()).ToArray();
                for (var outer = 0; outer < loops.Count; outer++)
                {
                    if (containers[outer].Length % 2 != 0) continue;
                    var normal = Vector3d.PolygonNormal(loops[outer]).Unit();
                    var faceLoops = new List<Point3d[]> { loops[outer] };
                    for (var hole = 0; hole < loops.Count; hole++)
                        if (containers[hole].Length == containers[outer].Length + 1 && containers[hole].Contains(outer))
                            faceLoops.Add(Vector3d.PolygonNormal(loops[hole]) * normal > 0 ? loops[hole].Reverse().ToArray() : loops[hole]);
                    var brep = new Brep();
                    brep.faces.Add(new(new Plane(loops[outer][0], normal), faceLoops.ToArray()));
                    breps.Add(brep);
                }
            }
            return breps.ToArray();
        }

        /// <summary>
        /// Moves every loop point onto the first point met within tolerance of it, so shared edges
        /// match exactly, then gathers Breps that share an edge into one. Returns one Brep per group.
        /// </summary>
        public static Brep[]? JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var snap = new PointSnap(tolerance);
            var snapped = brepsToJoin.Select(brep => brep.faces
                .Select(face => new BrepFace(face.Plane, face.Loops.Select(loop => loop.Select(snap.Snap).ToArray()).ToArray()))
                .ToList()).ToList();
            var group = Enumerable.Range(0, snapped.Count).ToArray();
            int Root(int i) => group[i] == i ? i : group[i] = Root(group[i]);
            var owner = new Dictionary<(Point3d, Point3d), int>();
            for (var i = 0; i < snapped.Count; i++)
                foreach (var (from, to) in snapped[i].SelectMany(face => face.Segments()))
                    if (!owner.TryAdd(Key(from, to), i)) group[Root(i)] = Root(owner[Key(from, to)]);

            return Enumerable.Range(0, snapped.Count).GroupBy(Root).Select(members =>
            {
                var brep = new Brep();
                foreach (var member in members) brep.faces.AddRange(snapped[member]);
                return brep;
            }).ToArray();
        }

        /// <summary>The same key for a segment either way round.</summary>
        private static (Point3d, Point3d) Key(Point3d a, Point3d b) =>
            (a.X, a.Y, a.Z).CompareTo((b.X, b.Y, b.Z)) < 0 ? (a, b) : (b, a);

        /// <summary>Coordinates of the loop's points in the plane, along two axes at right angles to its normal.</summary>
        private static (double U, double V)[] Flatten(Point3d[] loop, Plane plane)
        {
            var n = plane.Normal;
            var axis = Math.Abs(n.X) < 0.9 ? new Vector3d(1, 0, 0) : new Vector3d(0, 1, 0);
            var u = Vector3d.CrossProduct(n, axis).Unit();
            var v = Vector3d.CrossProduct(n, u);
            return loop.Select(p => ((p - plane.Origin) * u, (p - plane.Origin) * v)).ToArray();
        }

        /// <summary>Even-odd test: a ray from the point crosses the polygon's edges an odd number of times.</summary>
        private static bool Inside((double U, double V) point, (double U, double V)[] polygon)
        {
            var inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
                if ((polygon[i].V > point.V) != (polygon[j].V > point.V) &&
                    point.U < polygon[j].U + (polygon[i].U - polygon[j].U) * (point.V - polygon[j].V) / (polygon[i].V - polygon[j].V))
                    inside = !inside;
            return inside;
        }

        /// <summary>Points already met, bucketed in cubes the size of the tolerance so only neighbouring cubes are searched.</summary>
        private sealed class PointSnap(double tolerance)
        {
            private readonly Dictionary<(long, long, long), List<Point3d>> cells = new();

            public Point3d Snap(Point3d point)
            {
                var size = tolerance > 0 ? tolerance : 1;
                (long X, long Y, long Z) cell = ((long)Math.Floor(point.X / size), (long)Math.Floor(point.Y / size), (long)Math.Floor(point.Z / size));
                for (var x = -1; x <= 1; x++)
                    for (var y = -1; y <= 1; y++)
                        for (var z = -1; z <= 1; z++)
                            if (cells.TryGetValue((cell.X + x, cell.Y + y, cell.Z + z), out var near))
                                foreach (var other in near)
                                    if ((other - point).SquareLength <= tolerance * tolerance) return other;
                if (!cells.TryGetValue(cell, out var list)) cells.Add(cell, list = new());
                list.Add(point);
                return point;
            }
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public sealed class BrepFaceList
    {
        private readonly Brep brep;

        internal BrepFaceList(Brep brep) => this.brep = brep;

        public int Count => brep.faces.Count;

        public BrepFace this[int index] => brep.faces[index];
    }
}
