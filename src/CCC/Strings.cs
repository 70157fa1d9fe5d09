using System;
using System.Runtime.InteropServices;
using System.Text;

internal partial class Module1
{
    // String: +0 chars (zero-terminated), +4 length in bytes.
    internal static unsafe partial CCC.String* StringInit(CCC.String* text, sbyte* chars, uint length)
    {
        sbyte* buffer = (sbyte*)@new(length + 1u);
        Buffer.MemoryCopy(chars, buffer, length + 1u, length);
        buffer[length] = 0;
        *(sbyte**)text = buffer;
        *(uint*)((nint)text + 4) = length;
        return text;
    }

    internal static unsafe partial CCC.String* StringInit(CCC.String* text, sbyte* chars)
    {
        return StringInit(text, chars, (uint)(strchr(chars, 0) - chars));
    }

    internal static unsafe partial void StringFree(CCC.String* text)
    {
        delete(*(void**)text);
        *(sbyte**)text = null;
    }

    internal static unsafe partial sbyte* StringChars(CCC.String* text)
    {
        return *(sbyte**)text;
    }

    internal static unsafe partial void StringAssign(CCC.String* text, sbyte* source)
    {
        sbyte* old = *(sbyte**)text;
        StringInit(text, source);
        delete(old);
    }

    // WString: +0 chars (zero-terminated UTF-16), +4 length, +8 capacity.
    internal static unsafe partial CCC.WString* WStringInit(CCC.WString* text)
    {
        ushort* buffer = (ushort*)@new(32u);
        *buffer = 0;
        *(ushort**)text = buffer;
        *(uint*)((nint)text + 4) = 0u;
        *(uint*)((nint)text + 8) = 16u;
        return text;
    }

    internal static unsafe partial void WStringAppend(CCC.WString* text, ushort ch)
    {
        uint length = *(uint*)((nint)text + 4);
        uint capacity = *(uint*)((nint)text + 8);
        ushort* buffer = *(ushort**)text;
        // One char stays free for the terminating zero.
        if (length + 1u >= capacity)
        {
            capacity = capacity * 2u;
            ushort* grown = (ushort*)@new(capacity * 2u);
            Buffer.MemoryCopy(buffer, grown, capacity * 2u, length * 2u);
            delete(buffer);
            buffer = grown;
            *(ushort**)text = buffer;
            *(uint*)((nint)text + 8) = capacity;
        }
        buffer[length] = ch;
        buffer[length + 1u] = 0;
        *(uint*)((nint)text + 4) = length + 1u;
    }

    internal static unsafe partial ushort* WStringChars(CCC.WString* text)
    {
        return *(ushort**)text;
    }

    internal static unsafe partial void WStringFree(CCC.WString* text)
    {
        delete(*(void**)text);
        *(ushort**)text = null;
    }

    /// <summary>
    /// Paths and user text cross into the engine as UTF-8 (ToNativeString keeps only Latin-1).
    /// The caller frees the buffer with delete.
    /// </summary>
    internal static unsafe sbyte* ToNativeUtf8(string dotnet_str)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(dotnet_str);
        sbyte* buffer = (sbyte*)@new((uint)bytes.Length + 1u);
        Marshal.Copy(bytes, 0, (IntPtr)buffer, bytes.Length);
        buffer[bytes.Length] = 0;
        return buffer;
    }

    internal static unsafe string FromNativeUtf8(sbyte* text)
    {
        return new string(text, 0, (int)(strchr(text, 0) - text), Encoding.UTF8);
    }
}
