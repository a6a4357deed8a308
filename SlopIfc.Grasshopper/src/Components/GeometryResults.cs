/*
 * Result records for geometry conversion: per-type entity geometry, Breps and statuses, plus an
 * overall geometry result with the per-type lists and a fallback count.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using SlopIfc.Grasshopper.Services;
using SlopIfc.Grasshopper.Types;
using SlopIfc.Rhino;
namespace SlopIfc.Grasshopper.Components;
public sealed record TypeGeometryResult(string Type, IReadOnlyList<RhinoEntityGeometry> Entities,
    IReadOnlyList<Brep> Breps, IReadOnlyList<string> ConversionStatuses);
public sealed record GroupedGeometryResult(RhinoGeometryResult Geometry, IReadOnlyList<TypeGeometryResult> Types, int FallbackCount);
