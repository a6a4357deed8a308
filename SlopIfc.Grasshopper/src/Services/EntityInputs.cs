/*
 * Checks entity inputs for closed models, builds a key comparable by content from them, and looks
 * up entities by Express ID with a clear error when absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SlopIfc.Grasshopper.Types;

namespace SlopIfc.Grasshopper.Services;

internal static class EntityInputs
{
    internal static void Validate(IReadOnlyList<EntityGoo> entities)
    {
        foreach (EntityGoo entity in entities)
        {
            if (!entity.IsValid)
                throw new InvalidOperationException(entity.IsValidWhyNot);
        }
    }

    /// <summary>
    /// Validates first, so an entity of a closed model throws before any key is built.
    /// </summary>
    internal static EntityInputKey Key(IReadOnlyList<EntityGoo> entities)
    {
        Validate(entities);
        return new EntityInputKey(entities.Select(entity => entity.Value).ToArray());
    }

    internal static IfcEntityRef Resolve(IfcModel model, ulong id)
    {
        return model.Find(id) ??
            throw new ArgumentException($"IFC entity #{id} does not exist in this model.");
    }
}

/// <summary>
/// Two keys are equal when their references match element by element in order. The hash is only the
/// length, so keys of equal length share a hash, but equality stays exact.
/// </summary>
internal sealed class EntityInputKey : IEquatable<EntityInputKey>
{
    private readonly EntityReference[] values;

    public EntityInputKey(EntityReference[] values) => this.values = values;

    public bool Equals(EntityInputKey other) =>
        other is not null && values.AsSpan().SequenceEqual(other.values);

    public override bool Equals(object other) =>
        other is EntityInputKey key && Equals(key);

    public override int GetHashCode() => values.Length;
}
