/*
 * Checks IfcModel.Validate and IfcModel.GetGeoreferencing, both of which return JsonElement
 * reports read by property name. OpenBroken derives a faulty copy of the sample by text
 * replacement. The validation tests compare the (id, code) pairs of its diagnostics with and
 * without a diagnostic cap, a work budget and a cancelled token. The georeferencing tests read map
 * conversion, projected CRS and site values, including the null cases and negative angles.
 */
using System.Text;
using System.Text.Json;
using SlopIfc;

namespace SlopIfc.Tests;

public class ValidationTests
{
    private static IfcModel OpenBroken()
    {
        // Each replacement plants one fault: a reference to #999, a changed GlobalId, a copy of
        // #108's GlobalId, and a dropped attribute. String.Replace leaves the text unchanged when
        // a pattern is not found, so an edit to sample.ifc would silently remove the expected
        // diagnostic.
        string text = File.ReadAllText(ModelTests.SamplePath)
            .Replace("#5,'Wall A'", "#999,'Wall A'")
            .Replace("'0p7mJ3JzXCxPBxaw9z4Fh2'", "'0p7mJ3JzXCxPBxaw9z4Fh-'")
            .Replace("'3ZYW59sxj8lei475l7EhLU'", "'0DWgwt6o1FOx7466fPk$jl'")
            .Replace("#141,$,.FLOOR.)", "#141,$)");
        return IfcModel.Open(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// Returns the (id, code) pairs in report order.
    /// </summary>
    private static (ulong, string)[] Diagnostics(JsonElement report) =>
        report.GetProperty("diagnostics").EnumerateArray()
            .Select(d => (d.GetProperty("id").GetUInt64(), d.GetProperty("code").GetString()!)).ToArray();

    [Fact]
    public void ValidatesTheCleanSample()
    {
        using var model = IfcModel.Open(ModelTests.SamplePath);
        var report = model.Validate();
        Assert.Empty(Diagnostics(report));
        // Without a budget, all 158 entities are checked.
        Assert.Equal(158UL, report.GetProperty("entities_checked").GetUInt64());
        Assert.False(report.GetProperty("budget_exhausted").GetBoolean());
        Assert.False(report.GetProperty("truncated").GetBoolean());
    }

    [Fact]
    public void ReportsDanglingReferencesBadGlobalIdsAndAttributeCounts()
    {
        using var model = OpenBroken();
        var report = model.Validate();
        // Diagnostics come in entity id order. The duplicate is reported on the later entity, and
        // its message names the earlier one, #108.
        Assert.Equal([(108UL, "missing_reference"), (114UL, "duplicate_global_id"), (143UL, "attribute_count"), (158UL, "invalid_global_id")],
            Diagnostics(report));
        Assert.Contains("#999", report.GetProperty("diagnostics")[0].GetProperty("message").GetString());
        Assert.Contains("#108", report.GetProperty("diagnostics")[1].GetProperty("message").GetString());
    }

    [Fact]
    public void MaxDiagnosticsCutsTheReport()
    {
        using var model = OpenBroken();
        // Only the first diagnostic is kept, and truncated is set to true.
        var report = model.Validate(maxDiagnostics: 1);
        Assert.Equal([(108UL, "missing_reference")], Diagnostics(report));
        Assert.True(report.GetProperty("truncated").GetBoolean());
    }

    [Fact]
    public void WorkBudgetLimitsTheEntitiesChecked()
    {
        using var model = OpenBroken();
        // The first 70 entities reach #114 but not #143, so only two diagnostics appear. A budget
        // of 0 checks nothing.
        var report = model.Validate(workBudget: 70);
        Assert.Equal(70UL, report.GetProperty("entities_checked").GetUInt64());
        Assert.True(report.GetProperty("budget_exhausted").GetBoolean());
        Assert.Equal([(108UL, "missing_reference"), (114UL, "duplicate_global_id")], Diagnostics(report));
        Assert.Equal(0UL, model.Validate(workBudget: 0).GetProperty("entities_checked").GetUInt64());
    }

    [Fact]
    public void CancelledValidationThrows()
    {
        using var model = IfcModel.Open(ModelTests.SamplePath);
        // A token that is already cancelled throws instead of returning a partial report.
        Assert.Throws<OperationCanceledException>(() => model.Validate(cancellationToken: new CancellationToken(true)));
    }

    [Fact]
    public void ReadsMapConversionCrsAndSiteLocation()
    {
        using var model = IfcModel.Open(ModelTests.SamplePath);
        var geo = model.GetGeoreferencing();
        var map = geo.GetProperty("map_conversion");
        Assert.Equal((600000.0, 5400000.0, 40.0), (map.GetProperty("eastings").GetDouble(), map.GetProperty("northings").GetDouble(), map.GetProperty("orthogonal_height").GetDouble()));
        // The axis components 0.8 and 0.6 form a unit vector, since 0.64 + 0.36 = 1.
        Assert.Equal((0.8, 0.6, 1.0), (map.GetProperty("x_axis_abscissa").GetDouble(), map.GetProperty("x_axis_ordinate").GetDouble(), map.GetProperty("scale").GetDouble()));
        var crs = geo.GetProperty("projected_crs");
        Assert.Equal(["EPSG:25833", "ETRS89", "Transverse Mercator", "33N", "METRE"],
            new[] { "name", "geodetic_datum", "map_projection", "map_zone", "map_unit" }.Select(p => crs.GetProperty(p).GetString()));
        var site = geo.GetProperty("site");
        // The latitude is given as degrees, minutes and seconds: 52 + 31/60 + 12.5/3600.
        Assert.Equal(52 + 31 / 60.0 + 12.5 / 3600, site.GetProperty("ref_latitude").GetDouble(), 12);
        Assert.Equal(13.41, site.GetProperty("ref_longitude").GetDouble(), 12);
        Assert.Equal(34000.0, site.GetProperty("ref_elevation").GetDouble());
    }

    [Fact]
    public void GeoreferencingWithoutMapConversionOrSiteIsNull()
    {
        using var model = ModelTests.OpenText("#1=IFCCARTESIANPOINT((0.,0.,0.));");
        var geo = model.GetGeoreferencing();
        // Each of the three sections is present as JSON null, not left out.
        Assert.All(new[] { "map_conversion", "projected_crs", "site" }, p => Assert.Equal(JsonValueKind.Null, geo.GetProperty(p).ValueKind));
    }

    [Fact]
    public void SouthernAndWesternAnglesAreNegative()
    {
        // Every component carries the sign, so -33, -51, -54 and -360000 millionths give -(33 +
        // 51/60 + 54.36/3600) = -33.8651, and -70, -30 gives -70.5. The elevation is $, so
        // ref_elevation is null.
        using var model = ModelTests.OpenText("#1=IFCSITE('2O2Fr$t4X7Zf8NOew3FLOH',$,$,$,$,$,$,$,.ELEMENT.,(-33,-51,-54,-360000),(-70,-30,0),$,$,$);");
        var site = model.GetGeoreferencing().GetProperty("site");
        Assert.Equal(-33.8651, site.GetProperty("ref_latitude").GetDouble(), 12);
        Assert.Equal(-70.5, site.GetProperty("ref_longitude").GetDouble(), 12);
        Assert.Equal(JsonValueKind.Null, site.GetProperty("ref_elevation").ValueKind);
    }
}
