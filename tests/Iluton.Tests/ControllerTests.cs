/*
 * Checks that the serial receiver builds packets from bytes arriving one at a time. Each frame is
 * a length byte followed by that many bytes. Unknown commands are dropped, and a frame that is
 * short is held until its last byte comes. The Dongle subclass has no ports and feeds bytes
 * through Received, the way serial data would.
 */
using System.Collections.Generic;
using Com.Ixrevio.Iluton;
using Xunit;

namespace Iluton.Tests
{
    public class ReceiverTests
    {
        /// <summary>
        /// The serial receiver without a port: the test hands it the bytes the dongle would send.
        /// </summary>
        private class Dongle : Receiver_SerialPort_NRF51
        {
            public Dongle() : base(512, 512) { }

            /// <summary>
            /// With no port names the receiver has no device, which the last two asserts check.
            /// </summary>
            protected override string[] GetPortNames() => new string[0];

            public void Read(params byte[] bytes)
            {
                foreach (var b in bytes) Received(b);
            }
        }

        [Fact]
        public void FramesBecomePacketsAndUnknownCommandsAreDropped()
        {
            var dongle = new Dongle();
            var packets = new List<IlutonReceiverPacket>();
            dongle.ReceiverPacketReceived += packets.Add;

            // The length byte is 8, followed by 8 bytes: two command bytes, then PID 0x0007
            // little-endian, then four data bytes.
            dongle.Read(8, 0x01, 0x01, 0x07, 0x00, 0, 0, 0, 0);   // DeviceReady, PID 7, RESPONSE_KEY half
            // After this frame is dropped, the receiver stays in step and the next frame still
            // decodes.
            dongle.Read(4, 0x7F, 0x7F, 0, 0);                   // unknown command
            // The length byte 5 announces five bytes but only four follow, so no packet is built
            // yet.
            dongle.Read(5, 0x02, 0x01, 0, 0);                   // TagPacket, still one byte short
            Assert.Single(packets);
            // The fifth byte completes the frame and becomes its one data byte.
            dongle.Read(0x42);

            Assert.Equal(2, packets.Count);
            Assert.Equal(IlutonReceiverCommand.DeviceReady, packets[0].CommandType);
            Assert.Equal(7, packets[0].PID);
            Assert.Equal(new byte[4], packets[0].Data);
            Assert.Equal(IlutonReceiverCommand.TagPacket, packets[1].CommandType);
            Assert.Equal(new byte[] { 0x42 }, packets[1].Data);

            Assert.False(dongle.IsConnectedDevice);
            Assert.False(dongle.Reset());
        }
    }
}
