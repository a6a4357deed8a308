/*
 * Reads one attribute from each input IFC entity, optionally following child indices into nested
 * lists or wrappers, and returns a value, a value kind and a child count for each entity. Solve
 * gathers the inputs first. The worker lambda passed to Compute then resolves each entity inside
 * its session's Read and fills three arrays by input position. The completion lambda validates the
 * entities and publishes the arrays.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using SlopIfc.Grasshopper.Services;
using SlopIfc.Grasshopper.Types;
namespace SlopIfc.Grasshopper.Components;
public sealed class AttributesComponent : AsyncComponent<AttributeResult> {
    public AttributesComponent() : base("Attributes", "IFC Attribute",
        "Read one attribute by name or zero-based index. Child indices inspect lists/wrappers without decoding whole graphs.") { }
    public override Guid ComponentGuid => new("3a6c8298-4207-4303-ad75-155dd9c87967");
    protected override void RegisterInputParams(GH_InputParamManager p) {
        p.AddParameter(new EntityParameter(), "Entities", "Entities", "Entities; incoming branches are flattened in order.", GH_ParamAccess.list);
        p.AddTextParameter("Attribute", "Attribute", "One attribute name or zero-based index.", GH_ParamAccess.item, "Name");
        p.AddIntegerParameter("Child path", "Path", "Optional zero-based child indices into a list or typed wrapper.", GH_ParamAccess.list);
        p[2].Optional = true;
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) {
        p.AddGenericParameter("Values", "Values", "Leaf values or aggregate descriptors. Integers stay exact decimal strings; references stay IFC entities.", GH_ParamAccess.list);
        p.AddTextParameter("Kinds", "Kinds", "IFC value kinds distinguish omitted, derived and aggregate values.", GH_ParamAccess.list);
        p.AddTextParameter("Child counts", "Children", "Exact decimal child counts; inspect children through Child path.", GH_ParamAccess.list);
    }
    protected override void Solve(IGH_DataAccess data) {
        var entities = Items<EntityGoo>(data, 0);
        string selector = Single<GH_String>(data, 1).Value.Trim();
        // A negative index throws before any model is read; accepted values become ulong for the
        // path.
        ulong[] children = [.. Items<GH_Integer>(data, 2).Select(index => index.Value < 0 ? throw new ArgumentException("Child indices must be nonnegative.") : (ulong)index.Value)];
        // The key joins the entity key, the selector and the path as text (for example [0, 2]
        // becomes "0,2"), so a change in any input gives a different key.
        var key = (EntityInputs.Key(entities), selector, string.Join(",", children));
        Compute(key, token => {
            object[] values = new object[entities.Count];
            string[] kinds = new string[entities.Count];
            string[] counts = new string[entities.Count];
            for (int i = 0; i < entities.Count; i++) {
                var reference = entities[i].Value;
                reference.Session.Read(
                    (model, cancellation) => {
                        var entity = EntityInputs.Resolve(model, reference.ExpressId);
                        ulong attribute = AttributeIndex(entity, selector);
                        // The attribute index comes first and the child indices follow, so
                        // attribute 2 with children [1, 0] reads the path [2, 1, 0].
                        ulong[] path = new ulong[children.Length + 1];
                        path[0] = attribute;
                        children.CopyTo(path, 1);
                        var value = entity.GetAttribute(path);
                        // Each result is written at position i, which keeps the three outputs
                        // aligned with the input order.
                        values[i] = Leaf(value, reference.Session); kinds[i] = value.Kind.ToString(); counts[i] = value.ChildCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        return true;
                    }, token);
            }
            return new AttributeResult(values, kinds, counts);
        }, result => {
            EntityInputs.Validate(entities);
            data.SetDataList(0, result.Values);
            data.SetDataList(1, result.Kinds);
            data.SetDataList(2, result.ChildCounts);
        });
    }
    /// <summary>
    /// A digits-only selector is taken as an index and range-checked against AttributeCount,
    /// because NumberStyles.None allows no sign or spaces. Anything else, such as "-1" or "name",
    /// is matched case-insensitively against each attribute name, so "name" finds "Name"; no match
    /// throws.
    /// </summary>
    private static ulong AttributeIndex(IfcEntityRef entity, string selector) {
        if (ulong.TryParse(selector, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out ulong index)) {
            return index >= entity.AttributeCount
                ? throw new ArgumentException($"Attribute index {index} is out of range for {entity.TypeName}.")
                : index;
        }
        for (ulong i = 0; i < entity.AttributeCount; i++) {
            if (entity.GetAttributeName(i).Equals(selector, StringComparison.OrdinalIgnoreCase)) return i;
        }
        throw new ArgumentException($"Attribute '{selector}' does not exist on {entity.TypeName}.");
    }
    /// <summary>
    /// Integers become invariant decimal strings so they stay exact, and references become entity
    /// goo on the same session. Omitted and derived values become the STEP markers "$" and "*", and
    /// any other kind is wrapped unchanged.
    /// </summary>
    private static object Leaf(IfcValue value, ModelSession session) => value.Kind switch {
        IfcValueKind.Integer => value.Integer.ToString(System.Globalization.CultureInfo.InvariantCulture),
        IfcValueKind.Real => value.Real,
        IfcValueKind.String or IfcValueKind.Enumeration => value.Text,
        IfcValueKind.Reference => new EntityGoo(session, value.ReferenceId),
        IfcValueKind.Omitted => "$", IfcValueKind.Derived => "*",
        _ => new GH_ObjectWrapper(value)
    };
}
