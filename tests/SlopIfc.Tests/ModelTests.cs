/*
 * Exercises the IfcModel API directly. It covers opening from a path or from bytes, finding
 * entities by position or express id, reading attributes by index and child path, and checking
 * value kinds, type queries with and without subtypes, and metadata projection. Most tests read
 * sample.ifc, while OpenText wraps a DATA section in a minimal IFC4 file so that a single entity
 * can be tested. Every model is disposed through using.
 */
using System.Text;
using SlopIfc;

namespace SlopIfc.Tests;

public class ModelTests
{
    /// <summary>
    /// Resolved next to the test assembly, so sample.ifc must be copied to the build output
    /// directory.
    /// </summary>
    internal static readonly string SamplePath = Path.Combine(AppContext.BaseDirectory, "sample.ifc");

    /// <summary>
    /// The caller supplies only the DATA entities, each ending with its own semicolon. The header
    /// and the IFC4 schema are fixed.
    /// </summary>
    internal static IfcModel OpenText(string data) => IfcModel.Open(Encoding.UTF8.GetBytes(
        $"ISO-10303-21;HEADER;FILE_SCHEMA(('IFC4'));ENDSEC;DATA;{data}ENDSEC;END-ISO-10303-21;"));

    [Fact]
    public void OpensFromPathAndBytes()
    {
        using var fromPath = IfcModel.Open(SamplePath);
        using var fromBytes = IfcModel.Open(File.ReadAllBytes(SamplePath));
        Assert.Equal("IFC4", fromPath.Schema);
        Assert.Equal(158UL, fromPath.Count);
        Assert.Equal(fromPath.Count, fromBytes.Count);

        // An empty path fails argument checking with ArgumentException. A nonexistent file, bytes
        // that are not STEP, and an empty span all fail with IfcException.
        Assert.Throws<ArgumentException>(() => IfcModel.Open(""));
        Assert.Throws<IfcException>(() => IfcModel.Open(Path.Combine(AppContext.BaseDirectory, "missing.ifc")));
        Assert.Throws<IfcException>(() => IfcModel.Open("not a STEP file"u8));
        Assert.Throws<IfcException>(() => IfcModel.Open(ReadOnlySpan<byte>.Empty));
    }

    [Fact]
    public void WalksEntitiesAndAttributes()
    {
        using var model = IfcModel.Open(SamplePath);
        // EntityAt counts positions from 0, while Find looks up an express id and returns null
        // when the id is absent.
        Assert.Equal(1UL, model.EntityAt(0).ExpressId);
        Assert.Null(model.Find(999));

        var wall = model.Find(108)!.Value;
        Assert.Equal("IfcWallStandardCase", wall.TypeName);
        // Types in the schema table get a real id; uint.MaxValue marks an unknown type, as the
        // IFCFOO test shows.
        Assert.NotEqual(uint.MaxValue, wall.TypeId);
        Assert.Equal("0DWgwt6o1FOx7466fPk$jl", wall.GlobalId);
        // Attribute indices start at 0. Here 2 is Name, 6 is a reference to #106 and 8 is an
        // enumeration.
        Assert.Equal(9U, wall.AttributeCount);
        Assert.Equal("Name", wall.GetAttributeName(2));
        Assert.Equal("Wall A", wall.GetAttribute(2).Text);
        Assert.Equal(IfcValueKind.Enumeration, wall.GetAttribute(8).Kind);
        Assert.Equal(106UL, wall.GetAttribute(6).ReferenceId);
        Assert.True(wall.IsA("IfcWall"));
        Assert.False(wall.IsA("IfcSlab"));

        var point = model.Find(40)!.Value;
        Assert.Null(point.GlobalId);
        // The first attribute of the point is a list of three coordinates. GetAttribute(0, 1)
        // reads the second one, and child index 3 is past the end, so it throws.
        Assert.Equal(3UL, point.GetAttribute(0).ChildCount);
        Assert.Equal(5400000000.0, point.GetAttribute(0, 1).Real);
        Assert.Throws<IfcException>(() => point.GetAttribute(0, 3));

        var label = model.Find(232)!.Value.GetAttribute(2);
        // For a typed wrapper, Text holds the wrapper's type name, and its single child holds the
        // value.
        Assert.Equal((IfcValueKind.TypedWrapper, "IFCLABEL", 1UL), (label.Kind, label.Text, label.ChildCount));
        Assert.Equal("EI 60", model.Find(232)!.Value.GetAttribute(2, 0).Text);
        Assert.Equal(52L, model.Find(43)!.Value.GetAttribute(9, 0).Integer);
    }

