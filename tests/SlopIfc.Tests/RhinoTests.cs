/*
 * Tests the Rhino layer. RhinoGeometryConverter turns a GeometrySnapshot copied out of prepared
 * IFC geometry into meshes, materials and a world transform for each entity, at a chosen unit
 * scale. PlanarBrepConverter merges triangle meshes into Breps with planar faces and reports a
 * status string. SampleSnapshot disposes the model and the prepared geometry before returning, so
 * the tests rely on the copied snapshot standing on its own. Mesh fixtures are built from triangle
 * lists with unshared vertices.
 */
using Rhino;
using Rhino.Geometry;
using SlopIfc.Rhino;

namespace SlopIfc.Tests;

public class RhinoTests
{
    private static GeometrySnapshot SampleSnapshot()
    {
        using var model = IfcModel.Open(ModelTests.SamplePath);
        using var geometry = model.PrepareGeometry(new GeometryOptions());
        // The copy is taken before both using declarations dispose their objects.
        return geometry.CopySnapshot();
    }

    [Fact]
    public void ConvertsEachOpaquePlacementPerEntityInDocumentUnits()
    {
        var snapshot = SampleSnapshot();
        var metres = RhinoGeometryConverter.Convert(snapshot);
        // RhinoMath.UnitScale from metres to millimetres gives a factor of 1000.
        var millimetres = RhinoGeometryConverter.Convert(snapshot, RhinoMath.UnitScale(UnitSystem.Meters, UnitSystem.Millimeters));

        // The space's placement is fully transparent and the member has no geometry.
        Assert.Equal([108UL, 114UL, 143UL, 158UL, 168UL, 191UL], metres.Entities.Select(e => e.ExpressId).Order());
        Assert.All(metres.Entities, e => Assert.Equal((1, 1), (e.Meshes.Count, e.Materials.Count)));
        var byId = metres.Entities.ToDictionary(e => e.ExpressId);
        var glass = byId[168].Materials[0];
        // Colours are compared through ToArgb, because Color equality also compares how the colour
        // was created.
        Assert.Equal(("Glass", System.Drawing.Color.FromArgb(153, 204, 255).ToArgb()), (glass.Name, glass.DiffuseColor.ToArgb()));
        Assert.Equal(0.4, glass.Opacity, 1e-6);
        Assert.Equal(("Red brick", 204), (byId[108].Materials[0].Name, (int)byId[108].Materials[0].DiffuseColor.R));
        Assert.Equal(1.0, byId[191].Materials[0].Opacity);
        // Both walls place one shared payload, each at its own position.
        Mesh wallA = byId[108].Meshes[0], wallB = byId[114].Meshes[0];
        Assert.Equal(wallA.Vertices.Count, wallB.Vertices.Count);
        // Equal vertex counts but different points show that each wall's own placement was
        // applied.
        Assert.NotEqual(Points(wallA), Points(wallB));

        // Placed meshes scale whole; the world placement scales in its translation only.
        foreach (var entity in millimetres.Entities)
            Assert.All(Points(entity.Meshes[0]).Zip(Points(byId[entity.ExpressId].Meshes[0])), pair =>
                Assert.True((pair.First - new Point3d(pair.Second.X * 1000, pair.Second.Y * 1000, pair.Second.Z * 1000)).SquareLength < 1e-12));
        // Element 12 of the flat snapshot array matches row 0, column 3 of the Transform, so the
        // array stores translation x where a column-major 4 x 4 layout puts it: 3 * 4 + 0 = 12.
        Assert.Equal(snapshot.WorldFromModel[12], metres.WorldFromModel[0, 3]);
        Assert.NotEqual(0, metres.WorldFromModel[0, 3]);
        for (var row = 0; row < 3; row++)
        {
            Assert.Equal(metres.WorldFromModel[row, 3] * 1000, millimetres.WorldFromModel[row, 3]);
            Assert.Equal(metres.WorldFromModel[row, 0], millimetres.WorldFromModel[row, 0]);
        }

        // With NURBS on, every placed mesh becomes a closed planar solid.
        Assert.All(metres.Entities, e => Assert.True(PlanarBrepConverter.Convert(e.Meshes[0], 1e-3).Brep?.IsSolid));
    }

    [Fact]
    public void ConvertsOnlySelectedIdsAndRejectsInconsistentTables()
    {
        var snapshot = SampleSnapshot();
        // Only requested ids that the snapshot converts are kept, so 207 and 999 give nothing. An
        // empty request gives no entities rather than all of them.
        Assert.Equal([168UL], RhinoGeometryConverter.Convert(snapshot, 1, [168, 207, 999]).Entities.Select(e => e.ExpressId));
        Assert.Empty(RhinoGeometryConverter.Convert(snapshot, 1, []).Entities);

        // The snapshot's parallel tables must agree, so emptying one of them through a with
        // expression is rejected. A scale of 0 is out of range.
        Assert.Throws<ArgumentException>(() => RhinoGeometryConverter.Convert(snapshot with { InstanceFlags = [] }));
        Assert.Throws<ArgumentException>(() => RhinoGeometryConverter.Convert(snapshot with { GeometryIndexCounts = [] }));
        Assert.Throws<ArgumentOutOfRangeException>(() => RhinoGeometryConverter.Convert(snapshot, 0));
    }

