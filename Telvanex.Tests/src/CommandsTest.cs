/*
 * Exercises Command encoding and Response decoding with random ids and payloads. Encoding is
 * expected to produce the UTF-8 id bytes, then the payload, then any dummy bytes, then, when
 * hasCrc is set, a two-byte CRC.IBM16 computed over all of that. A payload of the wrong size must
 * be rejected with ArgumentException. Decoding is expected to report a state of Ok, CrcCheckFailed
 * or UnexpectedPayloadSize, and GetPayload must throw InvalidOperationException unless the state
 * is Ok. TryDecode must return false and null when the leading id is not the response's own.
 */
using System;
using System.Linq;
using Telvanex.Drivers;
using NUnit.Framework;
using NUnit.Framework.Internal;

namespace Telvanex.Tests
{
    [TestFixture]
    public class CommandsTest
    {
        /// <summary>
        /// NUnit's Randomizer is used instead of Random because NextCommandId relies on its
        /// GetString method.
        /// </summary>
        private Randomizer? random;

        [SetUp]
        public void TestSetup()
        {
            var seed = new Random().Next();

            // The seed is logged so that a failing run can be reproduced with the same value.
            TestContext.Out.WriteLine($"Random seed: {seed}");

            this.random = new Randomizer(seed);
        }

        [Test]
        public void EncodeWithoutCrcTest()
        {
            // Ids are one to three ASCII letters, so their UTF-8 encoding has exactly one byte per
            // character.
            var id = this.random!.NextCommandId();
            var length = this.random.Next(2, 30);

            // PayloadSize is expected to equal the length passed here, with neither the id nor the
            // CRC counted in it.
            var command = new Command(id, length, name: "Test command", response: null, hasCrc: false);

            Assert.That(command.PayloadSize, Is.EqualTo(length));

            var idBytes = System.Text.Encoding.UTF8.GetBytes(id);
            var data = new byte[length];
            this.random.NextBytes(data);
            var originalDataCopy = new byte[length];
            Array.Copy(data, originalDataCopy, length);

            // The expected wire form is the id followed directly by the data, with no checksum
            // appended when hasCrc is false.
            Assert.That(command.Encode(data), Is.EqualTo(idBytes.Concat(data)));
            Assert.That(data, Is.EqualTo(originalDataCopy));
        }

        [Test]
        public void EncodeWithCrcTest()
        {
            var id = this.random!.NextCommandId();
            var length = this.random.Next(2, 30);

            var command = new Command(id, length, name: "Test command", response: null, hasCrc: true);

            Assert.That(command.PayloadSize, Is.EqualTo(length));

            var idBytes = System.Text.Encoding.UTF8.GetBytes(id);
            var data = new byte[length];
            this.random.NextBytes(data);
            var originalDataCopy = new byte[length];
            Array.Copy(data, originalDataCopy, length);

            // The checksum covers the id bytes as well as the data, so a mismatch here points at
            // what Encode feeds into the CRC.
            var crc = CRC.IBM16.ComputeChecksumBytes(idBytes.Concat(data).ToArray());
            
            Assert.That(command.Encode(data), Is.EqualTo(idBytes.Concat(data).Concat(crc)));
            Assert.That(data, Is.EqualTo(originalDataCopy));

        }

        [Test]
        public void EncodeWithCrcAndDummyDataTest()
        {
            var id = this.random!.NextCommandId();
            var length = this.random.Next(2, 30);
            // The dummy length is 2 to 9. Those bytes follow the payload but are not counted in
            // PayloadSize.
            var dummyLength = this.random.Next(2, 10);

            var command = new Command(id, length, dummyLength, name: "Test command", response: null, hasCrc: true);

            Assert.That(command.PayloadSize, Is.EqualTo(length));

            var idBytes = System.Text.Encoding.UTF8.GetBytes(id);
            var data = new byte[length];
            this.random.NextBytes(data);
            // These bytes are left zero-filled to match what Encode is expected to insert, and the
            // CRC below covers them too. For example, id "ab" with 5 data bytes and 3 dummy bytes
            // gives 2+5+3+2 = 12 encoded bytes.
            var dummyData = new byte[dummyLength];
            var originalDataCopy = new byte[length];
            Array.Copy(data, originalDataCopy, length);

            var message = idBytes.Concat(data).Concat(dummyData).ToArray();
            var crc = CRC.IBM16.ComputeChecksumBytes(message);

            Assert.That(command.Encode(data), Is.EqualTo(message.Concat(crc)));
            Assert.That(data, Is.EqualTo(originalDataCopy));
        }

        [Test]
        public void EncodeWithWrongPayloadSizeTest()
        {
            var id = this.random!.NextCommandId();
            var length = this.random.Next(2, 30);
            int wrongLength;
            // The draw repeats until the size differs, because Next(2, 30) would otherwise match
            // length in about one run of 28, and the error path would go untested.
            do
            {
                wrongLength = this.random.Next(2, 30);
            } while (wrongLength == length);

            var command = new Command(id, length, name: "Test command", response: null, hasCrc: true);

            Assert.That(command.PayloadSize, Is.EqualTo(length));

            var data = new byte[wrongLength];

            // Encode is wrapped in a lambda so that NUnit can catch the exception it is expected
            // to throw.
            Assert.That(() => command.Encode(data), Throws.ArgumentException);
        }



