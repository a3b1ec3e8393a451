/*
 * Runs Filter's text conversion, format detection, property reading and option setters against
 * small documents that TestFiles writes into a fresh temporary folder for each test. The inputs
 * are the markup document, a long plain-text file, a short byte array that detection must reject,
 * and an empty file. Each test builds its own Filter in a using block, and most give the same
 * input once as a path and once as a stream. The output checks look for decoded text, stripped
 * markup, chunk sizes and order, error codes, and the byte form of UTF-16 output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Lorrono.API.Filter;
using Xunit;

namespace Lorrono.API.Filter.Tests
{
    /// <summary>
    /// Every filtering job of Filter, end to end through the native stand-ins.
    /// </summary>
    public class FilterTests : IDisposable
    {
        private readonly TestFiles m_files = new TestFiles();

        public void Dispose()
        {
            m_files.Dispose();
        }

        [Fact]
        public void FiltersAFileToAFileAndAStreamToAStream()
        {
            // The same document goes in first as a file and then as a stream, and one loop checks
            // both outputs.
            string input = m_files.Write("doc.xml", TestFiles.WordXml);
            string output = m_files.PathOf("doc.txt");
            using (Filter filter = new Filter())
            {
                filter.DoFilter(input, output);
                MemoryStream outStream = new MemoryStream();
                filter.DoFilter(new MemoryStream(Encoding.UTF8.GetBytes(TestFiles.WordXml)), outStream);

                foreach (string text in new[] { File.ReadAllText(output), Encoding.UTF8.GetString(outStream.ToArray()) })
                {
                    // The &amp; entity and the &#x263A; character reference must come out decoded
                    // as plain characters.
                    Assert.Contains("Hello & welcome \u263A", text);
                    Assert.Contains("Second paragraph", text);
                    // The output must contain no tag, no text from the XML comment, and nothing
                    // from the processing instruction.
                    Assert.DoesNotContain("<", text);
                    Assert.DoesNotContain("comment", text);
                    Assert.DoesNotContain("progid", text);
                }
            }
        }

        [Fact]
        public void DoFilterChunkHandsOutTheTextInChunks()
        {
            // 200 lines of 19 bytes make 3800 bytes, so chunks of at most 1024 bytes need at least
            // four calls; the assertion asks only for more than two.
            string input = m_files.Write("long.txt", string.Concat(Enumerable.Repeat("line of plain text\n", 200)));
            using (Filter filter = new Filter())
            {
                filter.SetInputSource(input);
                List<byte[]> chunks = new List<byte[]>();
                byte[] chunk;
                // DoFilterChunk returns null once the text is used up, which ends the loop.
                while ((chunk = filter.DoFilterChunk()) != null)
                {
                    chunks.Add(chunk);
                }
                MemoryStream whole = new MemoryStream();
                // FilterTo runs on the same source after the chunks have run out, and its output
                // must equal the chunks joined in order.
                filter.FilterTo(whole);

                Assert.True(chunks.Count > 2);
                // No chunk is empty and none is longer than 1024 bytes.
                Assert.All(chunks, c => Assert.InRange(c.Length, 1, 1024));
                Assert.Equal(whole.ToArray(), chunks.SelectMany(c => c).ToArray());
                // Plain text passes through byte for byte, so the output equals the input file.
                Assert.Equal(File.ReadAllBytes(input), whole.ToArray());

                // A new source or Dispose part way through the file releases the file too.
                Assert.NotNull(filter.DoFilterChunk());
                // This call comes while the previous source is still part way through.
                filter.SetInputSource(input);
                // FileShare.None makes this open throw IOException if any handle to the file is
                // still open, so it succeeding shows the filter let go of it.
                File.Open(input, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
                // Chunking starts again on the new source.
                Assert.NotNull(filter.DoFilterChunk());
                filter.Dispose();
                File.Open(input, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            }
        }

        [Fact]
        public void CanFilterAcceptsXmlAndRefusesBinary()
        {
            using (Filter filter = new Filter())
            {
                // CanFilter accepts a path or a stream and gives a bool; CanFilterEx gives the
                // error code in its place.
                Assert.True(filter.CanFilter(m_files.Write("doc.xml", TestFiles.WordXml)));
                Assert.False(filter.CanFilter(new MemoryStream(TestFiles.Binary())));
                Assert.Equal(ErrorCode.KVERR_FormatNotSupported, filter.CanFilterEx(m_files.Write("bin.dat", TestFiles.Binary())));
            }
        }

        [Fact]
        public void GetDocFormatInfoDetectsTheFormat()
        {
            using (Filter filter = new Filter())
            {
                DocFormatInfo xml = filter.GetDocFormatInfo(new MemoryStream(Encoding.UTF8.GetBytes(TestFiles.WordXml)));
                DocFormatInfo binary = filter.GetDocFormatInfo(m_files.Write("bin.dat", TestFiles.Binary()));

                Assert.Equal(DocFormat.MS_Word_XML_Fmt, xml.DocumentFormatEN);
                Assert.Equal(DocClass.WordProcessor, xml.DocumentClassEN);
                // Bytes that are not recognized give the AutoDetNoFormat class together with
                // Unknown_Fmt, rather than an exception.
                Assert.Equal(DocClass.AutoDetNoFormat, binary.DocumentClassEN);
                Assert.Equal(DocFormat.Unknown_Fmt, binary.DocumentFormatEN);
            }
        }

        [Fact]
        public void GetSummaryInfoReadsTheDocumentProperties()
        {
            using (Filter filter = new Filter())
            {
                List<SummaryInfoElement> info = filter.GetSummaryInfo(m_files.Write("doc.xml", TestFiles.WordXml));
                Dictionary<string, string> byName = info.ToDictionary(e => e.ElementName, e => e.Data);

                // Each of the four DocumentProperties children becomes one element, and TotalTime
                // is given under the name EditTime with its unit added.
                Assert.Equal(4, info.Count);
                Assert.Equal("Quarterly Report", byName["Title"]);
                Assert.Equal("Ann Writer", byName["Author"]);
                Assert.Equal("42 Minutes", byName["EditTime"]);
                // The document stores Created in UTC, and the expected text is the local time in a
                // fixed en-US pattern, so the check holds in any time zone and culture.
                string created = new DateTime(2024, 3, 5, 10, 20, 30, DateTimeKind.Utc).ToLocalTime()
                    .ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.CreateSpecificCulture("en-US"));
                Assert.Equal(created, byName["Created"]);
            }
        }

        [Fact]
        public void GetXMPInfoReadsThePacketAndItsElements()
        {
            // The packet is placed between other text, and GetXMPInfo must return exactly the
            // packet, with no surrounding text.
            string packet = "<?xpacket begin=\"\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>" +
                "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">" +
                "<rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:format>application/pdf</dc:format>" +
                "</rdf:Description></rdf:RDF></x:xmpmeta><?xpacket end=\"w\"?>";
            using (Filter filter = new Filter())
            {
                XMPInfo xmp = filter.GetXMPInfo(new MemoryStream(Encoding.UTF8.GetBytes("before " + packet + " after")));

                Assert.Equal(packet, xmp.XPacketString);
                XMPInfoElement element = Assert.Single(xmp.Elements);
                // The one leaf value is reported with the path of prefixed element names that
                // leads to it.
                Assert.Equal("/x:xmpmeta/rdf:RDF/rdf:Description/dc:format", element.XPath);
                Assert.Equal("application/pdf", element.Value);
            }
        }

        [Fact]
        public void EngineOptionsAreTakenAndAMissingTempDirectoryIsRefused()
        {
            using (Filter filter = new Filter())
            {
                // 3 is accepted here, while InputAndOptionTests shows that 4 is refused.
                filter.PDFLogicalOrder = 3;
                filter.SkipEmbeddedFont = true;
                filter.IncludeRevisionMark();
                filter.NoEmbeddedObject = true;
                filter.NoComments = false;
                filter.ShowHiddenText = true;
                filter.ShowDateFieldCode = true;
                filter.ShowFileNameFieldCode = true;
                filter.KeepSoftHyphen = true;
                filter.GetTaggedContent = true;
                filter.GetAllMetadata = true;
                filter.FilterLogicalOrder = true;
                filter.OOPSrcFile = "source.doc";
                // A null OOPSrcFile throws ArgumentNullException rather than FilterException.
                Assert.Throws<ArgumentNullException>(() => filter.OOPSrcFile = null);
                filter.TempDirectory = m_files.Dir;
                filter.Password = "secret";
                filter.SourceCharSet = "kvcs_utf8";
                filter.TimeOut = 30;
                filter.RefreshFilterKVOOP();

                // A TempDirectory that does not exist throws, while the existing folder set above
                // is accepted.
                Assert.Throws<FilterException>(() => filter.TempDirectory = m_files.PathOf("missing"));
            }
        }

        [Fact]
        public void XMLConfigInfoFromAnIniFileExcludesContent()
        {
            // The section names the format and lists the elements to exclude, separated by commas
            // with spaces around them; w:nothing matches no element and causes no failure.
            string ini = m_files.Write("xml.ini", "; exclusions\n[CONFIG0]\neKVFormat=MS_Word_XML_Fmt\nszExContentElement = o:DocumentProperties, w:nothing\n");
            string input = m_files.Write("doc.xml", TestFiles.WordXml);
            using (Filter filter = new Filter())
            {
                // Option type 3 carries the path of the INI file, and GetConfigOption(3) then
                // returns the same object.
                ConfigOption option = new ConfigOption(3, ini);
                filter.SetConfigOption(option);
                MemoryStream output = new MemoryStream();
                filter.DoFilter(input, output);
                string text = Encoding.UTF8.GetString(output.ToArray());

                Assert.Same(option, filter.GetConfigOption(3));
                // With o:DocumentProperties excluded, the title is gone from the output, while the
                // body text remains.
                Assert.DoesNotContain("Quarterly Report", text);
                Assert.Contains("Second paragraph", text);
            }
        }

        [Fact]
        public void AUtf16FilterWritesUtf16LittleEndian()
        {
            // The first argument sets the target character set to UTF-16.
            using (Filter filter = new Filter(Charset.KVCS_UTF16, 0))
            {
                MemoryStream output = new MemoryStream();
                filter.DoFilter(new MemoryStream(Encoding.UTF8.GetBytes("plain \u00e9t\u00e9 text")), output);

                Assert.Equal(Charset.KVCS_UTF16, filter.TargetCharSetEN);
                // The output equals Encoding.Unicode bytes, so it is little-endian UTF-16 with no
                // byte order mark.
                Assert.Equal(Encoding.Unicode.GetBytes("plain \u00e9t\u00e9 text"), output.ToArray());
                // Summary info still comes back as ordinary strings under a UTF-16 target.
                Assert.Contains(filter.GetSummaryInfo(m_files.Write("doc.xml", TestFiles.WordXml)), e => e.ElementName == "Title" && e.Data == "Quarterly Report");
            }
        }

        [Fact]
        public void FilteringAnUnsupportedFormatThrowsFormatNotSupported()
        {
            string input = m_files.Write("bin.dat", TestFiles.Binary());
            using (Filter filter = new Filter())
            {
                // Both the path form and the stream form report the failure through the same
                // ErrorCode.
                FilterException fromFile = Assert.Throws<FilterException>(() => filter.DoFilter(input, m_files.PathOf("out.txt")));
                FilterException fromStream = Assert.Throws<FilterException>(() => filter.DoFilter(new MemoryStream(TestFiles.Binary()), new MemoryStream()));

                Assert.Equal(ErrorCode.KVERR_FormatNotSupported, fromFile.ErrorCode);
                Assert.Equal(ErrorCode.KVERR_FormatNotSupported, fromStream.ErrorCode);
            }
        }

        [Fact]
        public void AnEmptyFileFailsDetectionWithAutoDetFail()
        {
            using (Filter filter = new Filter())
            {
                // An empty file fails with AutoDetFail rather than FormatNotSupported.
                FilterException e = Assert.Throws<FilterException>(() => filter.GetDocFormatInfo(m_files.Write("empty.txt", "")));
                Assert.Equal(ErrorCode.KVERR_AutoDetFail, e.ErrorCode);
            }
        }
    }
}
