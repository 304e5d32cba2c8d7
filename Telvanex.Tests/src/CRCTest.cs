/*
 * Checks the CRC.IBM16 helpers against random messages of 2 to 29 bytes. AddCrc must append two
 * bytes and leave its input unchanged. CheckCrc must accept what AddCrc produced and give back the
 * message part. A checksum altered in one byte must be rejected.
 */
using System;
using System.Linq;
using Telvanex.Drivers;
using NUnit.Framework;

namespace Telvanex.Tests
{
    [TestFixture]
    public class CRCTest
    {
        private Random? random;

        [SetUp]
        public void TestSetup()
        {
            // The seed is printed to the test output so that a failing run can be replayed by
            // constructing Random with that value.
            var seed = new Random().Next();

            TestContext.Out.WriteLine($"Random seed: {seed}");

            this.random = new Random(seed);
        }

        [Test]
        public void AppendTest()
        {
            var length = this.random!.Next(2, 30);
            var originalMessage = new byte[length];
            this.random.NextBytes(originalMessage);
            var originalMessageCopy = new byte[length];
            // The separate copy lets the test prove that AddCrc did not modify the array it was
            // given.
            Array.Copy(originalMessage, originalMessageCopy, length);

            var messageWithCrc = CRC.IBM16.AddCrc(originalMessage);

            Assert.That(messageWithCrc.Length, Is.EqualTo(length + 2));
            Assert.That(originalMessage, Is.EqualTo(originalMessageCopy));
            Assert.That(messageWithCrc.Take(originalMessage.Length), Is.EqualTo(originalMessage));
        }

        [Test]
        public void SymmetryTest()
        {
            var length = this.random!.Next(2, 30);
            var originalMessage = new byte[length];
            this.random.NextBytes(originalMessage);
            
            var messageWithCrc = CRC.IBM16.AddCrc(originalMessage);

            Assert.That(CRC.IBM16.CheckCrc(messageWithCrc, out var message), Is.True);
            Assert.That(message, Is.EqualTo(originalMessage));
        }

        [Test]
        public void CrcFailTest()
        {
            var length = this.random!.Next(2, 30);
            var originalMessage = new byte[length];
            this.random.NextBytes(originalMessage);
            
            var crc = CRC.IBM16.ComputeChecksumBytes(originalMessage);
            var messageWithCrc = new byte[length + 2];
            Array.Copy(originalMessage, messageWithCrc, length);
            // Moves the first checksum byte by one in a direction that cannot wrap: 0x00 becomes
            // 0x01, and any other value, such as 0xFF, becomes 0xFE, so the stored checksum always
            // differs.
            messageWithCrc[length] = crc[0] > 0 ? (byte)(crc[0] - 1) : (byte)(crc[0] + 1);
            messageWithCrc[length + 1] = crc[1];

            // Even when the check fails, CheckCrc is expected to hand back the message without its
            // two trailing bytes.
            Assert.That(CRC.IBM16.CheckCrc(messageWithCrc, out var checkedMessage), Is.False);
            Assert.That(checkedMessage, Is.EqualTo(originalMessage));
        }
    }
}
