/*
 * Wraps a model session and entity references as Grasshopper data. Both types are valid only while
 * their session is alive, so disposing a session invalidates every entity that refers to it.
 * Duplicate shares the same session rather than copying it.
 */
using Grasshopper.Kernel.Types;
using SlopIfc.Grasshopper.Services;

namespace SlopIfc.Grasshopper.Types;

public sealed class ModelGoo : GH_Goo<ModelSession>
{
    public ModelGoo() { }
    public ModelGoo(ModelSession session) => Value = session;
    public override bool IsValid => Value?.IsAlive == true;
    public override string IsValidWhyNot =>
        IsValid ? string.Empty : "IFC model is closed; recompute Open IFC.";
    public override string TypeName => "IFC Model";
    public override string TypeDescription => "A live IFC model owned by Open IFC.";

    public override IGH_Goo Duplicate() =>
        Value is null ? new ModelGoo() : new ModelGoo(Value);

    /// <summary>
    /// Shows the file name and schema, for example "house.ifc (IFC4)"; a closed model shows a fixed
    /// text instead.
    /// </summary>
    public override string ToString() =>
        IsValid
            ? $"{System.IO.Path.GetFileName(Value!.Path)} ({Value.Schema})"
            : "Closed IFC model";
}

/// <summary>
/// Record equality compares the session by reference and the ID by value, which EntityInputKey
/// relies on to match inputs.
/// </summary>
public sealed record EntityReference(ModelSession Session, ulong ExpressId);

public sealed class EntityGoo : GH_Goo<EntityReference>
{
    public EntityGoo() { }
    public EntityGoo(ModelSession session, ulong id) =>
        Value = new EntityReference(session, id);

    public override bool IsValid => Value?.Session.IsAlive == true;
    public override string IsValidWhyNot =>
        IsValid ? string.Empty
            : "IFC entity belongs to a closed model; recompute Open IFC.";
    public override string TypeName => "IFC Entity";
    public override string TypeDescription =>
        "An Express ID and its live model session.";

    public override IGH_Goo Duplicate() =>
        Value is null ? new EntityGoo() : new EntityGoo(Value.Session, Value.ExpressId);

    public override string ToString() =>
        Value is null ? "Empty IFC entity" : $"IFC #{Value.ExpressId}";
}
