/*
 * Locates, loads and checks the platform's native SlopIfc library the first time a P/Invoke in
 * this assembly is resolved, then declares the native entry points the managed wrappers call. A
 * resolver registered in the static constructor routes the library name to a handle that is loaded
 * once through a Lazy. The handle is kept only when its exported ABI version is 1. Helpers read
 * versioned descriptor structs and pointer-plus-length spans out of native memory. Check turns
 * non-zero native status codes into exceptions, using the library's last error text as the
 * message.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
namespace SlopIfc;

internal static partial class Native
{
    /// <summary>
    /// Only imports using this exact name are redirected by Resolve; any other library name goes
    /// through normal runtime probing.
    /// </summary>
    internal const string Library = "slopifc_native";
    /// <summary>
    /// With Lazy's default thread-safe mode, concurrent first calls run LoadLibrary once and share
    /// the handle; a thrown exception is cached and rethrown on later accesses.
    /// </summary>
    private static readonly Lazy<nint> Loaded = new(LoadLibrary);

    /// <summary>
    /// Cdecl calling convention for the version export, which is called through a function pointer
    /// rather than through LibraryImport.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint VersionFunction();

    /// <summary>
    /// The static constructor runs before any static member of Native is used, so the resolver is
    /// in place before the first native call below is bound.
    /// </summary>
    static Native()
    {
        NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, Resolve);
    }

    private static nint Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Returning 0 tells the runtime this resolver has no handle, so it falls back to its
        // default search.
        return name == Library ? Loaded.Value : 0;
    }

    private static nint LoadLibrary()
    {
        // Checked before any platform test, so a 32-bit process fails here on every OS.
        if (nint.Size != 8)
        {
            throw new PlatformNotSupportedException("SlopIfc requires a 64-bit process.");
        }

        string rid;
        string fileName;
        // Maps OS and architecture to a runtime identifier and file name; for example, Linux on
        // Arm64 gives rid linux-arm64 and libslopifc_native.so.
        if (OperatingSystem.IsWindows() && RuntimeInformation.ProcessArchitecture == Architecture.X64)
        {
            rid = "win-x64";
            fileName = "slopifc_native.dll";
        }
        else if (OperatingSystem.IsMacOS() &&
            (RuntimeInformation.ProcessArchitecture == Architecture.X64
                || RuntimeInformation.ProcessArchitecture == Architecture.Arm64))
        {
            rid = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "osx-arm64" : "osx-x64";
            fileName = "libslopifc_native.dylib";
        }
        else if (OperatingSystem.IsLinux() &&
            (RuntimeInformation.ProcessArchitecture == Architecture.X64
                || RuntimeInformation.ProcessArchitecture == Architecture.Arm64))
        {
            rid = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "linux-arm64" : "linux-x64";
            fileName = "libslopifc_native.so";
        }
        else
        {
            throw new PlatformNotSupportedException(
                "SlopIfc supports Windows x64, macOS arm64/x64, and glibc Linux arm64/x64.");
        }

        // Assembly.Location can be empty, for example in single-file apps; the Where drops empty
        // roots and Distinct avoids probing one directory twice.
        var assemblyDirectory = Path.GetDirectoryName(typeof(Native).Assembly.Location);
        foreach (var root in new[] { assemblyDirectory, AppContext.BaseDirectory }
            .Where(path => !string.IsNullOrEmpty(path))
            .Distinct())
        {
            // Each root is probed for the flat file first, then for the runtimes/<rid>/native
            // layout used by NuGet packages.
            foreach (var path in new[]
            {
                Path.Combine(root!, fileName),
                Path.Combine(root!, "runtimes", rid, "native", fileName)
            })
            {
                if (!File.Exists(path))
                {
                    continue;
                }

                // A load failure here is not caught inside the loop, so the first existing
                // candidate that fails to load ends the search.
                var handle = NativeLibrary.Load(path);
                try
                {
                    // A library without this export is rejected even if it loaded, and the catch
                    // below frees it.
                    if (!NativeLibrary.TryGetExport(handle, "slopifc_native_abi_version", out var export))
                    {
                        throw new IfcException("Native library does not provide the SlopIfc public ABI.", null);
                    }

                    // The version call goes through a delegate because the resolver is still
                    // running, so the LibraryImport declarations cannot be used yet.
                    ValidateVersion(Marshal.GetDelegateForFunctionPointer<VersionFunction>(export)());
                    return handle;
                }
                catch
                {
                    // Any failure after the load frees the handle before rethrowing, so a rejected
                    // library does not stay mapped; no later candidate is tried.
                    NativeLibrary.Free(handle);
                    throw;
                }
            }
        }

        // Reached only when none of the candidate paths exists on disk.
        throw new DllNotFoundException($"SlopIfc native asset {rid}/{fileName} is missing from the application or assembly directory.");
    }

    /// <summary>
    /// Accepts exactly version 1; any other value, older or newer, throws.
    /// </summary>
    internal static void ValidateVersion(uint version)
    {
        if (version != 1)
        {
            throw new IfcException($"SlopIfc native ABI mismatch: managed binding requires 1, loaded {version}.", null);
        }
    }

    /// <summary>
    /// Takes the id selection as a raw pointer and count; callers must keep that memory fixed for
    /// the call. The iterator comes back as an untyped nint.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "slopifc_native_geometry_iterator_create")]
    internal static unsafe partial uint GeometryIteratorCreate(
        ModelHandle model,
        uint flags,
        uint selected,
        ulong* ids,
        ulong count,
        in NativeBatchOptions options,
        out nint iterator);

    /// <summary>
    /// Same as GeometryIteratorCreate, but also passes a curve quality struct by readonly
    /// reference.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "slopifc_native_geometry_iterator_create_quality")]
    internal static unsafe partial uint GeometryIteratorCreateQuality(
        ModelHandle model,
        uint flags,
        uint selected,
        ulong* ids,
        ulong count,
        in NativeBatchOptions options,
        in NativeCurveQuality quality,
        out nint iterator);

    [LibraryImport(Library, EntryPoint = "slopifc_native_geometry_iterator_next")]
    internal static unsafe partial uint GeometryIteratorNext(nint iterator, out nint batch);

    [LibraryImport(Library, EntryPoint = "slopifc_native_geometry_iterator_memory")]
    internal static unsafe partial uint GeometryIteratorMemory(nint iterator, out NativeBatchMemory memory);

    [LibraryImport(Library, EntryPoint = "slopifc_native_geometry_iterator_report")]
    internal static unsafe partial uint GeometryIteratorReport(nint iterator, out nint report);

    [LibraryImport(Library, EntryPoint = "slopifc_native_geometry_iterator_cancel")]
    internal static partial void GeometryIteratorCancel(nint iterator);

    [LibraryImport(Library, EntryPoint = "slopifc_native_geometry_iterator_close")]
    internal static partial void GeometryIteratorClose(nint iterator);

    [LibraryImport(Library, EntryPoint = "slopifc_native_geometry_batch_descriptor")]
    internal static partial nint GeometryBatchDescriptor(nint batch);

    [LibraryImport(Library, EntryPoint = "slopifc_native_geometry_batch_close")]
    internal static partial void GeometryBatchClose(nint batch);

    /// <summary>
    /// The descriptor's first two 32-bit fields are read as version and size; reserved is passed as
    /// 0, so it is not checked here. For a 24-byte T, a header of version 1 and size 24 passes,
    /// while size 32 throws.
    /// </summary>
    internal static T ReadDescriptor<T>(nint pointer) where T : unmanaged
    {
        if (pointer == 0)
        {
            throw new IfcException("Native descriptor is missing.", null);
        }

        ValidateDescriptor(
            (uint)Marshal.ReadInt32(pointer),
            (uint)Marshal.ReadInt32(pointer + 4),
            0,
            (uint)Marshal.SizeOf<T>());
        // PtrToStructure copies the struct, so the result does not depend on the native memory
        // afterward.
        return Marshal.PtrToStructure<T>(pointer);
    }

    /// <summary>
    /// A zero length yields an empty span even when the pointer is null. A non-zero length needs a
    /// non-null pointer and must fit in int. The span points into native memory and is only valid
    /// while its native owner is open.
    /// </summary>
    private static unsafe ReadOnlySpan<T> ReadSpan<T>(NativeSpan span) where T : unmanaged
    {
        if (span.Length == 0)
        {
            return default;
        }
        if (span.Pointer == 0 || span.Length > int.MaxValue)
        {
            throw new IfcException("Invalid native array span.", null);
        }
        // The checked cast cannot overflow after the test above; it guards the int conversion that
        // ReadOnlySpan requires.
        return new ReadOnlySpan<T>((void*)span.Pointer, checked((int)span.Length));
    }

    /// <summary>
    /// ToArray copies into managed memory, so the result outlives the native object that owns the
    /// span.
    /// </summary>
    internal static T[] Copy<T>(NativeSpan span) where T : unmanaged
    {
        return ReadSpan<T>(span).ToArray();
    }

    /// <summary>
    /// Decoded as UTF-8 with an explicit length, so no terminator is needed; an empty span gives an
    /// empty string.
    /// </summary>
    internal static string Decode(NativeSpan span)
    {
        return System.Text.Encoding.UTF8.GetString(ReadSpan<byte>(span));
    }

    /// <summary>
    /// All three conditions must hold; a version other than 1, a size other than the managed struct
    /// size, or a non-zero reserved field throws.
    /// </summary>
    internal static void ValidateDescriptor(uint version, uint size, ulong reserved, uint expected)
    {
        if (version != 1 || size != expected || reserved != 0)
        {
            throw new IfcException("Incompatible native descriptor.", null);
        }
    }

    [LibraryImport(Library, EntryPoint = "slopifc_native_close")]
    internal static partial void Close(nint handle);

    [LibraryImport(Library, EntryPoint = "slopifc_native_last_error")]
    internal static partial nint LastError();

    /// <summary>
    /// Status 0 is success and returns without touching the native error state.
    /// </summary>
    internal static void Check(uint status)
    {
        if (status == 0)
        {
            return;
        }
        // A null error pointer makes PtrToStringUTF8 return null, which falls back to the generic
        // message.
        var error = Marshal.PtrToStringUTF8(LastError()) ?? "Native operation failed.";
        // Status 7 is mapped to OperationCanceledException so callers can handle cancellation
        // apart from other native errors, which carry their status in IfcException.
        if (status == 7)
        {
            throw new OperationCanceledException(error);
        }
        throw new IfcException(error, status);
    }

    [LibraryImport(Library, EntryPoint = "slopifc_geometry_descriptor")]
    internal static partial nint GeometryDescriptor(GeometryHandle geometry);

    [LibraryImport(Library, EntryPoint = "slopifc_geometry_close")]
    internal static partial void GeometryClose(nint geometry);

    /// <summary>
    /// Returns both a geometry handle and a report handle; the report is released with
    /// GeometryReportClose.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "slopifc_native_geometry_prepare_reported")]
    internal static unsafe partial uint PrepareGeometryReported(
        ModelHandle file,
        uint flags,
        uint mode,
        ulong capacity,
        uint selected,
        ulong* ids,
        ulong count,
        CancellationHandle token,
        out nint geometry,
        out nint report);

    [LibraryImport(Library, EntryPoint = "slopifc_native_geometry_prepare_quality")]
    internal static unsafe partial uint PrepareGeometryQuality(
        ModelHandle file,
        uint flags,
        uint mode,
        ulong capacity,
        uint selected,
        ulong* ids,
        ulong count,
        CancellationHandle token,
        in NativeCurveQuality quality,
        out nint geometry,
        out nint report);

    [LibraryImport(Library, EntryPoint = "slopifc_native_geometry_report_close")]
    internal static partial void GeometryReportClose(nint report);

    /// <summary>
    /// Returns the JSON as a separate pointer and length instead of a NativeText.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "slopifc_native_geometry_report_json")]
    internal static unsafe partial uint GeometryReportJson(nint report, out nint bytes, out ulong length);

    /// <summary>
    /// The path is passed as a byte pointer with an explicit length, not as a terminated string.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "slopifc_native_open_path")]
    internal static unsafe partial uint OpenPath(byte* path, ulong length, out nint model);

    [LibraryImport(Library, EntryPoint = "slopifc_native_open_bytes")]
    internal static unsafe partial uint OpenBytes(byte* bytes, ulong length, out nint model);

    [LibraryImport(Library, EntryPoint = "slopifc_native_count")]
    internal static unsafe partial uint Count(ModelHandle model, out ulong count);

    [LibraryImport(Library, EntryPoint = "slopifc_native_schema")]
    internal static unsafe partial uint Schema(ModelHandle model, out NativeText text);

    [LibraryImport(Library, EntryPoint = "slopifc_native_entity_at")]
    internal static unsafe partial uint EntityAt(ModelHandle model, ulong index, out NativeEntity entity);

    [LibraryImport(Library, EntryPoint = "slopifc_native_entity")]
    internal static unsafe partial uint Entity(ModelHandle model, ulong id, out NativeEntity entity);

    /// <summary>
    /// The GUID is passed the same way, as a byte pointer plus length, and resolves to an entity
    /// id.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "slopifc_native_by_guid")]
    internal static unsafe partial uint ByGuid(ModelHandle model, byte* guid, ulong length, out ulong id);

    [LibraryImport(Library, EntryPoint = "slopifc_native_is_a")]
    internal static unsafe partial uint IsA(
        ModelHandle model, ulong id, byte* name, ulong length, out uint result);

    [LibraryImport(Library, EntryPoint = "slopifc_native_attribute_name")]
    internal static unsafe partial uint AttributeName(
        ModelHandle model, ulong id, ulong index, out NativeText text);

    [LibraryImport(Library, EntryPoint = "slopifc_native_value")]
    internal static unsafe partial uint Value(
        ModelHandle model, ulong id, ulong* path, ulong length, out NativeValue value);

    /// <summary>
    /// Fills at most capacity ids into the caller's buffer and reports in required how many the
    /// query produced, so a caller can size the buffer from that count.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "slopifc_native_query_type")]
    internal static unsafe partial uint QueryType(
        ModelHandle model, byte* name, ulong length, uint subtypes, ulong* ids, ulong capacity, out ulong required);

    /// <summary>
    /// Writes NativeEntity records into the caller's output buffer, which has capacity slots, for
    /// the count ids given.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "slopifc_native_metadata")]
    internal static unsafe partial uint Metadata(
        ModelHandle model, ulong* ids, ulong count, NativeEntity* output, ulong capacity);

    [LibraryImport(Library, EntryPoint = "slopifc_native_geometry_memory")]
    internal static unsafe partial uint GeometryMemory(
        GeometryHandle geometry, out ulong dataBytes, out ulong allocatedBytes);

    /// <summary>
    /// Creates a native cancellation token; CancellationRequest signals it and CancellationClose
    /// releases the raw handle.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "slopifc_native_cancellation_create")]
    internal static unsafe partial uint CancellationCreate(out nint token);

    [LibraryImport(Library, EntryPoint = "slopifc_native_cancellation_request")]
    internal static partial void CancellationRequest(CancellationHandle token);

    [LibraryImport(Library, EntryPoint = "slopifc_native_cancellation_close")]
    internal static partial void CancellationClose(nint token);

    [LibraryImport(Library, EntryPoint = "slopifc_native_geometry_prepare")]
    internal static unsafe partial uint PrepareGeometry(
        ModelHandle model, uint flags, CancellationHandle token, out nint geometry);

    [LibraryImport(Library, EntryPoint = "slopifc_native_geometry_prepare_selected")]
    internal static unsafe partial uint PrepareGeometrySelected(
        ModelHandle model,
        uint flags,
        ulong* ids,
        ulong count,
        CancellationHandle token,
        out nint geometry);

    /// <summary>
    /// hasWorkBudget is passed as a uint flag alongside workBudget instead of as a nullable value.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "slopifc_native_validate")]
    internal static unsafe partial uint Validate(
        ModelHandle model,
        uint maxDiagnostics,
        ulong workBudget,
        uint hasWorkBudget,
        CancellationHandle token,
        out nint report);

    [LibraryImport(Library, EntryPoint = "slopifc_native_validation_close")]
    internal static partial void ValidationClose(nint report);

    [LibraryImport(Library, EntryPoint = "slopifc_native_validation_json")]
    internal static unsafe partial uint ValidationJson(nint report, out NativeText text);

    [LibraryImport(Library, EntryPoint = "slopifc_native_georeferencing")]
    internal static unsafe partial uint Georeferencing(ModelHandle model, out nint report);

    [LibraryImport(Library, EntryPoint = "slopifc_native_georeferencing_close")]
    internal static partial void GeoreferencingClose(nint report);

    [LibraryImport(Library, EntryPoint = "slopifc_native_georeferencing_json")]
    internal static unsafe partial uint GeoreferencingJson(nint report, out NativeText text);

    /// <summary>
    /// The semantic context is created from a model and queried through SemanticQuery; its raw
    /// handle is released with SemanticContextClose.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "slopifc_semantic_context_create")]
    internal static unsafe partial uint SemanticContextCreate(ModelHandle model, out nint context);

    [LibraryImport(Library, EntryPoint = "slopifc_semantic_context_close")]
    internal static partial void SemanticContextClose(nint context);

    [LibraryImport(Library, EntryPoint = "slopifc_semantic_query")]
    internal static unsafe partial uint SemanticQuery(
        SemanticContextHandle context,
        ulong* ids,
        ulong count,
        uint includeType,
        out nint result);

    /// <summary>
    /// Like GeometryReportJson, returns the JSON as a pointer and a separate length.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "slopifc_semantic_json")]
    internal static unsafe partial uint SemanticJson(nint result, out nint pointer, out ulong length);

    [LibraryImport(Library, EntryPoint = "slopifc_semantic_result_close")]
    internal static partial void SemanticResultClose(nint result);
}
