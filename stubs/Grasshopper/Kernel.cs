// Stand-in for Grasshopper (Grasshopper.Kernel): not the real Grasshopper. It holds only what the
// SlopIfc plug-in calls, and plays the host: a GH_Document wires outputs to inputs, gives inputs
// values, solves its components in order, then runs the work queued through
// RhinoApp.InvokeOnUiThread and the solutions that work schedules, until nothing is pending.
using System.Collections;
using System.Drawing;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

namespace Grasshopper.Kernel;

public enum GH_ParamAccess { item, list, tree }

public enum GH_RuntimeMessageLevel { Remark, Warning, Error }

public enum GH_ProcessStep { PreProcess, Process, PostProcess }

public enum GH_DocumentContext { Open, Loaded, Close, Unloaded }

/// <summary>Describes a plug-in assembly to the host.</summary>
public abstract class GH_AssemblyInfo
{
    public abstract string Name { get; }
    public abstract string Description { get; }
    public abstract Guid Id { get; }
    public abstract string AuthorName { get; }
    public abstract string AuthorContact { get; }
    public abstract string AssemblyVersion { get; }
}

public abstract class GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
{
    public string Name { get; set; } = name;
    public string NickName { get; set; } = nickname;
    public string Description { get; set; } = description;
    public string Category { get; } = category;
    public string SubCategory { get; } = subCategory;
    public abstract Guid ComponentGuid { get; }
}

public interface IGH_Param
{
    string Name { get; }
    GH_ParamAccess Access { get; set; }
    bool Optional { get; set; }
    int SourceCount { get; }
    IGH_Structure VolatileData { get; }
    void AddSource(IGH_Param source);
    void SetPersistentData(params object[] values);
}

internal interface IGH_OwnedParam
{
    GH_Component? Owner { get; set; }
    void Collect();
    void Clear();
}

/// <summary>
/// A parameter of goo type T. Its data comes from its sources when it has any, else from its
/// persistent values; an output holds what its component set.
/// </summary>
public abstract class GH_Param<T>(string name, string nickname, string description, string category, string subCategory, GH_ParamAccess access)
    : GH_DocumentObject(name, nickname, description, category, subCategory), IGH_Param, IGH_OwnedParam
    where T : class, IGH_Goo
{
    private readonly List<IGH_Param> sources = [];
    private readonly List<IGH_Goo> persistent = [];

    public GH_ParamAccess Access { get; set; } = access;
    public bool Optional { get; set; }
    public int SourceCount => sources.Count;
    public GH_Structure<IGH_Goo> VolatileData { get; private set; } = new();
    IGH_Structure IGH_Param.VolatileData => VolatileData;
    GH_Component? IGH_OwnedParam.Owner { get; set; }
    private GH_Component? Owner => ((IGH_OwnedParam)this).Owner;

    /// <summary>Wiring expires the component downstream, as it does in Grasshopper.</summary>
    public void AddSource(IGH_Param source)
    {
        sources.Add(source);
        if (((IGH_OwnedParam)source).Owner is { } upstream && Owner is not null) upstream.Downstream.Add(Owner);
        Owner?.ExpireSolution(false);
    }

    /// <summary>Setting a value expires the owning component, as editing it in Grasshopper does.</summary>
    public void SetPersistentData(params object[] values)
    {
        persistent.Clear();
        persistent.AddRange(values.Select(GH_Convert.ToGoo));
        Owner?.ExpireSolution(false);
    }

    void IGH_OwnedParam.Clear() => VolatileData = new();

    void IGH_OwnedParam.Collect()
    {
        VolatileData = new();
        if (sources.Count == 0)
        {
            foreach (var value in persistent) VolatileData.Append(value.Duplicate(), new GH_Path(0));
            return;
        }
        foreach (var source in sources)
            foreach (var path in source.VolatileData.Paths)
            {
                var branch = VolatileData.EnsurePath(path);
                // Items are copied across unchanged, with no conversion to the parameter's type T,
                // unlike Grasshopper, which casts incoming data to the parameter's type.
                foreach (IGH_Goo? item in source.VolatileData.Branch(path)) branch.Add(item?.Duplicate());
            }
    }
}

/// <summary>The parameter kinds that the Add...Parameter calls create.</summary>
internal sealed class Param<T>(string name, string nickname, string description, GH_ParamAccess access)
    : GH_Param<T>(name, nickname, description, "Params", "Primitive", access)
    where T : class, IGH_Goo
{
    public override Guid ComponentGuid => typeof(T).GUID;
}

internal static class GH_Convert
{
    internal static IGH_Goo ToGoo(object value) => value switch
    {
        IGH_Goo goo => goo,
        string text => new GH_String(text),
        bool flag => new GH_Boolean(flag),
        int integer => new GH_Integer(integer),
        double number => new GH_Number(number),
        Color colour => new GH_Colour(colour),
        Mesh mesh => new GH_Mesh(mesh),
        Brep brep => new GH_Brep(brep),
        _ => new GH_ObjectWrapper(value),
    };
}

