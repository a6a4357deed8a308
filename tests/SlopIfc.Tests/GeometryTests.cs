/*
 * Tests how an opened IFC model becomes geometry snapshots, checking ids, instancing, bounds,
 * volumes, materials, flags and the origin shift, in one call and in size-limited batches.
 * OpenSample builds variants by rewriting one text fragment of the shared sample in memory.
 * Prepare copies a snapshot before the prepared geometry is disposed. Volume rebuilds enclosed
 * volume from the vertex data and checks triangle winding against the stored normals. Further
 * tests cover selection, diagnostic modes, curve tessellation and cancellation.
 */
using System.Text;
using SlopIfc;

namespace SlopIfc.Tests;

public class GeometryTests
{
    private static IfcModel OpenSample(string from = "", string to = "")
    {
        string text = File.ReadAllText(ModelTests.SamplePath);
        // The fragment must be present, so a variant that silently matches the sample fails here;
        // the empty default is found in any text, so the sample is used unchanged.
        Assert.Contains(from, text);
        return IfcModel.Open(Encoding.UTF8.GetBytes(from.Length == 0 ? text : text.Replace(from, to)));
    }

    private static GeometrySnapshot Prepare(IfcModel model, GeometryOptions options)
    {
        // The snapshot is copied before the using disposes the geometry, and callers rely on it
        // staying readable afterwards.
        using var geometry = model.PrepareGeometry(options);
        return geometry.CopySnapshot();
    }