    [Fact]
    public void MergesAClosedBoxIntoOneOutwardSolidOfSixPlanarFaces()
    {
        var mesh = Triangles(Box());
        var result = PlanarBrepConverter.Convert(mesh, 1e-3);

        // Box gives 12 triangles with 36 unwelded vertices. These must be welded by position and
        // merged into one planar face per side.
        Assert.Equal("Converted", result.Status);
        Assert.True(result.Brep!.IsValid && result.Brep.IsSolid);
        Assert.Equal(6, result.Brep.Faces.Count);
        for (var i = 0; i < 6; i++)
        {
            Assert.True(result.Brep.Faces[i].TryGetPlane(out var plane, 1e-9));
            // A positive dot product of the normal with the offset from the box centre to a point
            // on the face means the normal points outward.
            Assert.True((plane.Origin - new Point3d(0.5, 0.5, 0.5)) * plane.Normal > 0);
        }
        // The caller's mesh keeps its unwelded vertices and gets no ngons.
        Assert.Equal((36, 0), (mesh.Vertices.Count, mesh.Ngons.Count));
    }

    [Fact]
    public void KeepsHolesInPlanarFacesAndLeavesOpenMeshesNonSolid()
    {
        // A 3 x 3 frame around a 1 x 1 hole: top and bottom are faces with one hole each.
        Point3d[] outer = [new(0, 0, 0), new(3, 0, 0), new(3, 3, 0), new(0, 3, 0)], inner = [new(1, 1, 0), new(2, 1, 0), new(2, 2, 0), new(1, 2, 0)];
        static Point3d Up(Point3d p) => p with { Z = 1 };
        var frame = Enumerable.Range(0, 4).SelectMany(i =>
        {
            var j = (i + 1) % 4;
            return Quad(Up(outer[i]), Up(outer[j]), Up(inner[j]), Up(inner[i]))
                .Concat(Quad(outer[i], inner[i], inner[j], outer[j]))
                .Concat(Quad(outer[i], outer[j], Up(outer[j]), Up(outer[i])))
                .Concat(Quad(inner[j], inner[i], Up(inner[i]), Up(inner[j])));
        });
        var solid = PlanarBrepConverter.Convert(Triangles(frame), 1e-3);
        Assert.Equal(("Converted", 10, true), (solid.Status, solid.Brep?.Faces.Count, solid.Brep?.IsSolid));

        // Dropping the last side leaves an open box, which is still valid but not solid.
        var open = PlanarBrepConverter.Convert(Triangles(Box(sides: 5)), 1e-3);
        Assert.Equal(("Converted", 5, true, false), (open.Status, open.Brep?.Faces.Count, open.Brep?.IsValid, open.Brep?.IsSolid));
    }

    [Fact]
    public void ReportsMeshesItCannotConvert()
    {
        // The fin shares the box edge from (0,0,0) to (1,0,0), so that edge gets three faces.
        Point3d[] fin = [new(0, 0, 0), new(1, 0, 0), new(0.5, -1, 0.5)];
        Assert.Equal("Non-manifold or unoriented mesh", PlanarBrepConverter.Convert(Triangles(Box().Append(fin)), 1e-3).Status);
        // Box's first triangle is (0,0,0), (0,1,0), (1,1,0). Skip(1) removes it, and turned adds
        // the same triangle wound the other way.
        Point3d[] turned = [new(0, 0, 0), new(1, 1, 0), new(0, 1, 0)];
        Assert.Equal("Non-manifold or unoriented mesh", PlanarBrepConverter.Convert(Triangles(Box().Skip(1).Append(turned)), 1e-3).Status);
        // Repeated fins would also be non-manifold, yet the status is Face limit, so the count is
        // checked first.
        Assert.Equal("Face limit", PlanarBrepConverter.Convert(Triangles(Enumerable.Repeat(fin, PlanarBrepConverter.MaxInputFaces + 1)), 1e-3).Status);
        Assert.Equal("Invalid mesh", PlanarBrepConverter.Convert(new Mesh(), 1e-3).Status);
        // A tolerance of 0 and a token that is already cancelled both throw before any conversion
        // is reported.
        Assert.Throws<ArgumentOutOfRangeException>(() => PlanarBrepConverter.Convert(Triangles(Box()), 0));
        Assert.Throws<OperationCanceledException>(() => PlanarBrepConverter.Convert(Triangles(Box()), 1e-3, new CancellationToken(true)));
    }

    /// <summary>
    /// Vertices are read in index order, so two meshes compare vertex by vertex.
    /// </summary>
    private static Point3d[] Points(Mesh mesh) => Enumerable.Range(0, mesh.Vertices.Count).Select(mesh.Vertices.Point3dAt).ToArray();

    /// <summary>
    /// Every triangle adds three new vertices, so no vertex is shared between faces.
    /// </summary>
    private static Mesh Triangles(IEnumerable<Point3d[]> triangles)
    {
        var mesh = new Mesh();
        foreach (var t in triangles)
            mesh.Faces.AddFace(mesh.Vertices.Add(t[0].X, t[0].Y, t[0].Z), mesh.Vertices.Add(t[1].X, t[1].Y, t[1].Z), mesh.Vertices.Add(t[2].X, t[2].Y, t[2].Z));
        return mesh;
    }

    /// <summary>Two triangles, wound like the quad: counter-clockwise seen from its outer side.</summary>
    private static IEnumerable<Point3d[]> Quad(Point3d a, Point3d b, Point3d c, Point3d d) => [[a, b, c], [a, c, d]];

    /// <summary>The unit box, sides facing out; corner digit k sits at x = bit 0, y = bit 1, z = bit 2 of k.</summary>
    private static IEnumerable<Point3d[]> Box(int sides = 6) => "0231 4576 0154 2673 0462 1375".Split(' ').Take(sides).SelectMany(side =>
    {
        // Subtracting '0' turns each digit into k. For example, '6' is binary 110, which gives the
        // point (0,1,1).
        var c = side.Select(digit => digit - '0').Select(k => new Point3d(k & 1, (k >> 1) & 1, (k >> 2) & 1)).ToArray();
        return Quad(c[0], c[1], c[2], c[3]);
    });
}
