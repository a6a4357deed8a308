// Plays Grasshopper's part for the SlopIfc plug-in on the stand-in host: wires Open IFC to Query
// Entities, Entity Info, Attributes and Geometry, runs the document and prints every output and
// message, then the library calls that no component makes.
// Usage: dotnet run --project examples/SlopIfcExample -- [model.ifc]
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using SlopIfc;
using SlopIfc.Grasshopper;
using SlopIfc.Grasshopper.Components;

// With no argument, the model path falls back to sample.ifc in the folder the built program runs
// from; the same path is later opened again directly by IfcModel.Open.
var path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "sample.ifc");
var info = new SlopIfcInfo();
Console.WriteLine($"{info.Name} {info.AssemblyVersion}: {info.Description}");
// The active document is set before any component is created or solved, so anything that reads
// RhinoDoc.ActiveDoc during solving sees meters and a tolerance of 0.001.
RhinoDoc.ActiveDoc = new RhinoDoc { ModelUnitSystem = UnitSystem.Meters, ModelAbsoluteTolerance = 0.001 };

var document = new GH_Document();
var open = new OpenIfcComponent();
var query = new QueryEntitiesComponent();
var entityInfo = new EntityInfoComponent();
var attributes = new AttributesComponent();
var geometry = new GeometryComponent();
// Components are added before any wiring, because AddSource only records a downstream link when
// both parameters already have owning components.
foreach (var component in new GH_Component[] { open, query, entityInfo, attributes, geometry })
    document.AddObject(component);
// Input 0 of Open IFC has no source, so on collection it takes this persistent path as a single
// item at {0}.
open.Params.Input[0].SetPersistentData(path);
query.Params.Input[0].AddSource(open.Params.Output[0]);
entityInfo.Params.Input[0].AddSource(query.Params.Output[0]);
attributes.Params.Input[0].AddSource(query.Params.Output[0]);
geometry.Params.Input[0].AddSource(open.Params.Output[0]);
// Input 7 has to exist among the inputs GeometryComponent registers, or the list indexer throws
// before anything runs.
geometry.Params.Input[7].SetPersistentData(true);
// Run solves, then keeps draining queued UI work and scheduled solutions while any component shows
// a message, and throws TimeoutException if that outlasts two minutes.
document.Run(TimeSpan.FromMinutes(2));

foreach (var component in new GH_Component[] { open, query, entityInfo, attributes, geometry })
{
    Console.WriteLine($"\n== {component.Name}");
    // Only errors and warnings are printed, errors first; remarks are skipped.
    foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning })
        foreach (var message in component.RuntimeMessages(level))
            Console.WriteLine($"  {level}: {message}");
    foreach (var output in component.Params.Output)
    {
        Console.WriteLine($"  {output.Name}:");
        // Paths come out in sorted order, so {0} is printed before {0;1} and {1}.
        foreach (var branch in output.VolatileData.Paths)
        {
            // Items are cast to nullable goo because a branch may hold null, which Show prints as
            // <null>.
            var items = output.VolatileData.Branch(branch).Cast<IGH_Goo?>().Select(Show);
            Console.WriteLine($"    {branch} {string.Join(" | ", items)}");
        }
    }
}

using var model = IfcModel.Open(path);
Console.WriteLine($"\n== Validate\n  {model.Validate()}");
Console.WriteLine($"\n== Georeferencing\n  {model.GetGeoreferencing()}");
Console.WriteLine("\n== Geometry batches (64 KiB each)");
// 64 << 10 is 65,536 bytes per batch; the batches are disposed at the end of the program, after
// the stats below are read.
using var batches = model.PrepareGeometryBatches(batches: new GeometryBatchOptions { TargetBytes = 64 << 10 });
foreach (var batch in batches)
    Console.WriteLine($"  {batch.GeometryVertexCounts.Length} geometries, {batch.InstanceGeometryIndices.Length} instances, {batch.MaterialNames.Length} materials");
var memory = batches.GetMemoryStats();
Console.WriteLine($"  output peak {memory.OutputPeakBytes} bytes; {batches.GetReport().ObservedCount} diagnostics observed");

// Transforms print the last column of the 4x4 matrix, which is the translation; numbers keep at
// most three decimals, so 2.34567 prints as 2.346; colours print as eight hex digits of ARGB, so
// opaque red gives #FFFF0000.
static string Show(IGH_Goo? goo) => goo switch
{
    null => "<null>",
    GH_Mesh mesh => $"mesh {mesh.Value.Vertices.Count}v/{mesh.Value.Faces.Count}f",
    GH_Brep brep => $"brep {brep.Value.Faces.Count} faces{(brep.Value.IsSolid ? " solid" : "")}",
    GH_Colour colour => $"#{colour.Value.ToArgb():X8}",
    GH_Number number => number.Value.ToString("0.###"),
    GH_ObjectWrapper { Value: Transform t } => $"translation ({t[0, 3]}, {t[1, 3]}, {t[2, 3]})",
    _ => goo.ToString() ?? "",
};
