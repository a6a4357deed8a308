/*
 * Finds the entities of a named IFC type in a live model session and outputs them as EntityGoo
 * items. Solve validates the model, trims the type name and passes Compute a worker that runs
 * QueryType inside session.Read. The worker wraps each match's Express ID together with the
 * session. The completion delegate refuses the result if the session has died since the query ran.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using SlopIfc.Grasshopper.Services;
using SlopIfc.Grasshopper.Types;

namespace SlopIfc.Grasshopper.Components;

public sealed class QueryEntitiesComponent : AsyncComponent<EntityGoo[]>
{
    public QueryEntitiesComponent() : base(
        "Query Entities",
        "IFC Query",
        "Find entities by IFC type without decoding their attributes.")
    {
    }

    public override Guid ComponentGuid => new("7e91026c-1c9c-4ea4-98c4-4997e6e3c854");

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddParameter(new ModelParameter(), "Model", "Model", "One live IFC model.", GH_ParamAccess.item);
        p.AddTextParameter("IFC type", "Type", "One IFC type name, for example IfcWall.", GH_ParamAccess.item, "IfcWall");
        p.AddBooleanParameter("Include subtypes", "Subtypes", "Include derived entity types.", GH_ParamAccess.item, true);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p) =>
        p.AddParameter(new EntityParameter(), "Entities", "Entities", "Matching IFC entities.", GH_ParamAccess.list);

    protected override void Solve(IGH_DataAccess data)
    {
        var model = Single<ModelGoo>(data, 0);
        if (!model.IsValid) throw new InvalidOperationException(model.IsValidWhyNot);
        // Trimming makes " IfcWall " and "IfcWall" produce the same query and the same Compute
        // key.
        var type = Single<GH_String>(data, 1).Value.Trim();
        var subtypes = Single<GH_Boolean>(data, 2).Value;
        var session = model.Value!;
        // The tuple of session, trimmed type and subtype flag is everything the query depends on.
        Compute((session, type, subtypes), token => session.Read(
            (native, cancellation) =>
            {
                var matches = native.QueryType(type, subtypes);
                var results = new EntityGoo[matches.Count];
                for (var i = 0; i < results.Length; i++)
                {
                    // Checks cancellation for each match so a large result can be abandoned
                    // partway through.
                    cancellation.ThrowIfCancellationRequested();
                    // Each entity keeps a reference to this session, which the Geometry component
                    // later compares by reference.
                    results[i] = new EntityGoo(session, matches[i].ExpressId);
                }
                return results;
            },
            token), entities =>
        {
            // Rechecks liveness because the session can be disposed between the query and its
            // completion.
            ObjectDisposedException.ThrowIf(!session.IsAlive, session);
            data.SetDataList(0, entities);
        });
    }
}
