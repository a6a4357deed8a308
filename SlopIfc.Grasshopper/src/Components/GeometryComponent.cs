/*
 * Turns a live IFC model session into Rhino meshes, optional planar Breps and per-mesh material
 * data, grouped by IFC type into Grasshopper data trees. Solve validates the inputs and builds
 * GeometryOptions plus a text key describing them. It then hands Compute a worker that snapshots
 * the session's geometry, scales it to document units, groups entities by type name and, when
 * NURBS is on, converts each mesh. The completion delegate checks that the session is still alive,
 * warns about failed conversions and calls Publish, which walks the same type, entity and mesh
 * order so every output tree stays index-aligned. Discard disposes the meshes and Breps a result
 * holds.
 */
using System.Globalization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using SlopIfc.Grasshopper.Services;
using SlopIfc.Grasshopper.Types;
using SlopIfc.Rhino;
using Rhino;

namespace SlopIfc.Grasshopper.Components;

public sealed class GeometryComponent : AsyncComponent<GroupedGeometryResult>
{
    public GeometryComponent() : base(
        "Geometry",
        "IFC Geometry",
        "Prepare IFC geometry in the background. Meshes use Rhino document units and retain a transform back to original coordinates.")
    {
    }

    public override Guid ComponentGuid => new("0b34f86b-4b56-4c9b-8b62-75d42710b687");

