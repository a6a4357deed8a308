/*
 * Records that group meshes and materials (colour, opacity) per ExpressId, with one shared
 * WorldFromModel transform.
 */
using Rhino.Geometry;

namespace SlopIfc.Rhino;

public sealed record RhinoMaterial(string Name, System.Drawing.Color DiffuseColor, double Opacity);

public sealed record RhinoEntityGeometry(ulong ExpressId, IReadOnlyList<Mesh> Meshes, IReadOnlyList<RhinoMaterial> Materials);

public sealed record RhinoGeometryResult(IReadOnlyList<RhinoEntityGeometry> Entities, Transform WorldFromModel);
