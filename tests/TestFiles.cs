/*
 * Makes a uniquely named folder under the system temp path when constructed and deletes it, with
 * everything in it, on Dispose. Write stores bytes, or strings as UTF-8, under a name in the
 * folder and returns the full path; PathOf builds the same path without writing anything. WordXml
 * is the markup document the tests filter: four properties, a comment, a processing instruction
 * and two paragraphs. Binary is a short byte array that the tests expect detection to reject.
 */
using System;
using System.IO;
using System.Text;

namespace Lorrono.API.Filter.Tests
{
    /// <summary>
    /// A temporary folder for one test, with the documents the tests filter.
    /// </summary>
    public class TestFiles : IDisposable
    {
        public const string WordXml =
            "<?xml version=\"1.0\"?>\n" +
            "<?mso-application progid=\"Word.Document\"?>\n" +
            "<w:wordDocument xmlns:w=\"http://schemas.microsoft.com/office/word/2003/wordml\" xmlns:o=\"urn:schemas-microsoft-com:office:office\">\n" +
            "<o:DocumentProperties><o:Title>Quarterly Report</o:Title><o:Author>Ann Writer</o:Author>" +
            "<o:TotalTime>42</o:TotalTime><o:Created>2024-03-05T10:20:30Z</o:Created></o:DocumentProperties>\n" +
            "<!-- a comment --><w:body><w:p><w:r><w:t>Hello &amp; welcome &#x263A;</w:t></w:r></w:p>\n" +
            "<w:p><w:r><w:t>Second paragraph</w:t></w:r></w:p></w:body>\n" +
            "</w:wordDocument>\n";

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, and a new value for each instance
        /// keeps test classes that run in parallel apart.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "filter-tests-" + Guid.NewGuid().ToString("N"));

        public TestFiles()
        {
            Directory.CreateDirectory(Dir);
        }

        public string Write(string name, string text)
        {
            // Encoding.UTF8.GetBytes adds no byte order mark, so a written file starts with its
            // own text.
            return Write(name, Encoding.UTF8.GetBytes(text));
        }

        public string Write(string name, byte[] data)
        {
            string path = Path.Combine(Dir, name);
            // An existing file of the same name is overwritten.
            File.WriteAllBytes(path, data);
            return path;
        }

        public string PathOf(string name)
        {
            // No file is created, so the path can serve as an output target or as a missing file.
            return Path.Combine(Dir, name);
        }

        public static byte[] Binary()
        {
            // A new array on each call, so a test that changes its copy cannot affect another
            // test.
            return new byte[] { 0x7F, 0x45, 0x4C, 0x46, 0x02, 0x01, 0x00, 0x00, 0x9A, 0xFF };
        }

        public void Dispose()
        {
            // The recursive delete also removes subfolders, such as docs/ left by extraction.
            Directory.Delete(Dir, true);
        }
    }
}
