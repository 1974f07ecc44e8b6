/*
 * Tests the Util helpers: the address validator against a table of accepted and rejected strings,
 * the byte layout of a header-plus-chunk frame built with ByteUtil, and that FileUtil's compressed
 * output gunzips back to the file's text.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Belbeno.SincomD.Util;
using Xunit;

namespace Belbeno.SincomD.Config.Tests
{
    public class UtilTests
    {
        /// <summary>
        /// Rejected rows cover null, empty, a host name, wrong octet counts, octets out of range or
        /// signed, and empty, zero, too large or extra ports.
        /// </summary>
        [Theory]
        [InlineData("192.168.0.1", true)]
        [InlineData("127.0.0.1:8080", true)]
        [InlineData("0.0.0.0:65535", true)]
        [InlineData(null, false)]
        [InlineData("", false)]
        [InlineData("controller.local", false)]
        [InlineData("10.0.0", false)]
        [InlineData("10.0.0.1.1", false)]
        [InlineData("10.0.0.256", false)]
        [InlineData("10.0.0.-1", false)]
        [InlineData("10.0.0.1:", false)]
        [InlineData("10.0.0.1:0", false)]
        [InlineData("10.0.0.1:65536", false)]
        [InlineData("10.0.0.1:80:80", false)]
        public void IsIpAddrWithPortValid(string address, bool valid)
        {
            Assert.Equal(valid, IpUtil.IsIpAddrWithPortValid(address));
        }

        [Fact]
        public void ChunkFrame_OfLastChunk_HoldsIndexRestOfSourceAndZeros()
        {
            // Values run from 1 to 251 and are never 0, so copied bytes can't be mistaken for the
            // zero padding checked at the end.
            var source = Enumerable.Range(0, 1000).Select(i => (byte)(i % 251 + 1)).ToArray();
            var frame = new byte[768 + 6];

            ByteUtil.AddCharToByteArray('W', ref frame, 0);
            ByteUtil.AddCharToByteArray('1', ref frame, 1);
            ByteUtil.AddIntToByteArray(1, ref frame, 2);
            // Offset 768 leaves 1000 - 768 = 232 source bytes for a 768-byte slot, so 232 are
            // copied and the last 536 stay zero.
            ByteUtil.AddByteArrayChunkToByteArray(source, 768, ref frame, 6, 768);

            // Chunk index 1 is written least significant byte first, as 1, 0, 0, 0.
            Assert.Equal(new byte[] { (byte)'W', (byte)'1', 1, 0, 0, 0 }, frame.Take(6));
            Assert.Equal(source.Skip(768), frame.Skip(6).Take(232));
            Assert.All(frame.Skip(6 + 232), b => Assert.Equal(0, b));
        }

        [Fact]
        public void CompressFileToBytes_GivesGzipOfFile()
        {
            var fileName = Path.GetTempFileName();
            File.WriteAllText(fileName, "{\"Cfg\": \"конфигурация\"}");
            byte[] bytes = null;

            FileUtil.CompressFileToBytes(fileName, ref bytes);

            using (var gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip))
            {
                Assert.Equal(File.ReadAllText(fileName), reader.ReadToEnd());
            }
            File.Delete(fileName);
        }
    }
}
