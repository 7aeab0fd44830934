/*
 * Static helpers for string, string-view, iterator, allocator and directory-enumeration objects,
 * all reached through raw pointers. Most helpers either return their argument unchanged, or fill
 * caller-supplied storage passed as _ptr_result by delegating to sibling routines and then return
 * that same pointer. Byte copies go through the C runtime memcpy and memmove bindings declared
 * first. Character-traits helpers give integer and end-of-file rules for 8-bit and 16-bit
 * characters. Several helpers read an object's first 8 bytes as a pointer or address, so they
 * depend on that field sitting at offset zero.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
  /// <summary>
  /// Unmanaged entry that takes an object pointer and a byte size; DeleteFindFileHandle calls it
  /// with a size of 8 after running hfn on the same object.
  /// </summary>
  [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
internal static extern unsafe void delete(void* @p0, ulong @p1);

  /// <summary>
  /// Bound to the C runtime memcpy with the cdecl convention; the size is in bytes, and the source
  /// and destination must not overlap.
  /// </summary>
  [DllImport("msvcrt.dll", EntryPoint="memcpy", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
internal static extern unsafe void* memcpy(void* @p0, void* @p1, ulong @p2);

  /// <summary>
  /// FindWideChar passes its char range and search value here and casts the returned pointer back
  /// to char*.
  /// </summary>
  [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
internal static extern unsafe void* __std_find_trivial_2(void* @p0, void* @p1, ushort @p2);

  /// <summary>
  /// Bound to the C runtime memmove, which allows the source and destination to overlap, so
  /// MoveWideChars can shift characters within one buffer.
  /// </summary>
  [DllImport("msvcrt.dll", EntryPoint="memmove", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
  [MethodImpl(MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
internal static extern unsafe void* memmove(void* @p0, void* @p1, ulong @p2);

/// <summary>
/// Views both iterators as std.lg and hands them to jeu, the same check that
/// VerifyWideConstIteratorRange performs.
/// </summary>
internal static unsafe void VerifyWideIteratorRange(std.lf* @_First, std.lf* @_Last)
{
jeu((std.lg*)@_First, (std.lg*)@_Last);
}

/// <summary>
/// Delegates to VerifyWideSpanRangeCore, which compares the raw pointers held by the two span
/// iterators.
/// </summary>
internal static unsafe void VerifyWideSpanRange(std.fn* @_First, std.fn* @_Last)
{
VerifyWideSpanRangeCore(@_First, @_Last);
}

/// <summary>
/// Compares the pointer stored at the start of each span iterator, read through
/// WideSpanIteratorData; they differ exactly when those two 64-bit values differ.
/// </summary>
[return: MarshalAs(UnmanagedType.U1)]
internal static unsafe bool WideSpanIteratorsDiffer(std.fn* @_Left, std.fn* @_Right)
{
return ((*((long*)WideSpanIteratorData(@_Left))) != (*((long*)WideSpanIteratorData(@_Right))));
}

internal static unsafe void VerifyWideConstIteratorRange(std.lg* @_First, std.lg* @_Last)
{
jeu(@_First, @_Last);
}

/// <summary>
/// Reads the 64-bit pointer held at _UIt, then passes it to jet with the iterator viewed as std.lg.
/// </summary>
internal static unsafe void SeekWideIterator(std.lf* @_It, char** @_UIt)
{
jet((std.lg*)@_It, (*((long*)ForwardWidePointerUnwrapped(@_UIt))));
}

/// <summary>
/// Takes the length from iac and the data pointer from hex, then builds the result view from that
/// pair via hgk; the source is only read.
/// </summary>
internal static unsafe std.cz* CopyWideView(std.cz* @_ptr_result, std.cz* @_Source)
{

  var @_Size = iac(@_Source);
var @_Ptr = hex(@_Source);
  hgk(@_ptr_result, @_Ptr, @_Size);
  return @_ptr_result;
}

/// <summary>
/// The one-argument tag selects this overload; _Val1 is only forwarded, and gzr then initialises
/// the std.dj part at the start of _ptr_result.
/// </summary>
internal static unsafe std.df* ConstructWideStringStorage(std.df* @_ptr_result, std._One_then_variadic_args_t @_Tag, std.dm* @_Val1)
{
ForwardDmValue(@_Val1);
gzr((std.dj*)@_ptr_result);
  return @_ptr_result;
}

/// <summary>
/// Forwarders like this one return their argument unchanged, so a reference passes through without
/// a copy.
/// </summary>
internal static unsafe char** ForwardWidePointerRef(char** @_Arg)
{
return @_Arg;
}

internal static unsafe ulong* ForwardSizeRef(ulong* @_Arg)
{
return @_Arg;
}

internal static unsafe void VerifyPathIteratorRange(std.filesystem.lp* @_First, std.filesystem.lp* @_Last)
{
jej(@_First, @_Last);
}

/// <summary>
/// Narrow counterpart of CopyWideView: the length comes from hzp, the data from
/// NarrowStringDataConst, and hep fills the result view.
/// </summary>
internal static unsafe std.dc* MakeNarrowView(std.dc* @_ptr_result, std.ct* @_Source)
{

  var @_Size = hzp(@_Source);
var @_Ptr = NarrowStringDataConst(@_Source);
  hep(@_ptr_result, @_Ptr, @_Size);
  return @_ptr_result;
}

internal static unsafe std.ct* ForwardNarrowString(std.ct* @_Arg)
{
return @_Arg;
}

internal static unsafe void SeekNarrowIterator(std.le* @_It, sbyte** @_UIt)
{
// Dereferences _UIt to get the raw position and hands it to jfd with the iterator viewed as
// std.lm.
jfd((std.lm*)@_It, (*((long*)ForwardNarrowPointerUnwrapped(@_UIt))));
}

internal static unsafe std.oe* ForwardOe(std.oe* @_Arg)
{
return @_Arg;
}

internal static unsafe std.mq* CopyMq(std.mq* @_ptr_result, std.mq* @_Last_value)
{

  // Both objects are viewed as std.mr for the copy done by ifd; returning _ptr_result lets the
  // call be used as an expression.
  ifd((std.mr*)@_ptr_result, (std.mr*)@_Last_value);
  return @_ptr_result;
}

internal static unsafe std.mw* ForwardMw(std.mw* @_Arg)
{
return @_Arg;
}

internal static unsafe bool* ForwardBoolRef(bool* @_Arg)
{
return @_Arg;
}

internal static unsafe std.oi* ForwardInputStream(std.oi* @_Arg)
{
return @_Arg;
}

internal static unsafe sbyte** ForwardNarrowPointerRef(sbyte** @_Arg)
{
return @_Arg;
}

internal static unsafe std.mj* AddressOfMj(std.mj* @_Val)
{
return @_Val;
}

internal static unsafe std.ng* CopyNg(std.ng* @_ptr_result, std.ng* @_Last_value)
{

  ify((std.nj*)@_ptr_result, (std.nj*)@_Last_value);
  return @_ptr_result;
}

internal static unsafe std.cu* AddressOfWideString(std.cu* @_Val)
{
return @_Val;
}

/// <summary>
/// Writes nothing into _ptr_result and only returns it; the other ConstructAllocatorFrom and
/// Construct...Copy helpers follow the same shape.
/// </summary>
internal static unsafe std.dn* ConstructAllocatorFromRa(std.dn* @_ptr_result, std.ra* @_last)
{

  return @_ptr_result;
}

internal static unsafe AssetReferenceV26* UnfancyAssetReference(AssetReferenceV26* @_Ptr)
{
return @_Ptr;
}

internal static unsafe AssetReferenceV26* ForwardAssetReference(AssetReferenceV26* @_Arg)
{
return @_Arg;
}

internal static unsafe std.dn* ConstructAllocatorFromRc(std.dn* @_ptr_result, std.rc* @_item)
{

  return @_ptr_result;
}

internal static unsafe std._Container_proxy* ExchangeContainerProxy(std._Container_proxy** @_Val, void** @_New_val)
{

  // The old value is read before the slot is overwritten, so the previous pointer is returned. For
  // example, if the slot holds A and the new value is B, the slot ends up holding B and A is
  // returned.
  var @_Result = *((long*)@_Val);
  *((long*)@_Val) = *((long*)@_New_val);
  return (std._Container_proxy*)@_Result;
}

internal static unsafe std.rd* ConstructRd(std.rd* @_ptr_result, std._Zero_then_variadic_args_t @_Tag)
{
jbm((std.rc*)@_ptr_result);
jbk((std.uc*)@_ptr_result);
  return @_ptr_result;
}

internal static unsafe Issue* UnfancyIssue(Issue* @_Ptr)
{
return @_Ptr;
}

internal static unsafe Issue* ForwardIssue(Issue* @_Arg)
{
return @_Arg;
}

internal static unsafe std.dn* ConstructAllocatorFromRe(std.dn* @_ptr_result, std.re* @_item)
{

  return @_ptr_result;
}

internal static unsafe std.rf* ConstructRf(std.rf* @_ptr_result, std._Zero_then_variadic_args_t @_Tag)
{
jbq((std.re*)@_ptr_result);
jbo((std.ud*)@_ptr_result);
  return @_ptr_result;
}

internal static unsafe std.dn* ConstructAllocatorFromRh(std.dn* @_ptr_result, std.rh* @_item)
{

  return @_ptr_result;
}

internal static unsafe std.mo* ForwardMo(std.mo* @_Arg)
{
return @_Arg;
}

internal static unsafe std.cu* UnfancyWideString(std.cu* @_Ptr)
{
return @_Ptr;
}

internal static unsafe std.dn* ConstructAllocatorFromRi(std.dn* @_ptr_result, std.ri* @_Al)
{

  return @_ptr_result;
}

internal static unsafe std.mn* AddressOfMn(std.mn* @_Val)
{
return @_Val;
}

internal static unsafe void SwapAllocatorsRi(std.ri* @_Left, std.ri* @_Right)
{
// No exchange takes place; the right operand is only passed through ForwardRi.
ForwardRi(@_Right);
}

internal static unsafe std.ri* ForwardRi(std.ri* @_Arg)
{
return @_Arg;
}

internal static unsafe std.cu* ExchangeWideStringPointer(std.cu** @_Val, void** @_New_val)
{

  // Same read-then-write order as ExchangeContainerProxy, so the previous string pointer is the
  // result.
  var @_Result = *((long*)@_Val);
  *((long*)@_Val) = *((long*)@_New_val);
  return (std.cu*)@_Result;
}

internal static unsafe std.rj* ConstructRjWithPointers(std.rj* @_ptr_result, std._One_then_variadic_args_t @_Tag, std.ri* @_Val1, std.cu** @_Myfirst, std.cu** @_Mylast, std.cu** @_Myend)
{
ivo(@_Val1);
// The pointers are read in end, last, first order, each through ivp, and jcb receives them as
// first, last, end for the std.sk view of _ptr_result.
var @_End_value = (*((long*)ivp(@_Myend)));
var @_Last_value = (*((long*)ivp(@_Mylast)));
var @_First_value = (*((long*)ivp(@_Myfirst)));
jcb((std.sk*)@_ptr_result, @_First_value, @_Last_value, @_End_value);
  return @_ptr_result;
}

internal static unsafe std.rj* ConstructRj(std.rj* @_ptr_result, std._Zero_then_variadic_args_t @_Tag)
{
// Default path: isj sets up the allocator view, then jcb is called without pointer values.
isj((std.ri*)@_ptr_result);
jcb((std.sk*)@_ptr_result);
  return @_ptr_result;
}

internal static unsafe std.dn* ConstructAllocatorFromRk(std.dn* @_ptr_result, std.rk* @_Al)
{

  return @_ptr_result;
}

internal static unsafe std.rl* ConstructRlWithAllocator(std.rl* @_ptr_result, std._One_then_variadic_args_t @_Tag, std.rk* @_Val1)
{
// The allocator argument is handed to ivq before jce initialises the std.ug part of the result.
ivq(@_Val1);
jce((std.ug*)@_ptr_result);
  return @_ptr_result;
}

internal static unsafe std.rl* ConstructRl(std.rl* @_ptr_result, std._Zero_then_variadic_args_t @_Tag)
{
isk((std.rk*)@_ptr_result);
jce((std.ug*)@_ptr_result);
  return @_ptr_result;
}

internal static unsafe std.dn* ConstructAllocatorFromRm(std.dn* @_ptr_result, std.rm* @_item)
{

  return @_ptr_result;
}

internal static unsafe std.mh* ForwardMh(std.mh* @_Arg)
{
return @_Arg;
}

internal static unsafe std.dn* ConstructAllocatorFromRp(std.dn* @_ptr_result, std.rp* @_Al)
{

  return @_ptr_result;
}

internal static unsafe std.ct* UnfancyNarrowString(std.ct* @_Ptr)
{
return @_Ptr;
}

internal static unsafe std.dn* ConstructAllocatorFromOs(std.dn* @_ptr_result, std.os* @_Val1)
{

  return @_ptr_result;
}

internal static unsafe std.rq* ConstructRqWithAllocator(std.rq* @_ptr_result, std._One_then_variadic_args_t @_Tag, std.os* @_Val1)
{
// Same two-step shape as ConstructRlWithAllocator: iwi takes the allocator argument, then jcp
// initialises the std.uj part.
iwi(@_Val1);
jcp((std.uj*)@_ptr_result);
  return @_ptr_result;
}

internal static unsafe std.rq* ConstructRq(std.rq* @_ptr_result, std._Zero_then_variadic_args_t @_Tag)
{
hvr((std.os*)@_ptr_result);
jcp((std.uj*)@_ptr_result);
  return @_ptr_result;
}

internal static unsafe std.dn* ConstructAllocatorFromRs(std.dn* @_ptr_result, std.rs* @_item)
{

  return @_ptr_result;
}

internal static unsafe std.mj* AddressOfMjElement(std.mj* @_Val)
{
return @_Val;
}

internal static unsafe std.ml* AddressOfMl(std.ml* @_Val)
{
return @_Val;
}

internal static unsafe void VerifyNarrowIteratorRange(std.lm* @_First, std.lm* @_Last)
{
jeu(@_First, @_Last);
}

internal static unsafe sbyte* UnwrapNarrowIterator(std.lm* @_It)
{
return (jfe(@_It));
}

internal static unsafe std.lu* ForwardLu(std.lu* @_Arg)
{
return @_Arg;
}

internal static unsafe std.filesystem._Find_file_handle* UnfancyFindFileHandle(std.filesystem._Find_file_handle* @_Ptr)
{
return @_Ptr;
}

internal static unsafe void DestroyFindFileHandle(std.ru* @_Al, std.filesystem._Find_file_handle* @_Ptr)
{
// Passes flag 0, so DeleteFindFileHandle runs hfn on the handle but skips the delete call that
// releases its 8 bytes.
DeleteFindFileHandle(@_Ptr, 0u);
}

internal static unsafe std.dn* ConstructAllocatorFromRu(std.dn* @_ptr_result, std.ru* @_Al)
{

  return @_ptr_result;
}

internal static unsafe std.rv* ConstructRv(std.rv* @_ptr_result, std._Zero_then_variadic_args_t @_Tag)
{
jdw((std.ru*)@_ptr_result);
jdt((std.ur*)@_ptr_result);
  return @_ptr_result;
}

internal static unsafe std.ls* ForwardLs(std.ls* @_Arg)
{
return @_Arg;
}

internal static unsafe std.cz* UnfancyWideView(std.cz* @_Ptr)
{
return @_Ptr;
}

internal static unsafe std.rw* AddressOfRw(std.rw* @_Val)
{
return @_Val;
}

internal static unsafe std.cz* UninitializedMoveWideViews(std.cz* @_First, std.cz* @_Last, std.cz* @_Dest)
{
// Returns iww's result unchanged as the position reached after moving [_First, _Last) to _Dest.
var @_Backout = iww(@_First, @_Last, @_Dest);
  return @_Backout;
}

/// <summary>
/// The body is empty, so destroying a range of views does no per-element work here.
/// </summary>
internal static unsafe void DestroyWideViewRange(std.cz* @_First, std.cz* @_Last, std.rx* @_Al)
{
}

internal static unsafe std.cz* ToAddressWideView(std.cz* @_Ptr)
{
return @_Ptr;
}

internal static unsafe void DestroyWideView(std.rx* @_Al, std.cz* @_Ptr)
{
}

internal static unsafe std.dn* ConstructAllocatorFromRx(std.dn* @_ptr_result, std.rx* @_Al)
{

  return @_ptr_result;
}

internal static unsafe std.rz* ConstructRz(std.rz* @_ptr_result, std._Zero_then_variadic_args_t @_Tag)
{
jei((std.rx*)@_ptr_result);
jed((std.rw*)@_ptr_result);
  return @_ptr_result;
}

internal static unsafe char** ForwardWidePointerArg(char** @_Arg)
{
return @_Arg;
}

internal static unsafe void AdoptWidePointerRange(char** @_First, std.lg* @_Last)
{
}

internal static unsafe std.filesystem.path* AddressOfPath(std.filesystem.path* @_Val)
{
return @_Val;
}

internal static unsafe ulong HashNarrowBytes(sbyte* @_First, ulong @_Count)
{
// Starts hap from a fixed 64-bit seed and feeds it _Count bytes from _First, read as unsigned.
// Equal byte sequences give equal results, and a count of 0 hands hap the seed with no bytes.
return (hap(14695981039346656037ul, (byte*)@_First, @_Count));
}

internal static unsafe char* UnfancyWideChars(char* @_Ptr)
{
return @_Ptr;
}

internal static unsafe std.dj* AddressOfDj(std.dj* @_Val)
{
return @_Val;
}

internal static unsafe char* ToAddressWideChars(char* @_Ptr)
{
return @_Ptr;
}

internal static unsafe std.dj* AddressOfDjElement(std.dj* @_Val)
{
return @_Val;
}

internal static unsafe char* ForwardWideChars(char* @_Ptr)
{
return @_Ptr;
}

internal static unsafe std.cu* AddressOfWideStringValue(std.cu* @_Val)
{
return @_Val;
}

/// <summary>
/// Neither propagation routine changes _Left: copy has an empty body, and move only forwards
/// _Right.
/// </summary>
internal static unsafe void PropagateDmOnCopy(std.dm* @_Left, std.dm* @_Right)
{
}

internal static unsafe void PropagateDmOnMove(std.dm* @_Left, std.dm* @_Right)
{
ForwardDm(@_Right);
}

internal static unsafe std.dm* ForwardDm(std.dm* @_Arg)
{
return @_Arg;
}

internal static unsafe std.df* ConstructWideStringStorageMoved(std.df* @_ptr_result, std._One_then_variadic_args_t @_Tag, std.dm* @_Val1)
{
// The move variant hands _Val1 to ixg instead of only forwarding it, then initialises storage with
// gzr as the copy variant does.
ixg(@_Val1);
gzr((std.dj*)@_ptr_result);
  return @_ptr_result;
}

internal static unsafe sbyte* UnfancyNarrowChars(sbyte* @_Ptr)
{
return @_Ptr;
}

internal static unsafe std.dk* AddressOfDk(std.dk* @_Val)
{
return @_Val;
}

internal static unsafe sbyte* ToAddressNarrowChars(sbyte* @_Ptr)
{
return @_Ptr;
}

internal static unsafe std.dk* AddressOfDkElement(std.dk* @_Val)
{
return @_Val;
}

internal static unsafe std.ct* AddressOfNarrowString(std.ct* @_Val)
{
return @_Val;
}

internal static unsafe void PropagateDlOnCopy(std.dl* @_Left, std.dl* @_Right)
{
}

internal static unsafe std.dn* ConstructAllocatorFromDl(std.dn* @_ptr_result, std.dl* @_Al)
{

  return @_ptr_result;
}

internal static unsafe std.ct* AddressOfNarrowStringValue(std.ct* @_Val)
{
return @_Val;
}

internal static unsafe void PropagateDlOnMove(std.dl* @_Left, std.dl* @_Right)
{
ForwardDl(@_Right);
}

internal static unsafe std.dl* ForwardDl(std.dl* @_Arg)
{
return @_Arg;
}

internal static unsafe std.dg* ConstructNarrowStringStorage(std.dg* @_ptr_result, std._One_then_variadic_args_t @_Tag, std.dl* @_Val1)
{
// ixm receives the allocator argument, and jfn then initialises the std.dk part at the start of
// _ptr_result.
ixm(@_Val1);
jfn((std.dk*)@_ptr_result);
  return @_ptr_result;
}

internal static unsafe std.dg* ConstructNarrowStringStorageDefault(std.dg* @_ptr_result, std._Zero_then_variadic_args_t @_Tag)
{
// The default path initialises the allocator view with gzc before jfn sets up the string body.
gzc((std.dl*)@_ptr_result);
jfn((std.dk*)@_ptr_result);
  return @_ptr_result;
}

internal static unsafe std.qc* AddressOfQc(std.qc* @_Val)
{
return @_Val;
}

internal static unsafe std.qe* AddressOfQe(std.qe* @_Val)
{
return @_Val;
}

internal static unsafe sbyte** MaxNarrowPointer(sbyte** @_Left, sbyte** @_Right)
{

  // Compares the two pointer values as unsigned addresses; _Right is returned only when _Left is
  // strictly smaller, so equal pointers return _Left.
  return ((((ulong)(*((long*)@_Left))) < ((ulong)(*((long*)@_Right)))) ? (@_Right) : (@_Left));
}

internal static unsafe sbyte* AllocateNarrowChars(std.dl* @_Al, ulong* @_Count)
{
// Reads the requested count from _Count and asks jgh for that many elements from the allocator.
return (jgh(@_Al, (ulong)(*((long*)@_Count))));
}

internal static unsafe sbyte* ForwardNarrowChars(sbyte* @_Ptr)
{
return @_Ptr;
}

internal static unsafe std.hc* AddressOfHc(std.hc* @_Val)
{
// Unlike the plain address helpers, this one returns what ixn gives for the value.
return ixn(@_Val);
}

internal static unsafe std.oo* AddressOfOo(std.oo* @_Val)
{
return ixo(@_Val);
}

internal static unsafe std.oo* AddressOfOoConst(std.oo* @_Val)
{
return ixp(@_Val);
}

[return: MarshalAs(UnmanagedType.U1)]
internal static unsafe bool PathIteratorsDiffer(std.filesystem.oa* @_Lhs, std.filesystem.oa* @_Rhs)
{
// Compares the first 8 bytes of each path iterator as 64-bit values.
return ((*((long*)@_Lhs)) != (*((long*)@_Rhs)));
}

internal static unsafe std.qo* GetQoFirst(std.ol* @_Left)
{

  // Treats offset zero of the container as its std.qo member and returns what ixt yields for it.
  return ixt((std.qo*)(@_Left));
}

internal static unsafe std.qo* GetQoFirstConst(std.ol* @_Left)
{

  return ixu((std.qo*)(@_Left));
}

internal static unsafe std.ra* GetRaAllocator(std.ol* @_Left)
{

  // The allocator is reached by viewing the same address as std.ub and asking jbf for it.
  return jbf((std.ub*)(@_Left));
}

internal static unsafe std.rc* GetRcAllocator(std.na* @_Left)
{

  return jbj((std.rd*)(@_Left));
}

internal static unsafe std.re* GetReAllocator(std.mz* @_Left)
{

  return jbn((std.rf*)(@_Left));
}

internal static unsafe std.oh* AssignNarrowChar(std.oh* @_Result, sbyte @_Ch)
{

  (*(sbyte*)@_Result) = @_Ch;
  return @_Result;
}

internal static unsafe std.qj* GetQjFirst(std.of* @_Left)
{

  return ixy((std.qj*)(@_Left));
}

internal static unsafe std.rh* GetRhAllocator(std.of* @_Left)
{

  return jbr((std.ue*)(@_Left));
}

internal static unsafe std.of* MoveAssignOf(std.of* @_ptr_result, std.of* @_Right)
{

  // Self-assignment is detected by comparing against ixz(_Right) and returns early, so no state is
  // torn down.
  if (@_ptr_result == ixz(@_Right))
  {
    return @_ptr_result;
  }
  // Both allocator references are taken before any change, then jbw, lzp on each side, iya on the
  // allocators, and jby run in that order to take over _Right's contents.
  var @_Left_al = GetRhAllocator(@_ptr_result);
  var @_Right_al = GetRhAllocator(@_Right);
  jbw(@_ptr_result);
  lzp(@_Right);
  lzp(@_ptr_result);
  iya(@_Left_al, @_Right_al);
  jby(@_ptr_result, @_Right);
  return @_ptr_result;
}

internal static unsafe std.ri* GetRiAllocator(std.mn* @_Left)
{

  return jca((std.rj*)(@_Left));
}

internal static unsafe std.rk* ConstructRkFromAllocator(std.rk* @_ptr_result, std.rk* @_Al)
{

  return @_ptr_result;
}

internal static unsafe std.rk* GetRkAllocator(std.om* @_Left)
{

  return jcd((std.rl*)(@_Left));
}

internal static unsafe std.rk* GetRkAllocatorConst(std.om* @_Left)
{

  return lzr((std.rl*)(@_Left));
}

internal static unsafe std.oo* GetOoFirst(std.nd* @_Left)
{

  return imi((std.ms*)(@_Left));
}

internal static unsafe std.qq* GetQqFirst(std.op* @_Left)
{

  return iyg((std.qq*)(@_Left));
}

internal static unsafe std.qq* GetQqFirstConst(std.op* @_Left)
{

  return iyh((std.qq*)(@_Left));
}

internal static unsafe std.rm* GetRmAllocator(std.op* @_Left)
{

  return jch((std.ui*)(@_Left));
}

internal static unsafe std.qs* GetQsFirst(std.oq* @_Left)
{

  return iyl((std.qs*)(@_Left));
}

internal static unsafe std.qs* GetQsFirstConst(std.oq* @_Left)
{

  return iym((std.qs*)(@_Left));
}

internal static unsafe std.rp* GetRpAllocator(std.oq* @_Left)
{

  return jcr((std.ul*)(@_Left));
}

internal static unsafe std.os* GetOsAllocator(std.mw* @_Left)
{

  return jco((std.rq*)(@_Left));
}

internal static unsafe std.ct* GetNarrowStringFromHa(std.ha* @_Left)
{

  // Reads the first 8 bytes of the object as the string pointer, with no null check.
  return (std.ct*)(*(long*)@_Left);
}

internal static unsafe std.rs* ConvertRsAllocator(std.rs* @_ptr_result, std.rs* @_Al)
{

  return @_ptr_result;
}

internal static unsafe std.ql* GetQlFirst(std.oj* @_Left)
{

  return iys((std.ql*)(@_Left));
}

internal static unsafe std.ql* GetQlFirstConst(std.oj* @_Left)
{

  return iyt((std.ql*)(@_Left));
}

internal static unsafe std.rs* GetRsAllocator(std.oj* @_Left)
{

  return jcw((std.um*)(@_Left));
}

internal static unsafe std.rs* GetRsAllocatorConst(std.oj* @_Left)
{

  return lzv((std.um*)(@_Left));
}

internal static unsafe sbyte* ForwardNarrowCharValue(sbyte* @_Val)
{
return iyw(@_Val);
}

internal static unsafe ulong NarrowLength(sbyte* @_Str)
{
return (iqy(@_Str));
}

internal static unsafe std.filesystem._Recursive_dir_enum_impl* GetRecursiveEnumImpl(std.lv* @_Left)
{

  // Same pattern: the implementation pointer is the first 8 bytes of the object, returned without
  // a null check.
  return (std.filesystem._Recursive_dir_enum_impl*)(*(long*)@_Left);
}

internal static unsafe void AssignLu(std.lu* @_Left, std.lu* @_Right)
{
jdq((std.lv*)@_Left, (std.lv*)@_Right);
}

internal static unsafe std.ru* GetRuAllocator(std.ot* @_Left)
{

  return jds((std.rv*)(@_Left));
}

internal static unsafe void DestroyFindFileHandleRange(std.ot* @_Left, std.filesystem._Find_file_handle* @_First, std.filesystem._Find_file_handle* @_Last)
{
jdu(@_Left, @_First, @_Last);
}

internal static unsafe std.filesystem._Dir_enum_impl* GetDirEnumImpl(std.lt* @_Left)
{

  return (std.filesystem._Dir_enum_impl*)(*(long*)@_Left);
}

internal static unsafe void AssignLs(std.ls* @_Left, std.ls* @_Right)
{
jdx((std.lt*)@_Left, (std.lt*)@_Right);
}

internal static unsafe std.ll* SubtractFromLl(std.ll* @_ptr_result, long @_Off)
{

  // Subtraction is done by negating the offset and delegating to jeb; for example, an offset of 3
  // makes jeb receive -3.
  return jeb(@_ptr_result, -(@_Off));
}

internal static unsafe std.rx* GetRxAllocator(std.lj* @_Left)
{

  return jdz((std.rz*)(@_Left));
}

internal static unsafe void DestroyWideViewRangeInLj(std.lj* @_Left, std.cz* @_First, std.cz* @_Last)
{
jef(@_Left, @_First, @_Last);
}

internal static unsafe char** WideSpanIteratorData(std.fn* @_Left)
{

  // The iterator's first field is its raw char pointer, so the iterator address is reinterpreted
  // as char**.
  return (((char**)(@_Left)));
}

internal static unsafe std.fn* DecrementWideSpanIterator(std.fn* @_Left)
{
(*((long*)@_Left)) -= 2;
  return @_Left;
}

internal static unsafe void ReleaseQh(std.qh* @_ptr_this)
{
	// Only a nonzero stored pointer is released; a zero pointer leaves the object untouched.
	if (*((long*)@_ptr_this) != 0)
	{
	    {
		// The allocator is fetched through the std.sw view, and jes receives it together with the
		// raw pointer value.
		var @_Al = jbe((std.sw*)(@_ptr_this));
		var @_Ptr = (*((long*)@_ptr_this));
jes(@_Al,@_Ptr);
	    }
	}
}

[return: MarshalAs(UnmanagedType.U1)]
internal static unsafe bool WideConstIteratorsDiffer(std.lg* @_Left, std.lg* @_Right)
{

  // Negates ioz, so this returns true exactly when ioz reports the iterators as not equal.
  return (!(ioz(@_Left, @_Right)));
}

internal static unsafe std.dm* ConstructDmCopy(std.dm* @_ptr_result, std.dm* @_last)
{
return @_ptr_result;
}

internal static unsafe void DestroyDkBuffer(std.dk._Bxty* @_Bx)
{
}

internal static unsafe std.dl* ConstructDlCopy(std.dl* @_ptr_result, std.dl* @_last)
{
return @_ptr_result;
}

internal static unsafe std.cu* InsertWideChars(std.cu* @_ptr_result, ulong @_Off, char* @_Ptr)
{
// The length passed to ipv is gyv applied to gza's result for _Ptr, so the source needs whatever
// terminator gza looks for.
return ipv(@_ptr_result, @_Off, @_Ptr, gyv(gza(@_Ptr)));
}

internal static unsafe std.cu* AppendWideChars(std.cu* @_ptr_result, char* @_Ptr)
{
// Same length computation as InsertWideChars, with hza doing the append.
return hza(@_ptr_result, @_Ptr, gyv(gza(@_Ptr)));
}

internal static unsafe std.cu* AssignWideChars(std.cu* @_ptr_result, char* @_Ptr)
{
// Same length computation again, with hzc replacing the current contents.
return hzc(@_ptr_result, @_Ptr, gyv(gza(@_Ptr)));
}

internal static unsafe std.dl* GetDlAllocator(std.ct* @_Left)
{

  return jfb((std.dg*)(@_Left));
}

internal static unsafe std.dl* GetDlAllocatorConst(std.ct* @_Left)
{

  return lzy((std.dg*)(@_Left));
}

internal static unsafe void ResizeNarrowString(std.ct* @_ptr_this, ulong @_New_size, sbyte @_Ch)
{

  // The old length comes from hzp. A new size at or below it goes to iqb; a larger one makes hzv
  // append the difference. For example, old size 5 and new size 8 appends 3 copies of _Ch, while a
  // new size of 3 calls iqb with 3.
  var @_Old_size = hzp(@_ptr_this);
  if (@_New_size <= @_Old_size)
  {iqb(@_ptr_this, @_New_size);}
  else
  {hzv(@_ptr_this, @_New_size - @_Old_size, @_Ch);}
}

internal static unsafe sbyte* NarrowStringData(std.ct* @_ptr_this)
{
// Returns the writable data pointer from lzg; NarrowStringDataConst uses ipq for the read-only
// path.
return lzg((std.dk*)((std.ct*)@_ptr_this));
}

internal static unsafe sbyte* NarrowStringDataConst(std.ct* @_ptr_this)
{
return ipq((std.dk*)((std.ct*)@_ptr_this));
}

internal static unsafe std.ct* AssignNarrowChars(std.ct* @_ptr_result, sbyte* @_Ptr)
{

  // The length is gyv applied to iqy's count for _Ptr; iql then assigns that many characters.
  return iql(@_ptr_result, @_Ptr, gyv(iqy(@_Ptr)));
}

internal static unsafe sbyte* CopyNarrowChars(sbyte* @_First1, sbyte* @_First2, ulong @_Count)
{

  // Copies _Count bytes, one per sbyte; a count of 0 copies nothing, and _First1 is returned.
  memcpy((void*)@_First1,(void*)@_First2,@_Count);
  return (sbyte*)(@_First1);
}

internal static int NarrowEof()
{

  // -1 marks end of file for narrow characters and lies outside the 0..255 range that
  // NarrowToIntType produces.
  int @_Data = -1;
  return @_Data;
}

internal static int NarrowNotEof(int @_Meta)
{


  // Maps the end-of-file value to 0 and keeps every other value; for example, -1 becomes 0 and 65
  // stays 65.
  return ((((@_Meta != NarrowEof())) ? (@_Meta) : (((((NarrowEof() == 0)) ? 1 : 0)))));
}

[return: MarshalAs(UnmanagedType.U1)]
internal static bool NarrowIntTypesEqual(int @_Left, int @_Right)
{

  return ((@_Left == @_Right));
}

internal static int NarrowToIntType(sbyte @_Ch)
{

  // The byte cast widens without sign extension; for example, sbyte -1 becomes 255, so no
  // character can collide with the -1 end-of-file value.
  return ((byte)_Ch);
}

internal static sbyte NarrowToCharType(int @_Meta)
{

  // Keeps only the low 8 bits; for example, 255 becomes -1 and 256 becomes 0.
  return ((sbyte)_Meta);
}

[return: MarshalAs(UnmanagedType.U1)]
internal static bool NarrowCharsEqual(sbyte @_Left, sbyte @_Right)
{

  return ((@_Left == @_Right));
}

internal static unsafe char* MoveWideChars(char* @_First1, char* @_First2, ulong @_Count)
{

  // The count is in characters, so it is doubled to get bytes; for example, 5 chars move 10 bytes.
  memmove((void*)@_First1,(void*)@_First2,(@_Count * 2));
  return (char*)(@_First1);
}

internal static ushort WideEof()
{

  // 65535 marks end of file for wide characters, which is also the value of char 0xFFFF.
  ushort @_Data = 65535;
  return @_Data;
}

internal static ushort WideNotEof(ushort @_Meta)
{


  // Maps 65535 to 0 and keeps other values unchanged.
  return ((((@_Meta != WideEof())) ? (@_Meta) : (((((WideEof() == 0)) ? (ushort)1 : (ushort)0)))));
}

[return: MarshalAs(UnmanagedType.U1)]
internal static bool WideIntTypesEqual(ushort @_Left, ushort @_Right)
{

  return ((@_Left == @_Right));
}

internal static ushort WideToIntType([MarshalAs(UnmanagedType.U2)]char @_Ch)
{

  // char converts to ushort implicitly with the same 16-bit value; WideToCharType reverses it
  // without loss.
  return _Ch;
}

[return: MarshalAs(UnmanagedType.U2)]
internal static char WideToCharType(ushort @_Meta)
{

  return ((char)_Meta);
}

internal static unsafe void DestroySentry(std.oi.sentry* @_Ctorarg0)
{
// Ending the sentry is handled by jen on the _Sentry_base view of the object.
jen((std.oi._Sentry_base*)@_Ctorarg0);
}

[SpecialName]
internal static unsafe std.ri* ConstructRiCopy(std.ri* @_ptr_result, std.ri* @_Al)
{

  return @_ptr_result;
}

[SpecialName]
internal static unsafe std.rk* ConstructRkCopy(std.rk* @_ptr_result, std.rk* @_Al)
{

  return @_ptr_result;
}

[SpecialName]
internal static unsafe std.os* ConstructOsCopy(std.os* @_ptr_result, std.os* @_Al)
{

  return @_ptr_result;
}

internal static unsafe void* DeleteFindFileHandle(std.filesystem._Find_file_handle* @_ptr_this, uint @_Flags)
{
hfn(@_ptr_this);
	// Bit 1 of _Flags asks for the 8-byte block to be freed after cleanup; with the flag clear,
	// only hfn runs.
	if ((@_Flags & 1u) != 0)
	{
	    {
		delete((void*)(@_ptr_this),8ul);
	    }
	}
  return (void*)(@_ptr_this);
}

[SpecialName]
internal static unsafe std.dp* ConstructDpCopy(std.dp* @_ptr_result, std.dp* @_last)
{
return @_ptr_result;
}

[SpecialName]
internal static unsafe std.dq* ConstructDqCopy(std.dq* @_ptr_result, std.dq* @_last)
{
return @_ptr_result;
}

[SpecialName]
internal static unsafe std.rs* ConstructRsCopy(std.rs* @_ptr_result, std.rs* @_Al)
{

  return @_ptr_result;
}

[SpecialName]
internal static unsafe std.lf* CopyWideIterator(std.lf* @_ptr_result, std.lf* @_last)
{

  // Both iterators are viewed as std.lg for the copy done by hhi.
  hhi((std.lg*)@_ptr_result, (std.lg*)@_last);
  return @_ptr_result;
}

internal static unsafe std.sw* ConstructSw(std.sw* @_ptr_result, std._Zero_then_variadic_args_t @_Tag, std._Facet_base** @_Facet_pointer)
{
(*((long*)@_ptr_result)) = (*((long*)jhe(@_Facet_pointer)));
  return @_ptr_result;
}

[return: MarshalAs(UnmanagedType.U1)]
internal static unsafe bool WideCharInRange(char* @_Val)
{

  const char @_Max = (char)65535;
  // A ushort can hold at most 65535, so this returns true for any input.
  return ((*((ushort*)@_Val)) <= _Max);
}

internal static unsafe char* FindWideChar(char* @_First, char* @_Last, [MarshalAs(UnmanagedType.U2)]char @_Val)
{
// The 16-bit search runs over [_First, _Last), and its untyped result is cast back to char*.
return ((char*)(__std_find_trivial_2((void*)(@_First),(void*)(@_Last),@_Val)));
}

internal static unsafe char** ForwardWidePointerValue(char** @_Arg)
{
return @_Arg;
}

internal static unsafe void VerifyWideSpanRangeCore(std.fn* @_First, std.fn* @_Last)
{
// The stored pointer of _First is read directly, while _Last's goes through WideSpanIteratorData;
// jgv receives _Last's value first.
var @_Old_data = (*((long*)@_First));
jgv((*((long*)WideSpanIteratorData(@_Last))),@_Old_data);
}

internal static unsafe std.fn* ForwardFn(std.fn* @_Arg)
{
return @_Arg;
}

internal static unsafe char** ForwardWidePointerUnwrapped(char** @_Arg)
{
return @_Arg;
}

internal static unsafe std.dm* ForwardDmValue(std.dm* @_Arg)
{
return @_Arg;
}

[return: MarshalAs(UnmanagedType.U1)]
internal static unsafe bool PathLess(std.iv* @_Comparer, std.filesystem.path* @_Left, std.filesystem.path* @_Right)
{

  // The comparer object is unused; ordering comes only from hgl on the two paths.
  return hgl(@_Left,@_Right);
}

internal static unsafe void SeekPathIterator(std.filesystem.lp* @_It, std.filesystem.oa* @_UIt)
{
// jhk turns the unwrapped iterator into the value that jgu uses to reposition _It.
jgu(@_It, jhk(@_UIt));
}

internal static unsafe std.filesystem._Dir_enum_impl._Creator* ForwardDirEnumCreator(std.filesystem._Dir_enum_impl._Creator* @_Arg)
{
return @_Arg;
}

internal static unsafe std.filesystem.directory_options* ForwardDirectoryOptions(std.filesystem.directory_options* @_Arg)
{
return @_Arg;
}

internal static unsafe std.filesystem._Dir_enum_impl* AddressOfDirEnumImpl(std.filesystem._Dir_enum_impl* @_Val)
{
return @_Val;
}

internal static unsafe std.filesystem._Recursive_dir_enum_impl* AddressOfRecursiveDirEnumImpl(std.filesystem._Recursive_dir_enum_impl* @_Val)
{
return @_Val;
}

internal static unsafe std.dg* ConstructNarrowStringStorageMoved(std.dg* @_ptr_result, std._One_then_variadic_args_t @_Tag, std.dl* @_Val1)
{
// The move variant hands the allocator to jho before jfn initialises the string body.
jho(@_Val1);
jfn((std.dk*)@_ptr_result);
  return @_ptr_result;
}

internal static unsafe sbyte** ForwardNarrowPointerUnwrapped(sbyte** @_Arg)
{
return @_Arg;
}

internal static unsafe std.cu* ForwardWideString(std.cu* @_Arg)
{
return @_Arg;
}

internal static unsafe std.mq* ForwardMq(std.mq* @_Arg)
{
return @_Arg;
}

internal static unsafe bool* ForwardBoolValue(bool* @_Arg)
{
return @_Arg;
}

internal static unsafe std.cu* ForwardWideStringValue(std.cu* @_Arg)
{
return @_Arg;
}

internal static unsafe std.my* ConstructMyFromMw(std.my* @_ptr_result, std.mw* @_Right)
{

  // Builds the std.my by treating its storage as a std.mw and handing the forwarded source to hvl.
  hvl((std.mw*)@_ptr_result, ForwardMw(@_Right));
  return @_ptr_result;
}

internal static unsafe std.ct* ForwardNarrowStringValue(std.ct* @_Arg)
{
return @_Arg;
}

internal static unsafe std.ng* ForwardNg(std.ng* @_Arg)
{
return @_Arg;
}

internal static unsafe std.tf* ConstructTf(std.tf* @_ptr_result, std.cu* @_Value)
{

  // The string value is forwarded unchanged to jig, which fills the std.tf at _ptr_result.
  jig(@_ptr_result, ForwardWideStringValue(@_Value));
  return @_ptr_result;
}

internal static unsafe std.cs* SelfCs(std.cs* @_Self)
{

  // Returns the same pointer it receives.
  return @_Self;
}
}
