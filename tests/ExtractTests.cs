/*
 * Builds a small ustar archive in memory for each test, writes it to a temporary folder, and
 * drives Filter's extraction calls against it. The calls covered are opening a document by path or
 * stream, reading main and subfile info, extracting a subfile to a directory, a path or a stream,
 * and reading header metadata by id or by name. xUnit creates a new instance per test, so every
 * test gets a fresh archive, folder and Filter. Dispose releases the filter and then the folder.
 * Only the first test closes its handles; the others leave theirs open.
 */
using System;
using System.Formats.Tar;
using System.IO;
using System.Linq;
using System.Text;
using Lorrono.API.Filter;
using Xunit;

namespace Lorrono.API.Filter.Tests
{
    /// <summary>
    /// Every extraction job of Filter, end to end through the native stand-ins, on a ustar archive
    /// holding docs/ (index 0), docs/a.txt (1) and b.xml (2).
    /// </summary>
    public class ExtractTests : IDisposable
    {
        /// <summary>
        /// One modification time in UTC for every entry, so it can be checked both as a file time
        /// and as the local DateTime that metadata returns.
        /// </summary>
        private static readonly DateTimeOffset Modified = new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero);
        /// <summary>
        /// The content of docs/a.txt; its length, 11 bytes, is the size the subfile info and the
        /// "size" metadata must report.
        /// </summary>
        private static readonly byte[] AText = Encoding.UTF8.GetBytes("alpha text\n");
        private readonly TestFiles m_files = new TestFiles();
        private readonly Filter m_filter = new Filter();
        private readonly string m_archive;

