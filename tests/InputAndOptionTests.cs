/*
 * Each test creates a Filter without disposing it and checks one refusal: a missing input file,
 * filtering with no source, a missing filter directory, a PDF logical order of 4, and config
 * option type 5. Where a failed setting could leave state behind, the test also reads it back.
 */
using System;
using System.IO;
using Lorrono.API.Filter;
using Xunit;

namespace Lorrono.API.Filter.Tests
{
    /// <summary>
    /// Checks that refuse bad input before any native call.
    /// </summary>
    public class InputAndOptionTests
    {
        [Fact]
        public void MissingInputFileIsRefused()
        {
            Filter filter = new Filter();
            // A random GUID name under the temp path gives a file that is certain not to exist;
            // the error code is General.
            FilterException e = Assert.Throws<FilterException>(() => filter.SetInputSource(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt")));
            Assert.Equal(ErrorCode.KVERR_General, e.ErrorCode);
        }

        [Fact]
        public void FilteringWithNoSourceIsRefused()
        {
            Filter filter = new Filter();
            FilterException e = Assert.Throws<FilterException>(() => filter.DoFilterChunk());
            // DoFilterChunk before any SetInputSource gives badInputStream.
            Assert.Equal(ErrorCode.KVERR_badInputStream, e.ErrorCode);
        }

        [Fact]
        public void MissingFilterDirectoryIsRefused()
        {
            Filter filter = new Filter();
            Assert.Throws<FilterException>(() => filter.FilterDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            // The refused value is not kept, so the directory stays at its default ".".
            Assert.Equal(".", filter.FilterDirectory);
        }

        [Fact]
        public void PDFLogicalOrderOutOfRangeIsRefusedBeforeASession()
        {
            Filter filter = new Filter();
            // 4 is one above the 3 that FilterTests sets without error.
            Assert.Throws<FilterException>(() => filter.PDFLogicalOrder = 4);
        }

        [Fact]
        public void UnknownConfigOptionTypeIsRefused()
        {
            Filter filter = new Filter();
            Assert.Throws<FilterException>(() => filter.SetConfigOption(new ConfigOption(5, "x")));
            // A refused option is not stored, so GetConfigOption finds nothing.
            Assert.Null(filter.GetConfigOption(5));
        }
    }
}