public sealed class GH_ComponentParamServer
{
    public List<IGH_Param> Input { get; } = [];
    public List<IGH_Param> Output { get; } = [];
}

public abstract class GH_ParamManager(GH_Component owner, List<IGH_Param> parameters)
{
    public IGH_Param this[int index] => parameters[index];

    public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access)
    {
        var param = (GH_DocumentObject)parameter;
        (param.Name, param.NickName, param.Description) = (name, nickname, description);
        parameter.Access = access;
        ((IGH_OwnedParam)parameter).Owner = owner;
        parameters.Add(parameter);
        return parameters.Count - 1;
    }

    protected int Add<T>(string name, string nickname, string description, GH_ParamAccess access, object? value = null)
        where T : class, IGH_Goo
    {
        var parameter = new Param<T>(name, nickname, description, access);
        var index = AddParameter(parameter, name, nickname, description, access);
        if (value is not null) parameter.SetPersistentData(value);
        return index;
    }
}

public sealed class GH_InputParamManager(GH_Component owner) : GH_ParamManager(owner, owner.Params.Input)
{
    public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) =>
        Add<GH_String>(name, nickname, description, access);
    public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string defaultValue) =>
        Add<GH_String>(name, nickname, description, access, defaultValue);
    public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool defaultValue) =>
        Add<GH_Boolean>(name, nickname, description, access, defaultValue);
    public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) =>
        Add<GH_Integer>(name, nickname, description, access);
}

public sealed class GH_OutputParamManager(GH_Component owner) : GH_ParamManager(owner, owner.Params.Output)
{
    public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) =>
        Add<GH_String>(name, nickname, description, access);
    /// <summary>
    /// Generic outputs take any goo, so items written to them are stored as they are and never
    /// converted.
    /// </summary>
    public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) =>
        Add<IGH_Goo>(name, nickname, description, access);
    public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) =>
        Add<GH_Mesh>(name, nickname, description, access);
    public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access) =>
        Add<GH_Colour>(name, nickname, description, access);
    /// <summary>
    /// Transforms come out wrapped in GH_ObjectWrapper, unlike Grasshopper, which gives them as
    /// GH_Transform.
    /// </summary>
    public int AddTransformParameter(string name, string nickname, string description, GH_ParamAccess access) =>
        Add<GH_ObjectWrapper>(name, nickname, description, access);
    public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) =>
        Add<GH_Number>(name, nickname, description, access);
    public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) =>
        Add<GH_Brep>(name, nickname, description, access);
}

public interface IGH_DataAccess
{
    bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
    bool SetData(int index, object? data);
    bool SetDataList(int index, IEnumerable data);
    bool SetDataTree(int index, IGH_Structure tree);
}

/// <summary>Reads the component's collected inputs and writes its outputs, all at path {0}.</summary>
internal sealed class GH_DataAccess(GH_Component component) : IGH_DataAccess
{
    public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
    {
        tree = new GH_Structure<T>();
        var input = component.Params.Input[index].VolatileData;
        foreach (var path in input.Paths)
        {
            var branch = tree.EnsurePath(path);
            foreach (IGH_Goo? item in input.Branch(path))
            {
                // An item that is not already a T makes the call fail at once, with no attempt to
                // convert it, unlike Grasshopper, which tries to cast before failing.
                if (item is not null and not T) return false;
                branch.Add((T?)item);
            }
        }
        return true;
    }

    public bool SetData(int index, object? data) => SetDataList(index, new[] { data });

    public bool SetDataList(int index, IEnumerable data)
    {
        // Every SetData and SetDataList call appends to branch {0}, so two calls on the same
        // output leave both sets of items there instead of one item per iteration path.
        var branch = Output(index).EnsurePath(new GH_Path(0));
        foreach (var item in data) branch.Add(item is null ? null : GH_Convert.ToGoo(item));
        return true;
    }

    public bool SetDataTree(int index, IGH_Structure tree)
    {
        var output = Output(index);
        foreach (var path in tree.Paths)
        {
            var branch = output.EnsurePath(path);
            foreach (IGH_Goo? item in tree.Branch(path)) branch.Add(item);
        }
        return true;
    }

    private GH_Structure<IGH_Goo> Output(int index) => (GH_Structure<IGH_Goo>)component.Params.Output[index].VolatileData;
}

public abstract class GH_Component : GH_DocumentObject
{
    private readonly Dictionary<GH_RuntimeMessageLevel, List<string>> messages = [];
    private GH_Document? document;
    private bool expired = true;

    protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        : base(name, nickname, description, category, subCategory)
    {
        RegisterInputParams(new GH_InputParamManager(this));
        RegisterOutputParams(new GH_OutputParamManager(this));
    }

