/*
 * Runs Grasshopper components in a document with no canvas. Each test wires an OpenIfcComponent's
 * model output into query, entity-info, attribute or geometry components, runs the document, and
 * reads the flattened outputs as strings or typed goo. Tests then change persistent inputs, or
 * replace the static RhinoDoc.ActiveDoc, and run again to check recomputation, reloading and error
 * messages. Components added through Add stay in the one document owned by the test instance, and
 * xUnit creates a new instance for each test.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System.Drawing;
using Rhino;
using Rhino.Geometry;
using SlopIfc.Grasshopper.Components;
using SlopIfc.Grasshopper.Types;

namespace SlopIfc.Tests;

public class GrasshopperTests
{
    private readonly GH_Document document = new();

    /// <summary>
    /// Adds the component to the document before wiring it, then connects sources by position:
    /// sources[0] feeds input 0, sources[1] feeds input 1, and so on. Inputs beyond the given
    /// sources keep their defaults.
    /// </summary>
    private T Add<T>(T component, params IGH_Param[] sources) where T : GH_Component
    {
        document.AddObject(component);
        for (var i = 0; i < sources.Length; i++) component.Params.Input[i].AddSource(sources[i]);
        return component;
    }

    /// <summary>
    /// Puts the path into input 0 as persistent data, so no upstream parameter is needed.
    /// </summary>
    private OpenIfcComponent Open(string path)
    {
        var open = Add(new OpenIfcComponent());
        open.Params.Input[0].SetPersistentData(path);
        return open;
    }

    /// <summary>
    /// Solves the whole document with a one-minute limit. The tests rely on the next Run picking up
    /// each SetPersistentData change.
    /// </summary>
    private void Run() => document.Run(TimeSpan.FromMinutes(1));

    /// <summary>
    /// Walks the volatile tree path by path and joins the branches, so an index into the result
    /// counts across branches. Null items stay in place as null entries.
    /// </summary>
    private static IGH_Goo?[] Items(GH_Component component, int output)
    {
        var data = component.Params.Output[output].VolatileData;
        return data.Paths.SelectMany(path => data.Branch(path).Cast<IGH_Goo?>()).ToArray();
    }

    /// <summary>
    /// Null items become empty strings, so an absent GlobalId compares as "".
    /// </summary>
    private static string[] Texts(GH_Component component, int output) => Items(component, output).Select(item => item?.ToString() ?? "").ToArray();

    /// <summary>
    /// Assert.Single fails unless exactly one error message was raised, and returns that message.
    /// </summary>
    private static string Error(GH_Component component) => Assert.Single(component.RuntimeMessages(GH_RuntimeMessageLevel.Error));

    [Fact]
    public void OpenIfcListsTheModelAndReloadsIt()
    {
        var open = Open(ModelTests.SamplePath);
        var query = Add(new QueryEntitiesComponent(), open.Params.Output[0]);
        Run();
        // Outputs 1 to 4 of OpenIfc carry the schema, the total entity count, the type names and
        // the count for each type.
        Assert.Equal(["IFC4"], Texts(open, 1));
        Assert.Equal(["158"], Texts(open, 2));
        var types = Texts(open, 3);
        // Type names must already be in ordinal order, so sorting them changes nothing.
        Assert.Equal(types.Order(StringComparer.Ordinal), types);
        // Counts at output 4 line up by index with the names at output 3. Their sum equals the
        // total of 158, so every entity is counted under exactly one type.
        Assert.Equal("24", Texts(open, 4)[Array.IndexOf(types, "IfcCartesianPoint")]);
        Assert.Equal(158, Texts(open, 4).Sum(int.Parse));
        var wall = (EntityGoo)Items(query, 0)[0]!;
        Assert.True(wall.IsValid);

        // Setting input 1 to true reloads the model. The goo captured before the reload must now
        // report itself invalid, while the query's fresh output is valid.
        open.Params.Input[1].SetPersistentData(true);
        Run();
        Assert.False(wall.IsValid);
        Assert.True(((EntityGoo)Items(query, 0)[0]!).IsValid);

        // A path to a nonexistent file raises a single error and leaves the model output empty.
        open.Params.Input[0].SetPersistentData(Path.Combine(AppContext.BaseDirectory, "missing.ifc"));
        Run();
        Assert.Equal("IFC file does not exist.", Error(open));
        Assert.Empty(Items(open, 0));
    }

    [Fact]
    public void QueryEntitiesWithAndWithoutSubtypes()
    {
        var query = Add(new QueryEntitiesComponent(), Open(ModelTests.SamplePath).Params.Output[0]);
        Run();
        // With default inputs the query includes subtypes, so IfcWallStandardCase #108 appears
        // beside IfcWall #114. Setting input 2 to false keeps only exact-type matches.
        Assert.Equal(["IFC #108", "IFC #114"], Texts(query, 0));
        query.Params.Input[2].SetPersistentData(false);
        Run();
        Assert.Equal(["IFC #114"], Texts(query, 0));
    }

    [Fact]
    public void EntityInfoKeepsInputOrderAcrossTwoModels()
    {
        var other = Path.Combine(Path.GetTempPath(), $"slopifc-{Guid.NewGuid():N}.ifc");
        // Entity #7 has a GlobalId while #8 has $, so info output 1 shows "" for #8.
        File.WriteAllText(other, "ISO-10303-21;HEADER;FILE_SCHEMA(('IFC4'));ENDSEC;DATA;#7=IFCSLAB('1wAjWdJ0H3OgZk1sL1yQ6X',$,$,$,$,$,$,$,$);#8=IFCWALL($,$,$,$,$,$,$,$,$);ENDSEC;END-ISO-10303-21;");
        var first = Add(new QueryEntitiesComponent(), Open(other).Params.Output[0]);
        // IfcBuildingElement with subtypes matches both the slab and the wall of the temporary
        // model.
        first.Params.Input[1].SetPersistentData("IfcBuildingElement");
        var second = Add(new QueryEntitiesComponent(), Open(ModelTests.SamplePath).Params.Output[0]);
        var info = Add(new EntityInfoComponent());
        // Two sources feed one input. Info output follows the order in which the sources were
        // added, then each source's item order, rather than sorting by express id.
        info.Params.Input[0].AddSource(first.Params.Output[0]);
        info.Params.Input[0].AddSource(second.Params.Output[0]);
        Run();
        // The temporary file is deleted only after Run has opened it.
        File.Delete(other);
        Assert.Equal(["7", "8", "108", "114"], Texts(info, 0));
        Assert.Equal(["1wAjWdJ0H3OgZk1sL1yQ6X", "", "0DWgwt6o1FOx7466fPk$jl", "3ZYW59sxj8lei475l7EhLU"], Texts(info, 1));
        Assert.Equal(["IfcSlab", "IfcWall", "IfcWallStandardCase", "IfcWall"], Texts(info, 2));
    }

    [Fact]
    public void AttributesByNameIndexAndChildPath()
    {
        var open = Open(ModelTests.SamplePath);
        var query = Add(new QueryEntitiesComponent(), open.Params.Output[0]);
        var attributes = Add(new AttributesComponent(), query.Params.Output[0]);
        Run();
        // With no attribute chosen, the component yields the Name values, which are of kind
        // String.
        Assert.Equal(["Wall A", "Wall B"], Texts(attributes, 0));
        Assert.Equal(["String", "String"], Texts(attributes, 1));
        // Input 1 also takes an index written as text. Attribute 6 is a reference, which prints as
        // the referenced entity.
        attributes.Params.Input[1].SetPersistentData("6");
        Run();
        Assert.Equal(["IFC #106", "IFC #113"], Texts(attributes, 0));

        query.Params.Input[1].SetPersistentData("IfcPropertySingleValue");
        // The name is matched without regard to case. Child path 0 steps into the typed wrapper,
        // so the values and kinds shown are those of the wrapped value.
        attributes.Params.Input[1].SetPersistentData("nominalvalue");
        attributes.Params.Input[2].SetPersistentData(0);
        Run();
        Assert.Equal(["T", "W-200", "EI 60"], Texts(attributes, 0));
        Assert.Equal(["Enumeration", "String", "String"], Texts(attributes, 1));

        attributes.Params.Input[1].SetPersistentData("Height");
        Run();
        // An unknown name is reported together with the entity's type.
        Assert.Equal("Attribute 'Height' does not exist on IfcPropertySingleValue.", Error(attributes));
        attributes.Params.Input[2].SetPersistentData(-1);
        Run();
        Assert.Equal("Child indices must be nonnegative.", Error(attributes));
    }

    [Fact]
    public void GeometryGroupsAllProductsByTypeInDocumentUnits()
    {
        // Geometry outputs used here: 0 meshes, 1 colours, 2 express ids, 3 world transform, 4
        // material names, 5 opacities, 6 type names, 7 Breps, 8 conversion status. Groups come out
        // sorted by type name.
        RhinoDoc.ActiveDoc = new RhinoDoc { ModelUnitSystem = UnitSystem.Meters };
        var geometry = Add(new GeometryComponent(), Open(ModelTests.SamplePath).Params.Output[0]);
        Run();
        Assert.Equal(["IfcBuildingElementProxy", "IfcColumn", "IfcSlab", "IfcWall", "IfcWallStandardCase", "IfcWindow"], Texts(geometry, 6));
        Assert.Equal(["191", "158", "143", "114", "108", "168"], Texts(geometry, 2));
        Assert.Equal(["Default", "Steel", "Concrete", "Red brick", "Red brick", "Glass"], Texts(geometry, 4));
        Assert.Equal(0.4, ((GH_Number)Items(geometry, 5)[5]!).Value, 6);
        // The alpha of 102 is the glass opacity 0.4 times 255.
        Assert.Equal(Color.FromArgb(102, 153, 204, 255), ((GH_Colour)Items(geometry, 1)[5]!).Value);
        Assert.Equal(599999.0, World(geometry)[0, 3]);
        Assert.Equal(6.0, MaxX(geometry, 2), 6);
        // Brep conversion is off by default, so every status reads Disabled and every Brep is
        // null.
        Assert.All(Texts(geometry, 8), status => Assert.Equal("Disabled", status));
        Assert.All(Items(geometry, 7), Assert.Null);

        geometry.Params.Input[7].SetPersistentData(true);
        Run();
        Assert.All(Texts(geometry, 8), status => Assert.Equal("Converted", status));
        Assert.All(Items(geometry, 7), brep => Assert.True(((GH_Brep)brep!).Value.IsSolid));

        // Replacing ActiveDoc changes no input, so ExpireSolution is needed for the component to
        // recompute. The translation then scales by 1000 (599999 becomes 599999000), the rotation
        // diagonal stays 1.0, and the slab's maximum x grows from 6.0 to 6000.
        RhinoDoc.ActiveDoc = new RhinoDoc { ModelUnitSystem = UnitSystem.Millimeters };
        geometry.ExpireSolution(false);
        Run();
        Assert.Equal(599999000.0, World(geometry)[0, 3]);
        Assert.Equal(1.0, World(geometry)[0, 0]);
        Assert.Equal(6000.0, MaxX(geometry, 2), 3);

        // A document without a physical unit system gives one error and no meshes.
        RhinoDoc.ActiveDoc = new RhinoDoc { ModelUnitSystem = UnitSystem.None };
        geometry.ExpireSolution(false);
        Run();
        Assert.Equal("Set the Rhino document to a supported physical unit system before preparing IFC geometry.", Error(geometry));
        Assert.Empty(Items(geometry, 0));
    }

    [Fact]
    public void GeometryOfAWiredSelection()
    {
        // Even with no active document, geometry is still produced.
        RhinoDoc.ActiveDoc = null;
        var open = Open(ModelTests.SamplePath);
        var query = Add(new QueryEntitiesComponent(), open.Params.Output[0]);
        // The second source goes to input 1, so only the queried walls are converted.
        var geometry = Add(new GeometryComponent(), open.Params.Output[0], query.Params.Output[0]);
        Run();
        Assert.Equal(["IfcWall", "IfcWallStandardCase"], Texts(geometry, 6));
        Assert.Equal(["114", "108"], Texts(geometry, 2));

        // IfcDoor matches nothing. The empty selection gives empty outputs with no error, instead
        // of falling back to all products.
        query.Params.Input[1].SetPersistentData("IfcDoor");
        Run();
        Assert.Empty(geometry.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        Assert.Empty(Items(geometry, 0));
        Assert.Empty(Items(geometry, 6));
    }

    /// <summary>
    /// The world transform is the first item of output 3, wrapped in a GH_ObjectWrapper.
    /// </summary>
    private static Transform World(GH_Component geometry) => (Transform)((GH_ObjectWrapper)Items(geometry, 3)[0]!).Value;

    /// <summary>
    /// The mesh argument is a position in the grouped output. Index 2 is the IfcSlab group in these
    /// tests.
    /// </summary>
    private static double MaxX(GH_Component geometry, int mesh)
    {
        var value = ((GH_Mesh)Items(geometry, 0)[mesh]!).Value;
        return Enumerable.Range(0, value.Vertices.Count).Max(i => value.Vertices.Point3dAt(i).X);
    }
}
