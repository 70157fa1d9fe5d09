/*
 * Connects a Windows Forms front end to a native engine that it reaches through unmanaged entry
 * points. main starts the engine, builds an AppController in native memory, runs Form1 over it,
 * and then tears both down. Menu handlers take the active MDI child, get its ProjController
 * pointer and forward to per-project routines; a get_menu_status flag makes most of those routines
 * return true without acting. Native structs are read and written at fixed byte offsets, and the
 * managed objects they point to are held through GCHandles stored as 32-bit ints in gcroot slots.
 * Project and string lists are typed wrappers over one inner linked list. The rest of the code
 * covers module startup, unload counting, a shared reference-counted lock, and growable tables of
 * exit callbacks stored as encoded pointers.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using CrtImplementationDetails;

internal partial class Module1
{
    /// <summary>
    /// Once-only guard for unloading. DomainUnload swaps it to 1 with Interlocked.Exchange and
    /// continues only if the old value was 0, so two unload notifications cannot both run the exit
    /// callbacks. ResetModuleUninitialized sets it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int moduleUninitialized;

    /// <summary>
    /// The Progress.State fields are only written in this code by the Reset routines, which return
    /// them to their default value.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State initializedVtables;

    [FixedAddressValueType]
    internal static bool isDefaultDomain;

    [FixedAddressValueType]
    internal static Progress.State initializedNative;

    /// <summary>
    /// DomainUnload does nothing while this is 0. An unload that arrives before initialization
    /// finished therefore skips the exit callbacks and the domain-count decrement.
    /// </summary>
    [FixedAddressValueType]
    internal static int moduleInitialized;

    [FixedAddressValueType]
    internal static Progress.State initializedPerProcess;

    [FixedAddressValueType]
    internal static Progress.State initializedPerAppDomain;

    /// <summary>
    /// Capacity of the app-domain exit table, counted in 4-byte slots rather than bytes.
    /// _initatexit_app_domain sets it to 32 for a 128-byte buffer.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// Begin and end of the app-domain exit table, stored in the form EncodePointer returns.
    /// Readers must DecodePointer them before indexing. End equals begin when the table is empty.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitbegin_app_domain;

    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// Holds a raw GCHandle value or null. GetLockHandle turns it back into a GCHandle, and
    /// SetLockObject clears it before installing a new lock object.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* lockHandle;

    /// <summary>
    /// Count of InitializeLock calls not yet balanced by ReleaseLock. AddLockRef resets it to 0
    /// when it must create a fresh lock object. RemoveLockRef destroys the lock when the count
    /// reaches 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockRefCount;

    /// <summary>
    /// DecodePointer and EncodePointer are the Windows pair that _atexit_helper and both
    /// _initatexit routines wrap around every stored table pointer. A stored value is only usable
    /// after decoding.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint="DecodePointer")]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe extern void* DecodePointer(void* Ptr);

    [DllImport("MSVCR100.dll", EntryPoint="_encoded_null", CallingConvention=CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static unsafe extern void* _encoded_null();

    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32.dll", EntryPoint="EncodePointer")]
    public static unsafe extern void* EncodePointer(void* Ptr);

    /// <summary>
    /// Raw allocator behind every native object built here: the AppController, the log parts,
    /// WStrings and byte buffers. Memory from it is released with delete.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR100.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    internal static extern unsafe void* @new(uint size);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial sbyte* MetaTypeToName(LorlalorWa.Daisy3MetaType type);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial ushort* MetaTypeToLabel(LorlalorWa.Daisy3MetaType type, int language);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial LorlalorWa.Daisy3MetaType MetaTypeFromName(sbyte* name);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static partial bool MetaTypeIsRequired(LorlalorWa.Daisy3MetaType type);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool MetaTypeIsRecommended(LorlalorWa.Daisy3MetaType type);

    [return: MarshalAs(UnmanagedType.U1)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern bool MetaTypeIsOptional(LorlalorWa.Daisy3MetaType type);

    /// <summary>
    /// The list operations come in pairs. One overload locates the position by element pointer, the
    /// other by uint index. The Proj and Str wrappers below forward to whichever overload matches
    /// their own argument type.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe bool ListInsertBefore(CCC.InnerLinkList* list, void* pos, void* element);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool ListInsertBefore(CCC.InnerLinkList* list, uint pos, void* element);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool ListInsertAfter(CCC.InnerLinkList* list, void* pos, void* element);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool ListInsertAfter(CCC.InnerLinkList* list, uint pos, void* element);

    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial bool ListRemove(CCC.InnerLinkList* list, uint pos);

    [return: MarshalAs(UnmanagedType.U1)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe bool ListRemove(CCC.InnerLinkList* list, void* pos);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [return: MarshalAs(UnmanagedType.U1)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe bool ListReplace(CCC.InnerLinkList* list, void* pos, void* element);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool ListReplace(CCC.InnerLinkList* list, uint pos, void* element);

    [return: MarshalAs(UnmanagedType.U1)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe bool ListSwap(CCC.InnerLinkList* list, uint first, uint second);

    [return: MarshalAs(UnmanagedType.U1)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe bool ListSwap(CCC.InnerLinkList* list, void* first, void* second);

    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe bool ListMoveToFront(CCC.InnerLinkList* list, void* pos);

    [return: MarshalAs(UnmanagedType.U1)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe bool ListMoveToFront(CCC.InnerLinkList* list, uint pos);

    [return: MarshalAs(UnmanagedType.U1)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe bool ListMoveToBack(CCC.InnerLinkList* list, void* pos);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool ListMoveToBack(CCC.InnerLinkList* list, uint pos);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool ListMove(CCC.InnerLinkList* list, void* from, void* to);

    [return: MarshalAs(UnmanagedType.U1)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe bool ListMove(CCC.InnerLinkList* list, uint from, uint to);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial CCC.InnerLinkList* ListInit(CCC.InnerLinkList* list);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial void ListFree(CCC.InnerLinkList* list);

    [return: MarshalAs(UnmanagedType.U1)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe bool ListIsEmpty(CCC.InnerLinkList* list);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial uint ListCount(CCC.InnerLinkList* list);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial void ListClear(CCC.InnerLinkList* list);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial void* ListAt(CCC.InnerLinkList* list, uint pos);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe uint ListIndexOf(CCC.InnerLinkList* list, void* element);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* ListNext(CCC.InnerLinkList* list, void* element);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void* ListPrevious(CCC.InnerLinkList* list, void* element);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void* ListFirst(CCC.InnerLinkList* list);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void* ListLast(CCC.InnerLinkList* list);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool ListContains(CCC.InnerLinkList* list, void* element);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void ListPrepend(CCC.InnerLinkList* list, void* element);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void* ListRemoveFirst(CCC.InnerLinkList* list);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial void ListAppend(CCC.InnerLinkList* list, void* element);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void* ListRemoveLast(CCC.InnerLinkList* list);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial CCC.String* JsonValueGetString(CCC.JsonValue* value);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial sbyte* JsonValueGetChars(CCC.JsonValue* value);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial CCC.JsonValue* JsonValueAt(CCC.JsonValue* value, uint index);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial uint JsonValueCount(CCC.JsonValue* value);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial sbyte* StringChars(CCC.String* text);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe CCC.JsonValue* JsonArrayAt(CCC.JsonArray* array, uint index);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe CCC.InnerLinkIterator* IteratorInit(CCC.InnerLinkIterator* iterator, CCC.InnerLinkList* list);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void* IteratorFirst(CCC.InnerLinkIterator* iterator);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* IteratorNext(CCC.InnerLinkIterator* iterator);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* IteratorPrevious(CCC.InnerLinkIterator* iterator);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void* IteratorLast(CCC.InnerLinkIterator* iterator);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void* IteratorCurrent(CCC.InnerLinkIterator* iterator);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [return: MarshalAs(UnmanagedType.U1)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe bool IteratorAtEnd(CCC.InnerLinkIterator* iterator);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe uint IteratorIndex(CCC.InnerLinkIterator* iterator);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CCC.JsonValue* JsonDictGet(CCC.JsonDict* dict, CCC.String* key);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial CCC.JsonValue* JsonDictGet(CCC.JsonDict* dict, sbyte* key);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCR100.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    internal static extern unsafe void delete(void* pointer);

    /// <summary>
    /// main calls EngineStartup before any form exists. It calls EngineShutdown after the form loop
    /// ends and the AppController is torn down. Both return values are ignored there.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static partial bool EngineStartup();

    [return: MarshalAs(UnmanagedType.U1)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static partial bool EngineShutdown();

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR100.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    internal static extern unsafe int fclose(_iobuf* stream);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial void S2LexerSetOptions(LorlalorWa.S2Lexer* lexer, [MarshalAs(UnmanagedType.U1)] bool option1, [MarshalAs(UnmanagedType.U1)] bool option2, [MarshalAs(UnmanagedType.U1)] bool option3);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial LorlalorWa.DaisyFarmProj* DaisyFarmProjInit(LorlalorWa.DaisyFarmProj* project);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial void DaisyFarmProjFree(LorlalorWa.DaisyFarmProj* project);

    /// <summary>
    /// Read reports its outcome as a ReadStatus value, while Write below returns a plain bool.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial LorlalorWa.DaisyFarmProj.ReadStatus DaisyFarmProjRead(LorlalorWa.DaisyFarmProj* project, sbyte* path);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe partial bool DaisyFarmProjWrite(LorlalorWa.DaisyFarmProj* project, sbyte* path);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial void DaisyFarmProjClear(LorlalorWa.DaisyFarmProj* project);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial void DaisyFarmProjSetTextBase(LorlalorWa.DaisyFarmProj* project, sbyte* text);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [return: MarshalAs(UnmanagedType.U1)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial bool DaisyFarmProjAddText(LorlalorWa.DaisyFarmProj* project, sbyte* text);

    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial bool DaisyFarmProjRemoveText(LorlalorWa.DaisyFarmProj* project, int index);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial CCC.JsonString* DaisyFarmProjTextAt(LorlalorWa.DaisyFarmProj* project, int index);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial void DaisyFarmProjSetImageBase(LorlalorWa.DaisyFarmProj* project, sbyte* text);

    [return: MarshalAs(UnmanagedType.U1)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial bool DaisyFarmProjAddImage(LorlalorWa.DaisyFarmProj* project, sbyte* text);

    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial bool DaisyFarmProjRemoveImage(LorlalorWa.DaisyFarmProj* project, int index);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial CCC.JsonString* DaisyFarmProjImageAt(LorlalorWa.DaisyFarmProj* project, int index);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial void S3LexerSetOptions(LorlalorWa.S3Lexer* lexer, [MarshalAs(UnmanagedType.U1)] bool option1, [MarshalAs(UnmanagedType.U1)] bool option2, [MarshalAs(UnmanagedType.U1)] bool option3);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial LorlalorWa.Model* ModelInit(LorlalorWa.Model* model);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial void ModelFree(LorlalorWa.Model* model);

    /// <summary>
    /// Takes a separate source encoding, target encoding and newline conversion, so the loaded text
    /// is converted on the way in.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial LorlalorWa.SrcText* ModelLoadSource(LorlalorWa.Model* model, sbyte* path, CCC.CeId sourceEncoding, sbyte* name, CCC.CeId targetEncoding, CCC.NLConv newLine);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial void ModelSetSyntax(LorlalorWa.Model* model, LorlalorWa.SyntaxType syntax);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial void ModelSetGenerator(LorlalorWa.Model* model, LorlalorWa.GeneratorType generator);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial void ModelReset(LorlalorWa.Model* model);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe partial bool ModelGenerate(LorlalorWa.Model* model, LorlalorWa.Log* log);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial void ModelSetOutputPath(LorlalorWa.Model* model, sbyte* path);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial void ModelSetImagePath(LorlalorWa.Model* model, sbyte* path);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe partial bool ModelSetMetadata(LorlalorWa.Model* model, CCC.JsonValue* metadata);

    [return: MarshalAs(UnmanagedType.U1)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial bool MetaTypeValidate(LorlalorWa.Daisy3MetaType type, sbyte* value);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial void S4LexerSetOptions(LorlalorWa.S4Lexer* lexer, [MarshalAs(UnmanagedType.U1)] bool option1, [MarshalAs(UnmanagedType.U1)] bool option2, [MarshalAs(UnmanagedType.U1)] bool option3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool JsonValueGetOr(CCC.JsonValue* value, sbyte* fallback);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial int JsonValueGetOr(CCC.JsonValue* value, int fallback);

    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial bool JsonValueGetOr(CCC.JsonValue* value, [MarshalAs(UnmanagedType.U1)] bool fallback);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool JsonValueToBool(CCC.JsonValue* value);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int JsonValueToInt(CCC.JsonValue* value);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void JsonValueAssign(CCC.JsonValue* target, CCC.JsonValue* source);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial CCC.String* StringInit(CCC.String* text, sbyte* chars, uint length);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial CCC.String* StringInit(CCC.String* text, sbyte* chars);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe CCC.String* StringInit(CCC.String* text);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial void StringFree(CCC.String* text);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void StringAssign(CCC.String* text, CCC.CString* source);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial void StringAssign(CCC.String* text, sbyte* source);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe uint CStringLength(CCC.CString* text);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int CStringCompare(CCC.CString* text, sbyte* other);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial CCC.JsonArray* JsonArrayInit(CCC.JsonArray* array);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial CCC.WString* WStringInit(CCC.WString* text);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial void WStringFree(CCC.WString* text);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial CCC.JsonString* JsonStringInit(CCC.JsonString* value, sbyte* text);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe CCC.JsonString* JsonStringInit(CCC.JsonString* value, CCC.String* text);

    [return: MarshalAs(UnmanagedType.U1)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial bool JsonStringEquals(CCC.JsonString* value, CCC.String* text);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial sbyte* EncodingName(CCC.CeId encoding);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe partial bool ConvertEncoding(CCC.CeId sourceEncoding, CCC.CeId targetEncoding, CCC.String* source, CCC.String* target);

    /// <summary>
    /// Takes a fallback encoding alongside the C stream, such as one opened with fopen and later
    /// closed with fclose.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial CCC.CeId DetectEncoding(CCC.CeId fallback, _iobuf* stream);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial CCC.JsonDict* JsonDictCopy(CCC.JsonDict* target, CCC.JsonDict* source);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void JsonDictSet(CCC.JsonDict* dict, CCC.String* key, CCC.JsonValue* value);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial void JsonDictSet(CCC.JsonDict* dict, sbyte* key, CCC.JsonValue* value);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe uint ArrayLength(CCC.Array* array);

    [DllImport("MSVCR100.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe _iobuf* fopen(sbyte* path, sbyte* mode);

    /// <summary>
    /// Native strchr entry point. The strchr method further down forwards to it unchanged.
    /// </summary>
    [DllImport("MSVCR100.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* NativeStrchr(sbyte* text, int ch);

    /// <summary>
    /// Receives every part that CreateLog assembles: the output, the encoding, the spooler, the
    /// filter and the sink.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial LorlalorWa.Log* LogInit(LorlalorWa.Log* log, uint level, CCC.OFlow* output, CCC.CeId encoding, CCC.Spooler* spooler, CCC.CompositIFilter* filter, CCC.LogSink* sink);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial void LogFree(LorlalorWa.Log* log);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial CCC.FileOutput* FileOutputInit(CCC.FileOutput* output, CCC.WString* path);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial CCC.Spooler* SpoolerInit(CCC.Spooler* spooler, CCC.IOType inputType, CCC.IOType outputType, CCC.OFlow* output);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CCC.Encoder* EncoderInit(CCC.Encoder* encoder, CCC.IOType type, CCC.OFlow* output);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void EncoderFree(CCC.Encoder* encoder);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern CCC.IOType DefaultIOType();

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe CCC.LockGuard* LockGuardInit(CCC.LockGuard* guard);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void LockGuardFree(CCC.LockGuard* guard);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CCC.PthreadMutex* MutexInit(CCC.PthreadMutex* mutex);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void MutexFree(CCC.PthreadMutex* mutex);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static partial CCC.IOType IOTypeOf(CCC.CeId encoding);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial CCC.CompositIFilter* CreateConvertFilter(CCC.CeId sourceEncoding, CCC.CeId targetEncoding);

    [DllImport("MSVCR100.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxQueryExceptionSize();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCR100.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe int __CxxDetectRethrow(void* exception);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe CCC.Utf32String* Utf32StringInit(CCC.Utf32String* text);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial void WStringAppend(CCC.WString* text, ushort ch);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static unsafe partial ushort* WStringChars(CCC.WString* text);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe CCC.WStringReader* WStringReaderInit(CCC.WStringReader* reader, CCC.WString* text);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CCC.Utf32Reader* Utf32ReaderInit(CCC.Utf32Reader* reader, CCC.Utf32String* text);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe CCC.StringReader* StringReaderInit(CCC.StringReader* reader, CCC.String* text);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe CCC.UnivString* UnivStringInit(CCC.UnivString* text, CCC.CeId encoding, CCC.Utf32String* source);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe CCC.UnivString* UnivStringInit(CCC.UnivString* text, CCC.CeId encoding, CCC.String* source);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void UnivStringFree(CCC.UnivString* text);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe CCC.WString* UnivStringToWString(CCC.UnivString* text, CCC.CeId encoding);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe CCC.Conveyer* ConveyerInit(CCC.Conveyer* conveyer, CCC.IFlow* source, CCC.OFlow* destination);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern unsafe void ConveyerFree(CCC.Conveyer* conveyer);

    [DllImport("MSVCR100.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __CxxUnregisterExceptionObject(void* exceptionObject, int size);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCR100.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe int __CxxExceptionFilter(void* exception, void* type, int adjectives, void* buffer);

    [DllImport("MSVCR100.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxRegisterExceptionObject(void* exception, void* storage);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* _getFiberPtrId();

    [DllImport("MSVCR100.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern void _amsg_exit(int code);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern void __security_init_cookie();

    [DllImport("KERNEL32.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint milliseconds);

    /// <summary>
    /// _cexit runs the C runtime's termination work without ending the process. DefaultDomainExit
    /// calls it only when defaultDomainInitializedNativeFromCctor is set.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR100.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR100.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    internal static extern void terminate();

    [DllImport("MSVCR100.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* pointers);

    /// <summary>
    /// Reads the int tag stored 4 bytes into the JsonValue and returns true when it equals 3.
    /// IsJsonNull below reads the same tag and tests for 4, so at most one of the two is true for a
    /// given value.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsJsonString(CCC.JsonValue* value)
    {
        return *(int*)((nint)value + 4) == 3;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsJsonNull(CCC.JsonValue* value)
    {
        return *(int*)((nint)value + 4) == 4;
    }

    /// <summary>
    /// The AppController begins with the gcroot slot for the main form, so the app pointer itself
    /// is cast to that slot. The slot must already hold an allocated handle, because the assignment
    /// only changes that handle's target.
    /// </summary>
    internal static unsafe void AppSetForm(DaisyFarm.AppController* app, DaisyFarm.Form1 form)
    {
        FormRootAssign((gcroot<DaisyFarm.Form1>*)app, form);
    }

    /// <summary>
    /// ProjController keeps three one-byte flags at offsets 32, 33 and 34. Each getter treats any
    /// nonzero byte as true, and each setter writes the bool directly. ProjSaveSettings stores the
    /// same three bytes in the registry as 0 or 1.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool GetSpanTen(DaisyFarm.ProjController* proj)
    {
        return *(byte*)((nint)proj + 32) != 0;
    }

    internal static unsafe void SetSpanTen(DaisyFarm.ProjController* proj, [MarshalAs(UnmanagedType.U1)] bool value)
    {
        *(bool*)((nint)proj + 32) = value;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool GetSpanPeriod(DaisyFarm.ProjController* proj)
    {
        return *(byte*)((nint)proj + 33) != 0;
    }

    internal static unsafe void SetSpanPeriod(DaisyFarm.ProjController* proj, [MarshalAs(UnmanagedType.U1)] bool value)
    {
        *(bool*)((nint)proj + 33) = value;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool GetSpanComma(DaisyFarm.ProjController* proj)
    {
        return *(byte*)((nint)proj + 34) != 0;
    }

    internal static unsafe void SetSpanComma(DaisyFarm.ProjController* proj, [MarshalAs(UnmanagedType.U1)] bool value)
    {
        *(bool*)((nint)proj + 34) = value;
    }

    /// <summary>
    /// Syntax type and encoding are 4-byte ints at offsets 36 and 40. They are cast to and from
    /// their enums without range checks, so an int with no matching enum member passes through
    /// unchanged.
    /// </summary>
    internal static unsafe LorlalorWa.SyntaxType GetSyntaxType(DaisyFarm.ProjController* proj)
    {
        return (LorlalorWa.SyntaxType)(*(int*)((nint)proj + 36));
    }

    internal static unsafe void SetSyntaxType(DaisyFarm.ProjController* proj, LorlalorWa.SyntaxType syntax)
    {
        *(int*)((nint)proj + 36) = (int)syntax;
    }

    internal static unsafe DaisyFarm.ProjController.Encoding GetEncoding(DaisyFarm.ProjController* proj)
    {
        return (DaisyFarm.ProjController.Encoding)(*(int*)((nint)proj + 40));
    }

    internal static unsafe void SetEncoding(DaisyFarm.ProjController* proj, DaisyFarm.ProjController.Encoding encoding)
    {
        *(int*)((nint)proj + 40) = (int)encoding;
    }

    /// <summary>
    /// The ProjController's first field is its ProjectView gcroot slot. The controller pointer
    /// therefore also serves as the slot address, here and in OpenProjectView and the command
    /// handlers.
    /// </summary>
    internal static unsafe void SetProjectView(DaisyFarm.ProjController* proj, DaisyFarm.ProjectView view)
    {
        ViewRootAssign((gcroot<DaisyFarm.ProjectView>*)proj, view);
    }

    internal static unsafe DaisyFarm.ProjectView GetProjectView(DaisyFarm.ProjController* proj)
    {
        return ViewRootGet((gcroot<DaisyFarm.ProjectView>*)proj);
    }

    /// <summary>
    /// Three string gcroot slots sit at offsets 8, 12 and 16. ProjClearOutput uses the one at 12 as
    /// the base directory for the output folder.
    /// </summary>
    internal static unsafe string GetProjectFilePath(DaisyFarm.ProjController* proj)
    {
        return StringRootGet((gcroot<string>*)((nint)proj + 8));
    }

    internal static unsafe string GetProjectDirectory(DaisyFarm.ProjController* proj)
    {
        return StringRootGet((gcroot<string>*)((nint)proj + 12));
    }

    internal static unsafe string GetProjectName(DaisyFarm.ProjController* proj)
    {
        return StringRootGet((gcroot<string>*)((nint)proj + 16));
    }

    /// <summary>
    /// Returns true only when OK is clicked; Cancel or closing the box returns false. The dialog's
    /// owner is the main form read from the app's first slot.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ConfirmExit(DaisyFarm.AppController* app)
    {
        return MessageBox.Show(
  FormRootGet((gcroot<DaisyFarm.Form1>*)app), 
  "終了しますか？", 
  "DAISY Farm", 
  MessageBoxButtons.OKCancel, 
  MessageBoxIcon.Asterisk, 
  MessageBoxDefaultButton.Button1) == DialogResult.OK;
    }

    /// <summary>
    /// Runs ProjControllerFree first. Only when bit 0 of flags is set does it also release the
    /// memory with delete. Either way it returns the original pointer, so with flags 0 the object
    /// is cleaned up but its storage stays allocated.
    /// </summary>
    internal static unsafe void* DeleteProjController(DaisyFarm.ProjController* proj, uint flags)
    {
        ProjControllerFree(proj);
        if ((flags & 1u) != 0u)
        {
            delete(proj);
        }
        return proj;
    }

    /// <summary>
    /// The view is stored in the controller's slot before it is parented and shown. By the time it
    /// appears under the main form, the controller already refers to it.
    /// </summary>
    internal static unsafe void OpenProjectView(DaisyFarm.AppController* app, DaisyFarm.ProjController* proj)
    {
        DaisyFarm.ProjectView view = new DaisyFarm.ProjectView(proj);
        ViewRootAssign((gcroot<DaisyFarm.ProjectView>*)proj, view);
        view.MdiParent = FormRootGet((gcroot<DaisyFarm.Form1>*)app);
        view.Show();
    }

    /// <summary>
    /// Returns null when no MDI child is active. Otherwise the child is cast to ProjectView, and
    /// that cast throws InvalidCastException if a form of another type is active.
    /// </summary>
    internal static unsafe DaisyFarm.ProjectView GetActiveProjectView(DaisyFarm.AppController* app)
    {
        Form form = FormRootTarget((gcroot<DaisyFarm.Form1>*)app).ActiveMdiChild;
        if (form == null)
        {
            return null;
        }
        return (DaisyFarm.ProjectView)form;
    }

    /// <summary>
    /// Passes true as CloseActiveProject's third argument. ProjRequestClose passes false for both
    /// flags.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool CloseProject(DaisyFarm.AppController* app, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        return CloseActiveProject(app, get_menu_status, true);
    }

    /// <summary>
    /// Returns null in two cases: no child form is active, or the active view's getProjController
    /// returns null.
    /// </summary>
    internal static unsafe DaisyFarm.ProjController* GetActiveProjController(DaisyFarm.AppController* app)
    {
        Form form = FormRootTarget((gcroot<DaisyFarm.Form1>*)app).ActiveMdiChild;
        DaisyFarm.ProjectView view = (form == null) ? null : ((DaisyFarm.ProjectView)form);
        if (view == null)
        {
            return null;
        }
        return view.getProjController();
    }

    /// <summary>
    /// This handler and the following ones share one shape. Each finds the active ProjectView and
    /// fetches its controller, returning false when either is missing. Otherwise it forwards
    /// get_menu_status to the per-project routine and returns that result. With no project open,
    /// every one of them reports false, even for a status query.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool SaveProject(DaisyFarm.AppController* app, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        Form form = FormRootTarget((gcroot<DaisyFarm.Form1>*)app).ActiveMdiChild;
        DaisyFarm.ProjectView view = (form == null) ? null : ((DaisyFarm.ProjectView)form);
        DaisyFarm.ProjController* proj;
        if (view == null || (proj = view.getProjController()) == null)
        {
            return false;
        }
        return ProjSave(proj, get_menu_status);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool AddTextFile(DaisyFarm.AppController* app, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        Form form = FormRootTarget((gcroot<DaisyFarm.Form1>*)app).ActiveMdiChild;
        DaisyFarm.ProjectView view = (form == null) ? null : ((DaisyFarm.ProjectView)form);
        DaisyFarm.ProjController* proj;
        if (view == null || (proj = view.getProjController()) == null)
        {
            return false;
        }
        return ProjAddTextFile(proj, get_menu_status);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool EditTextFile(DaisyFarm.AppController* app, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        Form form = FormRootTarget((gcroot<DaisyFarm.Form1>*)app).ActiveMdiChild;
        DaisyFarm.ProjectView view = (form == null) ? null : ((DaisyFarm.ProjectView)form);
        DaisyFarm.ProjController* proj;
        if (view == null || (proj = view.getProjController()) == null)
        {
            return false;
        }
        return ProjEditTextFile(proj, get_menu_status);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool RemoveTextFile(DaisyFarm.AppController* app, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        Form form = FormRootTarget((gcroot<DaisyFarm.Form1>*)app).ActiveMdiChild;
        DaisyFarm.ProjectView view = (form == null) ? null : ((DaisyFarm.ProjectView)form);
        DaisyFarm.ProjController* proj;
        if (view == null || (proj = view.getProjController()) == null)
        {
            return false;
        }
        return ProjRemoveTextFile(proj, get_menu_status);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool PreviewProject(DaisyFarm.AppController* app, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        Form form = FormRootTarget((gcroot<DaisyFarm.Form1>*)app).ActiveMdiChild;
        DaisyFarm.ProjectView view = (form == null) ? null : ((DaisyFarm.ProjectView)form);
        DaisyFarm.ProjController* proj;
        if (view == null || (proj = view.getProjController()) == null)
        {
            return false;
        }
        return ProjPreview(proj, get_menu_status);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool AddImageFile(DaisyFarm.AppController* app, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        Form form = FormRootTarget((gcroot<DaisyFarm.Form1>*)app).ActiveMdiChild;
        DaisyFarm.ProjectView view = (form == null) ? null : ((DaisyFarm.ProjectView)form);
        DaisyFarm.ProjController* proj;
        if (view == null || (proj = view.getProjController()) == null)
        {
            return false;
        }
        return ProjAddImageFile(proj, get_menu_status);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool EditImageFile(DaisyFarm.AppController* app, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        Form form = FormRootTarget((gcroot<DaisyFarm.Form1>*)app).ActiveMdiChild;
        DaisyFarm.ProjectView view = (form == null) ? null : ((DaisyFarm.ProjectView)form);
        DaisyFarm.ProjController* proj;
        if (view == null || (proj = view.getProjController()) == null)
        {
            return false;
        }
        return ProjEditImageFile(proj, get_menu_status);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool RemoveImageFile(DaisyFarm.AppController* app, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        Form form = FormRootTarget((gcroot<DaisyFarm.Form1>*)app).ActiveMdiChild;
        DaisyFarm.ProjectView view = (form == null) ? null : ((DaisyFarm.ProjectView)form);
        DaisyFarm.ProjController* proj;
        if (view == null || (proj = view.getProjController()) == null)
        {
            return false;
        }
        return ProjRemoveImageFile(proj, get_menu_status);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ConvertProject(DaisyFarm.AppController* app, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        Form form = FormRootTarget((gcroot<DaisyFarm.Form1>*)app).ActiveMdiChild;
        DaisyFarm.ProjectView view = (form == null) ? null : ((DaisyFarm.ProjectView)form);
        DaisyFarm.ProjController* proj;
        if (view == null || (proj = view.getProjController()) == null)
        {
            return false;
        }
        return ProjConvert(proj, get_menu_status);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ClearOutput(DaisyFarm.AppController* app, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        Form form = FormRootTarget((gcroot<DaisyFarm.Form1>*)app).ActiveMdiChild;
        DaisyFarm.ProjectView view = (form == null) ? null : ((DaisyFarm.ProjectView)form);
        DaisyFarm.ProjController* proj;
        if (view == null || (proj = view.getProjController()) == null)
        {
            return false;
        }
        return ProjClearOutput(proj, get_menu_status);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ShowSettings(DaisyFarm.AppController* app, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        Form form = FormRootTarget((gcroot<DaisyFarm.Form1>*)app).ActiveMdiChild;
        DaisyFarm.ProjectView view = (form == null) ? null : ((DaisyFarm.ProjectView)form);
        DaisyFarm.ProjController* proj;
        if (view == null || (proj = view.getProjController()) == null)
        {
            return false;
        }
        return ProjShowSettings(proj, get_menu_status);
    }

    /// <summary>
    /// Reads TextEditor from the per-user settings key into the app's string slot at offset 20. A
    /// missing key or missing value leaves the slot untouched. A value that is not a string is
    /// stored as null because of the as cast.
    /// </summary>
    internal static unsafe void LoadAppSettings(DaisyFarm.AppController* app)
    {
        Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\LORLALOR\\DaisyFarm\\1.1");
        if (key != null)
        {
            object value = key.GetValue("TextEditor");
            if (value != null)
            {
                StringRootAssign((gcroot<string>*)((nint)app + 20), value as string);
            }
            key.Close();
        }
    }

    /// <summary>
    /// Opens the key for writing and creates it when absent. Any exception from SetValue is caught
    /// and dropped, so the key is still closed afterwards.
    /// </summary>
    internal static unsafe void SaveAppSettings(DaisyFarm.AppController* app)
    {
        Microsoft.Win32.RegistryKey key;
        Microsoft.Win32.RegistryKey root = Microsoft.Win32.Registry.CurrentUser;
        key = root.OpenSubKey("Software\\LORLALOR\\DaisyFarm\\1.1", true);
        if (key == null)
        {
            key = root.CreateSubKey("Software\\LORLALOR\\DaisyFarm\\1.1");
        }
        try
        {
            key.SetValue("TextEditor", StringRootGet((gcroot<string>*)((nint)app + 20)));
        }
        catch (System.Exception)
        {
        }
        key.Close();
    }

    /// <summary>
    /// When get_menu_status is true it only reports the item as available. Otherwise it appends the
    /// help file name to the directory in the app's slot at offset 4 and asks the shell to open
    /// that path with the Open verb. A Win32Exception, such as a missing file or no associated
    /// program, shows a message and returns false. Exceptions of other types propagate to the
    /// caller.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ShowHelp(DaisyFarm.AppController* app, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        if (get_menu_status)
        {
            return true;
        }
        try
        {
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            // For a base directory D, the path handed to the shell is D\jp_help_pc.html. If the
            // slot holds null, the StringBuilder simply starts empty.
            System.Text.StringBuilder path = new System.Text.StringBuilder(StringRootGet((gcroot<string>*)((nint)app + 4)));
            path.Append("\\jp_help_pc.html");
            process.StartInfo.FileName = path.ToString();
            process.StartInfo.Verb = "Open";
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(
  FormRootGet((gcroot<DaisyFarm.Form1>*)app), 
  "ヘルプファイル(jp_help_pc.html)が開けません。", 
  "エラー: ヘルプ", 
  MessageBoxButtons.OK, 
  MessageBoxIcon.Asterisk, 
  MessageBoxDefaultButton.Button1);
            return false;
        }
    }

    /// <summary>
    /// Same sequence as ShowHelp, but it opens index.html and shows its own message on failure.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ShowHelpIndex(DaisyFarm.AppController* app, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        if (get_menu_status)
        {
            return true;
        }
        try
        {
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            System.Text.StringBuilder path = new System.Text.StringBuilder(StringRootGet((gcroot<string>*)((nint)app + 4)));
            path.Append("\\index.html");
            process.StartInfo.FileName = path.ToString();
            process.StartInfo.Verb = "Open";
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(
  FormRootGet((gcroot<DaisyFarm.Form1>*)app), 
  "ヘルプ目次ファイル(index.html)が開けません。", 
  "エラー: ヘルプ目次ファイル", 
  MessageBoxButtons.OK, 
  MessageBoxIcon.Asterisk, 
  MessageBoxDefaultButton.Button1);
            return false;
        }
    }

    /// <summary>
    /// Builds the version text around the label from GetBuildLabel. It returns true after the box
    /// is closed, and false is never returned.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ShowVersion(DaisyFarm.AppController* app, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        if (get_menu_status)
        {
            return true;
        }
        string message;
        string build = new string(GetBuildLabel());
        message = string.Format(
  "DAISY Farm Version 1.1.1\n\nビルド: {0}\n\nWebAsmエンジン Copyright 2005-2013 (C) エグザンプル工房\nPresented by エグザンプル財団", 
  build);
        MessageBox.Show(
  FormRootGet((gcroot<DaisyFarm.Form1>*)app), 
  message, 
  "バージョン情報", 
  MessageBoxButtons.OK, 
  MessageBoxIcon.Asterisk, 
  MessageBoxDefaultButton.Button1);
        return true;
    }

    /// <summary>
    /// Dispatches on the active view's selected tab. Index 1 goes to AddTextFile, index 2 to
    /// AddImageFile, and any other index shows a prompt to pick one of those tabs. EditFileCommand
    /// and RemoveFileCommand use the same mapping.
    /// </summary>
    internal static unsafe void AddFileCommand(DaisyFarm.AppController* app)
    {
        Form form = FormRootTarget((gcroot<DaisyFarm.Form1>*)app).ActiveMdiChild;
        DaisyFarm.ProjectView view = (form == null) ? null : ((DaisyFarm.ProjectView)form);
        DaisyFarm.ProjController* proj;
        if (view == null || (proj = view.getProjController()) == null)
        {
            MessageBox.Show(
  FormRootGet((gcroot<DaisyFarm.Form1>*)app), 
  "プロジェクトがありません。", 
  "DAISY Farm", 
  MessageBoxButtons.OK, 
  MessageBoxIcon.Asterisk, 
  MessageBoxDefaultButton.Button1);
        }
        else
        {
            // The view is read again through the controller's slot instead of reusing view, so
            // both must name the same form. The inner handlers get false so that they act, and
            // they look up the active project again themselves.
            switch (ViewRootGet((gcroot<DaisyFarm.ProjectView>*)proj).selectedTabIndex())
            {
                case 1:
                {
                    AddTextFile(app, false);
                    break;
                }
                case 2:
                {
                    AddImageFile(app, false);
                    break;
                }
                default:
                {
                    MessageBox.Show(
  FormRootGet((gcroot<DaisyFarm.Form1>*)app), 
  "テキストファイルもしくは画像ファイルのタブを選択してください", 
  "DAISY Farm", 
  MessageBoxButtons.OK, 
  MessageBoxIcon.Asterisk, 
  MessageBoxDefaultButton.Button1);
                    break;
                }
            }
        }
    }

    internal static unsafe void EditFileCommand(DaisyFarm.AppController* app)
    {
        Form form = FormRootTarget((gcroot<DaisyFarm.Form1>*)app).ActiveMdiChild;
        DaisyFarm.ProjectView view = (form == null) ? null : ((DaisyFarm.ProjectView)form);
        DaisyFarm.ProjController* proj;
        if (view == null || (proj = view.getProjController()) == null)
        {
            MessageBox.Show(
  FormRootGet((gcroot<DaisyFarm.Form1>*)app), 
  "プロジェクトがありません。", 
  "DAISY Farm", 
  MessageBoxButtons.OK, 
  MessageBoxIcon.Asterisk, 
  MessageBoxDefaultButton.Button1);
        }
        else
        {
            switch (ViewRootGet((gcroot<DaisyFarm.ProjectView>*)proj).selectedTabIndex())
            {
                case 1:
                {
                    EditTextFile(app, false);
                    break;
                }
                case 2:
                {
                    EditImageFile(app, false);
                    break;
                }
                default:
                {
                    MessageBox.Show(
  FormRootGet((gcroot<DaisyFarm.Form1>*)app), 
  "テキストファイルもしくは画像ファイルのタブを選択してください", 
  "DAISY Farm", 
  MessageBoxButtons.OK, 
  MessageBoxIcon.Asterisk, 
  MessageBoxDefaultButton.Button1);
                    break;
                }
            }
        }
    }

    internal static unsafe void RemoveFileCommand(DaisyFarm.AppController* app)
    {
        Form form = FormRootTarget((gcroot<DaisyFarm.Form1>*)app).ActiveMdiChild;
        DaisyFarm.ProjectView view = (form == null) ? null : ((DaisyFarm.ProjectView)form);
        DaisyFarm.ProjController* proj;
        if (view == null || (proj = view.getProjController()) == null)
        {
            MessageBox.Show(
  FormRootGet((gcroot<DaisyFarm.Form1>*)app), 
  "プロジェクトがありません。", 
  "DAISY Farm", 
  MessageBoxButtons.OK, 
  MessageBoxIcon.Asterisk, 
  MessageBoxDefaultButton.Button1);
        }
        else
        {
            switch (ViewRootGet((gcroot<DaisyFarm.ProjectView>*)proj).selectedTabIndex())
            {
                case 1:
                {
                    RemoveTextFile(app, false);
                    break;
                }
                case 2:
                {
                    RemoveImageFile(app, false);
                    break;
                }
                default:
                {
                    MessageBox.Show(
  FormRootGet((gcroot<DaisyFarm.Form1>*)app), 
  "テキストファイルもしくは画像ファイルのタブを選択してください", 
  "DAISY Farm", 
  MessageBoxButtons.OK, 
  MessageBoxIcon.Asterisk, 
  MessageBoxDefaultButton.Button1);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Checks for an active project only so it can show a message when none exists. ConvertProject
    /// repeats the lookup and does the work. The three commands after this one follow the same
    /// pattern.
    /// </summary>
    internal static unsafe void ConvertCommand(DaisyFarm.AppController* app)
    {
        Form form = FormRootTarget((gcroot<DaisyFarm.Form1>*)app).ActiveMdiChild;
        DaisyFarm.ProjectView view = (form == null) ? null : ((DaisyFarm.ProjectView)form);
        if (view == null || view.getProjController() == null)
        {
            MessageBox.Show(
  FormRootGet((gcroot<DaisyFarm.Form1>*)app), 
  "プロジェクトがありません。", 
  "DAISY Farm", 
  MessageBoxButtons.OK, 
  MessageBoxIcon.Asterisk, 
  MessageBoxDefaultButton.Button1);
        }
        else
        {
            ConvertProject(app, false);
        }
    }

    internal static unsafe void ClearOutputCommand(DaisyFarm.AppController* app)
    {
        Form form = FormRootTarget((gcroot<DaisyFarm.Form1>*)app).ActiveMdiChild;
        DaisyFarm.ProjectView view = (form == null) ? null : ((DaisyFarm.ProjectView)form);
        if (view == null || view.getProjController() == null)
        {
            MessageBox.Show(
  FormRootGet((gcroot<DaisyFarm.Form1>*)app), 
  "プロジェクトがありません。", 
  "DAISY Farm", 
  MessageBoxButtons.OK, 
  MessageBoxIcon.Asterisk, 
  MessageBoxDefaultButton.Button1);
        }
        else
        {
            ClearOutput(app, false);
        }
    }

    internal static unsafe void PreviewCommand(DaisyFarm.AppController* app)
    {
        Form form = FormRootTarget((gcroot<DaisyFarm.Form1>*)app).ActiveMdiChild;
        DaisyFarm.ProjectView view = (form == null) ? null : ((DaisyFarm.ProjectView)form);
        if (view == null || view.getProjController() == null)
        {
            MessageBox.Show(
  FormRootGet((gcroot<DaisyFarm.Form1>*)app), 
  "プロジェクトがありません。", 
  "DAISY Farm", 
  MessageBoxButtons.OK, 
  MessageBoxIcon.Asterisk, 
  MessageBoxDefaultButton.Button1);
        }
        else
        {
            PreviewProject(app, false);
        }
    }

    internal static unsafe void SettingsCommand(DaisyFarm.AppController* app)
    {
        Form form = FormRootTarget((gcroot<DaisyFarm.Form1>*)app).ActiveMdiChild;
        DaisyFarm.ProjectView view = (form == null) ? null : ((DaisyFarm.ProjectView)form);
        if (view == null || view.getProjController() == null)
        {
            MessageBox.Show(
  FormRootGet((gcroot<DaisyFarm.Form1>*)app), 
  "プロジェクトがありません。", 
  "DAISY Farm", 
  MessageBoxButtons.OK, 
  MessageBoxIcon.Asterisk, 
  MessageBoxDefaultButton.Button1);
        }
        else
        {
            ShowSettings(app, false);
        }
    }

    /// <summary>
    /// A gcroot slot holds a GCHandle value truncated to a 32-bit int in its first 4 bytes. Init
    /// allocates a normal handle with a null target, so later Assign calls only change the target
    /// and never allocate.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe gcroot<DaisyFarm.Form1>* FormRootInit(gcroot<DaisyFarm.Form1>* root)
    {
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(int*)root = (int)handle.ToPointer();
        return root;
    }

    /// <summary>
    /// Allocates the handle already pointing at target, so no separate Assign step is needed.
    /// </summary>
    internal static unsafe gcroot<DaisyFarm.Form1>* FormRootInit(gcroot<DaisyFarm.Form1>* root, DaisyFarm.Form1 target)
    {
        IntPtr handle = (IntPtr)GCHandle.Alloc(target);
        *(int*)root = (int)handle.ToPointer();
        return root;
    }

    /// <summary>
    /// Frees the handle and writes 0 into the slot. Until the slot is initialized again, any Get,
    /// Assign or second Free on it throws, because a zero value does not convert to a usable
    /// GCHandle.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FormRootFree(gcroot<DaisyFarm.Form1>* root)
    {
        IntPtr pointer = new IntPtr(*(int*)root);
        GCHandle handle = (GCHandle)pointer;
        handle.Free();
        *(int*)root = 0;
    }

    /// <summary>
    /// Reuses the handle already stored in the slot and only swaps its target, so the slot must
    /// have been initialized first.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe gcroot<DaisyFarm.Form1>* FormRootAssign(gcroot<DaisyFarm.Form1>* root, DaisyFarm.Form1 target)
    {
        IntPtr pointer = new IntPtr(*(int*)root);
        GCHandle handle = (GCHandle)pointer;
        handle.Target = target;
        return root;
    }

    /// <summary>
    /// Copies another slot's current target into this slot's own handle. The two slots keep
    /// separate handles afterwards.
    /// </summary>
    internal static unsafe gcroot<DaisyFarm.Form1>* FormRootAssign(gcroot<DaisyFarm.Form1>* root, gcroot<DaisyFarm.Form1>* other)
    {
        DaisyFarm.Form1 target = FormRootGet(other);
        IntPtr pointer = new IntPtr(*(int*)root);
        GCHandle handle = (GCHandle)pointer;
        handle.Target = target;
        return root;
    }

    [SecuritySafeCritical]
    internal static unsafe DaisyFarm.Form1 FormRootGet(gcroot<DaisyFarm.Form1>* root)
    {
        IntPtr pointer = new IntPtr(*(int*)root);
        GCHandle handle = (GCHandle)pointer;
        return (DaisyFarm.Form1)handle.Target;
    }

    /// <summary>
    /// Reads and casts the target exactly as FormRootGet does.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe DaisyFarm.Form1 FormRootTarget(gcroot<DaisyFarm.Form1>* root)
    {
        IntPtr pointer = new IntPtr(*(int*)root);
        GCHandle handle = (GCHandle)pointer;
        return (DaisyFarm.Form1)handle.Target;
    }

    /// <summary>
    /// String slots follow the same scheme as the form slots: Init with a null target, Assign to
    /// change it, and Free to release the handle and zero the slot.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe gcroot<string>* StringRootInit(gcroot<string>* root)
    {
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(int*)root = (int)handle.ToPointer();
        return root;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void StringRootFree(gcroot<string>* root)
    {
        IntPtr pointer = new IntPtr(*(int*)root);
        GCHandle handle = (GCHandle)pointer;
        handle.Free();
        *(int*)root = 0;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe gcroot<string>* StringRootAssign(gcroot<string>* root, string target)
    {
        IntPtr pointer = new IntPtr(*(int*)root);
        GCHandle handle = (GCHandle)pointer;
        handle.Target = target;
        return root;
    }

    [SecuritySafeCritical]
    internal static unsafe string StringRootGet(gcroot<string>* root)
    {
        IntPtr pointer = new IntPtr(*(int*)root);
        GCHandle handle = (GCHandle)pointer;
        return (string)handle.Target;
    }

    /// <summary>
    /// A ProjList keeps its inner linked list 4 bytes in, so every wrapper here offsets the list
    /// pointer by 4. Elements are cast to and from ProjController pointers. The list stores only
    /// pointers; adding or removing entries never creates or frees a controller.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjListIsEmpty(CCC.ProjList* list)
    {
        return ListIsEmpty((CCC.InnerLinkList*)((nint)list + 4));
    }

    internal static unsafe uint ProjListCount(CCC.ProjList* list)
    {
        return ListCount((CCC.InnerLinkList*)((nint)list + 4));
    }

    /// <summary>
    /// ListAppend returns nothing, so this method always reports true. ProjListAppend makes the
    /// same call without returning a result.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjListAdd(CCC.ProjList* list, DaisyFarm.ProjController* element)
    {
        ListAppend((CCC.InnerLinkList*)((nint)list + 4), (void*)element);
        return true;
    }

    internal static unsafe void ProjListClear(CCC.ProjList* list)
    {
        ListClear((CCC.InnerLinkList*)((nint)list + 4));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjListContains(CCC.ProjList* list, DaisyFarm.ProjController* element)
    {
        return ListContains((CCC.InnerLinkList*)((nint)list + 4), (void*)element);
    }

    internal static unsafe DaisyFarm.ProjController* ProjListAt(CCC.ProjList* list, uint vec_pos)
    {
        return (DaisyFarm.ProjController*)ListAt((CCC.InnerLinkList*)((nint)list + 4), vec_pos);
    }

    internal static unsafe uint ProjListIndexOf(CCC.ProjList* list, DaisyFarm.ProjController* element)
    {
        return ListIndexOf((CCC.InnerLinkList*)((nint)list + 4), (void*)element);
    }

    internal static unsafe DaisyFarm.ProjController* ProjListNext(CCC.ProjList* list, DaisyFarm.ProjController* element)
    {
        return (DaisyFarm.ProjController*)ListNext((CCC.InnerLinkList*)((nint)list + 4), (void*)element);
    }

    internal static unsafe DaisyFarm.ProjController* ProjListPrevious(CCC.ProjList* list, DaisyFarm.ProjController* element)
    {
        return (DaisyFarm.ProjController*)ListPrevious((CCC.InnerLinkList*)((nint)list + 4), (void*)element);
    }

    internal static unsafe DaisyFarm.ProjController* ProjListFirst(CCC.ProjList* list)
    {
        return (DaisyFarm.ProjController*)ListFirst((CCC.InnerLinkList*)((nint)list + 4));
    }

    internal static unsafe DaisyFarm.ProjController* ProjListLast(CCC.ProjList* list)
    {
        return (DaisyFarm.ProjController*)ListLast((CCC.InnerLinkList*)((nint)list + 4));
    }

    internal static unsafe void ProjListPrepend(CCC.ProjList* list, DaisyFarm.ProjController* element)
    {
        ListPrepend((CCC.InnerLinkList*)((nint)list + 4), (void*)element);
    }

    internal static unsafe DaisyFarm.ProjController* ProjListRemoveFirst(CCC.ProjList* list)
    {
        return (DaisyFarm.ProjController*)ListRemoveFirst((CCC.InnerLinkList*)((nint)list + 4));
    }

    internal static unsafe void ProjListAppend(CCC.ProjList* list, DaisyFarm.ProjController* element)
    {
        ListAppend((CCC.InnerLinkList*)((nint)list + 4), (void*)element);
    }

    internal static unsafe DaisyFarm.ProjController* ProjListRemoveLast(CCC.ProjList* list)
    {
        return (DaisyFarm.ProjController*)ListRemoveLast((CCC.InnerLinkList*)((nint)list + 4));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjListInsertBefore(CCC.ProjList* list, uint pos, DaisyFarm.ProjController* element)
    {
        return ListInsertBefore((CCC.InnerLinkList*)((nint)list + 4), pos, (void*)element);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjListInsertBefore(CCC.ProjList* list, DaisyFarm.ProjController* pos, DaisyFarm.ProjController* element)
    {
        return ListInsertBefore((CCC.InnerLinkList*)((nint)list + 4), (void*)pos, (void*)element);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjListInsertAfter(CCC.ProjList* list, uint pos, DaisyFarm.ProjController* element)
    {
        return ListInsertAfter((CCC.InnerLinkList*)((nint)list + 4), pos, (void*)element);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjListInsertAfter(CCC.ProjList* list, DaisyFarm.ProjController* pos, DaisyFarm.ProjController* element)
    {
        return ListInsertAfter((CCC.InnerLinkList*)((nint)list + 4), (void*)pos, (void*)element);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjListRemove(CCC.ProjList* list, DaisyFarm.ProjController* pos)
    {
        return ListRemove((CCC.InnerLinkList*)((nint)list + 4), (void*)pos);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjListRemove(CCC.ProjList* list, uint pos)
    {
        return ListRemove((CCC.InnerLinkList*)((nint)list + 4), pos);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjListReplace(CCC.ProjList* list, uint pos, DaisyFarm.ProjController* element)
    {
        return ListReplace((CCC.InnerLinkList*)((nint)list + 4), pos, (void*)element);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjListReplace(CCC.ProjList* list, DaisyFarm.ProjController* pos, DaisyFarm.ProjController* element)
    {
        return ListReplace((CCC.InnerLinkList*)((nint)list + 4), (void*)pos, (void*)element);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjListSwap(CCC.ProjList* list, DaisyFarm.ProjController* i1, DaisyFarm.ProjController* i2)
    {
        return ListSwap((CCC.InnerLinkList*)((nint)list + 4), (void*)i1, (void*)i2);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjListSwap(CCC.ProjList* list, uint n1, uint n2)
    {
        return ListSwap((CCC.InnerLinkList*)((nint)list + 4), n1, n2);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjListMoveToFront(CCC.ProjList* list, uint pos)
    {
        return ListMoveToFront((CCC.InnerLinkList*)((nint)list + 4), pos);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjListMoveToFront(CCC.ProjList* list, DaisyFarm.ProjController* pos)
    {
        return ListMoveToFront((CCC.InnerLinkList*)((nint)list + 4), (void*)pos);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjListMoveToBack(CCC.ProjList* list, uint pos)
    {
        return ListMoveToBack((CCC.InnerLinkList*)((nint)list + 4), pos);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjListMoveToBack(CCC.ProjList* list, DaisyFarm.ProjController* pos)
    {
        return ListMoveToBack((CCC.InnerLinkList*)((nint)list + 4), (void*)pos);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjListMove(CCC.ProjList* list, uint pos1, uint pos2)
    {
        return ListMove((CCC.InnerLinkList*)((nint)list + 4), pos1, pos2);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjListMove(CCC.ProjList* list, DaisyFarm.ProjController* pos1, DaisyFarm.ProjController* pos2)
    {
        return ListMove((CCC.InnerLinkList*)((nint)list + 4), (void*)pos1, (void*)pos2);
    }

    /// <summary>
    /// ProjectView slots use the same handle scheme as the form and string slots.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe gcroot<DaisyFarm.ProjectView>* ViewRootAssign(gcroot<DaisyFarm.ProjectView>* root, DaisyFarm.ProjectView target)
    {
        IntPtr pointer = new IntPtr(*(int*)root);
        GCHandle handle = (GCHandle)pointer;
        handle.Target = target;
        return root;
    }

    [SecuritySafeCritical]
    internal static unsafe DaisyFarm.ProjectView ViewRootGet(gcroot<DaisyFarm.ProjectView>* root)
    {
        IntPtr pointer = new IntPtr(*(int*)root);
        GCHandle handle = (GCHandle)pointer;
        return (DaisyFarm.ProjectView)handle.Target;
    }

    /// <summary>
    /// The iterator wrappers offset the iterator by 4 to reach the inner iterator and cast each
    /// returned element to a ProjController pointer.
    /// </summary>
    internal static unsafe DaisyFarm.ProjController* ProjIterFirst(CCC.ProjListIterator* iterator)
    {
        return (DaisyFarm.ProjController*)IteratorFirst((CCC.InnerLinkIterator*)((nint)iterator + 4));
    }

    internal static unsafe DaisyFarm.ProjController* ProjIterNext(CCC.ProjListIterator* iterator)
    {
        return (DaisyFarm.ProjController*)IteratorNext((CCC.InnerLinkIterator*)((nint)iterator + 4));
    }

    internal static unsafe DaisyFarm.ProjController* ProjIterPrevious(CCC.ProjListIterator* iterator)
    {
        return (DaisyFarm.ProjController*)IteratorPrevious((CCC.InnerLinkIterator*)((nint)iterator + 4));
    }

    internal static unsafe DaisyFarm.ProjController* ProjIterLast(CCC.ProjListIterator* iterator)
    {
        return (DaisyFarm.ProjController*)IteratorLast((CCC.InnerLinkIterator*)((nint)iterator + 4));
    }

    internal static unsafe DaisyFarm.ProjController* ProjIterCurrent(CCC.ProjListIterator* iterator)
    {
        return (DaisyFarm.ProjController*)IteratorCurrent((CCC.InnerLinkIterator*)((nint)iterator + 4));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjIterAtEnd(CCC.ProjListIterator* iterator)
    {
        return IteratorAtEnd((CCC.InnerLinkIterator*)((nint)iterator + 4));
    }

    internal static unsafe uint ProjIterIndex(CCC.ProjListIterator* iterator)
    {
        return IteratorIndex((CCC.InnerLinkIterator*)((nint)iterator + 4));
    }

    /// <summary>
    /// Startup order: the engine starts first, then the STA apartment and visual styles are set
    /// before any control is created, then a 28-byte AppController is allocated in native memory.
    /// Application.Run blocks until the main form closes.
    /// </summary>
    [STAThread]
    internal static unsafe int main(string[] args)
    {
        EngineStartup();
        // The apartment is changed only when the current thread is not already STA.
        if (System.Threading.Thread.CurrentThread.GetApartmentState() != System.Threading.ApartmentState.STA) System.Threading.Thread.CurrentThread.ApartmentState = System.Threading.ApartmentState.STA;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        DaisyFarm.AppController* memory = (DaisyFarm.AppController*)@new(28u);
        // The constructed flag frees the raw memory only when AppControllerInit throws. A null
        // allocation passes a null app on to the form instead of failing.
        bool constructed = false;
        DaisyFarm.AppController* app;
        try
        {
            if (memory != null)
            {
                app = AppControllerInit(memory);
                constructed = true;
            }
            else
            {
                app = null;
                constructed = true;
            }
        }
        finally
        {
            if (!constructed)
            {
                delete(memory);
            }
        }
        // Form1 receives the app pointer, which may be null, and runs the message loop. Teardown
        // below starts only after the form closes.
        Application.Run(
  new DaisyFarm.Form1(app));
        // Teardown runs AppControllerFree and then delete, in that order, and only for a non-null
        // app.
        if (app != null)
        {
            AppControllerFree(app);
            delete(app);
        }
        // The engine is shut down last, after the AppController memory is released. main returns 0
        // whatever EngineStartup or EngineShutdown reported.
        EngineShutdown();
        return 0;
    }

    /// <summary>
    /// Same contract as DeleteProjController: always free, release the memory only when bit 0 of
    /// flags is set, and return the pointer.
    /// </summary>
    internal static unsafe void* DeleteAppController(DaisyFarm.AppController* app, uint flags)
    {
        AppControllerFree(app);
        if ((flags & 1u) != 0u)
        {
            delete(app);
        }
        return app;
    }

    internal static unsafe sbyte* strchr(sbyte* _Str, int _Ch)
    {
        return NativeStrchr(_Str, _Ch);
    }

    /// <summary>
    /// Reads the String pointer stored 8 bytes into the JsonString.
    /// </summary>
    internal static unsafe CCC.String* JsonStringValue(CCC.JsonString* value)
    {
        return *(CCC.String**)((nint)value + 8);
    }

    /// <summary>
    /// The Model's first field is its Syntax pointer. SyntaxLexer below reads the Lexer pointer
    /// stored 4 bytes into that Syntax.
    /// </summary>
    internal static unsafe LorlalorWa.Syntax* ModelSyntax(LorlalorWa.Model* model)
    {
        return *(LorlalorWa.Syntax**)model;
    }

    /// <summary>
    /// DaisyFarmProj keeps four pointers at offsets 4, 8, 12 and 16: text list, image list,
    /// settings dictionary and metadata dictionary. These accessors read them without null checks.
    /// </summary>
    internal static unsafe CCC.JsonArray* ProjTextList(LorlalorWa.DaisyFarmProj* project)
    {
        return *(CCC.JsonArray**)((nint)project + 4);
    }

    internal static unsafe CCC.JsonArray* ProjImageList(LorlalorWa.DaisyFarmProj* project)
    {
        return *(CCC.JsonArray**)((nint)project + 8);
    }

    internal static unsafe CCC.JsonDict* ProjSettings(LorlalorWa.DaisyFarmProj* project)
    {
        return *(CCC.JsonDict**)((nint)project + 12);
    }

    internal static unsafe CCC.JsonDict* ProjMetadata(LorlalorWa.DaisyFarmProj* project)
    {
        return *(CCC.JsonDict**)((nint)project + 16);
    }

    /// <summary>
    /// Reads the same string slot that LoadAppSettings fills and SaveAppSettings writes out.
    /// </summary>
    internal static unsafe string GetTextEditorPath(DaisyFarm.AppController* app)
    {
        return StringRootGet((gcroot<string>*)((nint)app + 20));
    }

    /// <summary>
    /// Any nonzero byte at offset 24 counts as ready.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsReady(DaisyFarm.AppController* app)
    {
        return *(byte*)((nint)app + 24) != 0;
    }

    internal static unsafe LorlalorWa.Lexer* SyntaxLexer(LorlalorWa.Syntax* syntax)
    {
        return *(LorlalorWa.Lexer**)((nint)syntax + 4);
    }

    internal static unsafe void* DeleteDaisyFarmProj(LorlalorWa.DaisyFarmProj* project, uint flags)
    {
        DaisyFarmProjFree(project);
        if ((flags & 1u) != 0u)
        {
            delete(project);
        }
        return project;
    }

    /// <summary>
    /// Returns true only when a file was chosen and passed to ProjAddText; a cancelled dialog
    /// returns false. The filter offers .txt files first, then all files.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjAddTextFile(DaisyFarm.ProjController* proj, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        if (get_menu_status)
        {
            return true;
        }
        OpenFileDialog dialog = new OpenFileDialog();
        dialog.Filter = "テキストファイル (*.txt)|*.txt|全ファイル (*.*)|*.*";
        if (dialog.ShowDialog() == DialogResult.OK)
        {
            string fileName = dialog.FileName;
            ProjAddText(proj, fileName);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true whether or not a file was chosen. The result therefore does not show whether an
    /// image was added.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjAddImageFile(DaisyFarm.ProjController* proj, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        if (get_menu_status)
        {
            return true;
        }
        OpenFileDialog dialog = new OpenFileDialog();
        dialog.Filter = "JPEG (*.jpg)|*.jpg|GIF (*.gif)|*.gif";
        if (dialog.ShowDialog() == DialogResult.OK)
        {
            string fileName = dialog.FileName;
            ProjAddImage(proj, fileName);
        }
        return true;
    }

    /// <summary>
    /// Deletes the daisy3book folder and all its contents under the directory in the project's slot
    /// at offset 12. For a directory D the target is D\daisy3book. If that folder does not exist,
    /// nothing happens. Errors from Directory.Delete, such as a file in use, are not caught here.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjClearOutput(DaisyFarm.ProjController* proj, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        if (get_menu_status)
        {
            return true;
        }
        string path = StringRootGet((gcroot<string>*)((nint)proj + 12));
        path = path + "\\daisy3book";
        if (System.IO.Directory.Exists(path))
        {
            System.IO.Directory.Delete(path, true);
        }
        return true;
    }

    /// <summary>
    /// Writes the three flag bytes as 0 or 1 and the syntax and encoding ints as stored. They go
    /// into the same per-user key as the app settings. Failures during SetValue are swallowed, so
    /// the key is still closed.
    /// </summary>
    internal static unsafe void ProjSaveSettings(DaisyFarm.ProjController* proj)
    {
        Microsoft.Win32.RegistryKey key;
        Microsoft.Win32.RegistryKey root = Microsoft.Win32.Registry.CurrentUser;
        key = root.OpenSubKey("Software\\LORLALOR\\DaisyFarm\\1.1", true);
        if (key == null)
        {
            key = root.CreateSubKey("Software\\LORLALOR\\DaisyFarm\\1.1");
        }
        try
        {
            key.SetValue("SpanTenP", *(byte*)((nint)proj + 32) == 0 ? 0 : 1);
            key.SetValue("SpanPeriodP", *(byte*)((nint)proj + 33) == 0 ? 0 : 1);
            key.SetValue("SpanCommaP", *(byte*)((nint)proj + 34) == 0 ? 0 : 1);
            key.SetValue("Syntax", *(int*)((nint)proj + 36));
            key.SetValue("Encoding", *(int*)((nint)proj + 40));
        }
        catch (System.Exception)
        {
        }
        key.Close();
    }

    /// <summary>
    /// Switches the project's view to its settings tab. A status query returns true without
    /// touching the view.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjShowSettings(DaisyFarm.ProjController* proj, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        if (get_menu_status)
        {
            return true;
        }
        ViewRootTarget((gcroot<DaisyFarm.ProjectView>*)proj).selectSettingTab();
        return true;
    }

    /// <summary>
    /// The controller keeps its owning AppController pointer at offset 4. Closing goes through that
    /// app with both flags false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjRequestClose(DaisyFarm.ProjController* proj)
    {
        return CloseActiveProject(*(DaisyFarm.AppController**)((nint)proj + 4), false, false);
    }

    /// <summary>
    /// Sets a flag on the project's view through the controller's first slot.
    /// </summary>
    internal static unsafe void ProjSkipCloseCheck(DaisyFarm.ProjController* proj)
    {
        ViewRootTarget((gcroot<DaisyFarm.ProjectView>*)proj).setSkipCloseCheckP();
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe gcroot<DaisyFarm.ProjectView>* ViewRootInit(gcroot<DaisyFarm.ProjectView>* root)
    {
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(int*)root = (int)handle.ToPointer();
        return root;
    }

    /// <summary>
    /// Writing 0 after the free means a repeated Free throws at the conversion instead of freeing
    /// the same handle twice.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void ViewRootFree(gcroot<DaisyFarm.ProjectView>* root)
    {
        IntPtr pointer = new IntPtr(*(int*)root);
        GCHandle handle = (GCHandle)pointer;
        handle.Free();
        *(int*)root = 0;
    }

    [SecuritySafeCritical]
    internal static unsafe DaisyFarm.ProjectView ViewRootTarget(gcroot<DaisyFarm.ProjectView>* root)
    {
        IntPtr pointer = new IntPtr(*(int*)root);
        GCHandle handle = (GCHandle)pointer;
        return (DaisyFarm.ProjectView)handle.Target;
    }

    /// <summary>
    /// StrList mirrors ProjList. Its inner list is 4 bytes in, its elements are String pointers,
    /// and the list never copies or frees the strings.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StrListIsEmpty(CCC.StrList* list)
    {
        return ListIsEmpty((CCC.InnerLinkList*)((nint)list + 4));
    }

    internal static unsafe uint StrListCount(CCC.StrList* list)
    {
        return ListCount((CCC.InnerLinkList*)((nint)list + 4));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StrListAdd(CCC.StrList* list, CCC.String* element)
    {
        ListAppend((CCC.InnerLinkList*)((nint)list + 4), (void*)element);
        return true;
    }

    internal static unsafe void StrListClear(CCC.StrList* list)
    {
        ListClear((CCC.InnerLinkList*)((nint)list + 4));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StrListContains(CCC.StrList* list, CCC.String* element)
    {
        return ListContains((CCC.InnerLinkList*)((nint)list + 4), (void*)element);
    }

    internal static unsafe CCC.String* StrListAt(CCC.StrList* list, uint vec_pos)
    {
        return (CCC.String*)ListAt((CCC.InnerLinkList*)((nint)list + 4), vec_pos);
    }

    internal static unsafe uint StrListIndexOf(CCC.StrList* list, CCC.String* element)
    {
        return ListIndexOf((CCC.InnerLinkList*)((nint)list + 4), (void*)element);
    }

    internal static unsafe CCC.String* StrListNext(CCC.StrList* list, CCC.String* element)
    {
        return (CCC.String*)ListNext((CCC.InnerLinkList*)((nint)list + 4), (void*)element);
    }

    internal static unsafe CCC.String* StrListPrevious(CCC.StrList* list, CCC.String* element)
    {
        return (CCC.String*)ListPrevious((CCC.InnerLinkList*)((nint)list + 4), (void*)element);
    }

    internal static unsafe CCC.String* StrListFirst(CCC.StrList* list)
    {
        return (CCC.String*)ListFirst((CCC.InnerLinkList*)((nint)list + 4));
    }

    internal static unsafe CCC.String* StrListLast(CCC.StrList* list)
    {
        return (CCC.String*)ListLast((CCC.InnerLinkList*)((nint)list + 4));
    }

    internal static unsafe void StrListPrepend(CCC.StrList* list, CCC.String* element)
    {
        ListPrepend((CCC.InnerLinkList*)((nint)list + 4), (void*)element);
    }

    internal static unsafe CCC.String* StrListRemoveFirst(CCC.StrList* list)
    {
        return (CCC.String*)ListRemoveFirst((CCC.InnerLinkList*)((nint)list + 4));
    }

    internal static unsafe void StrListAppend(CCC.StrList* list, CCC.String* element)
    {
        ListAppend((CCC.InnerLinkList*)((nint)list + 4), (void*)element);
    }

    internal static unsafe CCC.String* StrListRemoveLast(CCC.StrList* list)
    {
        return (CCC.String*)ListRemoveLast((CCC.InnerLinkList*)((nint)list + 4));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StrListInsertBefore(CCC.StrList* list, uint pos, CCC.String* element)
    {
        return ListInsertBefore((CCC.InnerLinkList*)((nint)list + 4), pos, (void*)element);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StrListInsertBefore(CCC.StrList* list, CCC.String* pos, CCC.String* element)
    {
        return ListInsertBefore((CCC.InnerLinkList*)((nint)list + 4), (void*)pos, (void*)element);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StrListInsertAfter(CCC.StrList* list, uint pos, CCC.String* element)
    {
        return ListInsertAfter((CCC.InnerLinkList*)((nint)list + 4), pos, (void*)element);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StrListInsertAfter(CCC.StrList* list, CCC.String* pos, CCC.String* element)
    {
        return ListInsertAfter((CCC.InnerLinkList*)((nint)list + 4), (void*)pos, (void*)element);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StrListRemove(CCC.StrList* list, CCC.String* pos)
    {
        return ListRemove((CCC.InnerLinkList*)((nint)list + 4), (void*)pos);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StrListRemove(CCC.StrList* list, uint pos)
    {
        return ListRemove((CCC.InnerLinkList*)((nint)list + 4), pos);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StrListReplace(CCC.StrList* list, uint pos, CCC.String* element)
    {
        return ListReplace((CCC.InnerLinkList*)((nint)list + 4), pos, (void*)element);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StrListReplace(CCC.StrList* list, CCC.String* pos, CCC.String* element)
    {
        return ListReplace((CCC.InnerLinkList*)((nint)list + 4), (void*)pos, (void*)element);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StrListSwap(CCC.StrList* list, CCC.String* i1, CCC.String* i2)
    {
        return ListSwap((CCC.InnerLinkList*)((nint)list + 4), (void*)i1, (void*)i2);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StrListSwap(CCC.StrList* list, uint n1, uint n2)
    {
        return ListSwap((CCC.InnerLinkList*)((nint)list + 4), n1, n2);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StrListMoveToFront(CCC.StrList* list, uint pos)
    {
        return ListMoveToFront((CCC.InnerLinkList*)((nint)list + 4), pos);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StrListMoveToFront(CCC.StrList* list, CCC.String* pos)
    {
        return ListMoveToFront((CCC.InnerLinkList*)((nint)list + 4), (void*)pos);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StrListMoveToBack(CCC.StrList* list, uint pos)
    {
        return ListMoveToBack((CCC.InnerLinkList*)((nint)list + 4), pos);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StrListMoveToBack(CCC.StrList* list, CCC.String* pos)
    {
        return ListMoveToBack((CCC.InnerLinkList*)((nint)list + 4), (void*)pos);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StrListMove(CCC.StrList* list, uint pos1, uint pos2)
    {
        return ListMove((CCC.InnerLinkList*)((nint)list + 4), pos1, pos2);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StrListMove(CCC.StrList* list, CCC.String* pos1, CCC.String* pos2)
    {
        return ListMove((CCC.InnerLinkList*)((nint)list + 4), (void*)pos1, (void*)pos2);
    }

    /// <summary>
    /// String iterator wrappers, using the same 4-byte offset as the ProjController ones.
    /// </summary>
    internal static unsafe CCC.String* StrIterFirst(CCC.StrListIterator* iterator)
    {
        return (CCC.String*)IteratorFirst((CCC.InnerLinkIterator*)((nint)iterator + 4));
    }

    internal static unsafe CCC.String* StrIterNext(CCC.StrListIterator* iterator)
    {
        return (CCC.String*)IteratorNext((CCC.InnerLinkIterator*)((nint)iterator + 4));
    }

    internal static unsafe CCC.String* StrIterPrevious(CCC.StrListIterator* iterator)
    {
        return (CCC.String*)IteratorPrevious((CCC.InnerLinkIterator*)((nint)iterator + 4));
    }

    internal static unsafe CCC.String* StrIterLast(CCC.StrListIterator* iterator)
    {
        return (CCC.String*)IteratorLast((CCC.InnerLinkIterator*)((nint)iterator + 4));
    }

    internal static unsafe CCC.String* StrIterCurrent(CCC.StrListIterator* iterator)
    {
        return (CCC.String*)IteratorCurrent((CCC.InnerLinkIterator*)((nint)iterator + 4));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StrIterAtEnd(CCC.StrListIterator* iterator)
    {
        return IteratorAtEnd((CCC.InnerLinkIterator*)((nint)iterator + 4));
    }

    internal static unsafe uint StrIterIndex(CCC.StrListIterator* iterator)
    {
        return IteratorIndex((CCC.InnerLinkIterator*)((nint)iterator + 4));
    }

    /// <summary>
    /// Returns the inner list address so callers can use the raw list routines directly.
    /// </summary>
    internal static unsafe CCC.InnerLinkList* StrListInner(CCC.StrList* list)
    {
        return (CCC.InnerLinkList*)((nint)list + 4);
    }

    /// <summary>
    /// Builds the project's log as a chain in which each part feeds the next, so the steps must run
    /// in this order. First a 20-byte FileOutput writing to the WString path at offset 28. Then a
    /// 96-byte Spooler from Unicode to the UTF8N IO type into that output, and a UTF8N-to-UTF8N
    /// filter. Then a 76-byte LogSink into the spooler. Last, a 24-byte Log at level 0 holds all of
    /// them. The Log pointer is stored at offset 24.
    /// </summary>
    internal static unsafe void CreateLog(DaisyFarm.ProjController* proj)
    {
        LorlalorWa.Log* logMemory;
        CCC.LogSink* sinkMemory;
        CCC.Spooler* spooler, spoolerMemory;
        CCC.FileOutput* output;
        CCC.FileOutput* outputMemory = (CCC.FileOutput*)@new(20u);
        // Each try/finally releases the raw block only if its Init call threw. A null allocation
        // does not stop the chain: it yields a null part, and the later Init calls receive that
        // null.
        bool outputBuilt = false;
        try
        {
            if (outputMemory != null)
            {
                output = FileOutputInit(outputMemory, *(CCC.WString**)((nint)proj + 28));
                outputBuilt = true;
            }
            else
            {
                output = null;
                outputBuilt = true;
            }
        }
        finally
        {
            if (!outputBuilt)
            {
                delete(outputMemory);
            }
        }
        spoolerMemory = (CCC.Spooler*)@new(96u);
        bool spoolerBuilt = false;
        try
        {
            if (spoolerMemory != null)
            {
                // The spooler's output type comes from IOTypeOf(UTF8N) rather than a fixed IOType,
                // so it follows whatever that lookup returns.
                spooler = SpoolerInit(spoolerMemory, CCC.IOType.Unicode, IOTypeOf(CCC.CeId.UTF8N), (CCC.OFlow*)output);
                spoolerBuilt = true;
            }
            else
            {
                spooler = null;
                spoolerBuilt = true;
            }
        }
        finally
        {
            if (!spoolerBuilt)
            {
                delete(spoolerMemory);
            }
        }
        LorlalorWa.Log* log;
        CCC.LogSink* sink;
        CCC.CompositIFilter* filter = CreateConvertFilter(CCC.CeId.UTF8N, CCC.CeId.UTF8N);
        sinkMemory = (CCC.LogSink*)@new(76u);
        bool sinkBuilt = false;
        try
        {
            if (sinkMemory != null)
            {
                sink = LogSinkInit(sinkMemory, (CCC.OFlow*)spooler);
                sinkBuilt = true;
            }
            else
            {
                sink = null;
                sinkBuilt = true;
            }
        }
        finally
        {
            if (!sinkBuilt)
            {
                delete(sinkMemory);
            }
        }
        logMemory = (LorlalorWa.Log*)@new(24u);
        bool logBuilt = false;
        try
        {
            if (logMemory != null)
            {
                // The Log gets the FileOutput directly as well as through the spooler and sink.
                log = LogInit(logMemory, 0u, (CCC.OFlow*)output, CCC.CeId.UTF8N, spooler, filter, sink);
                logBuilt = true;
            }
            else
            {
                log = null;
                logBuilt = true;
            }
        }
        finally
        {
            if (!logBuilt)
            {
                delete(logMemory);
            }
        }
        *(LorlalorWa.Log**)((nint)proj + 24) = log;
    }

    /// <summary>
    /// LogFree runs before delete, so the Log's own cleanup finishes before its memory is released.
    /// The field is cleared afterwards, so a second call finds null and frees nothing.
    /// </summary>
    internal static unsafe void DeleteLog(DaisyFarm.ProjController* proj)
    {
        LorlalorWa.Log* log = *(LorlalorWa.Log**)((nint)proj + 24);
        if (log != null)
        {
            LogFree(log);
            delete(log);
        }
        *(LorlalorWa.Log**)((nint)proj + 24) = null;
    }

    /// <summary>
    /// Same free-then-maybe-delete contract as the other Delete routines, applied to a Log.
    /// </summary>
    internal static unsafe void* DeleteLogObject(LorlalorWa.Log* log, uint flags)
    {
        LogFree(log);
        if ((flags & 1u) != 0u)
        {
            delete(log);
        }
        return log;
    }

    /// <summary>
    /// A Conveyer's first two fields are its source and destination pointers, at offsets 0 and 4.
    /// These setters overwrite them without touching the flows they replace.
    /// </summary>
    internal static unsafe void ConveyerSetSource(CCC.Conveyer* conveyer, CCC.IFlow* src)
    {
        *(CCC.IFlow**)conveyer = src;
    }

    internal static unsafe void ConveyerSetDestination(CCC.Conveyer* conveyer, CCC.OFlow* dest)
    {
        *(CCC.OFlow**)((nint)conveyer + 4) = dest;
    }

    /// <summary>
    /// Allocates length + 1 bytes, copies each char whose code is below 255 as one byte, and ends
    /// with a zero byte. For "ab" the buffer is 3 bytes: 'a', 'b', 0. Characters at 255 or above
    /// are skipped, not replaced, so the text can be shorter than the buffer. A null string throws
    /// at Length before anything is allocated. The caller owns the buffer and releases it with
    /// delete.
    /// </summary>
    internal static unsafe sbyte* ToNativeString(string dotnet_str)
    {
        int index;
        sbyte* cursor;
        int length = dotnet_str.Length;
        char ch;
        sbyte* buffer = (sbyte*)@new((uint)(length + 1));
        cursor = buffer;
        index = 0;
        if (0 < length)
        {
            do
            {
                ch = dotnet_str[index];
                // The comparison is strict, so a char of exactly 255 is skipped as well.
                if (ch < 255u)
                {
                    *cursor = (sbyte)ch;
                    cursor = cursor + 1;
                }
                index = index + 1;
            } while (index < length);
        }
        *cursor = 0;
        return buffer;
    }

    /// <summary>
    /// Allocates a 28-byte WString, initializes it empty, and appends the UTF-16 code units one at
    /// a time. A surrogate pair therefore arrives as two separate units. The caller owns the
    /// result.
    /// </summary>
    internal static unsafe CCC.WString* ToWideString(string dotnet_str)
    {
        int index;
        CCC.WString* text; CCC.WString* memory;
        int length = dotnet_str.Length;
        memory = (CCC.WString*)@new(28u);
        bool constructed = false;
        try
        {
            if (memory != null)
            {
                text = WStringInit(memory);
                constructed = true;
            }
            else
            {
                text = null;
                constructed = true;
            }
        }
        finally
        {
            if (!constructed)
            {
                delete(memory);
            }
        }
        index = 0;
        if (0 < length)
        {
            do
            {
                char ch = dotnet_str[index];
                WStringAppend(text, ch);
                index = index + 1;
            } while (index < length);
        }
        return text;
    }

    /// <summary>
    /// Reads UTF-16 units up to the first zero, so the WString buffer must be zero-terminated. Any
    /// text after an embedded zero is lost.
    /// </summary>
    internal static unsafe string FromWideString(CCC.WString* utf16)
    {
        return new string((char*)WStringChars(utf16));
    }

    /// <summary>
    /// uint.MaxValue means no DllMain reason has been recorded. IsProcessAttach and IsProcessDetach
    /// test the values 1 and 0, the Windows process attach and detach reasons.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDllMainReasonSet()
    {
        return __native_dllmain_reason != uint.MaxValue;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsProcessAttach()
    {
        return __native_dllmain_reason == 1u;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsProcessDetach()
    {
        return __native_dllmain_reason == 0u;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsVcclritReasonSet()
    {
        return __native_vcclrit_reason != uint.MaxValue;
    }

    /// <summary>
    /// Returns false only when a DllMain reason is recorded, no vcclrit reason is recorded, and the
    /// reason is attach or detach. For example, reason 1 with vcclrit unset gives false, reason 1
    /// with vcclrit set gives true, and reason 2 gives true.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsSafeToInitialize()
    {
        if (__native_dllmain_reason == uint.MaxValue)
        {
            return true;
        }
        if (__native_vcclrit_reason != uint.MaxValue)
        {
            return true;
        }
        return __native_dllmain_reason != 1u && __native_dllmain_reason != 0u;
    }

    /// <summary>
    /// Carries both the exception that stopped loading and the one raised during cleanup, so
    /// neither is lost.
    /// </summary>
    internal static void ThrowNestedModuleLoadException(System.Exception innerException, System.Exception nestedException)
    {
        throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadException(string errorMessage, System.Exception innerException)
    {
        throw new ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// Handlers added here run when the module's domain unloads. RegisterUnloadEvents adds
    /// DomainUnload this way.
    /// </summary>
    internal static void RegisterModuleUninitializer(EventHandler handler)
    {
        ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    /// <summary>
    /// Copies a native GUID field by field, in the Guid constructor's argument order. The fields
    /// are a 4-byte value at 0, two 2-byte values at 4 and 6, then eight single bytes from 8 to 15.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe Guid ToGuid(_GUID* guid)
    {
        Guid result = new Guid((uint)(*(int*)guid), *(ushort*)((nint)guid + 4), *(ushort*)((nint)guid + 6), *(byte*)((nint)guid + 8), *(byte*)((nint)guid + 9), *(byte*)((nint)guid + 10), *(byte*)((nint)guid + 11), *(byte*)((nint)guid + 12), *(byte*)((nint)guid + 13), *(byte*)((nint)guid + 14), *(byte*)((nint)guid + 15));
        return result;
    }

    /// <summary>
    /// Returns 0 and has no other effect visible here.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe int DefaultDomainCallback(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        // Initialization is needed when there is per-process work not yet done, or native work
        // not yet done while the native startup state is still at its default.
        return DefaultDomainHasPerProcess() && !defaultDomainInitializedPerProcess || DefaultDomainHasNative() && !defaultDomainInitializedNative && __native_startup_state == default(__enative_startup_state);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsModuleReady()
    {
        return moduleReady;
    }

    /// <summary>
    /// The Reset routines put each startup flag back to its zero value. They do not undo any work
    /// that the flag recorded.
    /// </summary>
    internal static void ResetModuleInitialized()
    {
        moduleInitialized = 0;
    }

    internal static void ResetModuleUninitialized()
    {
        moduleUninitialized = 0;
    }

    internal static void ResetIsDefaultDomain()
    {
        isDefaultDomain = false;
    }

    internal static void ResetInitializedPerProcess()
    {
        initializedPerProcess = default(Progress.State);
    }

    internal static void ResetInitializedNative()
    {
        initializedNative = default(Progress.State);
    }

    internal static void ResetInitializedPerAppDomain()
    {
        initializedPerAppDomain = default(Progress.State);
    }

    internal static void ResetInitializedVtables()
    {
        initializedVtables = default(Progress.State);
    }

    /// <summary>
    /// Each stage first writes its own failure message into the LanguageSupport string slot. If a
    /// stage throws, LanguageSupportInitialize reports the last message written, which names the
    /// failing stage.
    /// </summary>
    [SecurityCritical]
    internal static unsafe void InitializeDefaultAppDomain(LanguageSupport* support)
    {
        StringRootAssign((gcroot<string>*)support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeDefaultDomain();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void RegisterUnloadEvents(LanguageSupport* support)
    {
        StringRootAssign((gcroot<string>*)support, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(new EventHandler(DomainUnload));
    }

    /// <summary>
    /// Runs the app-domain exit callbacks. DomainUnload and CleanupOnFailure both call it before
    /// deciding whether the default domain must be torn down too.
    /// </summary>
    [SecurityCritical]
    internal static void RunAppExitCallback()
    {
        _app_exit_callback();
    }

    [SecurityCritical]
    internal static unsafe int DefaultDomainExit(void* cookie)
    {
        // Both initialized flags are cleared so a later load in the default domain can initialize
        // again. The C runtime is shut down only if it was started here.
        _exit_callback();
        defaultDomainInitializedPerProcess = false;
        if (defaultDomainInitializedNativeFromCctor)
        {
            _cexit();
            __native_startup_state = default(__enative_startup_state);
            defaultDomainInitializedNativeFromCctor = false;
        }
        defaultDomainInitializedNative = false;
        return 0;
    }

    /// <summary>
    /// The Exchange makes the body run at most once, even if unload is signalled twice. The domain
    /// count goes down first, then the app exit callbacks run. Only the domain that brings the
    /// count to 0 uninitializes the default domain.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [PrePrepareMethod]
    internal static void DomainUnload(object source, EventArgs arguments)
    {
        if (moduleInitialized != 0 && Interlocked.Exchange(ref moduleUninitialized, 1) == 0)
        {
            bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
            RunAppExitCallback();
            if (lastDomain)
            {
                UninitializeDefaultDomain();
            }
        }
    }

    /// <summary>
    /// Undoes the domain count taken in LanguageSupportInitialize. Any exception during cleanup is
    /// rethrown as a nested load exception that also carries the original failure. The untyped
    /// catch covers throws that are not System.Exception.
    /// </summary>
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    internal static unsafe void CleanupOnFailure(LanguageSupport* support, System.Exception innerException)
    {
        try
        {
            bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
            RunAppExitCallback();
            if (lastDomain)
            {
                UninitializeDefaultDomain();
            }
        }
        catch (System.Exception exception)
        {
            ThrowNestedModuleLoadException(innerException, exception);
        }
        catch
        {
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    /// <summary>
    /// The LanguageSupport object is only a string gcroot slot at offset 0. Init allocates its
    /// handle and Free releases it.
    /// </summary>
    [SecurityCritical]
    internal static unsafe LanguageSupport* LanguageSupportInit(LanguageSupport* support)
    {
        StringRootInit((gcroot<string>*)support);
        return support;
    }

    [SecurityCritical]
    internal static unsafe void LanguageSupportFree(LanguageSupport* support)
    {
        StringRootFree((gcroot<string>*)support);
    }

    /// <summary>
    /// The increment sits in the finally of an empty try inside a constrained region. That way the
    /// increment and the counted flag cannot be separated by an asynchronous abort. counted then
    /// tells the catch blocks whether the count must be undone. Every failure ends in a
    /// ModuleLoadException carrying the slot's last message.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe void LanguageSupportInitialize(LanguageSupport* support)
    {
        bool counted = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            StringRootAssign((gcroot<string>*)support, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref domainCount);
                counted = true;
            }
            LanguageSupportInitializeCore(support);
        }
        catch (System.Exception exception)
        {
            if (counted)
            {
                CleanupOnFailure(support, exception);
            }
            // The message comes from the slot, so it names the last stage that had started, not
            // necessarily the generic text written at the top.
            ThrowModuleLoadException(StringRootGet((gcroot<string>*)support), exception);
        }
        catch
        {
            if (counted)
            {
                CleanupOnFailure(support, null);
            }
            ThrowModuleLoadException(StringRootGet((gcroot<string>*)support), null);
        }
    }

    /// <summary>
    /// Returns the lock's GCHandle boxed as a ValueType, or null when no handle value is stored.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe ValueType GetLockHandle()
    {
        if (lockHandle != null)
        {
            IntPtr pointer = new IntPtr(lockHandle);
            return GCHandle.FromIntPtr(pointer);
        }
        return null;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void SetLockObject(object value)
    {
        lockHandle = null;
        _lock_Set(value);
    }

    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    [DebuggerStepThrough]
    internal static bool LockExists()
    {
        return _lock_Get() != null;
    }

    /// <summary>
    /// The first reference creates a fresh lock object and restarts the count at 0 before
    /// incrementing, so after that first call the count is 1.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void AddLockRef()
    {
        if (!LockExists())
        {
            SetLockObject(new object());
            lockRefCount = 0;
        }
        lockRefCount = lockRefCount + 1;
    }

    /// <summary>
    /// When the count reaches 0 the lock object is destroyed and LockExists becomes false. After
    /// that, TryEnterLock and TryExitLock do nothing until another AddLockRef.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void RemoveLockRef()
    {
        lockRefCount = lockRefCount - 1;
        if (lockRefCount == 0)
        {
            _lock_Destruct();
        }
    }

    /// <summary>
    /// EnterLock and ExitLock fetch the lock object on every call, so they must only run while it
    /// exists. TryEnterLock and TryExitLock check that first.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void EnterLock()
    {
        Monitor.Enter(_lock_Get());
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ExitLock()
    {
        Monitor.Exit(_lock_Get());
    }

    /// <summary>
    /// Returns whether the lock was actually taken. _atexit_helper treats false as a failed
    /// registration.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static bool TryEnterLock()
    {
        bool entered = false;
        if (LockExists())
        {
            EnterLock();
            entered = true;
        }
        return entered;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    [SecurityCritical]
    internal static bool TryExitLock()
    {
        bool exited = false;
        if (LockExists())
        {
            ExitLock();
            exited = true;
        }
        return exited;
    }

    /// <summary>
    /// Returns false only if no lock object exists after the reference is added. _initatexit_m and
    /// _initatexit_app_domain skip their table setup in that case.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool InitializeLock()
    {
        AddLockRef();
        return LockExists();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void ReleaseLock()
    {
        RemoveLockRef();
    }

    /// <summary>
    /// Appends func to an exit table whose begin and end pointers are stored encoded. Its capacity,
    /// *__pexit_list_size, is counted in 4-byte slots. Returns 0 when func was stored. Returns -1
    /// for a null func, when no lock exists, or when growing the table ran out of memory. All table
    /// work happens under the shared lock, which is released in finally.
    /// </summary>
    [SecurityCritical]
    internal static unsafe int _atexit_helper(delegate*<void> func, uint* __pexit_list_size, delegate*<void>** __ponexitend_e, delegate*<void>** __ponexitbegin_e)
    {
        delegate*<void>* end; delegate*<void>* begin;
        uint size; uint bytes;
        int result;
        IntPtr fallbackBuffer;
        uint increment;
        IntPtr grownBuffer;
        uint extra;
        int used;
        delegate*<void> registered = null;
        if (func == null)
        {
            return -1;
        }
        if (TryEnterLock())
        {
            try
            {
                try
                {
                    begin = (delegate*<void>*)DecodePointer(*__ponexitbegin_e);
                    end = (delegate*<void>*)DecodePointer(*__ponexitend_e);
                    // used is a byte count; shifting right by 2 gives the number of filled slots.
                    // The table grows once that number reaches capacity: with capacity 32 and 32
                    // slots filled, 31 < 32 triggers growth.
                    used = (int)((nint)end - (nint)begin);
                    if (*__pexit_list_size - 1u < (uint)(used >>> 2))
                    {
                        try
                        {
                            // Growth adds as many bytes as the table already holds, capped at
                            // 2048, and capacity rises by the same number of slots, capped at 512.
                            // Capacity 32 (128 bytes) becomes 256 bytes and 64 slots. Capacity 600
                            // (2400 bytes) becomes 4448 bytes and 1112 slots.
                            bytes = *__pexit_list_size * 4u;
                            if (bytes < 2048u)
                            {
                                extra = bytes;
                            }
                            else
                            {
                                extra = 2048u;
                            }
                            IntPtr newSize = new IntPtr((int)(bytes + extra));
                            IntPtr oldBuffer = new IntPtr(begin);
                            grownBuffer = Marshal.ReAllocHGlobal(oldBuffer, newSize);
                            // ReAllocHGlobal may move the block, so end is rebuilt from the new
                            // base plus the old byte offset before begin is replaced.
                            end = (delegate*<void>*)((nint)grownBuffer.ToPointer() + used);
                            begin = (delegate*<void>*)grownBuffer.ToPointer();
                            size = *__pexit_list_size;
                            if (512u < size)
                            {
                                increment = 512u;
                            }
                            else
                            {
                                increment = size;
                            }
                            *__pexit_list_size = size + increment;
                        }
                        catch (OutOfMemoryException)
                        {
                            // If the large growth fails, a second attempt adds only 4 slots
                            // (16 bytes) while the count grows by the same 4 slots, so the count
                            // keeps matching the real buffer size.
                            IntPtr fallbackSize = new IntPtr(*(int*)__pexit_list_size * 4 + 16);
                            IntPtr oldBuffer = new IntPtr(begin);
                            fallbackBuffer = Marshal.ReAllocHGlobal(oldBuffer, fallbackSize);
                            // end is rebased by taking its distance from the old begin and adding
                            // the new base. begin is overwritten only afterwards, because this
                            // calculation still needs the old value.
                            end = (delegate*<void>*)((nint)fallbackBuffer.ToPointer() - (nint)begin + (nint)end);
                            begin = (delegate*<void>*)fallbackBuffer.ToPointer();
                            *__pexit_list_size = *__pexit_list_size + 4u;
                        }
                    }
                    *end = func;
                    end = end + 1;
                    // registered is set only after the slot is written, so a result of 0 means
                    // func really is in the table. The re-encoded begin and end pointers are
                    // stored back last.
                    registered = func;
                    *__ponexitbegin_e = (delegate*<void>*)EncodePointer(begin);
                    *__ponexitend_e = (delegate*<void>*)EncodePointer(end);
                }
                catch (OutOfMemoryException)
                {
                }
            }
            finally
            {
                TryExitLock();
            }
            // An OutOfMemoryException from the fallback reallocation lands in the outer catch.
            // registered then stays null, giving -1, and the stored table pointers are left as
            // they were.
            if (registered != null)
            {
                result = 0;
            }
            else
            {
                result = -1;
            }
        }
        else
        {
            result = -1;
        }
        return result;
    }

    /// <summary>
    /// Starts the module exit table with 128 bytes, room for 32 slots. Begin and end are encoded
    /// and equal, so the table reads as empty. Returns 1 on success and 0 when no lock could be set
    /// up; in that case the table is left untouched.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_m()
    {
        int result = 0;
        if (InitializeLock())
        {
            IntPtr buffer = Marshal.AllocHGlobal(128);
            __onexitbegin_m = (delegate*<void>*)EncodePointer(buffer.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32u;
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Same setup for the app-domain table, except it returns 1 even when the lock could not be set
    /// up and the table stays unallocated.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe int _initatexit_app_domain()
    {
        if (InitializeLock())
        {
            IntPtr buffer = Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(buffer.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }
        return 1;
    }

    /// <summary>
    /// Returns the handle of the module that defines ThisModule, which ResolveMethodPointer uses to
    /// resolve tokens.
    /// </summary>
    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// Treats the pointer value as a metadata method token, resolves it against this module, and
    /// returns the method's native entry pointer.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
    {
        IntPtr pointer;
        RuntimeMethodHandle method;
        ModuleHandle module = GetThisModuleHandle();
        method = module.ResolveMethodHandle((int)methodToken);
        pointer = method.GetFunctionPointer();
        return (delegate*<void*>)pointer.ToPointer();
    }
}
