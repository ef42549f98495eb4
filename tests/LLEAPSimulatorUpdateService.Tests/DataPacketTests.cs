using LLEAPSimulatorUpdateService.UpdateService;
using Xunit;

namespace LLEAPSimulatorUpdateService.Tests
{
    public class DataPacketTests
    {
        [Fact]
        public void PacketsSentBackToBackAreReadOneByOne()
        {
            // The first packet carries 3 data bytes, so it serializes to 10 bytes: a 7-byte header
            // plus its data.
            var first = new DataPacket(1, 2, 7, 0x21, new byte[] { 0xAA, 0xBB, 0xCC }).SerializePacket();
            var second = new DataPacket(2, 2, 1, 0x05, new byte[0]).SerializePacket();
            var stream = new byte[first.Length + second.Length];
            first.CopyTo(stream, 0);
            second.CopyTo(stream, first.Length);

            int used = 0;
            var a = new DataPacket(stream, ref used);

            Assert.Equal(10, used);
            // The first two bytes hold the data length, high byte first, so 3 is written as 00 03.
            Assert.Equal(new byte[] { 0x00, 0x03 }, new[] { stream[0], stream[1] });
            Assert.Equal(7, a.getClassId);
            Assert.Equal(0x21, a.getMsgId);
            Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC }, a.getData);

            var rest = new byte[stream.Length - used];
            System.Array.Copy(stream, used, rest, 0, rest.Length);
            // The second packet has no data, so its 7 header bytes are all of what is left.
            var b = new DataPacket(rest);
            Assert.Equal(1, b.getClassId);
            Assert.Equal(0x05, b.getMsgId);
            Assert.Empty(b.getData);
        }

        [Fact]
        public void AHeaderShorterThanSevenBytesIsRefused()
        {
            Assert.Throws<System.Exception>(() => new DataPacket(new byte[] { 0, 1, 2 }));
        }
    }
}
