/*
 * Declares the Grasshopper parameters that carry models and entities, each in the SlopIfc IFC
 * category with item access and a fixed component GUID.
 */
using System;
using Grasshopper.Kernel;

namespace SlopIfc.Grasshopper.Types;

public sealed class ModelParameter : GH_Param<ModelGoo>
{
    public ModelParameter()
        : base("IFC Model", "Model", "A model from Open IFC.", "SlopIfc", "IFC",
            GH_ParamAccess.item) { }

    public override Guid ComponentGuid => new("bb7df171-b888-48e7-bda5-9f41baedb674");
}

public sealed class EntityParameter : GH_Param<EntityGoo>
{
    public EntityParameter()
        : base("IFC Entity", "Entity", "An entity in a live IFC model.", "SlopIfc",
            "IFC", GH_ParamAccess.item) { }

    public override Guid ComponentGuid => new("6c56504f-65b2-4368-ab47-0a1e2bc57dd9");
}
