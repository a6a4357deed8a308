// Stand-in for Grasshopper's data trees (Grasshopper.Kernel.Data): not the real Grasshopper. Holds
// only what the SlopIfc plug-in and the stand-in host use.
using System.Collections;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data;

/// <summary>A branch address such as {0} or {0;2}; equal indices make equal paths.</summary>
public sealed class GH_Path : IEquatable<GH_Path>, IComparable<GH_Path>
{
    private readonly int[] indices;

    public GH_Path(params int[] indices) => this.indices = indices;

    public bool Equals(GH_Path? other) => other is not null && indices.AsSpan().SequenceEqual(other.indices);
    public override bool Equals(object? other) => Equals(other as GH_Path);
    public override int GetHashCode() => indices.Aggregate(17, (hash, index) => hash * 31 + index);

    public int CompareTo(GH_Path? other)
    {
        if (other is null) return 1;
        for (var i = 0; i < Math.Min(indices.Length, other.indices.Length); i++)
            if (indices[i] != other.indices[i]) return indices[i].CompareTo(other.indices[i]);
        return indices.Length.CompareTo(other.indices.Length);
    }

    public override string ToString() => "{" + string.Join(";", indices) + "}";
}

/// <summary>A data tree whatever its item type.</summary>
public interface IGH_Structure
{
    IList<GH_Path> Paths { get; }
    int DataCount { get; }
    IList Branch(GH_Path path);
}

/// <summary>Branches of items kept in path order; an item may be null.</summary>
public sealed class GH_Structure<T> : IGH_Structure where T : IGH_Goo
{
    private readonly SortedDictionary<GH_Path, List<T?>> branches = new();

    public IList<GH_Path> Paths => branches.Keys.ToList();
    public IList<List<T?>> Branches => branches.Values.ToList();
    public int DataCount => branches.Values.Sum(branch => branch.Count);

    IList IGH_Structure.Branch(GH_Path path) => branches[path];

    public List<T?> EnsurePath(GH_Path path)
    {
        if (!branches.TryGetValue(path, out var branch)) branches.Add(path, branch = []);
        return branch;
    }

    public void Append(T? data, GH_Path path) => EnsurePath(path).Add(data);

    /// <summary>Every item, branch by branch; skipNulls leaves out the null items.</summary>
    public IEnumerable<IGH_Goo> AllData(bool skipNulls) =>
        branches.Values.SelectMany(branch => branch).Where(item => !skipNulls || item is not null).Cast<IGH_Goo>();
}
