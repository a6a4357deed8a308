/*
 * Exposes a native geometry iterator as a disposable, enumerable sequence of managed
 * GeometrySnapshot batches. GeometryBatchOptions turns managed size limits into the native options
 * struct. IfcGeometryBatches pulls one native batch per Next call, copies it into a snapshot and
 * closes the native batch at once. One gate object, shared with the iterator handle, serialises
 * Next, GetReport, GetMemoryStats, Dispose and handle release. Cancel runs outside the gate so it
 * can interrupt a Next that is in progress, and a native failure status becomes an exception that
 * carries the diagnostic report.
 */
using System.Collections;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace SlopIfc;

public sealed record GeometryBatchOptions
{
    /// <summary>
    /// Each default is a shift by 20 bits, so 8UL &lt;&lt; 20 is 8 MiB; the limits below default to
    /// 64, 96, 160 and 64 MiB.
    /// </summary>
    public ulong TargetBytes { get; init; } = 8UL << 20;
    public ulong OutputLimitBytes { get; init; } = 64UL << 20;
    public ulong ScratchLimitBytes { get; init; } = 96UL << 20;
    public ulong ContextLimitBytes { get; init; } = 160UL << 20;
    public ulong CacheLimitBytes { get; init; } = 64UL << 20;

    /// <summary>
    /// Mode is 2 when diagnostics are Strict and 1 otherwise; the diagnostic capacity comes from
    /// the geometry options, not from this record.
    /// </summary>
    internal NativeBatchOptions ToNative(GeometryOptions geometry) => new()
    {
        AbiVersion = 1,
        DescriptorSize = 64u,
        Mode = geometry.Diagnostics == GeometryDiagnosticMode.Strict ? 2u : 1u,
        TargetBytes = TargetBytes,
        OutputLimitBytes = OutputLimitBytes,
        ScratchLimitBytes = ScratchLimitBytes,
        ContextLimitBytes = ContextLimitBytes,
        CacheLimitBytes = CacheLimitBytes,
        DiagnosticCapacity = geometry.DiagnosticCapacity,
    };
}

public readonly record struct GeometryBatchMemoryStats(
ulong OutputPeakBytes,
ulong ScratchBytes,
ulong ScratchPeakBytes,
ulong ContextBytes,
ulong ContextPeakBytes,
ulong CacheBytes,
ulong ConsumerPinnedBytes,
ulong ConsumerPinnedPeakBytes,
ulong ControlBytes);

/// <summary>
/// The native side fills this through an out parameter. Two 4-byte header fields plus nine 8-byte
/// counters make 80 bytes, the size passed to the descriptor check in Copy.
/// </summary>
internal struct NativeBatchMemory
{
    public uint AbiVersion;
    public uint DescriptorSize;
    public ulong OutputPeakBytes;
    public ulong ScratchBytes;
    public ulong ScratchPeakBytes;
    public ulong ContextBytes;
    public ulong ContextPeakBytes;
    public ulong CacheBytes;
    public ulong ConsumerPinnedBytes;
    public ulong ConsumerPinnedPeakBytes;
    public ulong ControlBytes;

    internal GeometryBatchMemoryStats Copy()
    {
        Native.ValidateDescriptor(AbiVersion, DescriptorSize, 0, 80);
        return new GeometryBatchMemoryStats(
        OutputPeakBytes,
        ScratchBytes,
        ScratchPeakBytes,
        ContextBytes,
        ContextPeakBytes,
        CacheBytes,
        ConsumerPinnedBytes,
        ConsumerPinnedPeakBytes,
        ControlBytes);
    }
}

internal sealed class GeometryIteratorHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    private readonly HandleLease modelLease;
    private readonly object gate;

    /// <summary>
    /// The gate is the same object that IfcGeometryBatches locks, so release waits for any call
    /// running under it.
    /// </summary>
    internal GeometryIteratorHandle(nint pointer, ModelHandle model, object gate)
        : base(ownsHandle: true)
    {
        this.gate = gate;
        // The lease keeps the model handle alive for as long as this iterator exists.
        modelLease = new HandleLease(model);
        SetHandle(pointer);
    }

    protected override bool ReleaseHandle()
    {
        // Closing takes the same gate as Next and GetReport so the native iterator is never freed
        // while another call is using it; the model lease is released even if close throws.
        lock (gate)
        {
            try { Native.GeometryIteratorClose(handle); }
            finally { modelLease.Dispose(); }
        }
        return true;
    }
}

public sealed class IfcGeometryBatches : IDisposable, IEnumerable<GeometrySnapshot>
{
    private readonly GeometryIteratorHandle handle;
    private readonly object gate;
    private readonly CancellationToken cancellationToken;
    private readonly CancellationTokenRegistration registration;
    /// <summary>
    /// Set once the native iterator returns a zero descriptor; after that, Next returns null
    /// without calling native code again.
    /// </summary>
    private bool exhausted;
    /// <summary>
    /// Volatile because Cancel reads it without taking the gate.
    /// </summary>
    private volatile bool disposed;

