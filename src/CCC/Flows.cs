using System.IO;
using System.Text;

internal partial class Module1
{
    // Each output flow keeps its write function at +0: (flow, bytes, count).
    internal static unsafe void FlowWrite(CCC.OFlow* flow, byte* data, uint count)
    {
        if (flow != null)
        {
            (*(delegate*<CCC.OFlow*, byte*, uint, void>*)flow)(flow, data, count);
        }
    }

    internal static unsafe void FileOutputWrite(CCC.OFlow* flow, byte* data, uint count)
    {
        using (FileStream file = new FileStream(FromWideString(*(CCC.WString**)((nint)flow + 4)), FileMode.Append))
        {
            byte[] bytes = new byte[count];
            System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)data, bytes, 0, (int)count);
            file.Write(bytes, 0, bytes.Length);
        }
    }

    // A file output starts the file anew and appends what is written to it.
    internal static unsafe partial CCC.FileOutput* FileOutputInit(CCC.FileOutput* output, CCC.WString* path)
    {
        *(delegate*<CCC.OFlow*, byte*, uint, void>*)output = &FileOutputWrite;
        *(CCC.WString**)((nint)output + 4) = path;
        File.WriteAllBytes(FromWideString(path), new byte[0]);
        return output;
    }

    internal static partial CCC.IOType IOTypeOf(CCC.CeId encoding)
    {
        return (encoding == CCC.CeId.UTF16LE || encoding == CCC.CeId.UTF16BE) ? CCC.IOType.Unicode : CCC.IOType.Byte;
    }

    // The spooler turns its input type (Unicode: UTF-16 bytes) into its output type (UTF-8).
    internal static unsafe void SpoolerWrite(CCC.OFlow* flow, byte* data, uint count)
    {
        Encoding input = *(CCC.IOType*)((nint)flow + 4) == CCC.IOType.Unicode ? Encoding.Unicode : Encoding.UTF8;
        Encoding output = *(CCC.IOType*)((nint)flow + 8) == CCC.IOType.Unicode ? Encoding.Unicode : Encoding.UTF8;
        byte[] bytes = output.GetBytes(input.GetString(data, (int)count));
        fixed (byte* converted = bytes)
        {
            FlowWrite(*(CCC.OFlow**)((nint)flow + 12), converted, (uint)bytes.Length);
        }
    }

    internal static unsafe partial CCC.Spooler* SpoolerInit(CCC.Spooler* spooler, CCC.IOType inputType, CCC.IOType outputType, CCC.OFlow* output)
    {
        *(delegate*<CCC.OFlow*, byte*, uint, void>*)spooler = &SpoolerWrite;
        *(CCC.IOType*)((nint)spooler + 4) = inputType;
        *(CCC.IOType*)((nint)spooler + 8) = outputType;
        *(CCC.OFlow**)((nint)spooler + 12) = output;
        return spooler;
    }

    internal static unsafe partial CCC.CompositIFilter* CreateConvertFilter(CCC.CeId sourceEncoding, CCC.CeId targetEncoding)
    {
        CCC.CompositIFilter* filter = (CCC.CompositIFilter*)@new(8u);
        *(CCC.CeId*)filter = sourceEncoding;
        *(CCC.CeId*)((nint)filter + 4) = targetEncoding;
        return filter;
    }

    // The log sink takes the engine's UTF-8 lines and hands them on as Unicode.
    internal static unsafe void SinkWrite(CCC.OFlow* flow, byte* data, uint count)
    {
        byte[] bytes = Encoding.Unicode.GetBytes(Encoding.UTF8.GetString(data, (int)count));
        fixed (byte* converted = bytes)
        {
            FlowWrite(*(CCC.OFlow**)((nint)flow + 4), converted, (uint)bytes.Length);
        }
    }

    internal static unsafe CCC.LogSink* LogSinkInit(CCC.LogSink* sink, CCC.OFlow* output)
    {
        *(delegate*<CCC.OFlow*, byte*, uint, void>*)sink = &SinkWrite;
        *(CCC.OFlow**)((nint)sink + 4) = output;
        return sink;
    }

    internal static unsafe partial LorlalorWa.Log* LogInit(LorlalorWa.Log* log, uint level, CCC.OFlow* output, CCC.CeId encoding, CCC.Spooler* spooler, CCC.CompositIFilter* filter, CCC.LogSink* sink)
    {
        *(uint*)log = level;
        *(CCC.OFlow**)((nint)log + 4) = output;
        *(CCC.CeId*)((nint)log + 8) = encoding;
        *(CCC.Spooler**)((nint)log + 12) = spooler;
        *(CCC.CompositIFilter**)((nint)log + 16) = filter;
        *(CCC.LogSink**)((nint)log + 20) = sink;
        return log;
    }

    // The log owns its chain; the output's path belongs to the controller.
    internal static unsafe partial void LogFree(LorlalorWa.Log* log)
    {
        for (int offset = 20; offset >= 12; offset -= 4)
        {
            delete(*(void**)((nint)log + offset));
        }
        delete(*(void**)((nint)log + 4));
    }

    /// <summary>
    /// Writes one line into the log: through the filter's conversion into the sink.
    /// </summary>
    internal static unsafe void LogWrite(LorlalorWa.Log* log, string line)
    {
        if (log == null)
        {
            return;
        }
        CCC.CompositIFilter* filter = *(CCC.CompositIFilter**)((nint)log + 16);
        CCC.String source, target;
        sbyte* chars = ToNativeUtf8(line + "\n");
        StringInit(&source, chars);
        delete(chars);
        if (ConvertEncoding(*(CCC.CeId*)filter, *(CCC.CeId*)((nint)filter + 4), &source, &target))
        {
            FlowWrite(*(CCC.OFlow**)((nint)log + 20), (byte*)StringChars(&target), *(uint*)((nint)(&target) + 4));
            StringFree(&target);
        }
        StringFree(&source);
    }
}
