/*
 * Drives conversion end to end and checks the DAISY 3 files it writes, then tests the pieces under
 * it: encoding detection, the line lexer and the log file. MakeProject builds a project in a fresh
 * folder, so each conversion test starts from the same two texts, one image, all span flags on and
 * five metadata entries. The output is read back as XML and checked by XPath through one shared
 * namespace table. Each test ends with Ui.CloseAll so that its project does not stay open.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Xunit;

namespace DaisyFarm.Tests
{
    public unsafe class ConvertTests
    {
        /// <summary>
        /// Maps the short prefixes used in every XPath below (d for dtbook, s for SMIL, n for NCX,
        /// o for the OPF package, dc for Dublin Core) to their namespace URIs.
        /// </summary>
        private static readonly XmlNamespaceManager names = new XmlNamespaceManager(new NameTable());

        static ConvertTests()
        {
            names.AddNamespace("d", "http://www.daisy.org/z3986/2005/dtbook/");
            names.AddNamespace("s", "http://www.w3.org/2001/SMIL20/");
            names.AddNamespace("n", "http://www.daisy.org/z3986/2005/ncx/");
            names.AddNamespace("o", "http://openebook.org/namespaces/oeb-package/1.0/");
            names.AddNamespace("dc", "http://purl.org/dc/elements/1.1/");
        }

        private static XmlDocument Load(string path)
        {
            XmlDocument document = new XmlDocument();
            // With no resolver and DTDs ignored, the DOCTYPE lines of the generated files are not
            // fetched while loading.
            document.XmlResolver = null;
            document.Load(XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }));
            return document;
        }

        // A project with a Shift_JIS text, a UTF-8 text with an image, every span flag on and
        // the required metadata.
        private static ProjController* MakeProject(out string folder, bool image = true)
        {
            folder = Ui.NewFolder();
            ProjController* proj = Module1.CreateProject(Ui.App, Path.Combine(folder, "book.dfp"));
            // one.txt is Shift_JIS with CRLF line ends, and two.txt is UTF-8 without a byte order
            // mark with LF line ends, so the log can show a different detected encoding for each
            // under Encoding Auto.
            File.WriteAllBytes(Path.Combine(folder, "one.txt"), Encoding.GetEncoding(932).GetBytes("# 第一章\r\n吾輩は猫である。名前はまだ無い。\r\n"));
            // The bracketed line is the image reference. The fullwidth comma after つかぬ is the mark
            // the comma flag splits on, unlike the ideographic comma that the ten flag splits on.
            File.WriteAllText(Path.Combine(folder, "two.txt"), "## 第一節\n[pic.jpg]\nどこで生れたか、とんと見当がつかぬ，何でも\n# 第二章\n", new UTF8Encoding(false));
            // The image body is only the JPEG start and end markers. With image false the file is
            // left out, so conversion has a missing image to report.
            if (image) File.WriteAllBytes(Path.Combine(folder, "pic.jpg"), new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            Module1.ProjAddText(proj, Path.Combine(folder, "one.txt"));
            Module1.ProjAddText(proj, Path.Combine(folder, "two.txt"));
            Module1.ProjAddImage(proj, Path.Combine(folder, "pic.jpg"));
            Module1.SetSpanTen(proj, true);
            Module1.SetSpanPeriod(proj, true);
            Module1.SetSpanComma(proj, true);
            Module1.SetEncoding(proj, ProjController.Encoding.Auto);
            Module1.SetSyntaxType(proj, LorlalorWa.SyntaxType.S2);
            ProjectView view = Module1.GetProjectView(proj);
            // Only five entries are set here. dc:Format and the three required dtb entries are not
            // set, and the OPF test shows the generator fills them with fixed values.
            view.setMetadata(LorlalorWa.Daisy3MetaType.DcTitle, "吾輩は猫である");
            view.setMetadata(LorlalorWa.Daisy3MetaType.DcPublisher, "出版社");
            view.setMetadata(LorlalorWa.Daisy3MetaType.DcDate, "1905");
            view.setMetadata(LorlalorWa.Daisy3MetaType.DcIdentifier, "neko-1");
            view.setMetadata(LorlalorWa.Daisy3MetaType.DcLanguage, "ja");
            return proj;
        }

        [Fact]
        public void ConvertWritesALinkedDaisy3Book()
        {
            Ui.Run(() =>
            {
                ProjController* proj = MakeProject(out string folder);
                // The true call is the check that conversion is possible. The false call runs it
                // and shows the finished message.
                Assert.True(Module1.ConvertProject(Ui.App, true));
                Assert.True(Module1.ConvertProject(Ui.App, false));
                Assert.Contains("DAISY Farm: 変換が終了しました。", Ui.Shown);
                // Output goes to a daisy3book folder beside the project file, and the image is
                // copied into it.
                string output = Path.Combine(folder, "daisy3book");
                Assert.True(File.Exists(Path.Combine(output, "pic.jpg")));
                XmlDocument book = Load(Path.Combine(output, "book.xml"));
                XmlDocument smil = Load(Path.Combine(output, "book.smil"));
                var sents = book.SelectNodes("//d:sent", names).Cast<XmlElement>().ToList();
                // There are eight sentences in text order. Each heading becomes a sentence of its
                // own, and the span flags split after 。, 、 and ，, so どこで生れたか、 and とんと見当がつかぬ， each
                // stand alone.
                Assert.Equal(new[] { "第一章", "吾輩は猫である。", "名前はまだ無い。", "第一節", "どこで生れたか、", "とんと見当がつかぬ，", "何でも", "第二章" },
                    sents.Select(sent => sent.InnerText));
                // The fragment of each sentence's smilref names a par in book.smil, and that par's
                // text must point back to the same sentence id, so the links run both ways.
                foreach (XmlElement sent in sents)
                {
                    string par = sent.GetAttribute("smilref").Split('#')[1];
                    var text = (XmlElement)smil.SelectSingleNode("//s:par[@id='" + par + "']/s:text", names);
                    Assert.Equal("book.xml#" + sent.GetAttribute("id"), text.GetAttribute("src"));
                }
                // The image sits in an imggroup inside the level2 of 第一節, which is under the
                // level1 of 第一章, and its file name is the alt text.
                Assert.Equal("pic.jpg", ((XmlElement)book.SelectSingleNode("//d:level1/d:level2/d:imggroup/d:img", names)).GetAttribute("alt"));
                XmlDocument ncx = Load(Path.Combine(output, "book.ncx"));
                // The navMap nests headings by level: 第一節 is the child of the first point, 第一章,
                // and 第二章 is the second top-level point.
                Assert.Equal("第一節", ncx.SelectSingleNode("//n:navMap/n:navPoint[1]/n:navPoint/n:navLabel/n:text", names).InnerText);
                Assert.Equal("第二章", ncx.SelectSingleNode("//n:navMap/n:navPoint[2]/n:navLabel/n:text", names).InnerText);
                Assert.Equal("吾輩は猫である", ncx.SelectSingleNode("//n:docTitle/n:text", names).InnerText);
                // The log is named after the project file, so book.dfp gives book.log, and it
                // names each text with its detected encoding.
                string log = File.ReadAllText(Path.Combine(folder, "book.log"), Encoding.UTF8);
                Assert.Contains("one.txt (Shift_JIS)", log);
                Assert.Contains("two.txt (UTF-8N)", log);
                // Preview is available only while the output folder exists: true after conversion,
                // and false once ClearOutput has removed the folder.
                Assert.True(Module1.PreviewProject(Ui.App, true));
                Assert.True(Module1.ClearOutput(Ui.App, false));
                Assert.False(Directory.Exists(output));
                Assert.False(Module1.PreviewProject(Ui.App, true));
                Ui.CloseAll();
            });
        }

        [Fact]
        public void TheOpfHoldsWhatTheGeneratorWrites()
        {
            Ui.Run(() =>
            {
                MakeProject(out string folder);
                Module1.ConvertProject(Ui.App, false);
                // These values come from the generator and not from the project, since MakeProject
                // never sets dc:Format or the three dtb entries.
                XmlDocument opf = Load(Path.Combine(folder, "daisy3book", "book.opf"));
                Assert.Equal("ANSI/NISO Z39.86-2005", opf.SelectSingleNode("//dc:Format", names).InnerText);
                Assert.Equal("neko-1", opf.SelectSingleNode("//dc:Identifier[@id='uid']", names).InnerText);
                string Meta(string name) => ((XmlElement)opf.SelectSingleNode("//o:x-metadata/o:meta[@name='" + name + "']", names)).GetAttribute("content");
                Assert.Equal("textNCX", Meta("dtb:multimediaType"));
                Assert.Equal("text", Meta("dtb:multimediaContent"));
                Assert.Equal("0:00:00", Meta("dtb:totalTime"));
                // Manifest items come in this order: the package itself, the text, the SMIL, the
                // NCX, then the images.
                var hrefs = opf.SelectNodes("//o:manifest/o:item/@href", names).Cast<XmlNode>().Select(node => node.Value);
                Assert.Equal(new[] { "book.opf", "book.xml", "book.smil", "book.ncx", "pic.jpg" }, hrefs);
                // The first itemref of the spine refers to the SMIL item by its id.
                Assert.Equal("smil", ((XmlElement)opf.SelectSingleNode("//o:spine/o:itemref", names)).GetAttribute("idref"));
                Ui.CloseAll();
            });
        }

        [Fact]
        public void AFailedConversionWritesNothingAndTheLogSaysWhy()
        {
            Ui.Run(() =>
            {
                // Without the image file and with dc:Publisher blanked, conversion has two faults
                // to report.
                ProjController* proj = MakeProject(out string folder, image: false);
                Module1.GetProjectView(proj).setMetadata(LorlalorWa.Daisy3MetaType.DcPublisher, "");
                Assert.False(Module1.ConvertProject(Ui.App, false));
                // The message shown names the log path, and the log lists both the missing
                // metadata name and the missing image path.
                Assert.Contains(Ui.Shown, text => text.Contains("変換できませんでした") && text.Contains(Path.Combine(folder, "book.log")));
                string log = File.ReadAllText(Path.Combine(folder, "book.log"));
                Assert.Contains("必須の書誌情報がありません: dc:Publisher", log);
                Assert.Contains("画像ファイルがありません: " + Path.Combine(folder, "pic.jpg"), log);
                // A failed conversion leaves no output folder.
                Assert.False(Directory.Exists(Path.Combine(folder, "daisy3book")));
                Ui.CloseAll();
                // A fresh project with no texts makes both the check and the run fail, and its
                // log, empty.log, says that there are no text files.
                Module1.CreateProject(Ui.App, Path.Combine(folder, "empty.dfp"));
                Assert.False(Module1.ConvertProject(Ui.App, true));
                Assert.False(Module1.ConvertProject(Ui.App, false));
                Assert.Contains("テキストファイルがありません", File.ReadAllText(Path.Combine(folder, "empty.log")));
                Ui.CloseAll();
                // With every project closed, even the check for clearing output returns false.
                Assert.False(Module1.ClearOutput(Ui.App, true));
            });
        }

        [Fact]
        public void DetectEncodingReadsTheMarkThenUtf8ThenTheFallback()
        {
            Ui.Run(() =>
            {
                string folder = Ui.NewFolder();
                // Three files start with a byte order mark, one is UTF-8 without one, and one
                // holds Shift_JIS bytes. Each file is named after the enum value it should be
                // detected as.
                var cases = new Dictionary<CCC.CeId, byte[]>
                {
                    { CCC.CeId.UTF8, new byte[] { 0xEF, 0xBB, 0xBF, 0x41 } },
                    { CCC.CeId.UTF16LE, new byte[] { 0xFF, 0xFE, 0x41, 0 } },
                    { CCC.CeId.UTF16BE, new byte[] { 0xFE, 0xFF, 0, 0x41 } },
                    { CCC.CeId.UTF8N, Encoding.UTF8.GetBytes("猫") },
                    { CCC.CeId.SJIS, Encoding.GetEncoding(932).GetBytes("猫") },
                };
                foreach (var pair in cases)
                {
                    string path = Path.Combine(folder, pair.Key + ".txt");
                    File.WriteAllBytes(path, pair.Value);
                    // The path is passed to fopen as native UTF-8 and the mode as a native string.
                    // Both are freed with delete after fclose.
                    sbyte* file = Module1.ToNativeUtf8(path);
                    sbyte* mode = Module1.ToNativeString("rb");
                    _iobuf* stream = Module1.fopen(file, mode);
                    // SJIS is the fallback, so the last case passes whether its bytes are detected
                    // or simply fall through to it. The UTF8N case, in contrast, must be told
                    // apart from the fallback by its valid UTF-8.
                    Assert.Equal(pair.Key, Module1.DetectEncoding(CCC.CeId.SJIS, stream));
                    Module1.fclose(stream);
                    Module1.delete(file);
                    Module1.delete(mode);
                }
            });
        }

        /// <summary>
        /// Builds a throwaway 32-byte model, picks the syntax and lexes one line with the three
        /// span flags. The options call casts the lexer to S3Lexer for every syntax. The result is
        /// null when the line gives no block, otherwise the level as text followed by the spans.
        /// </summary>
        private static List<string> Lex(LorlalorWa.SyntaxType syntax, bool ten, bool period, bool comma, string line)
        {
            LorlalorWa.Model* model = Module1.ModelInit((LorlalorWa.Model*)Module1.@new(32u));
            Module1.ModelSetSyntax(model, syntax);
            LorlalorWa.Lexer* lexer = Module1.SyntaxLexer(Module1.ModelSyntax(model));
            Module1.S3LexerSetOptions((LorlalorWa.S3Lexer*)lexer, ten, period, comma);
            LorlalorWa.TextBlock block = Module1.LexerReadLine(lexer, line);
            Module1.ModelFree(model);
            Module1.delete(model);
            if (block == null) return null;
            var result = new List<string> { block.Level.ToString() };
            result.AddRange(block.Spans);
            return result;
        }

        [Fact]
        public void TheLexerReadsLevelsImagesAndSpans()
        {
            Ui.Run(() =>
            {
                // S2 knows two heading levels: ## gives level 2, while ### is kept as plain text
                // at level 0, marks included. S4 reads four marks even without a space.
                Assert.Equal(new[] { "2", "節" }, Lex(LorlalorWa.SyntaxType.S2, false, false, false, "## 節"));
                Assert.Equal(new[] { "0", "### 項" }, Lex(LorlalorWa.SyntaxType.S2, false, false, false, "### 項"));
                Assert.Equal(new[] { "4", "項" }, Lex(LorlalorWa.SyntaxType.S4, false, false, false, "####項"));
                // A bracketed image name gives level -1 with the bare name. Under S2 the JPEG name
                // is taken in upper case, while the png name stays ordinary text.
                Assert.Equal(new[] { "-1", "Fig.JPEG" }, Lex(LorlalorWa.SyntaxType.S2, false, false, false, "[Fig.JPEG]"));
                Assert.Equal(new[] { "0", "[fig.png]" }, Lex(LorlalorWa.SyntaxType.S2, false, false, false, "[fig.png]"));
                // A line of only spaces gives no block at all, even with every flag on.
                Assert.Null(Lex(LorlalorWa.SyntaxType.S2, true, true, true, "  "));
                Assert.Equal(new[] { "0", "あ、い。う，え" }, Lex(LorlalorWa.SyntaxType.S3, false, false, false, "あ、い。う，え"));
                // Each flag splits only after its own mark: ten after 、, period after 。, comma
                // after the fullwidth ，.
                Assert.Equal(new[] { "0", "あ、", "い。う，え" }, Lex(LorlalorWa.SyntaxType.S3, true, false, false, "あ、い。う，え"));
                Assert.Equal(new[] { "0", "あ、い。", "う，え" }, Lex(LorlalorWa.SyntaxType.S3, false, true, false, "あ、い。う，え"));
                Assert.Equal(new[] { "0", "あ、い。う，", "え" }, Lex(LorlalorWa.SyntaxType.S3, false, false, true, "あ、い。う，え"));
                // Heading marks and splitting combine: the line is level 1, and the second 。
                // becomes a span of its own.
                Assert.Equal(new[] { "1", "あ。", "。" }, Lex(LorlalorWa.SyntaxType.S3, false, true, false, "# あ。。"));
            });
        }

        [Fact]
        public void TheLogFileIsWrittenInUtf8AndTheLogFreed()
        {
            Ui.Run(() =>
            {
                ProjController* proj = Module1.CreateProject(Ui.App, Path.Combine(Ui.NewFolder(), "log.dfp"));
                Module1.CreateLog(proj);
                // Offset 24 of the project controller holds the Log pointer, and offset 28 holds
                // the wide-string log path. The test reads both directly.
                LorlalorWa.Log* log = *(LorlalorWa.Log**)((nint)proj + 24);
                Module1.LogWrite(log, "ログ: 一行目");
                Module1.LogWrite(log, "二行目");
                // DeleteLog frees the log and clears the pointer. The file then holds each written
                // line in UTF-8 with an LF ending and no byte order mark.
                Module1.DeleteLog(proj);
                Assert.True(*(LorlalorWa.Log**)((nint)proj + 24) == null);
                string path = Module1.FromWideString(*(CCC.WString**)((nint)proj + 28));
                Assert.Equal(Encoding.UTF8.GetBytes("ログ: 一行目\n二行目\n"), File.ReadAllBytes(path));
                Ui.CloseAll();
            });
        }
    }
}
