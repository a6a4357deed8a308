/*
 * Opens an IFC file into a ModelSession and outputs the session together with its schema, entity
 * count and per-type counts. Solve resolves the path, confirms that the file exists and builds a
 * key from the path, file size, last write time and a reload revision. It then passes
 * ModelSession.Open to Compute with a completion delegate that sets the outputs. The revision
 * advances only when Reload changes from false to true, so an unchanged file keeps the same key,
 * while a toggle or a file edit produces a new one. Release disposes any session handed to it.
 */
using System.Globalization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using SlopIfc.Grasshopper.Services;
using SlopIfc.Grasshopper.Types;

namespace SlopIfc.Grasshopper.Components;

public sealed class OpenIfcComponent : AsyncComponent<ModelSession>
{
    /// <summary>
    /// Holds Reload from the previous solve; revision counts rising edges for the lifetime of the
    /// component instance.
    /// </summary>
    private bool reloadWasTrue;
    private long revision;

    public OpenIfcComponent() : base(
        "Open IFC",
        "Open IFC",
        "Open an IFC file in the background. Reload invalidates the previous model and its entities.")
    {
    }

    public override Guid ComponentGuid => new("27890e3b-b51f-4f89-a6bf-ce62b8e78ae3");

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddTextParameter("Path", "Path", "One absolute IFC file path.", GH_ParamAccess.item);
        p.AddBooleanParameter("Reload", "Reload", "A false-to-true transition reopens the file.", GH_ParamAccess.item, false);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddParameter(new ModelParameter(), "Model", "Model", "Live IFC model.", GH_ParamAccess.item);
        p.AddTextParameter("Schema", "Schema", "IFC schema.", GH_ParamAccess.item);
        p.AddTextParameter("Entity count", "Count", "Exact decimal entity count.", GH_ParamAccess.item);
        p.AddTextParameter("IFC types", "Types", "Concrete IFC types present in the model, sorted by name.", GH_ParamAccess.list);
        p.AddTextParameter("Type counts", "Counts", "Exact decimal entity counts aligned with IFC types.", GH_ParamAccess.list);
    }

    protected override void Release(ModelSession session) => session.Dispose();

    protected override void Solve(IGH_DataAccess data)
    {
        var reload = Single<GH_Boolean>(data, 1).Value;
        // For example, Reload going false, true, true, false, true raises revision twice, at the
        // second and fifth solves.
        if (reload && !reloadWasTrue) revision++;
        reloadWasTrue = reload;

        // Resolves relative paths against the process's current directory, so different spellings
        // of one file give the same key.
        var path = Path.GetFullPath(Single<GH_String>(data, 0).Value);
        var file = new FileInfo(path);
        if (!file.Exists) throw new FileNotFoundException("IFC file does not exist.", path);
        // A change in size or modification time changes the key even without a Reload toggle.
        var fileKey = (path, file.Length, file.LastWriteTimeUtc.Ticks, revision);

        Compute(fileKey, token => ModelSession.Open(path, token), session =>
        {
            data.SetData(0, new ModelGoo(session));
            data.SetData(1, session.Schema);
            data.SetData(2, session.EntityCount.ToString(CultureInfo.InvariantCulture));
            // Outputs 3 and 4 iterate the same AvailableTypes sequence, so names and counts stay
            // aligned item for item.
            data.SetDataList(3, session.AvailableTypes.Select(type => type.Type));
            data.SetDataList(4, session.AvailableTypes.Select(type => type.Count.ToString(CultureInfo.InvariantCulture)));
        });
    }
}