        public ExtractTests()
        {
            MemoryStream tar = new MemoryStream();
            // The third argument leaves the MemoryStream open after the writer is disposed, and
            // disposing the writer is what ends the archive.
            using (TarWriter writer = new TarWriter(tar, TarEntryFormat.Ustar, true))
            {
                // The order of writing fixes the indices the tests use: the directory is 0, its
                // file is 1, and the top-level XML is 2.
                writer.WriteEntry(new UstarTarEntry(TarEntryType.Directory, "docs/") { ModificationTime = Modified });
                // UserName is the value the "uname" metadata field must give back.
                writer.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, "docs/a.txt") { DataStream = new MemoryStream(AText), ModificationTime = Modified, UserName = "tester" });
                writer.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, "b.xml") { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(TestFiles.WordXml)), ModificationTime = Modified });
            }
            // ToArray runs after the writer's using block, so the saved file holds the complete
            // archive.
            m_archive = m_files.Write("archive.tar", tar.ToArray());
        }

        public void Dispose()
        {
            m_filter.Dispose();
            m_files.Dispose();
        }

        [Fact]
        public void OpensFromAFileAndAStreamAndCloses()
        {
            UInt32 fromFile = m_filter.ExtractOpenDocument(m_archive, new ExtractOpenDocConfig());
            // A password and a user name are passed for an archive that sets neither, and the open
            // still succeeds.
            Int64 fromStream = m_filter.ExtractOpenDocumentEx(new MemoryStream(File.ReadAllBytes(m_archive)), new ExtractOpenDocConfig { Password = "pw", UserName = "user" });

            Assert.NotEqual(0u, fromFile);
            // The handles are compared as Int64 because the two open calls return different
            // integer types.
            Assert.NotEqual((Int64)fromFile, fromStream);
            Assert.Equal(3, m_filter.ExtractGetMainFileInfo(fromStream).NumSubFiles);
            m_filter.ExtractCloseDocument(fromFile);
            m_filter.ExtractCloseDocument(fromStream);
            // A handle that is already closed makes a second close throw.
            Assert.Throws<FilterException>(() => m_filter.ExtractCloseDocument(fromStream));
        }

        [Fact]
        public void GetMainFileInfoGivesTheSubfileCountAndFormat()
        {
            // A null config is accepted in place of an empty one.
            Int64 doc = m_filter.ExtractOpenDocumentEx(m_archive, null);
            ExtractMainFileInfo info = m_filter.ExtractGetMainFileInfo(doc);

            Assert.Equal(3, info.NumSubFiles);
            Assert.Equal(DocFormat.TAR_Fmt, info.DocFormat);
        }

        [Fact]
        public void GetSubFileInfoGivesNamesSizesAndTheTree()
        {
            Int64 doc = m_filter.ExtractOpenDocumentEx(m_archive, null);
            ExtractSubFileInfo dir = m_filter.ExtractGetSubFileInfo(doc, 0);
            ExtractSubFileInfo file = m_filter.ExtractGetSubFileInfo(doc, 1);
            ExtractSubFileInfo xml = m_filter.ExtractGetSubFileInfo(doc, 2);

            // Only docs/a.txt lies under docs/, so the directory lists index 1 and nothing else.
            Assert.Equal(new[] { 1 }, dir.Children);
            Assert.Equal("docs/a.txt", file.Name);
            Assert.Equal(AText.Length, file.Size);
            Assert.Equal(0, file.ParentIndex);
            // FileTime is a Windows file time, so FromFileTimeUtc turns it back into the UTC time
            // set on the entry.
            Assert.Equal(Modified.UtcDateTime, DateTime.FromFileTimeUtc(file.FileTime));
            // -1 marks an entry with no parent folder in the archive.
            Assert.Equal(-1, xml.ParentIndex);
            // b.xml holds TestFiles.WordXml, and its type is reported from that content.
            Assert.Equal(DocFormat.MS_Word_XML_Fmt, xml.Type);
        }

        [Fact]
        public void ExtractSubFileWritesToADirectoryAPathAndAStream()
        {
            // The ExtractDirectory set when the document is opened is where an extraction with an
            // empty config writes its file.
            Int64 doc = m_filter.ExtractOpenDocumentEx(m_archive, new ExtractOpenDocConfig { ExtractDirectory = m_files.Dir });
            ExtractSubFileExtractInfo toDir = m_filter.ExtractSubFile(doc, 1, new ExtractSubFileExtractConfig());
            ExtractSubFileExtractInfo toPath = m_filter.ExtractSubFile(doc, 1, new ExtractSubFileExtractConfig { FilePath = m_files.PathOf("copy.txt") });
            MemoryStream output = new MemoryStream();
            ExtractSubFileExtractInfo toStream = m_filter.ExtractSubFile(doc, 2, new ExtractSubFileExtractConfig { OutputStream = output });

            // The entry name keeps its docs/ folder under the extract directory.
            Assert.Equal(Path.Combine(m_files.Dir, "docs/a.txt"), toDir.ItemPath);
            Assert.Equal(AText, File.ReadAllBytes(toDir.ItemPath));
            Assert.Equal(AText, File.ReadAllBytes(m_files.PathOf("copy.txt")));
            Assert.Equal(DocFormat.Text_Fmt, toPath.DocInfo.DocumentFormatEN);
            // Output to a stream gives no ItemPath, but FileName still carries the entry name.
            Assert.Null(toStream.ItemPath);
            Assert.Equal("b.xml", toStream.FileName);
            Assert.Equal(TestFiles.WordXml, Encoding.UTF8.GetString(output.ToArray()));
        }

        [Fact]
        public void GetSubFileMetadataGivesTheHeaderFields()
        {
            Int64 doc = m_filter.ExtractOpenDocumentEx(m_archive, null);
            // Without a list, all five ustar fields come back in the order they appear in the
            // header.
            ExtractSubFileMetadata all = m_filter.ExtractGetSubFileMetadata(doc, 1);
            // Id 2 picks mtime, the third field; 99 matches nothing and is dropped, which is why
            // exactly one item remains.
            ExtractSubFileMetadata byId = m_filter.ExtractGetSubFileMetadata(doc, 1, new[] { 2, 99 });
            // The text of metadata is returned as UTF-16 after this call, so Data holds big-endian
            // UTF-16 bytes while Text still reads "tester".
            m_filter.SetMetaConfig("KVCS_UTF8", "KVCS_UTF16", false);
            ExtractSubFileMetadata byName = m_filter.ExtractGetSubFileMetadata(doc, 1, new[] { "uname", "name" });

            Assert.Equal(new[] { "name", "size", "mtime", "mode", "uname" }, all.MetaInfos.Select(m => m.Name));
            Assert.Equal("docs/a.txt", all.MetaInfos[0].Text);
            Assert.Equal(AText.Length, all.MetaInfos[1].IntValue);
            MetadataInfo mtime = Assert.Single(byId.MetaInfos);
            // The header time comes back converted to local time.
            Assert.Equal(Modified.LocalDateTime, mtime.DateValue);
            // A lookup by name returns fields in the order they were asked for, not in header
            // order.
            Assert.Equal(new[] { "tester", "docs/a.txt" }, byName.MetaInfos.Select(m => m.Text));
            Assert.Equal(Encoding.BigEndianUnicode.GetBytes("tester"), byName.MetaInfos[0].Data);
            m_filter.SetMetaConfig(null);
            // After SetMetaConfig(null), a metadata request for the same subfile throws.
            Assert.Throws<FilterException>(() => m_filter.ExtractGetSubFileMetadata(doc, 1));
        }

        [Fact]
        public void AnIndexOutOfRangeOrAMissingFileThrows()
        {
            Int64 doc = m_filter.ExtractOpenDocumentEx(m_archive, null);

            // Index 3 is one past the last of the three entries.
            Assert.Throws<FilterException>(() => m_filter.ExtractGetSubFileInfo(doc, 3));
            // Index 0 is the docs/ directory, and extracting it throws even when a stream is
            // given.
            Assert.Throws<FilterException>(() => m_filter.ExtractSubFile(doc, 0, new ExtractSubFileExtractConfig { OutputStream = new MemoryStream() }));
            // A missing archive path fails when the document is opened.
            Assert.Throws<FilterException>(() => m_filter.ExtractOpenDocument(m_files.PathOf("missing.tar"), null));
        }
    }
}