    internal IfcGeometryBatches(
    GeometryIteratorHandle handle, object gate, CancellationToken cancellationToken)
    {
        this.handle = handle;
        this.gate = gate;
        this.cancellationToken = cancellationToken;
        // If the token is already cancelled, Register runs Cancel immediately, before the first
        // Next.
        registration = cancellationToken.Register(Cancel);
    }

    public void Dispose()
    {
        // Taking the gate makes Dispose wait for a running Next, GetReport or GetMemoryStats. The
        // lock is reentrant, so Next can call Dispose from its own catch block.
        lock (gate)
        {
            disposed = true;
            registration.Dispose();
            handle.Dispose();
        }
    }

    public void Cancel()
    {
        if (disposed) return;
        // The lease keeps the handle from being released while the cancel call runs; an
        // ObjectDisposedException is ignored, so a late cancellation does nothing.
        try
        {
            using var _ = new HandleLease(handle);
            Native.GeometryIteratorCancel(handle.DangerousGetHandle());
        }
        catch (ObjectDisposedException) { }
    }

    public GeometrySnapshot? Next()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            using var lease = new HandleLease(handle);
            if (exhausted) return null;
            nint descriptor = 0;
            try
            {
                // The status is checked first: a zero status with a zero descriptor means the
                // sequence has ended.
                uint status = Native.GeometryIteratorNext(handle.DangerousGetHandle(), out descriptor);
                if (status != 0) ThrowFailure(status);
                if (descriptor == 0)
                {
                    exhausted = true;
                    return null;
                }

                // The snapshot is copied so the native batch can be closed in the finally block
                // below.
                return IfcPreparedGeometry.CopySnapshot(Native.GeometryBatchDescriptor(descriptor), null);
            }
            catch
            {
                // A failure after a batch was obtained, such as during the copy, disposes the
                // whole iterator. Catch runs before finally, so the batch is closed after the
                // iterator.
                if (descriptor != 0) Dispose();
                throw;
            }
            finally
            {
                if (descriptor != 0) Native.GeometryBatchClose(descriptor);
            }
        }
    }

    private void ThrowFailure(uint status)
    {
        // The message falls back to a fixed text when no native error string is returned. The
        // report is fetched through GetReport, whose lock re-enters the gate that Next already
        // holds.
        string message = Marshal.PtrToStringUTF8(Native.LastError()) ??
            "Geometry preparation failed.";
        GeometryDiagnosticReport? report = null;
        try
        {
            report = GetReport();
        }
        catch (Exception error) when (error is IfcException or JsonException or OutOfMemoryException)
        {
            message = message + "; report unavailable: " + error.Message;
        }

        // Status 7 becomes an OperationCanceledException tied to this token, with the report
        // stored under Data["GeometryReport"]; every other status becomes IfcGeometryException.
        if (status == 7)
        {
            throw new OperationCanceledException(message, cancellationToken) { Data = { ["GeometryReport"] = report } };
        }
        throw new IfcGeometryException(message, status, report);
    }

    public GeometryDiagnosticReport GetReport()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            using var lease = new HandleLease(handle);
            nint report = 0;
            try
            {
                // The JSON uses snake_case names, which the naming policy maps onto the report's
                // properties. The report handle is closed in finally even if decoding or
                // deserialising fails.
                Native.Check(Native.GeometryIteratorReport(handle.DangerousGetHandle(), out report));
                Native.Check(Native.GeometryReportJson(report, out nint data, out ulong length));
                string json = Native.Decode(new NativeSpan { Pointer = data, Length = length });
                var result = JsonSerializer.Deserialize<GeometryDiagnosticReport>(
                    json, new JsonSerializerOptions
                    { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });
                return result ?? throw new IfcException("Native geometry report is missing.");
            }
            finally { if (report != 0) Native.GeometryReportClose(report); }
        }
    }

    public GeometryBatchMemoryStats GetMemoryStats()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            using var lease = new HandleLease(handle);
            // Copy validates the header before the counters are exposed.
            Native.Check(Native.GeometryIteratorMemory(handle.DangerousGetHandle(), out NativeBatchMemory memory));
            return memory.Copy();
        }
    }

    /// <summary>
    /// Each enumeration continues from the iterator's shared position, so a second loop gets only
    /// the remaining batches, or none after exhaustion.
    /// </summary>
    public IEnumerator<GeometrySnapshot> GetEnumerator()
    {
        while (true)
        {
            GeometrySnapshot? batch = Next();
            if (batch is null) break;
            yield return batch;
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
