using System.Collections.Generic;
using Xunit;

namespace DLE.Tests {
    public class DLETests {

        static List<byte> Bytes(params byte[] bytes) {
            return new List<byte>(bytes);
        }

        static void AssertDecodes(DLE8bit dle, List<byte> rxData, byte from, byte to, List<byte> data) {
            byte unitFrom = 0, unitTo = 0;
            List<byte> received = new List<byte>();

            Assert.True(dle.CheckDlePacket(rxData, ref unitFrom, ref unitTo, ref received));
            Assert.Equal(from, unitFrom);
            Assert.Equal(to, unitTo);
            Assert.Equal(data, received);
        }

        [Fact]
        public void DLE8bit_PrepareRS485Packet_DoublesDleAndEndsWithChecksum() {
            List<byte> packet = new DLE8bit().PrepareRS485Packet(0x10, 0x02, Bytes(0x41, 0x10));

            // from 0x10 and data 0x10 are doubled, but to 0x02 is not. 0x42 is the XOR of every
            // byte before it, start and end markers included.
            Assert.Equal(Bytes(0x10, 0x02, 0x10, 0x10, 0x02, 0x41, 0x10, 0x10, 0x10, 0x03, 0x42), packet);
        }

        [Fact]
        public void DLE8bit_CheckDlePacket_DecodesPacketAfterNoise() {
            // 0x03 without a preceding 0x10 is not an end marker, so both noise bytes are skipped.
            List<byte> rxData = Bytes(0xFF, 0x03, 0x10, 0x02, 0x01, 0x02, 0x41, 0x42, 0x10, 0x03, 0x01);

            AssertDecodes(new DLE8bit(), rxData, 1, 2, Bytes(0x41, 0x42));
        }

        [Fact]
        public void DLE16bit_PrepareRS485Packet_SendsHighByteFirstAndDoublesDle() {
            List<byte> packet = new DLE16bit().PrepareRS485Packet(0x1001, 0x0210, Bytes(0x41));

            // High byte first: 0x1001 goes out as 10 10 01 and 0x0210 as 02 10 10. The checksum
            // 0x43 is the XOR of the preceding bytes.
            Assert.Equal(Bytes(0x10, 0x02, 0x10, 0x10, 0x01, 0x02, 0x10, 0x10, 0x41, 0x10, 0x03, 0x43), packet);
        }

        [Fact]
        public void DLE16bit_CheckDlePacket_DecodesPreparedPacket() {
            DLE16bit dle = new DLE16bit();
            List<byte> rxData = Bytes(0x10, 0x02, 0x01, 0x10, 0x03, 0x00); //0x10 in from not sent twice
            int from = 0, to = 0;
            List<byte> data = new List<byte>();

            Assert.False(dle.CheckDlePacket(rxData, ref from, ref to, ref data));

            // Both bytes of from 0x1010 and data 0x10 must arrive doubled for this packet to
            // decode.
            rxData.AddRange(dle.PrepareRS485Packet(0x1010, 0x0003, Bytes(0x10, 0x68)));
            Assert.True(dle.CheckDlePacket(rxData, ref from, ref to, ref data));
            Assert.Equal(0x1010, from);
            Assert.Equal(0x0003, to);
            Assert.Equal(Bytes(0x10, 0x68), data);
        }

        [Fact]
        public void RemoveDlePacket_LetsNextPacketBeFound() {
            DLE8bit dle = new DLE8bit();
            List<byte> rxData = dle.PrepareRS485Packet(1, 2, Bytes(0x41));
            rxData.AddRange(dle.PrepareRS485Packet(3, 4, Bytes(0x42)));

            AssertDecodes(dle, rxData, 1, 2, Bytes(0x41));
            Assert.True(dle.removeDlePacket(ref rxData));
            AssertDecodes(dle, rxData, 3, 4, Bytes(0x42));
        }

