/*
 * Round-trips one command holding text, a long and a byte array through two pairs of packers: the
 * CommandArchiver and CommandUnarchiver used without alias, and those in the assembly aliased lib.
 * It also checks that each pair reads what the other writes. Unpacking data with a corrupted
 * first-entry length must give an empty dictionary rather than throw.
 */
extern alias lib;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace UDTalk.Tests
{
    public class CommandFormatTests
    {
        private static Dictionary<string, object> Sample()
        {
            return new Dictionary<string, object> { { "phase", "finalized" }, { "text", "字幕" }, { "count", 3L }, { "image", new byte[] { 1, 2, 255 } } };
        }

        private static void AssertSample(Dictionary<string, object> back)
        {
            Assert.Equal("finalized", back["phase"]);
            Assert.Equal("字幕", back["text"]);
            // The count must come back as a long; Assert.Equal compares the boxed values, so an
            // int 3 would not match 3L.
            Assert.Equal(3L, back["count"]);
            Assert.Equal(new byte[] { 1, 2, 255 }, (byte[])back["image"]);
        }

        // The inner name length of the first entry is made larger than the data.
        private static byte[] BadLength(byte[] data)
        {
            // ToArray makes a new array, so the valid data stays intact for the caller.
            var bad = data.ToArray();
            bad[4] = 0x7f;
            return bad;
        }

        [Fact]
        public void GatePart_RoundTripsTextAndByteEntries_AndRejectsBadLengths()
        {
            var data = CommandArchiver.archiveCommand(Sample());
            AssertSample(CommandUnarchiver.unarchiveCommand(data));
            Assert.Empty(CommandUnarchiver.unarchiveCommand(BadLength(data)));
        }

        [Fact]
        public void LibraryPart_RoundTripsTextAndByteEntries_AndRejectsBadLengths()
        {
            var data = lib::UDTalk.CommandArchiver.archiveCommand(Sample());
            AssertSample(lib::UDTalk.CommandUnarchiver.unarchiveCommand(data));
            Assert.Empty(lib::UDTalk.CommandUnarchiver.unarchiveCommand(BadLength(data)));
        }

        [Fact]
        public void BothPartsReadEachOthersCommands()
        {
            AssertSample(lib::UDTalk.CommandUnarchiver.unarchiveCommand(CommandArchiver.archiveCommand(Sample())));
            AssertSample(CommandUnarchiver.unarchiveCommand(lib::UDTalk.CommandArchiver.archiveCommand(Sample())));
        }
    }
}
