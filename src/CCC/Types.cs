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

    // +0 vtable slot, +4 kind; bool/int +8 value; string +8 aj*; array/dict +8 InnerLinkList.
    [StructLayout(LayoutKind.Sequential, Size = 20)] internal struct JsonValue { }
    [StructLayout(LayoutKind.Sequential, Size = 20)] internal struct JsonArray { }
    [StructLayout(LayoutKind.Sequential, Size = 20)] internal struct JsonDict { }
    [StructLayout(LayoutKind.Sequential, Size = 12)] internal struct JsonString { }

    // Narrow string: +0 chars (zero-terminated), +4 length in bytes.
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct aj { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct cs { }
    // Wide string: +0 chars (zero-terminated UTF-16), +4 length, +8 capacity.
    [StructLayout(LayoutKind.Sequential, Size = 28)] internal struct ct { }

    // Output flows keep their write function at +0 as a C++ vtable would.
    [StructLayout(LayoutKind.Sequential, Size = 4)] internal struct OFlow { }
    // File output: +4 the wide path.
    [StructLayout(LayoutKind.Sequential, Size = 20)] internal struct dm { }
    // +4 input type, +8 output type, +12 OFlow* destination.
    [StructLayout(LayoutKind.Sequential, Size = 96)] internal struct Spooler { }
    // Log sink: +4 OFlow* destination.
    [StructLayout(LayoutKind.Sequential, Size = 76)] internal struct da { }
    // +0 source CeId, +4 target CeId.
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CompositIFilter { }

    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct Conveyer { }
    internal struct IFlow { }
    internal struct PthreadMutex { }
    internal struct UnivString { }
    internal struct aa { }
    internal struct an { }
    internal struct ck { }
    internal struct cp { }
    internal struct cu { }
    internal struct dn { }
    internal struct dp { }
    internal struct ed { }
    internal struct ee { }
    internal struct eg { }
    internal struct eh { }
}
