/*
 * Wraps a native IFC model library behind a managed API: `IfcModel` opens a file or byte buffer,
 * answers entity, attribute, type and metadata queries, prepares geometry and returns validation
 * and georeferencing reports as JSON. Every public operation takes the model's `gate` lock, then a
 * `HandleLease` on the native handle, then checks the disposed flag, and only then makes the
 * native call. Each native status goes through `Native.Check` unless the code handles it itself.
 * Native descriptors (`NativeText`, `NativeEntity`, `NativeValue`) are checked for ABI version and
 * size before their spans are decoded or copied into managed objects. Entity references are
 * lightweight ID and model pairs that query the model again on every property access.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
namespace SlopIfc;
public enum IfcValueKind:byte{Omitted,Derived,Integer,Real,String,Enumeration,Reference,List,TypedWrapper,Binary}
public enum GeometryDiagnosticMode:int{Off,BestEffort,Strict}
/// <summary>
/// Produced by `NativeValue.Copy`, so `Text` and `Binary` hold managed data decoded or copied out
/// of native spans at the time of the call.
/// </summary>
public sealed record IfcValue(IfcValueKind Kind,ulong ChildCount,long Integer,double Real,string Text,ulong ReferenceId,byte[] Binary,ulong BitLength);
/// <summary>
/// A default-constructed value has a null owner, so every property throws instead of touching a
/// native handle. Each property re-enters the model under its lock, so reading `TypeName` and
/// `GlobalId` costs two separate native lookups.
/// </summary>
public readonly struct IfcEntityRef{private readonly IfcModel? owner;public ulong ExpressId{get;}internal IfcEntityRef(IfcModel owner,ulong id){this.owner=owner;ExpressId=id;}private IfcModel Owner=>owner??throw new InvalidOperationException("Uninitialized entity reference.");
public string TypeName=>Owner.EntityTypeName(ExpressId);public uint TypeId=>Owner.EntityTypeId(ExpressId);public string? GlobalId=>Owner.EntityGlobalId(ExpressId);public uint AttributeCount=>Owner.EntityAttributeCount(ExpressId);
public bool IsA(string typeName)=>Owner.IsA(ExpressId,typeName);public string GetAttributeName(ulong index)=>Owner.AttributeName(ExpressId,index);public IfcValue GetAttribute(params ulong[] path)=>Owner.Value(ExpressId,path);}
/// <summary>
/// Every row is validated and its type-name and GUID bytes are copied out eagerly, so later
/// `GetTypeName` and `GetGlobalId` calls decode managed arrays and no longer depend on native
/// memory. All arrays are indexed by row position, which matches the order of the requested IDs.
/// </summary>
public sealed class IfcMetadata{private readonly byte[][] typeNames,guids;public ulong[] ExpressIds{get;}public uint[] TypeIds{get;}public uint[] AttributeCounts{get;}internal IfcMetadata(NativeEntity[] rows){ExpressIds=new ulong[rows.Length];TypeIds=new uint[rows.Length];AttributeCounts=new uint[rows.Length];typeNames=new byte[rows.Length][];guids=new byte[rows.Length][];for(int i=0;i<rows.Length;i++){rows[i].Validate();ExpressIds[i]=rows[i].Id;TypeIds[i]=rows[i].TypeId;AttributeCounts[i]=rows[i].AttributeCount;typeNames[i]=Native.Copy<byte>(rows[i].TypeName);guids[i]=Native.Copy<byte>(rows[i].Guid);}}
/// <summary>
/// An empty GUID span is reported as null rather than as an empty string.
/// </summary>
public string GetTypeName(int index)=>Encoding.UTF8.GetString(typeNames[index]);public string? GetGlobalId(int index)=>guids[index].Length==0?null:Encoding.UTF8.GetString(guids[index]);}
public sealed partial class IfcModel:IDisposable{private readonly ModelHandle handle;private bool disposed;private SemanticContextHandle? semanticContext;private readonly object gate=new();private IfcModel(nint pointer){handle=new ModelHandle(pointer);}
/// <summary>
/// The path is passed as UTF-8 bytes with an explicit length, so no terminator is appended.
/// </summary>
public static unsafe IfcModel Open(string path){ArgumentException.ThrowIfNullOrEmpty(path);byte[] bytes=Encoding.UTF8.GetBytes(path);fixed(byte*p=bytes){Native.Check(Native.OpenPath(p,(ulong)bytes.Length,out nint pointer));return new(pointer);}}
/// <summary>
/// The span is pinned only for the duration of the native open call.
/// </summary>
public static unsafe IfcModel Open(ReadOnlySpan<byte> bytes){fixed(byte*p=&bytes.GetPinnableReference()){Native.Check(Native.OpenBytes(p,(ulong)bytes.Length,out nint pointer));return new(pointer);}}
/// <summary>
/// The semantic context is disposed before the model handle because it holds its own lease on that
/// handle. Releasing it first lets the model handle's reference count reach zero.
/// </summary>
public void Dispose(){lock(gate){disposed=true;semanticContext?.Dispose();semanticContext=null;handle.Dispose();}}
private void CheckOpen(){ObjectDisposedException.ThrowIf(disposed,this);}
/// <summary>
/// The lease stops the native handle from being released while the native call runs, even if
/// another thread disposes the model.
/// </summary>
public ulong Count{get{lock(gate){using var l=new HandleLease(handle);CheckOpen();Native.Check(Native.Count(handle,out ulong count));return count;}}}
public string Schema{get{lock(gate){using var l=new HandleLease(handle);CheckOpen();Native.Check(Native.Schema(handle,out NativeText text));return text.Decode();}}}
public IfcEntityRef EntityAt(ulong index){lock(gate){using var l=new HandleLease(handle);CheckOpen();Native.Check(Native.EntityAt(handle,index,out NativeEntity e));e.Validate();return new(this,e.Id);}}
/// <summary>
/// Status 2 from the native lookup is turned into a null result; every other non-zero status goes
/// through `Native.Check` and throws.
/// </summary>
public IfcEntityRef? Find(ulong expressId){lock(gate){using var l=new HandleLease(handle);CheckOpen();uint s=Native.Entity(handle,expressId,out var e);if(s==2)return null;Native.Check(s);e.Validate();return new(this,e.Id);}}
/// <summary>
/// The matching IDs are fetched once under the lock. The returned list is a fixed snapshot of those
/// IDs, and each element it yields queries the model separately when used.
/// </summary>
public IReadOnlyList<IfcEntityRef> QueryType(string typeName,bool includeSubtypes=true){lock(gate){using var l=new HandleLease(handle);CheckOpen();return new EntityList(this,QueryTypeIds(typeName,includeSubtypes));}}
/// <summary>
/// The output array has exactly one row per requested ID, and its length is passed as the capacity
/// so the native side can reject a size mismatch.
/// </summary>
public unsafe IfcMetadata ProjectMetadata(ReadOnlySpan<ulong> expressIds){lock(gate){using var l=new HandleLease(handle);CheckOpen();var rows=new NativeEntity[expressIds.Length];fixed(ulong*ids=&expressIds.GetPinnableReference())fixed(NativeEntity*r=rows)Native.Check(Native.Metadata(handle,ids,(ulong)expressIds.Length,r,(ulong)rows.Length));return new(rows);}}
/// <summary>
/// The registration is declared after the cancellation handle, so it is disposed first. No token
/// callback can then request cancellation on an already released native handle.
/// </summary>
public unsafe IfcPreparedGeometry PrepareGeometry(GeometryOptions? options=null,CancellationToken cancellationToken=default){lock(gate){using var l=new HandleLease(handle);CheckOpen();cancellationToken.ThrowIfCancellationRequested();options??=new();var selected=SelectGeometry(options,cancellationToken);Native.Check(Native.CancellationCreate(out nint cancellationPointer));using var cancellation=new CancellationHandle(cancellationPointer);using var registration=cancellationToken.Register(()=>Native.CancellationRequest(cancellation));
// This path runs when diagnostics or curve quality are requested. The 0/1 selection flag tells the
// native side whether a filter exists, so an empty selection (flag 1, length 0) differs from no
// selection (flag 0, null pointer). The status is inspected by hand here instead of through
// `Native.Check`.
if(options.Diagnostics!=GeometryDiagnosticMode.Off||options.CurveQuality is not null){nint h=0,reportHandle=0;try{ulong[]?arr=selected?.ToArray();uint status;fixed(ulong*p=arr){if(options.CurveQuality is CurveQualityOptions quality){var nativeQuality=quality.ToNative();status=Native.PrepareGeometryQuality(handle,options.Flags,(uint)options.Diagnostics,options.DiagnosticCapacity,selected is null?0u:1u,p,arr is null?0ul:(ulong)arr.Length,cancellation,in nativeQuality,out h,out reportHandle);}else{status=Native.PrepareGeometryReported(handle,options.Flags,(uint)options.Diagnostics,options.DiagnosticCapacity,selected is null?0u:1u,p,arr is null?0ul:(ulong)arr.Length,cancellation,out h,out reportHandle);}}
// The error message is read only for a non-zero status. Any report is serialized to JSON and
// deserialized with snake_case naming so its fields map onto `GeometryDiagnosticReport`. A
// serialization failure throws with its own status but keeps the preparation message.
string message=status==0?string.Empty:Marshal.PtrToStringUTF8(Native.LastError())??"Geometry preparation failed.";GeometryDiagnosticReport? report=null;if(reportHandle!=0){uint reportStatus=Native.GeometryReportJson(reportHandle,out nint ptr,out ulong length);if(reportStatus!=0)throw new IfcGeometryException(message+" Geometry report serialization failed.",reportStatus,null);string json=Native.Decode(new NativeSpan{Pointer=ptr,Length=length});report=JsonSerializer.Deserialize<GeometryDiagnosticReport>(json,new JsonSerializerOptions{PropertyNamingPolicy=JsonNamingPolicy.SnakeCaseLower});}
// Status 7 becomes an `OperationCanceledException` tied to the caller's token. Any report gathered
// so far is attached under `Data["GeometryReport"]`.
if(status==7){var exception=new OperationCanceledException(message,cancellationToken);exception.Data["GeometryReport"]=report;throw exception;}
// `h` is zeroed only after `IfcPreparedGeometry` owns the handle, so the finally block closes it
// just on failure. The report handle is always closed because its contents were already
// deserialized.
if(status!=0)throw new IfcGeometryException(message,status,report);var result=new IfcPreparedGeometry(h,report);h=0;return result;}finally{if(h!=0)Native.GeometryClose(h);if(reportHandle!=0)Native.GeometryReportClose(reportHandle);}}
// Without diagnostics or curve quality, a null selection prepares the whole model and any set goes
// through the selected-ID variant.
nint owned=0;if(selected is null)Native.Check(Native.PrepareGeometry(handle,options.Flags,cancellation,out owned));else{var arr=selected.ToArray();fixed(ulong*p=arr)Native.Check(Native.PrepareGeometrySelected(handle,options.Flags,p,(ulong)arr.Length,cancellation,out owned));}
return new IfcPreparedGeometry(owned,null);}}
public unsafe IfcGeometryBatches PrepareGeometryBatches(GeometryOptions? options=null,GeometryBatchOptions? batches=null,CancellationToken cancellationToken=default){lock(gate){using var l=new HandleLease(handle);CheckOpen();cancellationToken.ThrowIfCancellationRequested();options??=new();var selected=SelectGeometry(options,cancellationToken);
// Omitted batch options fall back to defaults, which are combined with the geometry options into
// one native descriptor.
ulong[]? selectedArray=selected is null?null:selected.ToArray();var nativeOptions=(batches??new()).ToNative(options);
nint iterator;fixed(ulong*p=selectedArray){if(options.CurveQuality is CurveQualityOptions quality){var nativeQuality=quality.ToNative();Native.Check(Native.GeometryIteratorCreateQuality(handle,options.Flags,selected is null?0u:1u,p,selectedArray is null?0ul:(ulong)selectedArray.Length,in nativeOptions,in nativeQuality,out iterator));}else{Native.Check(Native.GeometryIteratorCreate(handle,options.Flags,selected is null?0u:1u,p,selectedArray is null?0ul:(ulong)selectedArray.Length,in nativeOptions,out iterator));}}
// If wrapping the raw iterator throws, the iterator is closed directly so it is not leaked.
GeometryIteratorHandle iteratorHandle;try{iteratorHandle=new GeometryIteratorHandle(iterator,handle,gate);}catch{Native.GeometryIteratorClose(iterator);throw;}
// The batches object receives the same gate and token. If its constructor throws, the already
// wrapped iterator is disposed.
try{return new IfcGeometryBatches(iteratorHandle,gate,cancellationToken);}catch{iteratorHandle.Dispose();throw;}}}
/// <summary>
/// Diagnostics must be a defined enum value, and `Off` demands a zero capacity. Explicit IDs and
/// type matches are combined by intersection. For example, IDs {5, 9} and types matching {9, 12}
/// select {9}. With neither given, null means no filter.
/// </summary>
private HashSet<ulong>? SelectGeometry(GeometryOptions options,CancellationToken cancellationToken){if(!Enum.IsDefined(options.Diagnostics)||options.Diagnostics==GeometryDiagnosticMode.Off&&options.DiagnosticCapacity!=0)throw new ArgumentException("Diagnostic capacity requires a valid enabled diagnostic mode.",nameof(options));HashSet<ulong>? selected=options.ExpressIds is null?null:new(options.ExpressIds);if(options.EntityTypes is not null){var typed=new HashSet<ulong>();foreach(string typeName in options.EntityTypes){cancellationToken.ThrowIfCancellationRequested();typed.UnionWith(QueryTypeIds(typeName,options.IncludeSubtypes));}if(selected is null)selected=typed;else selected.IntersectWith(typed);}return selected;}
/// <summary>
/// A null `workBudget` is sent as 0 with a flag of 0, so 0 is not mistaken for a real budget. The
/// root element is cloned because the `JsonDocument` is disposed before return. The native report
/// is closed even if JSON conversion fails.
/// </summary>
public JsonElement Validate(uint maxDiagnostics=1000,ulong? workBudget=null,CancellationToken cancellationToken=default){lock(gate){using var l=new HandleLease(handle);CheckOpen();Native.Check(Native.CancellationCreate(out nint cancellationPointer));using var cancellation=new CancellationHandle(cancellationPointer);using var registration=cancellationToken.Register(()=>Native.CancellationRequest(cancellation));Native.Check(Native.Validate(handle,maxDiagnostics,workBudget.GetValueOrDefault(),workBudget.HasValue?1u:0u,cancellation,out nint report));try{Native.Check(Native.ValidationJson(report,out NativeText json));using var document=JsonDocument.Parse(json.Decode());return document.RootElement.Clone();}finally{Native.ValidationClose(report);}}}
/// <summary>
/// As with `Validate`, the JSON is cloned out of a disposed document and the native report is
/// always closed.
/// </summary>
public JsonElement GetGeoreferencing(){lock(gate){using var l=new HandleLease(handle);CheckOpen();Native.Check(Native.Georeferencing(handle,out nint report));try{Native.Check(Native.GeoreferencingJson(report,out NativeText json));using var document=JsonDocument.Parse(json.Decode());return document.RootElement.Clone();}finally{Native.GeoreferencingClose(report);}}}
/// <summary>
/// Takes no lock or lease itself, so callers must already hold both.
/// </summary>
private NativeEntity Entity(ulong id){CheckOpen();Native.Check(Native.Entity(handle,id,out var entity));entity.Validate();return entity;}
/// <summary>
/// The type name is decoded while the lease is still held, because it is read from native memory.
/// </summary>
internal string EntityTypeName(ulong id){lock(gate){using var l=new HandleLease(handle);return Native.Decode(Entity(id).TypeName);}}
internal uint EntityTypeId(ulong id){lock(gate)return Entity(id).TypeId;}
internal uint EntityAttributeCount(ulong id){lock(gate)return Entity(id).AttributeCount;}
internal string? EntityGlobalId(ulong id){lock(gate){using var l=new HandleLease(handle);var entity=Entity(id);return entity.Guid.Length==0?null:Native.Decode(entity.Guid);}}
internal string AttributeName(ulong id,ulong index){lock(gate){using var l=new HandleLease(handle);CheckOpen();Native.Check(Native.AttributeName(handle,id,index,out var text));return text.Decode();}}
/// <summary>
/// `IsA` passes the type name as UTF-8 with an explicit length, and any non-zero native result
/// counts as true.
/// </summary>
internal unsafe bool IsA(ulong id,string typeName){lock(gate){using var l=new HandleLease(handle);CheckOpen();byte[] name=Encoding.UTF8.GetBytes(typeName);fixed(byte*n=name){Native.Check(Native.IsA(handle,id,n,(ulong)name.Length,out uint result));return result!=0;}}}
/// <summary>
/// The attribute path is pinned for the call, and the resulting value is copied out while the lease
/// is held.
/// </summary>
internal unsafe IfcValue Value(ulong id,ulong[] path){lock(gate){using var l=new HandleLease(handle);CheckOpen();fixed(ulong*p=path){Native.Check(Native.Value(handle,id,p,(ulong)path.Length,out NativeValue value));return value.Copy();}}}
/// <summary>
/// Callers must already hold the lock and a lease. The first call asks for the required count, the
/// second fills an array of that size; the model does not change in between.
/// </summary>
private unsafe ulong[] QueryTypeIds(string typeName,bool includeSubtypes){CheckOpen();byte[] name=Encoding.UTF8.GetBytes(typeName);fixed(byte*n=name){Native.Check(Native.QueryType(handle,n,(ulong)name.Length,includeSubtypes?1u:0u,null,0,out ulong required));var ids=new ulong[required];fixed(ulong*p=ids)Native.Check(Native.QueryType(handle,n,(ulong)name.Length,includeSubtypes?1u:0u,p,(ulong)ids.Length,out required));return ids;}}
/// <summary>
/// Holds the ID snapshot and creates each entity reference on demand rather than storing them.
/// </summary>
private sealed class EntityList(IfcModel owner,ulong[] ids):IReadOnlyList<IfcEntityRef>{public int Count=>ids.Length;public IfcEntityRef this[int index]=>new(owner,ids[index]);public IEnumerator<IfcEntityRef> GetEnumerator(){foreach(ulong id in ids)yield return new(owner,id);}System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()=>GetEnumerator();}}
public class IfcException:Exception{public uint? NativeStatus{get;}public IfcException(string message,uint? nativeStatus=null):base(message)=>NativeStatus=nativeStatus;}
internal sealed class ModelHandle:SafeHandleZeroOrMinusOneIsInvalid{internal ModelHandle(nint value):base(true)=>SetHandle(value);protected override bool ReleaseHandle(){Native.Close(handle);return true;}}
internal sealed class GeometryHandle:SafeHandleZeroOrMinusOneIsInvalid{internal GeometryHandle(nint value):base(true)=>SetHandle(value);protected override bool ReleaseHandle(){Native.GeometryClose(handle);return true;}}
/// <summary>
/// `DangerousAddRef` raises the SafeHandle's reference count, so the native handle cannot be
/// released until `Dispose` calls `DangerousRelease`. It therefore must be used with `using`.
/// </summary>
internal readonly struct HandleLease:IDisposable{private readonly SafeHandle handle;internal HandleLease(SafeHandle handle){bool added=false;handle.DangerousAddRef(ref added);this.handle=handle;}public void Dispose()=>handle.DangerousRelease();}
/// <summary>
/// The expected descriptor size of 32 matches this layout: two 4-byte fields, an 8-byte reserved
/// field and a 16-byte span.
/// </summary>
internal struct NativeText{public uint AbiVersion,DescriptorSize;public ulong Reserved;public NativeSpan Text;public string Decode(){Native.ValidateDescriptor(AbiVersion,DescriptorSize,Reserved,32);return Native.Decode(Text);}}
/// <summary>
/// The expected size of 64 bytes matches this layout: 4+4+8+8+4+4 bytes of scalars plus two 16-byte
/// spans.
/// </summary>
internal struct NativeEntity{public uint AbiVersion,DescriptorSize;public ulong Reserved,Id;public uint TypeId,AttributeCount;public NativeSpan TypeName,Guid;public void Validate()=>Native.ValidateDescriptor(AbiVersion,DescriptorSize,Reserved,64);}
internal struct NativeValue{public uint AbiVersion,DescriptorSize;public ulong Reserved,KindAndReserved,ChildCount;public long Integer;public double Real;public NativeSpan Text;public ulong ReferenceId;public NativeSpan Binary;public ulong BitLength;
 /// <summary>
 /// The kind sits in the low byte, and the upper bytes must be zero. Any value above 9 is rejected.
 /// For example, 0x104 fails because a reserved bit is set, even though its low byte (4) is a valid
 /// kind.
 /// </summary>
 public IfcValue Copy(){Native.ValidateDescriptor(AbiVersion,DescriptorSize,Reserved,96);if(KindAndReserved>9UL)throw new IfcException("Invalid value kind or reserved bytes.");return new((IfcValueKind)(byte)KindAndReserved,ChildCount,Integer,Real,Native.Decode(Text),ReferenceId,Native.Copy<byte>(Binary),BitLength);}}
internal struct NativeBatchOptions{public uint AbiVersion,DescriptorSize,Mode,Reserved;public ulong TargetBytes,OutputLimitBytes,ScratchLimitBytes,ContextLimitBytes,CacheLimitBytes,DiagnosticCapacity;}
internal struct NativeCurveQuality{public uint AbiVersion,DescriptorSize;public double ChordErrorMetres,MaxAngleRadians;public uint MaxSegments,Reserved;}
internal sealed class CancellationHandle:SafeHandleZeroOrMinusOneIsInvalid{internal CancellationHandle(nint value):base(true)=>SetHandle(value);protected override bool ReleaseHandle(){Native.CancellationClose(handle);return true;}}
/// <summary>
/// The context takes a lease on the model's file handle when it is created and gives it up only
/// after the native context is closed. The file handle therefore outlives every context built on
/// it.
/// </summary>
internal sealed class SemanticContextHandle:SafeHandleZeroOrMinusOneIsInvalid{private readonly HandleLease fileLease;internal SemanticContextHandle(nint value,ModelHandle file):base(true){fileLease=new HandleLease(file);SetHandle(value);}protected override bool ReleaseHandle(){Native.SemanticContextClose(handle);fileLease.Dispose();return true;}}
internal struct NativeSpan{public nint Pointer;public ulong Length;}
internal struct RenderDescriptor{public uint AbiVersion,DescriptorSize,FeatureFlags,VertexStride,GeometryCount,InstanceCount,BatchCount,MaterialCount,EntityCount,Reserved;public NativeSpan GeometryVertexOffsets,GeometryVertexCounts,GeometryIndexOffsets,GeometryIndexCounts,GeometryBounds,GeometryRepresentationItemIds,InstanceGeometryIndices,InstanceMaterialIndices,InstanceEntityIndices,InstanceMatrices,InstanceFlags,BatchGeometryIndices,BatchMaterialIndices,BatchInstanceOffsets,BatchInstanceCounts,BatchFlags,MaterialRgba,MaterialNameData,MaterialNameOffsets,EntityExpressIds,EntityTypeIds,ModelOrigin,WorldFromModel,ModelBounds,VertexChunks,IndexChunks,GeometryVertexChunkIndices,GeometryIndexChunkIndices;}
