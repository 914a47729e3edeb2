/*
 * Tests for PtJsonReader as a pull reader. They walk one document, with a BOM, escapes, nested
 * values and long.MinValue, from both a byte array and a small-buffered stream. They also check
 * the absolute byte offsets carried by errors, and that a string pool returns the same instance
 * for the same bytes.
 */
using System.IO;
using System.Text;
using FenvaDex.ClientKit.Data;
using Xunit;

namespace FenvaDex.ClientKit.Tests
{
    public class PtJsonReaderTests
    {
        /// <summary>
        /// The leading BOM and the trailing space must both be consumed, since Position must end at
        /// Json.Length.
        /// </summary>
        static readonly byte[] Json = Encoding.UTF8.GetBytes("\uFEFF{\"list\":[1, -2, 3.5e1, true, false, null],\"text\":\"caf\\u00e9 \\\"q\\\"\\n\","
            + "\"skip\":{\"k\":[{},[]],\"z\":\"w\\\\\"},\"big\":-9223372036854775808,\"vn\":\"ăn\"} ");

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Reader_WalksValuesFromArrayOrStream(bool stream)
        {
            // A 16-byte buffer makes tokens cross buffer refills, and the results must match the
            // array case.
            using (PtJsonReader r = stream ? new PtJsonReader(new MemoryStream(Json), 16) : new PtJsonReader(Json))
            {
                r.ReadStartObject();
                Assert.True(r.NextProperty());
                Assert.Equal("list", r.PropertyName);
                r.ReadStartArray();
                Assert.True(r.NextItem());
                Assert.Equal(1, r.ReadInt());
                r.NextItem();
                Assert.Equal(-2L, r.ReadLong());
                r.NextItem();
                Assert.Equal(35.0, r.ReadDouble());
                r.NextItem();
                Assert.True(r.ReadBool());
                r.NextItem();
                Assert.False(r.ReadBool());
                r.NextItem();
                Assert.True(r.TryReadNull());
                Assert.False(r.NextItem());
                r.NextProperty();
                Assert.Equal("café \"q\"\n", r.ReadString());
                r.NextProperty();
                Assert.Equal(PtJsonToken.StartObject, r.Peek());
                // Skip must pass the nested arrays and objects and the escaped backslash, leaving
                // the reader at "big".
                r.Skip();
                r.NextProperty();
                Assert.Equal("big", r.PropertyName);
                Assert.Equal(long.MinValue, r.ReadLong());
                r.NextProperty();
                Assert.Equal("ăn", r.ReadString());
                Assert.False(r.NextProperty());
                r.ReadEnd();
                Assert.Equal(Json.Length, r.Position);
            }
        }

        [Theory]
        [InlineData("{\"a\":1,}", 7)]
        [InlineData("[1 2]", 3)]
        [InlineData("[1.]", 1)]
        [InlineData("{\"a\":01}", 5)]
        [InlineData("\"a\u0001\"", 2)]
        [InlineData("{\"a\":\"\\x\"}", 8)]
        [InlineData("{\"a\":tru}", 8)]
        [InlineData("{\"a\":1} x", 8)]
        public void Reader_RejectsBadJsonAtItsBytePosition(string json, long position)
        {
            PtJsonReader r = new PtJsonReader(Encoding.UTF8.GetBytes(json));

            // Skip followed by ReadEnd reports both errors inside the value and bytes after it.
            // For example, "[1 2]" fails at 3, where '2' stands, and "{\"a\":1} x" fails at 8, the
            // x.
            PtJsonException e = Assert.Throws<PtJsonException>(() => { r.Skip(); r.ReadEnd(); });
            Assert.Equal(position, e.Position);
        }

        [Fact]
        public void ReadString_PoolsRepeatsAndRejectsBadUtf8()
        {
            PtStringPool pool = new PtStringPool(4);
            PtJsonReader r = new PtJsonReader(Encoding.UTF8.GetBytes("[\"tên\",\"tên\"]"));
            r.ReadStartArray();
            r.NextItem();
            string first = r.ReadString(pool);
            r.NextItem();
            // Same checks object identity: the second read of "tên" returns the pooled instance.
            Assert.Same(first, r.ReadString(pool));
            Assert.Equal("tên", first);

            PtJsonReader bad = new PtJsonReader(new byte[] { (byte)'[', (byte)'"', 0xC3, 0x28, (byte)'"', (byte)']' });
            bad.ReadStartArray();
            bad.NextItem();
            // The pair 0xC3 0x28 is invalid UTF-8, and the error points at offset 2, where the
            // string's content starts.
            Assert.Equal(2, Assert.Throws<PtJsonException>(() => bad.ReadString(pool)).Position);
        }
    }
}