        [Test]
        public void DecodeWithoutCrcTest()
        {
            var id = this.random!.NextCommandId();
            var length = this.random.Next(2, 30);

            var response = new Response(id, length, name: "Test response", hasCrc: false);
            
            var idBytes = System.Text.Encoding.UTF8.GetBytes(id);
            var payload = new byte[length];
            this.random.NextBytes(payload);
            var responseBytes = idBytes.Concat(payload).ToArray();

            var decoded = response.Decode(responseBytes);

            // Decode reports which Response definition produced the result, here the same instance
            // that did the decoding.
            Assert.That(decoded.Response, Is.EqualTo(response));
            Assert.That(decoded.State, Is.EqualTo(ResponseStates.Ok));
            Assert.That(decoded.GetPayload(), Is.EqualTo(payload));
        }

        [Test]
        public void DecodeWithCrcTest()
        {
            var id = this.random!.NextCommandId();
            var length = this.random.Next(2, 30);

            var response = new Response(id, length, name: "Test response", hasCrc: true);

            var idBytes = System.Text.Encoding.UTF8.GetBytes(id);
            var payload = new byte[length];
            this.random.NextBytes(payload);
            // AddCrc yields the id, the payload and two checksum bytes, the same layout that
            // Encode is expected to produce.
            var responseBytes = CRC.IBM16.AddCrc(idBytes.Concat(payload).ToArray());

            var decoded = response.Decode(responseBytes);

            Assert.That(decoded.Response, Is.EqualTo(response));
            Assert.That(decoded.State, Is.EqualTo(ResponseStates.Ok));
            Assert.That(decoded.GetPayload(), Is.EqualTo(payload));
        }

        [Test]
        public void DecodeWithWrongCrcTest()
        {
            var id = this.random!.NextCommandId();
            var length = this.random.Next(2, 30);

            var response = new Response(id, length, name: "Test response", hasCrc: true);

            var idBytes = System.Text.Encoding.UTF8.GetBytes(id);
            var payload = new byte[length];
            this.random.NextBytes(payload);
            var crc = CRC.IBM16.ComputeChecksumBytes(idBytes.Concat(payload).ToArray());
            // Changing the first checksum byte by one, without wrapping, guarantees that the check
            // fails while the overall length stays correct.
            crc[0] = crc[0] > 0 ? (byte)(crc[0] - 1) : (byte)(crc[0] + 1);
            var responseBytes = idBytes.Concat(payload).Concat(crc).ToArray();

            var decoded = response.Decode(responseBytes);

            Assert.That(decoded.Response, Is.EqualTo(response));
            Assert.That(decoded.State, Is.EqualTo(ResponseStates.CrcCheckFailed));
            // With a failed CRC, GetPayload is expected to throw rather than return the unverified
            // bytes.
            Assert.That(
                () =>
                {
                    var ignored = decoded.GetPayload();
                },
                Throws.InvalidOperationException);
        }

        [Test]
        public void DecodeWithWrongPayloadSizeTest()
        {
            var id = this.random!.NextCommandId();
            var length = this.random.Next(2, 30);
            int wrongLength;
            do
            {
                wrongLength = this.random.Next(2, 30);
            } while (wrongLength == length);

            var response = new Response(id, length, name: "Test response", hasCrc: false);

            var idBytes = System.Text.Encoding.UTF8.GetBytes(id);
            var payload = new byte[wrongLength];
            this.random.NextBytes(payload);
            // The id matches but the body is wrongLength bytes long, so Decode should flag the
            // size in its state instead of throwing.
            var responseBytes = idBytes.Concat(payload).ToArray();

            var decoded = response.Decode(responseBytes);

            Assert.That(decoded.Response, Is.EqualTo(response));
            Assert.That(decoded.State, Is.EqualTo(ResponseStates.UnexpectedPayloadSize));
            Assert.That(
                () =>
                {
                    var ignored = decoded.GetPayload();
                },
                Throws.InvalidOperationException);
        }

        [Test]
        public void TryDecodeSuccessTest()
        {
            var id = this.random!.NextCommandId();
            var length = this.random.Next(2, 30);

            var response = new Response(id, length, name: "Test response", hasCrc: false);

            var idBytes = System.Text.Encoding.UTF8.GetBytes(id);
            var payload = new byte[length];
            this.random.NextBytes(payload);
            var responseBytes = idBytes.Concat(payload).ToArray();

            Assert.That(response.TryDecode(responseBytes, out var decoded), Is.True);

            // The null-forgiving operator is needed because the out value is nullable, and a true
            // result is expected to come with a value.
            Assert.That(decoded!.Response, Is.EqualTo(response));
            Assert.That(decoded.GetPayload(), Is.EqualTo(payload));
        }

        [Test]
        public void TryDecodeFailTest()
        {
            var id = this.random!.NextCommandId();
            var length = this.random.Next(2, 30);

            var response = new Response(id, length, name: "Test response", hasCrc: false);

            string id2;
            // CompareOrdinal returns 0 only for identical text, so the loop ends with an id that
            // differs from the response's.
            do
            {
                id2 = this.random.NextCommandId();
            } while (string.CompareOrdinal(id2, id) == 0);

            var idBytes = System.Text.Encoding.UTF8.GetBytes(id2);
            var payload = new byte[length];
            this.random.NextBytes(payload);
            var responseBytes = idBytes.Concat(payload).ToArray();

            // A mismatched id makes TryDecode return false without throwing, leaving decoded null.
            Assert.That(response.TryDecode(responseBytes, out var decoded), Is.False);
            Assert.That(decoded, Is.Null);
        }
    }
}