    [Fact]
    public void ReadsValueKindsAndTypesOutsideTheTable()
    {
        using var model = OpenText("#1=IFCFOO('It''s \\X2\\00E9\\X0\\',*,$,\"1F\",.T.,-3,2.5E1);");
        var foo = model.Find(1)!.Value;
        // An unknown type keeps its name as written, has no attribute names, and still matches its
        // own name in IsA when the case differs.
        Assert.Equal(("IFCFOO", uint.MaxValue, 7U), (foo.TypeName, foo.TypeId, foo.AttributeCount));
        Assert.Null(foo.GlobalId);
        Assert.Throws<IfcException>(() => foo.GetAttributeName(0));
        Assert.True(foo.IsA("IfcFoo"));
        Assert.Equal("It's é", foo.GetAttribute(0).Text);
        Assert.Equal(IfcValueKind.Derived, foo.GetAttribute(1).Kind);
        Assert.Equal(IfcValueKind.Omitted, foo.GetAttribute(2).Kind);
        Assert.Equal([(byte)0x0F], foo.GetAttribute(3).Binary);
        Assert.Equal(3UL, foo.GetAttribute(3).BitLength);
        Assert.Equal((IfcValueKind.Enumeration, "T"), (foo.GetAttribute(4).Kind, foo.GetAttribute(4).Text));
        Assert.Equal(-3L, foo.GetAttribute(5).Integer);
        Assert.Equal(25.0, foo.GetAttribute(6).Real);
    }

    [Fact]
    public void QueriesTypesWithAndWithoutSubtypes()
    {
        using var model = IfcModel.Open(SamplePath);
        // Query results come back in express id order. IfcBuildingElement itself has no direct
        // instances in the sample.
        Assert.Equal([108UL, 114UL], model.QueryType("IfcWall").Select(e => e.ExpressId));
        Assert.Equal([114UL], model.QueryType("IfcWall", includeSubtypes: false).Select(e => e.ExpressId));
        Assert.Equal([108UL, 114UL, 143UL, 158UL, 168UL, 191UL, 216UL], model.QueryType("IfcBuildingElement").Select(e => e.ExpressId));
        Assert.Empty(model.QueryType("IfcBuildingElement", includeSubtypes: false));
        Assert.Empty(model.QueryType("IfcDoor"));
    }

    [Fact]
    public void ProjectsMetadataInTheOrderAsked()
    {
        using var model = IfcModel.Open(SamplePath);
        // Results follow the order of the request, not id order. Entities without a GlobalId, such
        // as points, give null, and any unknown id throws instead of being skipped.
        var metadata = model.ProjectMetadata([143, 20, 108]);
        Assert.Equal([143UL, 20UL, 108UL], metadata.ExpressIds);
        Assert.Equal(["IfcSlab", "IfcCartesianPoint", "IfcWallStandardCase"], Enumerable.Range(0, 3).Select(metadata.GetTypeName));
        Assert.Equal(["1wAjWdJ0H3OgZk1sL1yQ6W", null, "0DWgwt6o1FOx7466fPk$jl"], Enumerable.Range(0, 3).Select(metadata.GetGlobalId));
        Assert.Equal(9U, metadata.AttributeCounts[0]);
        Assert.Throws<IfcException>(() => model.ProjectMetadata([999]));
    }
}
