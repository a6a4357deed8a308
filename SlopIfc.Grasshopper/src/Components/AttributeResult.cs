/*
 * Bundles one object array and two string arrays, values, kinds and child counts, into one
 * immutable result.
 */
namespace SlopIfc.Grasshopper.Components;

public sealed record AttributeResult(
    object[] Values,
    string[] Kinds,
    string[] ChildCounts);
