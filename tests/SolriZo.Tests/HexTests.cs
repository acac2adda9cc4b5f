using System.IO;
using WindowsFormsApplication1;
using Xunit;

namespace SolriZo.Tests
{
    /// <summary>
    /// reflash.Parse_HexString and checkHexFile, the check that Reflash and Encrypt rest on.
    /// </summary>
    public class HexTests
    {
        private static reflash.HexRecordStatus Parse(string line)
        {
            reflash.HexRecord record = new reflash.HexRecord();
            return reflash.Parse_HexString(line, ref record);
        }

        [Theory]
        [InlineData(":10700000000102030405060708090A0B0C0D0E0F08", (int)reflash.HexRecordStatus.OK)]
        [InlineData("10700000000102030405060708090A0B0C0D0E0F08", (int)reflash.HexRecordStatus.InvalidRecordmark)]
        [InlineData(":1070", (int)reflash.HexRecordStatus.InvalidLength)]
        [InlineData(":107000000001", (int)reflash.HexRecordStatus.InvalidLength)]
        [InlineData(":02000006000000", (int)reflash.HexRecordStatus.InvalidRecordType)]
        [InlineData(":10700000000102030405060708090A0B0C0D0E0F09", (int)reflash.HexRecordStatus.InvalidChecksum)]
        [InlineData(":0870000000010203040506", (int)reflash.HexRecordStatus.InvalidFile)]
        [InlineData(":ZZ700000000102030405060708090A0B0C0D0E0F08", (int)reflash.HexRecordStatus.InvalidFile)]
        public void ParseHexStringGivesEachStatus(string line, int expected)
        {
            Assert.Equal((reflash.HexRecordStatus)expected, Parse(line));
        }

        [Fact]
        public void ParseHexStringFillsTheRecord()
        {
            reflash.HexRecord record = new reflash.HexRecord();
            reflash.Parse_HexString(":020000021000EC", ref record);
            Assert.Equal(reflash.HexRecordType.EXTENDED_SEGMENT_ADDR_REC, record.type);
            Assert.Equal(new[] { 0x10, 0x00 }, record.data);
            Assert.Equal(0xEC, record.checksum);
        }

        internal static string Write(params string[] lines)
        {
            string path = Path.Combine(Path.GetTempPath(), "check" + System.Guid.NewGuid().ToString("N").Substring(0, 8) + ".hex");
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// These lines in a .hex file, encrypted into the .app file of the same name, as Encrypt
        /// writes it.
        /// </summary>
        internal static string Encrypted(params string[] lines)
        {
            string hex = Write(lines);
            solriZo.crypto crypto = new solriZo.crypto();
            string app = Path.ChangeExtension(hex, ".app");
            crypto.EncryptFile(hex, app, crypto.GenerateKey(hex));
            return app;
        }

        [Fact]
        public void CheckHexFileFollowsTheAddressesFromUserAppAddr()
        {
            Assert.Equal(reflash.HexRecordStatus.OK, reflash.checkHexFile(Write(
                ":10700000000102030405060708090A0B0C0D0E0F08", ":10701000101112131415161718191A1B1C1D1E1FF8", ":00000001FF"), false));
            Assert.Equal(reflash.HexRecordStatus.OK, reflash.checkHexFile(Write(), false));
            // A gap, and a first record away from 0x7000.
            Assert.Equal(reflash.HexRecordStatus.InvalidAddressSequence, reflash.checkHexFile(Write(
                ":10700000000102030405060708090A0B0C0D0E0F08", ":10702000101112131415161718191A1B1C1D1E1FE8"), false));
            Assert.Equal(reflash.HexRecordStatus.InvalidAddressSequence, reflash.checkHexFile(Write(
                ":10701000101112131415161718191A1B1C1D1E1FF8"), false));
            // The first bad record stops the check.
            Assert.Equal(reflash.HexRecordStatus.InvalidChecksum, reflash.checkHexFile(Write(
                ":10700000000102030405060708090A0B0C0D0E0F09", ":10702000101112131415161718191A1B1C1D1E1FE8"), false));
        }

        [Fact]
        public void CheckHexFileAddsTheExtendedSegmentToLaterAddresses()
        {
            // Segment 0x0700 puts offset 0 at 0x7000.
            Assert.Equal(reflash.HexRecordStatus.OK, reflash.checkHexFile(Write(
                ":020000020700F5", ":10000000000102030405060708090A0B0C0D0E0F78"), false));
            Assert.Equal(reflash.HexRecordStatus.InvalidAddressSequence, reflash.checkHexFile(Write(
                ":020000021000EC", ":10700000000102030405060708090A0B0C0D0E0F08"), false));
        }

        [Fact]
        public void CheckHexFileReadsAnEncryptedFileOnlyUnderTheNameItWasEncryptedUnder()
        {
            string app = Encrypted(":10700000000102030405060708090A0B0C0D0E0F08", ":00000001FF");
            Assert.Equal(reflash.HexRecordStatus.OK, reflash.checkHexFile(app, true));

            string renamed = Path.Combine(Path.GetDirectoryName(app), "renamed" + Path.GetFileName(app));
            File.Copy(app, renamed);
            Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => reflash.checkHexFile(renamed, true));
        }
    }
}
