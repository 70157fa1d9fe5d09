using System.Runtime.InteropServices;

// The native engine's types. Their fields are reached through pointers and byte offsets, as
// Module1 reads them; the sizes are the allocation sizes of the engine.
namespace CCC
{
    internal enum CeId { SJIS, UTF8, UTF8N, UTF16LE, UTF16BE }

    internal enum IOType { Unicode, Byte }

    internal enum NLConv { None, LF }

    // +0 first node, +4 last node, +8 count; a node is next, previous, element.
    [StructLayout(LayoutKind.Sequential, Size = 12)] internal struct InnerLinkList { }
    // +0 list, +4 current node, +8 index.
    [StructLayout(LayoutKind.Sequential, Size = 12)] internal struct InnerLinkIterator { }

    // +0 vtable slot, +4 kind; bool/int +8 value; string +8 String*; array/dict +8 InnerLinkList.
    [StructLayout(LayoutKind.Sequential, Size = 20)] internal struct JsonValue { }
    [StructLayout(LayoutKind.Sequential, Size = 20)] internal struct JsonArray { }
    [StructLayout(LayoutKind.Sequential, Size = 20)] internal struct JsonDict { }
    [StructLayout(LayoutKind.Sequential, Size = 12)] internal struct JsonString { }

    // Narrow string: +0 chars (zero-terminated), +4 length in bytes.
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct String { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CString { }
    // Wide string: +0 chars (zero-terminated UTF-16), +4 length, +8 capacity.
    [StructLayout(LayoutKind.Sequential, Size = 28)] internal struct WString { }

    // Output flows keep their write function at +0 as a C++ vtable would.
    [StructLayout(LayoutKind.Sequential, Size = 4)] internal struct OFlow { }
    // File output: +4 the wide path.
    [StructLayout(LayoutKind.Sequential, Size = 20)] internal struct FileOutput { }
    // +4 input type, +8 output type, +12 OFlow* destination.
    [StructLayout(LayoutKind.Sequential, Size = 96)] internal struct Spooler { }
    // Log sink: +4 OFlow* destination.
    [StructLayout(LayoutKind.Sequential, Size = 76)] internal struct LogSink { }
    // +0 source CeId, +4 target CeId.
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CompositIFilter { }

    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct Conveyer { }
    internal struct IFlow { }
    internal struct PthreadMutex { }
    internal struct UnivString { }
    internal struct ProjList { }
    internal struct ProjListIterator { }
    internal struct StrList { }
    internal struct StrListIterator { }
    internal struct Array { }
    internal struct Encoder { }
    internal struct LockGuard { }
    internal struct Utf32String { }
    internal struct WStringReader { }
    internal struct Utf32Reader { }
    internal struct StringReader { }
}
