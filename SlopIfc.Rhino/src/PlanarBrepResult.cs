/*
 * Pairs a converted Brep, null on failure, with status text.
 */
using Rhino.Geometry;

namespace SlopIfc.Rhino;

public sealed record PlanarBrepResult(Brep? Brep, string Status);