    /// <summary>
    /// The signed volume of geometry g, after checking that every triangle winds like its vertex
    /// normal, so a closed outward mesh gives its positive volume.
    /// </summary>
    private static double Volume(GeometrySnapshot s, int g)
    {
        // This assumes six floats per vertex (position, then normal), as the index times 6 and the
        // offsets 3 to 5 show, so it fits only snapshots with VertexStride 6.
        float[] v = s.VertexChunks[s.GeometryVertexChunkIndices[g]];
        uint[] indices = s.IndexChunks[s.GeometryIndexChunkIndices[g]];
        double volume = 0;
        // Each step of 3 through this geometry's index range is one triangle.
        for (uint t = s.GeometryIndexOffsets[g]; t < s.GeometryIndexOffsets[g] + s.GeometryIndexCounts[g]; t += 3)
        {
            var p = Enumerable.Range(0, 3).Select(c => (int)indices[t + c] * 6).ToArray();
            double X(int k, int c) => v[p[k] + c];
            double[] a = [X(1, 0) - X(0, 0), X(1, 1) - X(0, 1), X(1, 2) - X(0, 2)], b = [X(2, 0) - X(0, 0), X(2, 1) - X(0, 1), X(2, 2) - X(0, 2)];
            // n is the cross product of two edges, so its direction follows the winding.
            double[] n = [a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0]];
            // The first corner's normal must lie on the winding's side, or the volume sign means
            // nothing.
            Assert.True(n[0] * X(0, 3) + n[1] * X(0, 4) + n[2] * X(0, 5) > 0);
            // p0·(a×b)/6 is the signed volume of the tetrahedron from the origin to the triangle;
            // over a closed outward mesh the sum is the enclosed volume wherever the origin is.
            volume += (X(0, 0) * n[0] + X(0, 1) * n[1] + X(0, 2) * n[2]) / 6;
        }
        return volume;
    }

    [Fact]
    public void PreparesTheSampleWithDefaultOptions()
    {
        using var model = IfcModel.Open(ModelTests.SamplePath);
        using var geometry = model.PrepareGeometry();
        var s = geometry.CopySnapshot();
        Assert.Equal(6U, s.VertexStride);
        Assert.Equal([103UL, 138, 151, 161, 185, 203], s.GeometryRepresentationItemIds);
        Assert.Equal([108UL, 114, 143, 158, 168, 191, 207], s.EntityExpressIds);
        Assert.Equal(s.EntityExpressIds.Select(id => (ushort)model.Find(id)!.Value.TypeId), s.EntityTypeIds);
        // Both walls place the one extruded rectangle, and one batch draws both.
        Assert.Equal([0U, 0, 1, 2, 3, 4, 5], s.InstanceGeometryIndices);
        // The first batch draws the two wall instances that share geometry 0; each other geometry
        // gets its own batch.
        Assert.Equal([2U, 1, 1, 1, 1, 1], s.BatchInstanceCounts);
        // Millimetres become metres; wall, slab and crate are closed and face outward.
        Assert.Equal([0f, 0, 0, 5, 0.2f, 3], s.GeometryBounds[..6]);
        // 5 × 0.2 × 3 = 3 m³, matching the bounds above.
        Assert.Equal(3, Volume(s, 0), 4);
        Assert.Equal(5, Volume(s, 1), 4);
        // 0.125 is 0.5 × 0.5 × 0.5.
        Assert.Equal(0.125, Volume(s, 4), 4);
        Assert.Equal(["Red brick", "Concrete", "Steel", "Glass", "Default", "Space"], s.MaterialNames);
        // Four floats per material, so 12..16 is the fourth material, Glass, whose alpha stays
        // 0.4.
        Assert.Equal([0.6f, 0.8f, 1, 0.4f], s.MaterialRgba[12..16]);
        // Only the fully transparent space is flagged; the glass keeps its opacity.
        Assert.Equal([0, 0, 0, 0, 0, 0, 8], s.InstanceFlags);
        Assert.Equal([0, 0, 0, 0, 0, 8], s.BatchFlags);
        // The far-away site moves near the origin, and WorldFromModel moves it back.
        Assert.Equal([599999.0, 5400000, -1], s.ModelOrigin);
        // Elements 12 to 14 of the 16-value matrix hold its translation.
        Assert.Equal(s.ModelOrigin, s.WorldFromModel[12..15]);
        // The second instance's x translation plus the origin's x gives back 600000, its world x.
        Assert.Equal(600000.0, s.InstanceMatrices[16 + 12] + s.WorldFromModel[12], 3);
        Assert.Equal([0.8, 0, 0.8, 7.5, 5, 4], s.ModelBounds.Select(b => Math.Round(b, 4)));
        // Mode off still counts the one unsupported item but stores no records.
        Assert.Equal(("off", 1UL, 0), (s.Report.Mode, s.Report.ObservedCount, s.Report.Records.Count));
        var memory = geometry.GetMemoryStats();
        // Floats and uints are both 4 bytes, so this is a lower bound for the first chunks.
        Assert.True(memory.DataBytes >= (ulong)(s.VertexChunks[0].Length + s.IndexChunks[0].Length) * 4);
        Assert.True(memory.AllocatedBytes >= memory.DataBytes);
    }

    [Fact]
    public void VariantsFollowFlagsUnitsAndProfiles()
    {
        using var model = IfcModel.Open(ModelTests.SamplePath);
        Assert.Contains(127UL, Prepare(model, new() { Voids = true }).EntityExpressIds);

        // Renaming the column's type turns entity 158 into an analytical member, which appears
        // only when Analytical is on.
        using var analytical = OpenSample("IFCCOLUMN(", "IFCSTRUCTURALCURVEMEMBER(");
        Assert.Equal([158UL], Prepare(analytical, new() { Building = false, Analytical = true }).EntityExpressIds);
        Assert.DoesNotContain(158UL, Prepare(analytical, new()).EntityExpressIds);

        // Without the milli prefix the unit is metres, so the coordinate 5000 stays 5000.
        using var metres = OpenSample(".LENGTHUNIT.,.MILLI.", ".LENGTHUNIT.,$");
        Assert.Equal(5000f, Prepare(metres, new()).GeometryBounds[3]);
        // In feet the same coordinate becomes 5000 × 0.3048 = 1524.
        using var feet = OpenSample("#10=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);",
            "#10=IFCCONVERSIONBASEDUNIT(*,.LENGTHUNIT.,'FOOT',#15);#15=IFCMEASUREWITHUNIT(IFCLENGTHMEASURE(0.3048),#14);");
        Assert.Equal(1524f, Prepare(feet, new()).GeometryBounds[3]);

        // A concave slab outline is triangulated without overlap: 10 m2 by 0.2 m.
        using var concave = OpenSample("#132=IFCCARTESIANPOINT((5000.,5000.));", "#132=IFCCARTESIANPOINT((2000.,2000.));");
        // 10 m² × 0.2 m = 2 m³.
        Assert.Equal(2, Volume(Prepare(concave, new() { ExpressIds = [143] }), 0), 4);

        // Without curve quality or diagnostics the plain export runs and gives no report.
        var plain = Prepare(model, new() { CoordinateToOrigin = false, IncludeBounds = false, IncludeNormals = false, CurveQuality = null! });
        Assert.Null(plain.Report);
        // Without normals each vertex holds only its three position floats.
        Assert.Equal(3U, plain.VertexStride);
        // This equality holds because everything fits in one chunk.
        Assert.Equal(plain.GeometryVertexCounts.Sum(c => c) * 3, (uint)plain.VertexChunks[0].Length);
        Assert.Empty(plain.GeometryBounds);
        Assert.Empty(plain.ModelBounds);
        Assert.Equal([0.0, 0, 0], plain.ModelOrigin);
        Assert.Equal([1.0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1], plain.WorldFromModel);
        // Without the origin shift the first instance keeps its world x.
        Assert.Equal(600000f, plain.InstanceMatrices[12]);
    }

    [Fact]
    public void SelectsByIdsAndEntityTypes()
    {
        using var model = IfcModel.Open(ModelTests.SamplePath);
        // Results follow the sample's order rather than the request's order, and id 20 adds
        // nothing.
        Assert.Equal([108UL, 158], Prepare(model, new() { ExpressIds = [158, 108, 20], CurveQuality = null! }).EntityExpressIds);
        var walls = Prepare(model, new() { EntityTypes = ["IfcWall"] });
        Assert.Equal([108UL, 114], walls.EntityExpressIds);
        // Both walls share the single representation item 103.
        Assert.Equal([103UL], walls.GeometryRepresentationItemIds);
        // Type and id filters intersect.
        Assert.Equal([114UL], Prepare(model, new() { EntityTypes = ["IfcWall"], ExpressIds = [114, 143] }).EntityExpressIds);
        // An empty id list selects nothing, while leaving it unset selects everything.
        var none = Prepare(model, new() { ExpressIds = [] });
        Assert.Empty(none.GeometryVertexCounts);
        Assert.Empty(none.InstanceFlags);
        Assert.Empty(none.MaterialNames);
        Assert.Empty(none.VertexChunks);
    }

    [Fact]
    public void ReportsUnsupportedItemsInBestEffortAndStrictModes()
    {
        using var model = IfcModel.Open(ModelTests.SamplePath);
        const string reason = "unsupported item IfcSweptDiskSolid";
        // A capacity of 10 is enough to store the one record.
        var best = Prepare(model, new() { Diagnostics = GeometryDiagnosticMode.BestEffort, DiagnosticCapacity = 10 });
        Assert.Equal(6, best.GeometryVertexCounts.Length);
        Assert.Equal(("best_effort", null, 1UL, 1UL, false), (best.Report.Mode, best.Report.Failure, best.Report.ObservedCount, best.Report.StoredCount, best.Report.Truncated));
        Assert.Equal(new GeometryDiagnosticRecord("216", "213", reason), Assert.Single(best.Report.Records));
        Assert.Equal(1, best.Report.Counts.GetProperty(reason).GetInt32());

        var full = Prepare(model, new() { Diagnostics = GeometryDiagnosticMode.BestEffort });
        // With the default capacity, the item is counted but not stored, so the report is
        // truncated.
        Assert.Equal((1UL, 0UL, true), (full.Report.ObservedCount, full.Report.StoredCount, full.Report.Truncated));

        // Strict mode turns the same item into an exception that carries status 5 and the report.
        var strict = Assert.Throws<IfcGeometryException>(() => model.PrepareGeometry(new() { Diagnostics = GeometryDiagnosticMode.Strict, DiagnosticCapacity = 10 }));
        Assert.Equal(5U, strict.NativeStatus);
        Assert.Equal(("strict", strict.Message), (strict.Report.Mode, strict.Report.Failure));
        Assert.Equal("213", Assert.Single(strict.Report.Records).ItemId);

        using var batches = model.PrepareGeometryBatches(new() { Diagnostics = GeometryDiagnosticMode.Strict, DiagnosticCapacity = 10 });
        // For batches, strict failure surfaces on Next, not when the batches are created.
        var failed = Assert.Throws<IfcGeometryException>(() => batches.Next());
        Assert.Equal((5U, reason), (failed.NativeStatus, Assert.Single(failed.Report.Records).Reason));
    }

    [Fact]
    public void CurveQualitySetsCircleSegments()
    {
        using var model = IfcModel.Open(ModelTests.SamplePath);
        uint ColumnVertices(CurveQualityOptions quality) => Prepare(model, new() { ExpressIds = [158], CurveQuality = quality }).GeometryVertexCounts[0];
        // n segments give 2n cap and 4n side vertices: 3 segments keep a 0.1 m chord error on a
        // 0.15 m radius, 28 keep 1 mm, and 13 (for 0.5 rad) are capped at 10.
        Assert.Equal(18U, ColumnVertices(new() { ChordErrorMetres = 0.1 }));
        // 28 segments give 56 plus 112, 168 in all.
        Assert.Equal(168U, ColumnVertices(new() { ChordErrorMetres = 0.001 }));
        // The cap of 10 gives 20 plus 40, 60 in all.
        Assert.Equal(60U, ColumnVertices(new() { ChordErrorMetres = 0.1, MaxAngleRadians = 0.5, MaxSegments = 10 }));
        // A zero chord error is rejected with status 1.
        Assert.Equal(1U, Assert.Throws<IfcGeometryException>(() => ColumnVertices(new() { ChordErrorMetres = 0 })).NativeStatus);
    }

    [Fact]
    public void BatchesAddUpToTheWholeModel()
    {
        using var model = IfcModel.Open(ModelTests.SamplePath);
        var whole = Prepare(model, new());
        // A 2000-byte target splits the sample into several batches.
        using var batches = model.PrepareGeometryBatches(null, new() { TargetBytes = 2000 });
        var parts = batches.ToList();
        Assert.True(parts.Count > 1);
        // ToList has consumed every batch, so a further Next gives null.
        Assert.Null(batches.Next());
        Assert.Equal(whole.GeometryRepresentationItemIds, parts.SelectMany(p => p.GeometryRepresentationItemIds));
        Assert.Equal(whole.GeometryVertexCounts, parts.SelectMany(p => p.GeometryVertexCounts));
        Assert.Equal(whole.InstanceMatrices, parts.SelectMany(p => p.InstanceMatrices));
        Assert.Equal(whole.InstanceFlags, parts.SelectMany(p => p.InstanceFlags));
        // Entities and materials can recur across batches, hence Distinct.
        Assert.Equal(whole.EntityExpressIds, parts.SelectMany(p => p.EntityExpressIds).Distinct());
        Assert.Equal(whole.MaterialNames, parts.SelectMany(p => p.MaterialNames).Distinct());
        Assert.All(parts, p => Assert.Equal(whole.ModelOrigin, p.ModelOrigin));

        var report = batches.GetReport();
        Assert.Equal(("best_effort", 1UL), (report.Mode, report.ObservedCount));
        var memory = batches.GetMemoryStats();
        // Output peak stays within twice the target, while scratch peaks above it.
        Assert.True(memory.OutputPeakBytes is > 0 and <= 4000 && memory.ScratchPeakBytes > memory.OutputPeakBytes && memory.ControlBytes > 0);
        // Once the batches are exhausted, no scratch or consumer-pinned memory remains.
        Assert.Equal((0UL, 0UL, memory.OutputPeakBytes), (memory.ScratchBytes, memory.ConsumerPinnedBytes, memory.ConsumerPinnedPeakBytes));
    }

    [Fact]
    public void CancellationStopsPreparationAndBatches()
    {
        using var model = IfcModel.Open(ModelTests.SamplePath);
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // A token cancelled beforehand stops preparation before any result.
        Assert.Throws<OperationCanceledException>(() => model.PrepareGeometry(null, cancelled.Token));

        // A 1-byte target still lets the first Next return a batch.
        using var batches = model.PrepareGeometryBatches(null, new() { TargetBytes = 1 });
        Assert.NotNull(batches.Next());
        batches.Cancel();
        var stopped = Assert.Throws<OperationCanceledException>(() => batches.Next());
        // The partial report travels in the exception's Data under GeometryReport.
        Assert.IsType<GeometryDiagnosticReport>(stopped.Data["GeometryReport"]);

        using var source = new CancellationTokenSource();
        using var registered = model.PrepareGeometryBatches(null, null, source.Token);
        // A token cancelled after the batches are created is still seen by the next Next.
        source.Cancel();
        Assert.Throws<OperationCanceledException>(() => registered.Next());
    }
}
