/*
 * Reports the Express ID, GlobalId and type name of each input entity, in input order. Entities
 * are grouped by session, so each session is read once, with one ProjectMetadata call covering
 * that group's IDs. Each row carries its input position, so its results land in the right slot.
 * The completion lambda validates the entities before publishing the three lists.
 */
using Grasshopper.Kernel;
using System.Globalization;
using SlopIfc.Grasshopper.Services;
using SlopIfc.Grasshopper.Types;
namespace SlopIfc.Grasshopper.Components;
public sealed record EntityInfoResult(string[] ExpressIds, string[] GlobalIds, string[] Types);
public sealed class EntityInfoComponent : AsyncComponent<EntityInfoResult> {
    public EntityInfoComponent() : base("Entity Info", "IFC Info",
        "Read Express IDs, GlobalIds and IFC types in input order.") { }
    public override Guid ComponentGuid => new("f8623145-13f3-4963-bd09-822556b92644");
    protected override void RegisterInputParams(GH_InputParamManager p) =>
        p.AddParameter(new EntityParameter(), "Entities", "Entities",
            "Entities; incoming branches are flattened in order.", GH_ParamAccess.tree);
    protected override void RegisterOutputParams(GH_OutputParamManager p) {
        p.AddTextParameter("Express IDs", "IDs", "Exact decimal Express IDs.", GH_ParamAccess.list);
        p.AddTextParameter("GlobalIds", "GlobalIds", "IFC GlobalIds, or empty strings when absent.", GH_ParamAccess.list);
        p.AddTextParameter("Types", "Types", "IFC entity type names.", GH_ParamAccess.list);
    }
    protected override void Solve(IGH_DataAccess data) {
        var entities = Items<EntityGoo>(data, 0);
        var key = EntityInputs.Key(entities);
        Compute(key, token => {
            string[] ids = new string[entities.Count], guids = new string[entities.Count], types = new string[entities.Count];
            // Each entity is paired with its index before grouping, which keeps output positions
            // fixed when sessions are interleaved: sessions A, B, A fill slots 0 and 2 in one read
            // and slot 1 in another.
            foreach (var group in entities.Select((entity, index) => (entity.Value, index)).GroupBy(e => e.Value.Session)) {
                var rows = group.ToArray();
                group.Key.Read((model, cancellation) => {
                    var metadata = model.ProjectMetadata([.. rows.Select(e => e.Value.ExpressId)]);
                    for (int i = 0; i < rows.Length; i++) {
                        // Cancellation is checked once per row, so a long group can stop partway.
                        cancellation.ThrowIfCancellationRequested();
                        int output = rows[i].index;
                        ids[output] = metadata.ExpressIds[i].ToString(CultureInfo.InvariantCulture);
                        // A missing GlobalId becomes an empty string rather than null.
                        guids[output] = metadata.GetGlobalId(i) ?? "";
                        types[output] = metadata.GetTypeName(i);
                    }
                    return true;
                }, token);
            }
            return new EntityInfoResult(ids, guids, types);
        }, result => {
            EntityInputs.Validate(entities);
            data.SetDataList(0, result.ExpressIds); data.SetDataList(1, result.GlobalIds); data.SetDataList(2, result.Types);
        });
    }
}