    /// <summary>
    /// Disposes every mesh of every entity and every Brep in the type groups; Breps are
    /// null-checked because disabled or failed conversions leave null slots in the list.
    /// </summary>
    protected override void Discard(GroupedGeometryResult result)
    {
        foreach (var entity in result.Geometry.Entities)
        {
            foreach (var mesh in entity.Meshes)
            {
                mesh.Dispose();
            }
        }

        foreach (var type in result.Types)
        {
            foreach (var brep in type.Breps)
            {
                brep?.Dispose();
            }
        }
    }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddParameter(new ModelParameter(), "Model", "Model", "One live IFC model.", GH_ParamAccess.item);
        p.AddParameter(new EntityParameter(), "Entities", "Entities", "Optional selection from the same model. Unconnected means all products; connected empty means none.", GH_ParamAccess.list);
        // Optional so Solve can tell an unconnected input (all products, null ids) from a
        // connected but empty one (an empty id array, so no products).
        p[1].Optional = true;
        p.AddBooleanParameter("Building", "Building", "Include building geometry.", GH_ParamAccess.item, true);
        p.AddBooleanParameter("Analytical", "Analytical", "Include analytical geometry.", GH_ParamAccess.item, false);
        p.AddBooleanParameter("Voids", "Voids", "Include void geometry.", GH_ParamAccess.item, false);
        p.AddBooleanParameter("Subtract openings", "Openings", "Subtract openings from products.", GH_ParamAccess.item, true);
        p.AddBooleanParameter("Coordinate to origin", "Origin", "Move geometry near the origin; use World from model to restore original placement.", GH_ParamAccess.item, true);
        p.AddBooleanParameter("NURBS", "NURBS", "Also create planar trimmed Breps where mesh regions can be merged within the conversion budget. Meshes remain available.", GH_ParamAccess.item, false);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddMeshParameter("Meshes", "Meshes", "One branch per IFC type, sorted by type name; instances ordered by Express ID.", GH_ParamAccess.tree);
        p.AddColourParameter("Colors", "Colors", "Material diffuse colors aligned with meshes, including opacity in alpha.", GH_ParamAccess.tree);
        p.AddTextParameter("Express IDs", "IDs", "Exact decimal IDs aligned with meshes.", GH_ParamAccess.tree);
        p.AddTransformParameter("World from model", "World", "Transform output meshes back to original placement in document units.", GH_ParamAccess.item);
        p.AddTextParameter("Material names", "Materials", "Material names aligned with meshes.", GH_ParamAccess.tree);
        p.AddNumberParameter("Opacity", "Opacity", "Material opacity aligned with meshes, from zero to one.", GH_ParamAccess.tree);
        p.AddTextParameter("IFC types", "Types", "One type name per corresponding geometry branch.", GH_ParamAccess.tree);
        p.AddBrepParameter("Breps", "Breps", "Optional planar trimmed Breps aligned with meshes. Null items retain the mesh position when conversion is disabled or skipped.", GH_ParamAccess.tree);
        p.AddTextParameter("Conversion status", "Status", "NURBS conversion status aligned with each mesh; Disabled when NURBS is false.", GH_ParamAccess.tree);
    }

    protected override void Solve(IGH_DataAccess data)
    {
        var model = Single<ModelGoo>(data, 0);
        // Value is dereferenced without a null check only after IsValid has passed.
        if (!model.IsValid) throw new InvalidOperationException(model.IsValidWhyNot);
        var session = model.Value!;

        var selected = Items<EntityGoo>(data, 1);
        EntityInputs.Validate(selected);
        // Compares session instances by reference, because the Express IDs are handed to this
        // session's snapshot and must come from the same model.
        if (selected.Any(entity => !ReferenceEquals(entity.Value!.Session, session)))
        {
            throw new ArgumentException("All selected entities must belong to the input model.");
        }

        // Zero sources and zero items gives null, meaning all products. Otherwise the ids are
        // deduplicated and sorted, so entities 42, 7, 42 become [7, 42] and equivalent selections
        // produce the same key.
        var expressIds = Params.Input[1].SourceCount == 0 && selected.Count == 0
            ? null
            : selected.Select(entity => entity.Value!.ExpressId).Distinct().Order().ToArray();
        var options = new GeometryOptions
        {
            ExpressIds = expressIds,
            Building = Single<GH_Boolean>(data, 2).Value,
            Analytical = Single<GH_Boolean>(data, 3).Value,
            Voids = Single<GH_Boolean>(data, 4).Value,
            SubtractOpenings = Single<GH_Boolean>(data, 5).Value,
            CoordinateToOrigin = Single<GH_Boolean>(data, 6).Value,
        };
        // Encodes every geometry option and the id list, e.g. "True:False:False:True:True:7,42" or
        // ending in "all". NURBS, scale and tolerance are not part of it; they go into the Compute
        // tuple instead.
        var geometryKey = $"{options.Building}:{options.Analytical}:{options.Voids}:{options.SubtractOpenings}:{options.CoordinateToOrigin}:{(expressIds is null ? "all" : string.Join(",", expressIds))}";

        // Falls back to meters when there is no active document; unit systems without a fixed
        // physical size are rejected because the scale below needs one.
        var unitSystem = RhinoDoc.ActiveDoc?.ModelUnitSystem ?? global::Rhino.UnitSystem.Meters;
        if (unitSystem is global::Rhino.UnitSystem.None or global::Rhino.UnitSystem.CustomUnits or global::Rhino.UnitSystem.Unset)
        {
            throw new ArgumentException("Set the Rhino document to a supported physical unit system before preparing IFC geometry.");
        }

        // Factor from meters to document units, e.g. 1000 for millimeters, so the converter
        // receives snapshot coordinates as meters.
        var scale = RhinoMath.UnitScale(global::Rhino.UnitSystem.Meters, unitSystem);
        var nurbs = Single<GH_Boolean>(data, 7).Value;
        // Uses the document's absolute tolerance, or 0.001 when there is no document, for planar
        // Brep conversion only.
        var tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1e-3;
        // The tuple collects every value the worker depends on: session, geometry key, scale,
        // NURBS flag and tolerance.
        Compute((session, geometryKey, scale, nurbs, tolerance), token =>
        {
            var snapshot = session.Snapshot(options, geometryKey, token);
            var typeNames = session.GeometryTypeNames(snapshot, token);
            var geometry = RhinoGeometryConverter.Convert(snapshot, scale, null, token);
            var types = new List<TypeGeometryResult>();
            // Records every Brep created so the catch block can dispose them if a later step
            // throws.
            var createdBreps = new List<Brep>();
            var failures = 0;
            // One shared result with a null Brep and status "Disabled", reused for every mesh when
            // NURBS is off.
            var emptyConversion = new PlanarBrepResult(null, "Disabled");
            try
            {
                // Groups by type name and orders the groups ordinally, so "IfcSlab" comes before
                // "IfcWall" and "IfcWall" before "IfcWallStandardCase"; this order becomes the
                // branch index in Publish.
                foreach (var group in geometry.Entities.GroupBy(entity => typeNames[entity.ExpressId], StringComparer.Ordinal).OrderBy(group => group.Key, StringComparer.Ordinal))
                {
                    token.ThrowIfCancellationRequested();
                    // Entities are sorted by Express ID within a type; the same order fills the
                    // Breps and statuses here and drives Publish.
                    var ordered = group.OrderBy(entity => entity.ExpressId).ToArray();
                    var breps = new List<Brep?>();
                    var statuses = new List<string>();
                    foreach (var entity in ordered)
                    {
                        foreach (var mesh in entity.Meshes)
                        {
                            token.ThrowIfCancellationRequested();
                            var conversion = nurbs ? PlanarBrepConverter.Convert(mesh, tolerance, token) : emptyConversion;
                            // Counts a failure only when NURBS is on and no Brep came back; with
                            // NURBS off a null Brep is expected and not counted.
                            if (conversion.Brep is not null) createdBreps.Add(conversion.Brep);
                            else if (nurbs) failures++;
                            // Adds exactly one Brep slot and one status per mesh, in
                            // entity-then-mesh order, so Publish can index them with a running
                            // counter.
                            breps.Add(conversion.Brep);
                            statuses.Add(conversion.Status);
                        }
                    }
                    types.Add(new TypeGeometryResult(group.Key, ordered, breps.AsReadOnly(), statuses.AsReadOnly()));
                }
                token.ThrowIfCancellationRequested();
                // A session disposed while the work ran makes the result unusable, so this throws
                // and the catch releases all geometry.
                if (!session.IsAlive) throw new ObjectDisposedException("IFC model");
                return new GroupedGeometryResult(geometry, types.AsReadOnly(), failures);
            }
            catch
            {
                // Any failure, including cancellation, disposes the created Breps and every
                // converted mesh before rethrowing, since no result will own them.
                foreach (var brep in createdBreps) brep.Dispose();
                foreach (var entity in geometry.Entities)
                {
                    foreach (var mesh in entity.Meshes) mesh.Dispose();
                }
                throw;
            }
        }, result =>
        {
            // Rechecks liveness at completion because the session can be disposed after the worker
            // has returned.
            ObjectDisposedException.ThrowIf(!session.IsAlive, session);
            // FallbackCount is the failures total counted in the worker.
            if (result.FallbackCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{result.FallbackCount} mesh instance(s) could not be converted to planar Breps. Meshes are retained; see Conversion status.");
            }
            Publish(data, result);
        });
    }

    private static void Publish(IGH_DataAccess data, GroupedGeometryResult result)
    {
        var meshes = new GH_Structure<GH_Mesh>();
        var colors = new GH_Structure<GH_Colour>();
        var ids = new GH_Structure<GH_String>();
        var materials = new GH_Structure<GH_String>();
        var opacities = new GH_Structure<GH_Number>();
        var typeText = new GH_Structure<GH_String>();
        var breps = new GH_Structure<GH_Brep>();
        var conversionText = new GH_Structure<GH_String>();
        // Each type group becomes branch {typeIndex}. EnsurePath keeps a branch present even when
        // a type has no meshes, so every tree lines up with the Types output, which gets one name
        // per branch.
        for (var typeIndex = 0; typeIndex < result.Types.Count; typeIndex++)
        {
            var type = result.Types[typeIndex];
            var path = new GH_Path(typeIndex);
            meshes.EnsurePath(path);
            colors.EnsurePath(path);
            ids.EnsurePath(path);
            materials.EnsurePath(path);
            opacities.EnsurePath(path);
            typeText.Append(new GH_String(type.Type), path);
            breps.EnsurePath(path);
            conversionText.EnsurePath(path);
            // Counts meshes across all entities of the type and indexes Breps and
            // ConversionStatuses, which were filled in this same order in Solve.
            var instance = 0;
            foreach (var entity in type.Entities)
            {
                for (var i = 0; i < entity.Meshes.Count; i++)
                {
                    // Materials is indexed with the mesh index, so each entity needs at least as
                    // many materials as meshes.
                    var material = entity.Materials[i];
                    meshes.Append(new GH_Mesh(entity.Meshes[i]), path);
                    // Maps opacity from 0–1 to alpha 0–255: for example, 0.5 gives 127.5, which
                    // Math.Round rounds to even, giving 128.
                    colors.Append(new GH_Colour(System.Drawing.Color.FromArgb((int)Math.Round(material.Opacity * 255), material.DiffuseColor)), path);
                    // Written as invariant decimal text because GH_Number holds a double, and very
                    // large IDs could lose digits as numbers.
                    ids.Append(new GH_String(entity.ExpressId.ToString(CultureInfo.InvariantCulture)), path);
                    materials.Append(new GH_String(material.Name), path);
                    opacities.Append(new GH_Number(material.Opacity), path);
                    var brep = type.Breps[instance];
                    // A null Brep stays a null item so Brep positions keep matching mesh
                    // positions.
                    breps.Append(brep is null ? null : new GH_Brep(brep), path);
                    conversionText.Append(new GH_String(type.ConversionStatuses[instance]), path);
                    instance++;
                }
            }
        }
        // Output indices follow the registration order in RegisterOutputParams.
        data.SetDataTree(0, meshes);
        data.SetDataTree(1, colors);
        data.SetDataTree(2, ids);
        data.SetData(3, result.Geometry.WorldFromModel);
        data.SetDataTree(4, materials);
        data.SetDataTree(5, opacities);
        data.SetDataTree(6, typeText);
        data.SetDataTree(7, breps);
        data.SetDataTree(8, conversionText);
    }
}
