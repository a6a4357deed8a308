// Stand-in for RhinoCommon's application side (RhinoDoc, RhinoApp, RhinoMath, UnitSystem): only
// what the SlopIfc plug-ins read from Rhino. There is no document unless the host or a test sets one.
using System.Collections.Concurrent;

namespace Rhino;

public enum UnitSystem
{
    None,
    Millimeters,
    Centimeters,
    Meters,
    Kilometers,
    Inches,
    Feet,
    CustomUnits,
    Unset,
}

public sealed class RhinoDoc
{
    public static RhinoDoc? ActiveDoc { get; set; }
    public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Meters;
    public double ModelAbsoluteTolerance { get; set; } = 0.001;
}

public static class RhinoMath
{
    /// <summary>
    /// Factor that turns lengths in <paramref name="from"/> into lengths in <paramref name="to"/>,
    /// e.g. Meters to Millimeters gives 1000. None, CustomUnits and Unset have no physical size, so
    /// any pair involving one of them gives 1 (lengths are left as they are).
    /// </summary>
    public static double UnitScale(UnitSystem from, UnitSystem to)
    {
        double? a = Metres(from), b = Metres(to);
        return a is null || b is null ? 1.0 : a.Value / b.Value;
    }

    private static double? Metres(UnitSystem units) => units switch
    {
        UnitSystem.Millimeters => 0.001,
        UnitSystem.Centimeters => 0.01,
        UnitSystem.Meters => 1.0,
        UnitSystem.Kilometers => 1000.0,
        UnitSystem.Inches => 0.0254,
        UnitSystem.Feet => 0.3048,
        _ => null,
    };
}

public static class RhinoApp
{
    private static readonly BlockingCollection<Action> queue = new();

    /// <summary>Only queues the action (from any thread); the host runs it via RunNextQueued.</summary>
    public static void InvokeOnUiThread(Action action) => queue.Add(action);

    /// <summary>
    /// Not RhinoCommon API: the stand-in host's hook for playing the UI thread. Waits up to
    /// <paramref name="timeout"/> for one queued action and runs it on the calling thread; false
    /// when none arrived.
    /// </summary>
    public static bool RunNextQueued(TimeSpan timeout)
    {
        if (!queue.TryTake(out var action, timeout)) return false;
        action();
        return true;
    }
}
