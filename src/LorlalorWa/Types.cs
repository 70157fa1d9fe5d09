using System.Runtime.InteropServices;

namespace LorlalorWa
{
    // The Z39.86-2005 package metadata, in the order of the engine's tables.
    internal enum Daisy3MetaType
    {
        Unknown = -1,
        DcTitle, DcCreator, DcSubject, DcDescription, DcPublisher, DcContributor, DcDate, DcType,
        DcFormat, DcIdentifier, DcSource, DcLanguage, DcRelation, DcCoverage, DcRights,
        DtbSourceDate, DtbSourceEdition, DtbSourcePublisher, DtbSourceRights, DtbSourceTitle,
        DtbMultimediaType, DtbMultimediaContent, DtbNarrator, DtbProducer, DtbProducedDate,
        DtbRevision, DtbRevisionDate, DtbRevisionDescription, DtbTotalTime, DtbAudioFormat,
        Count
    }

    internal enum SyntaxType { S2, S3, S4 }

    internal enum GeneratorType { Daisy3 }

    // +0 JsonDict* document; +4 texts, +8 images, +12 settings, +16 metadata (members of +0);
    // +20 String* text base, +24 String* image base.
    [StructLayout(LayoutKind.Sequential, Size = 28)]
    internal struct DaisyFarmProj
    {
        internal enum ReadStatus { Success, OpenError, FormatError }
    }

    // The six arguments of LogInit after the log, in order.
    [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct Log { }

    // +0 Syntax*, +4 GeneratorType, +8 String* output path, +12 String* image path, +16 JsonDict*
    // metadata, +20 the loaded texts (an InnerLinkList of SrcText*).
    [StructLayout(LayoutKind.Sequential, Size = 32)] internal struct Model { }
    // +0 SyntaxType, +4 Lexer*.
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct Syntax { }
    // +0 heading levels known, +4/+5/+6 span flags ten, period, comma.
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct Lexer { }
    internal struct S2Lexer { }
    internal struct S3Lexer { }
    internal struct S4Lexer { }
    // +0 String* name, +4 String* text (UTF-8, LF).
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct SrcText { }
}
