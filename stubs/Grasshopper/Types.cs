// Stand-in for Grasshopper's goo types (Grasshopper.Kernel.Types): not the real Grasshopper. Only
// the wrappers the SlopIfc plug-in reads or writes.
using System.Drawing;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types;

public interface IGH_Goo
{
    bool IsValid { get; }
    string IsValidWhyNot { get; }
    string TypeName { get; }
    string TypeDescription { get; }
    IGH_Goo Duplicate();
}

public abstract class GH_Goo<T> : IGH_Goo
{
    public T Value { get; set; } = default!;
    public abstract bool IsValid { get; }
    public virtual string IsValidWhyNot => IsValid ? string.Empty : $"{TypeName} is not valid.";
    public abstract string TypeName { get; }
    public abstract string TypeDescription { get; }
    public abstract IGH_Goo Duplicate();
    public abstract override string ToString();
}

/// <summary>The plain goo of a value that is always valid; Duplicate copies the wrapper.</summary>
public abstract class GH_Value<T> : GH_Goo<T>
{
    private readonly string typeName;

    protected GH_Value(T value, string typeName)
    {
        Value = value;
        this.typeName = typeName;
    }

    public override bool IsValid => Value is not null;
    public override string TypeName => typeName;
    public override string TypeDescription => typeName;
    /// <summary>
    /// MemberwiseClone copies only the wrapper, so a duplicated mesh or Brep goo shares its
    /// geometry with the original, unlike Grasshopper, which copies the geometry.
    /// </summary>
    public override IGH_Goo Duplicate() => (IGH_Goo)MemberwiseClone();
    public override string ToString() => Value?.ToString() ?? "<null>";
}

public sealed class GH_String(string value) : GH_Value<string>(value, "Text");

public sealed class GH_Boolean(bool value) : GH_Value<bool>(value, "Boolean");

public sealed class GH_Integer(int value) : GH_Value<int>(value, "Integer");

public sealed class GH_Number(double value) : GH_Value<double>(value, "Number");

public sealed class GH_Colour(Color value) : GH_Value<Color>(value, "Colour");

public sealed class GH_Mesh(Mesh value) : GH_Value<Mesh>(value, "Mesh");

public sealed class GH_Brep(Brep value) : GH_Value<Brep>(value, "Brep");

public sealed class GH_ObjectWrapper(object value) : GH_Value<object>(value, "Generic Data");
