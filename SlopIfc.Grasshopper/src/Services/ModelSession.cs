/*
 * Wraps one open IfcModel and serialises every access to it through a single lock. Open builds the
 * session by scanning each entity once, caching type names by type ID and counting entities per
 * type name, and disposes the model if that fails. Read runs a delegate under the lock with a
 * token linked to the caller's and to the session lifetime. Snapshot and GeometryTypeNames run
 * through Read, so the snapshot cache and type-name cache are only touched under the lock. Dispose
 * marks the session closed, cancels the lifetime and frees the model on a pool thread once a
 * running read leaves the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SlopIfc.Grasshopper.Services;

public sealed record IfcTypeCount(string Type, ulong Count);

public sealed class ModelSession : IDisposable
{
    private readonly object gate = new();
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Filled only in the constructor; later read by GeometryTypeNames to avoid asking the model
    /// again.
    /// </summary>
    private readonly Dictionary<uint, string> typeNames = [];
    private readonly IfcModel model;
    /// <summary>
    /// 0 while open, 1 once Dispose has run; changed only through Interlocked.
    /// </summary>
    private int closed;
    private string cachedKey;
    private GeometrySnapshot cachedSnapshot;

    public string Path { get; }
    public string Schema { get; }
    public ulong EntityCount { get; }
    public IReadOnlyList<IfcTypeCount> AvailableTypes { get; }
    public bool IsAlive => Volatile.Read(in closed) == 0;

    private ModelSession(IfcModel model, string path, CancellationToken token)
    {
        this.model = model;
        Path = path;
        Schema = model.Schema;
        EntityCount = model.Count;
        var counts = new Dictionary<string, ulong>(StringComparer.Ordinal);
        for (ulong index = 0; index < EntityCount; index++)
        {
            token.ThrowIfCancellationRequested();
            IfcEntityRef entity = model.EntityAt(index);
            uint typeId = entity.TypeId;
            if (!typeNames.TryGetValue(typeId, out var type))
            {
                type = entity.TypeName;
                // Names for type ID uint.MaxValue are counted but never cached, so that ID is read
                // from each entity.
                if (typeId != uint.MaxValue)
                    typeNames.Add(typeId, type);
            }
            // Counts by name, so three entities of one type name give a count of 3.
            counts[type] = counts.GetValueOrDefault(type) + 1;
        }

        token.ThrowIfCancellationRequested();
        // Ordinal order sorts by character code, so uppercase names come before lowercase ones.
        AvailableTypes = Array.AsReadOnly(counts.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new IfcTypeCount(pair.Key, pair.Value)).ToArray());
    }

    public static ModelSession Open(string path, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        IfcModel model = IfcModel.Open(path);
        try
        {
            token.ThrowIfCancellationRequested();
            return new ModelSession(model, path, token);
        }
        catch
        {
            // The model is freed if cancellation or the scan fails, since no session will own it.
            model.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Maps each Express ID in the snapshot to a type name. Cached names are used where the type ID
    /// is known; the rest are fetched in one ProjectMetadata call, whose names are read by index in
    /// the same order as the unknown list.
    /// </summary>
    internal Dictionary<ulong, string> GeometryTypeNames(
        GeometrySnapshot snapshot,
        CancellationToken token)
    {
        return Read(
            (native, cancellation) =>
            {
                if (snapshot.EntityExpressIds.Length != snapshot.EntityTypeIds.Length)
                    throw new IfcException(
                        "Geometry entity ID and type tables differ in length.",
                        null);
                var result = new Dictionary<ulong, string>(
                    snapshot.EntityExpressIds.Length);
                var unknown = new List<ulong>();
                for (int index = 0; index < snapshot.EntityExpressIds.Length; index++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (typeNames.TryGetValue(
                            snapshot.EntityTypeIds[index],
                            out string cached))
                        result.Add(snapshot.EntityExpressIds[index], cached);
                    else
                        unknown.Add(snapshot.EntityExpressIds[index]);
                }

                if (unknown.Count > 0)
                {
                    IfcMetadata metadata = native.ProjectMetadata(unknown.ToArray());
                    for (int index = 0; index < unknown.Count; index++)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        // A repeated Express ID in the snapshot makes Add throw here or above.
                        result.Add(unknown[index], metadata.GetTypeName(index));
                    }
                }
                return result;
            },
            token);
    }

    /// <summary>
    /// The lock is held for the whole operation, so a long read blocks other reads and the model's
    /// disposal. The token is checked before and after, so a result produced after cancellation is
    /// not returned.
    /// </summary>
    public T Read<T>(Func<IfcModel, CancellationToken, T> operation, CancellationToken token)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(!IsAlive, this);
            using CancellationTokenSource linked =
                CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
            linked.Token.ThrowIfCancellationRequested();
            T result = operation(model, linked.Token);
            linked.Token.ThrowIfCancellationRequested();
            return result;
        }
    }

    /// <summary>
    /// Keeps one snapshot, reused while the key string is unchanged.
    /// </summary>
    internal GeometrySnapshot Snapshot(
        GeometryOptions options,
        string key,
        CancellationToken token)
    {
        return Read(
            (model, cancellation) =>
            {
                if (key == cachedKey && cachedSnapshot is not null)
                    return cachedSnapshot;
                // Cleared before preparing, so a failed or cancelled build leaves no stale entry.
                cachedKey = null;
                cachedSnapshot = null;
                using IfcPreparedGeometry prepared = model.PrepareGeometry(options, cancellation);
                GeometrySnapshot result = prepared.CopySnapshot();
                cancellation.ThrowIfCancellationRequested();
                // Cached only after the cancellation check passes.
                cachedKey = key;
                cachedSnapshot = result;
                return result;
            },
            token);
    }

    public void Dispose()
    {
        // A second call returns at once.
        if (Interlocked.Exchange(ref closed, 1) != 0)
            return;
        // Cancelling first lets a running read stop early, so the cleanup task gets the lock
        // sooner.
        lifetime.Cancel();
        _ = Task.Run(() =>
        {
            lock (gate)
            {
                cachedSnapshot = null;
                cachedKey = null;
                model.Dispose();
                lifetime.Dispose();
            }
        });
    }
}