    public GH_ComponentParamServer Params { get; } = new();
    public string Message { get; set; } = string.Empty;
    internal HashSet<GH_Component> Downstream { get; } = [];

    protected abstract void RegisterInputParams(GH_InputParamManager pManager);
    protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
    protected abstract void SolveInstance(IGH_DataAccess DA);
    protected virtual void BeforeSolveInstance() { }
    protected virtual void AfterSolveInstance() { }

    public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
    {
        if (!messages.TryGetValue(level, out var list)) messages.Add(level, list = []);
        list.Add(text);
    }

    public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) =>
        messages.TryGetValue(level, out var list) ? list.AsReadOnly() : [];

    public GH_Document? OnPingDocument() => document;

    /// <summary>Clears this component's outputs and those of everything downstream.</summary>
    public void ExpireSolution(bool recompute)
    {
        if (!expired)
        {
            expired = true;
            foreach (IGH_OwnedParam output in Params.Output) output.Clear();
            messages.Clear();
            foreach (var recipient in Downstream) recipient.ExpireSolution(false);
        }
        if (recompute) document?.NewSolution(false);
    }

    public virtual void AddedToDocument(GH_Document document) => this.document = document;
    public virtual void RemovedFromDocument(GH_Document document) => this.document = null;
    public virtual void DocumentContextChanged(GH_Document document, GH_DocumentContext context) { }

    /// <summary>
    /// Collects every input, then solves once when each required input has items. Before and after
    /// run whether or not the solve does.
    /// </summary>
    internal void Compute()
    {
        if (!expired) return;
        expired = false;
        messages.Clear();
        foreach (IGH_OwnedParam input in Params.Input) input.Collect();
        BeforeSolveInstance();
        var missing = Params.Input.Where(input => !input.Optional && input.VolatileData.DataCount == 0).ToArray();
        foreach (var input in missing) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {input.Name} failed to collect data");
        // SolveInstance runs once per solution whatever the inputs' access, unlike Grasshopper,
        // which calls it once per iteration for item and list inputs; components therefore have to
        // read whole trees themselves.
        if (missing.Length == 0) SolveInstance(new GH_DataAccess(this));
        AfterSolveInstance();
    }
}

public sealed class GH_SolutionEventArgs : EventArgs;

public delegate void GH_SolutionEndEventHandler(object sender, GH_SolutionEventArgs e);

/// <summary>
/// The host's document. NewSolution solves the components in the order they were added, each one
/// after the components it is wired to.
/// </summary>
public sealed class GH_Document
{
    private readonly List<GH_Component> objects = [];
    private bool scheduled;

    public GH_ProcessStep SolutionState { get; private set; } = GH_ProcessStep.PostProcess;
    public event GH_SolutionEndEventHandler? SolutionEnd;

    public void AddObject(GH_Component component)
    {
        objects.Add(component);
        component.AddedToDocument(this);
    }

    /// <summary>
    /// The interval is ignored: the solution only raises a flag that Run acts on at its next pass,
    /// with no delay, unlike Grasshopper, which waits the given milliseconds.
    /// </summary>
    public void ScheduleSolution(int interval) => scheduled = true;

    public void NewSolution(bool expireAllObjects)
    {
        if (expireAllObjects) foreach (var component in objects) component.ExpireSolution(false);
        SolutionState = GH_ProcessStep.Process;
        try
        {
            var solved = new HashSet<GH_Component>();
            foreach (var component in objects) Solve(component, solved);
        }
        finally
        {
            SolutionState = GH_ProcessStep.PostProcess;
        }
        SolutionEnd?.Invoke(this, new GH_SolutionEventArgs());
    }

    private void Solve(GH_Component component, HashSet<GH_Component> solved)
    {
        if (!solved.Add(component)) return;
        // Upstream components are found by scanning every object's Downstream set, so a component
        // is solved only after everything wired into it, whatever order they were added in.
        foreach (var upstream in objects.Where(other => other.Downstream.Contains(component))) Solve(upstream, solved);
        component.Compute();
    }

    /// <summary>
    /// The stand-in host's loop, not Grasshopper API: solves, then runs the work queued on the UI
    /// thread and every solution it schedules, while any component still shows a message (the
    /// plug-in's components show one while their background work runs).
    /// </summary>
    public void Run(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        NewSolution(false);
        while (true)
        {
            if (scheduled)
            {
                scheduled = false;
                NewSolution(false);
                continue;
            }
            var busy = objects.Any(component => component.Message.Length > 0);
            var wait = busy ? deadline - DateTime.UtcNow : TimeSpan.Zero;
            if (wait < TimeSpan.Zero) throw new TimeoutException("Background work did not finish in time.");
            if (!RhinoApp.RunNextQueued(wait) && !busy) return;
        }
    }
}