        [Fact]
        public void RemoveDlePacket_KeepsPacketThatHasNotFullyArrived() {
            DLE8bit dle = new DLE8bit();
            List<byte> packet = Bytes(0x10, 0x02, 0x01, 0x02, 0x41, 0x42, 0x10, 0x03, 0x01);
            List<byte> rxData = packet.GetRange(0, 5);

            Assert.False(dle.removeDlePacket(ref rxData));
            // The buffer is left untouched, so bytes that arrive later can still complete the
            // packet.
            Assert.Equal(packet.GetRange(0, 5), rxData);

            rxData.AddRange(packet.GetRange(5, 4));
            AssertDecodes(dle, rxData, 1, 2, Bytes(0x41, 0x42));
        }

        [Fact]
        public void CheckDlePacket_WaitsForRestOfPacket() {
            DLE8bit dle = new DLE8bit();
            List<byte> packet = dle.PrepareRS485Packet(1, 2, Bytes(0x41, 0x42));
            List<byte> rxData = packet.GetRange(0, 6);
            byte from = 0, to = 0;
            List<byte> data = new List<byte>();

            Assert.False(dle.CheckDlePacket(rxData, ref from, ref to, ref data));
            Assert.Equal(packet.GetRange(0, 6), rxData);

            rxData.AddRange(packet.GetRange(6, packet.Count - 6));
            AssertDecodes(dle, rxData, 1, 2, Bytes(0x41, 0x42));
        }

        [Theory]
        [InlineData(new byte[] { 0x10, 0x02, 0x01, 0x02, 0x41, 0x10, 0x03, 0x00 })]       //wrong checksum
        [InlineData(new byte[] { 0x10, 0x02, 0x01, 0x02, 0x10, 0x41, 0x10, 0x03, 0x00 })] //DLE followed by data
        [InlineData(new byte[] { 0x10, 0x02, 0x10, 0x05, 0x41, 0x10, 0x03, 0x00 })]       //from 0x10 not sent twice
        public void CheckDlePacket_RejectsBadPacketAndFindsNextOne(byte[] badPacket) {
            DLE8bit dle = new DLE8bit();
            List<byte> rxData = Bytes(badPacket);
            rxData.AddRange(dle.PrepareRS485Packet(3, 4, Bytes(0x42)));
            byte from = 9, to = 9;
            List<byte> data = new List<byte>();

            // A rejected frame returns false and zeroes from and to. The next call then reaches
            // the valid packet behind it.
            Assert.False(dle.CheckDlePacket(rxData, ref from, ref to, ref data));
            Assert.Equal(0, from);
            Assert.Equal(0, to);

            AssertDecodes(dle, rxData, 3, 4, Bytes(0x42));
        }

        [Theory]
        [InlineData(new byte[] { 0x10, 0x02, 0x01, 0x02, 0x10, 0x10, 0x03, 0x00 }, false)]
        [InlineData(new byte[] { 0x10, 0x02, 0x01, 0x02, 0x10, 0x10, 0x10, 0x03, 0x00 }, true)]
        public void HaveEnd_TellsEscapedDataFromEnd(byte[] bytes, bool expected) {
            List<byte> rxData = Bytes(bytes);

            Assert.Equal(expected, new DLE().HaveEnd(ref rxData));
        }

        [Theory]
        [InlineData(0x03, true)]  //XOR of the bytes on the wire
        [InlineData(0x13, true)]  //XOR that counts the doubled 0x10 once
        [InlineData(0x04, false)]
        public void CheckChecksum_AcceptsBothChecksums(byte checksum, bool expected) {
            List<byte> rxData = Bytes(0x10, 0x02, 0x10, 0x10, 0x02, 0x10, 0x03, checksum);
            // Index 7 is the checksum byte. 0x03 is the XOR of all seven bytes, and 0x13 is that
            // XOR with one 0x10 of the doubled pair left out.
            int counter = 7;

            Assert.Equal(expected, new DLE().CheckChecksum(rxData, ref counter));
        }
    }
}
