/*
 * Parses JSON as a pull reader over a byte array slice or a stream. The caller drives the walk
 * with Peek, ReadStartObject or ReadStartArray followed by NextProperty or NextItem loops, the
 * scalar Read methods, Skip for unwanted values, and ReadEnd to reject trailing data. All reads
 * share one byte buffer with a cursor and an end mark; for streams, Refill slides unread bytes to
 * the front, grows the buffer when full, and reports the shift so that scanning loops can rebase
 * their local indexes. Two depth-indexed arrays record whether each open container is an object
 * and whether its first member is still pending, which is how the comma rules are enforced. Errors
 * carry an absolute byte offset, and string bytes are decoded as strict UTF-8.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace FenvaDex.ClientKit.Data
{
    /// <summary>
    /// Bộ đọc JSON kiểu kéo: đọc từng token từ mảng byte hoặc từ luồng.
    /// </summary>
    public sealed class PtJsonReader : IDisposable
    {
        /// <summary>
        /// Working buffer: the caller's own array for the array constructors, or an owned buffer
        /// for streams that Refill may replace with one twice as large.
        /// </summary>
        private byte[] _buf;
        /// <summary>
        /// Read cursor into _buf; bytes before it are consumed, and the next Refill may discard
        /// them.
        /// </summary>
        private int _pos;
        /// <summary>
        /// Exclusive end of valid data in _buf.
        /// </summary>
        private int _end;
        /// <summary>
        /// Added to _pos to form Position; it starts at minus the slice offset so that Position
        /// counts from the slice start, and it grows by each shift Refill performs on a stream.
        /// </summary>
        private long _base;
        private readonly Stream _stream;
        private readonly bool _leaveOpen;
        /// <summary>
        /// Scratch char array reused by AppendUtf8 so that each decoded run does not need a new
        /// array.
        /// </summary>
        private char[] _chars;

        /// <summary>
        /// Property names pass through this pool only when they are at most 64 bytes long (see
        /// NextProperty).
        /// </summary>
        private readonly PtStringPool _names = new PtStringPool(128);
        /// <summary>
        /// Indexed by depth minus one: true when that open container is an object, false when it is
        /// an array.
        /// </summary>
        private readonly bool[] _isObject = new bool[MaxDepth];
        /// <summary>
        /// Indexed like _isObject: true until the first member of that container has started, so a
        /// comma is not yet expected.
        /// </summary>
        private readonly bool[] _first = new bool[MaxDepth];
        private int _depth;

        /// <summary>
        /// The second argument makes invalid byte sequences throw DecoderFallbackException, which
        /// the string readers turn into JSON errors.
        /// </summary>
        private static readonly UTF8Encoding Utf8Strict = new UTF8Encoding(false, true);

        /// <summary>Độ sâu lồng tối đa.</summary>
        public const int MaxDepth = 256;

        /// <summary>Tên property của thuộc tính vừa <see cref="NextProperty"/>.</summary>
        public string PropertyName { get; private set; } = "";

        /// <summary>Đọc từ mảng byte có sẵn.</summary>
        public PtJsonReader(byte[] data) : this(data, 0, data == null ? 0 : data.Length) { }

        /// <summary>Đọc phần `data[offset .. offset+count)`.</summary>
        public PtJsonReader(byte[] data, int offset, int count)
        {
            if (data == null) throw new ArgumentNullException("data");
            // Rejects negative values and slices that run past the array end.
            if (offset < 0 || count < 0 || offset + count > data.Length)
                throw new ArgumentOutOfRangeException("count");
            _buf = data;
            _pos = offset;
            _end = offset + count;
            // A negative base makes Position zero at the slice start: with offset 10 and _pos 10,
            // Position is 0.
            _base = -offset;
            // Skips an optional UTF-8 byte order mark before the first token.
            SkipBom();
        }

        /// <summary>Đọc từ luồng — 64 KB/đợt, không nạp hết response.</summary>
        public PtJsonReader(Stream stream, int bufferSize = 64 * 1024, bool leaveOpen = false)
        {
            _stream = stream ?? throw new ArgumentNullException("stream");
            _leaveOpen = leaveOpen;
            // The buffer holds at least 16 bytes; it doubles later if a single token outgrows it.
            _buf = new byte[Math.Max(16, bufferSize)];
            // For a stream, this first Has call triggers the first Read during construction.
            SkipBom();
        }

        /// <summary>Vị trí byte đang đọc, tính từ đầu luồng.</summary>
        public long Position { get { return _base + _pos; } }

        /// <summary>Độ sâu đang đọc.</summary>
        public int Depth { get { return _depth; } }

        public void Dispose()
        {
            // An array reader owns nothing; the stream is closed unless leaveOpen was given.
            if (_stream != null && !_leaveOpen) _stream.Dispose();
        }

        // --- đệm ---------------------------------------------------------

        /// <summary>Dồn dữ liệu chưa đọc về đầu đệm rồi đọc tiếp khối nữa. Trả số byte đã dồn, <c>-1</c>: hết luồng.</summary>
        private int Refill()
        {
            if (_stream == null) return -1;
            // shift is how far every buffer index moves left; callers holding an index into _buf
            // subtract the returned value.
            int shift = _pos;
            int kept = _end - _pos;
            if (shift > 0)
            {
                if (kept > 0) Buffer.BlockCopy(_buf, _pos, _buf, 0, kept);
                _base += shift;
                _pos = 0;
                _end = kept;
            }
            // A buffer still full after compaction holds only unread bytes, so it doubles to make
            // room; this keeps a token longer than the buffer contiguous.
            if (_end == _buf.Length) Array.Resize(ref _buf, _buf.Length * 2);
            int n = _stream.Read(_buf, _end, _buf.Length - _end);
            // At end of stream a nonzero compaction is still returned so callers rebase their
            // indexes; -1 means nothing moved and nothing arrived.
            if (n <= 0) return shift > 0 ? shift : -1;
            _end += n;
            return shift;
        }

        /// <summary>Đảm bảo còn byte chưa đọc. False khi hết dữ liệu.</summary>
        private bool Has()
        {
            while (_pos >= _end)
            {
                // Success is judged by whether unread bytes appeared, because Refill can return a
                // shift of zero or more without reading anything.
                int before = _end - _pos;
                if (Refill() < 0 || (_end - _pos) == before) return false;
            }
            return true;
        }

        private void SkipBom()
        {
            if (!Has()) return;
            // Only a leading 0xEF triggers the check; any other first byte is left to the parser.
            if (_buf[_pos] != 0xEF) return;
            // phải đảm bảo có đủ 3 byte mới so
            while (_end - _pos < 3)
            {
                int before = _end - _pos;
                // With fewer than three bytes in total, nothing is skipped and the parser reports
                // those bytes later.
                if (Refill() < 0 || (_end - _pos) == before) return;
            }
            // Only the exact sequence EF BB BF is skipped.
            if (_buf[_pos + 1] == 0xBB && _buf[_pos + 2] == 0xBF) _pos += 3;
        }

        #region Duyệt

        private PtJsonException Error(string message)
        {
            // Position is the cursor at the moment of the call, so the error points at the byte
            // being examined.
            return new PtJsonException("JSON sai: " + message, Position);
        }

        private void SkipWhitespace()
        {
            while (Has())
            {
                byte c = _buf[_pos];
                // Only the four JSON whitespace bytes are skipped.
                if (c != ' ' && c != '\n' && c != '\r' && c != '\t') break;
                _pos++;
            }
        }

        /// <summary>Byte kế tiếp sau khoảng trắng, <c>-1</c> nếu hết dữ liệu.</summary>
        private int PeekByte()
        {
            SkipWhitespace();
            if (!Has()) return -1;
            return _buf[_pos];
        }

        private void Expect(byte c, string what)
        {
            int b = PeekByte();
            if (b != c) throw Error(b < 0 ? "hết dữ liệu, cần " + what : string.Format("cần {0}, gặp '{1}'", what, (char)b));
            _pos++;
        }

        /// <summary>Loại token byte hiện tại bắt đầu.</summary>
        public PtJsonToken Peek()
        {
            // Skips whitespace without consuming the token; bytes that cannot start a value, such
            // as '}' or ',', give None.
            int b = PeekByte();
            if (b < 0) return PtJsonToken.EndOfInput;
            switch (b)
            {
                case '{': return PtJsonToken.StartObject;
                case '[': return PtJsonToken.StartArray;
                case '"': return PtJsonToken.String;
                case 't': return PtJsonToken.True;
                case 'f': return PtJsonToken.False;
                case 'n': return PtJsonToken.Null;
            }
            if (b == '-' || (b >= '0' && b <= '9')) return PtJsonToken.Number;
            return PtJsonToken.None;
        }

        private void Push(bool isObject)
        {
            // The check comes before the writes, so the depth-indexed arrays never overflow and
            // the 257th open container throws.
            if (_depth >= MaxDepth) throw Error("lồng sâu quá " + MaxDepth);
            _isObject[_depth] = isObject;
            _first[_depth] = true;
            _depth++;
        }

        /// <summary>Bắt đầu đọc đối tượng hiện hành.</summary>
        public void ReadStartObject()
        {
            Expect((byte)'{', "'{'");
            Push(true);
        }

        /// <summary>Bắt đầu đọc mảng hiện hành.</summary>
        public void ReadStartArray()
        {
            Expect((byte)'[', "'['");
            Push(false);
        }

        /// <summary>
        /// Sang thuộc tính kế tiếp trong đối tượng. Tên thuộc tính ở <see cref="PropertyName"/>.
        /// Lần đầu, dấu phẩy trước là lỗi; gặp '}' kết thúc đối tượng và trả false.
        /// </summary>
        public bool NextProperty()
        {
            // Valid only directly inside an object; inside an array or at top level it throws.
            if (_depth == 0 || !_isObject[_depth - 1]) throw Error("NextProperty ngoài đối tượng");

            int b = PeekByte();
            // A closing brace ends the object whether or not any property was read, so '{}'
            // returns false at once and pops one level.
            if (b == '}')
            {
                _pos++;
                _depth--;
                return false;
            }
            // After the first property a comma is required, and a comma followed by '}' is
            // rejected as trailing.
            if (!_first[_depth - 1])
            {
                if (b != ',') throw Error(b < 0 ? "hết dữ liệu trong đối tượng" : string.Format("cần ',' hoặc '}}', gặp '{0}'", (char)b));
                _pos++;
                b = PeekByte();
                if (b == '}') throw Error("dấu phẩy thừa trước '}'");
            }
            // On the first call a leading comma ends up here and fails, because only a quote may
            // start a name.
            if (b != '"') throw Error(b < 0 ? "hết dữ liệu, cần tên thuộc tính" : string.Format("cần tên thuộc tính, gặp '{0}'", (char)b));
            _first[_depth - 1] = false;
            // Names of up to 64 bytes use the shared pool; longer names are decoded without it.
            PropertyName = ReadStringCore(_names, 64);
            // Leaves the cursor on the value, which the caller must read or Skip before calling
            // NextProperty again.
            Expect((byte)':', "':'");
            return true;
        }

        /// <summary>
        /// Sang phần tử kế tiếp trong mảng. Lần đầu, dấu phẩy trước là lỗi; gặp ']' kết thúc mảng và trả false.
        /// </summary>
        public bool NextItem()
        {
            // Mirrors NextProperty: valid only directly inside an array.
            if (_depth == 0 || _isObject[_depth - 1]) throw Error("NextItem ngoài mảng");

            int b = PeekByte();
            if (b == ']')
            {
                _pos++;
                _depth--;
                return false;
            }
            if (!_first[_depth - 1])
            {
                if (b != ',') throw Error(b < 0 ? "hết dữ liệu trong mảng" : string.Format("cần ',' hoặc ']', gặp '{0}'", (char)b));
                _pos++;
                b = PeekByte();
                if (b == ']') throw Error("dấu phẩy thừa trước ']'");
                // End of data after a comma is rejected here; for the first item, a missing value
                // is left for the following read to report.
                if (b < 0) throw Error("hết dữ liệu trong mảng");
            }
            _first[_depth - 1] = false;
            return true;
        }

        /// <summary>Kết thúc đọc: không còn dữ liệu sau giá trị gốc.</summary>
        public void ReadEnd()
        {
            // An open container here means the caller stopped early or the input is truncated.
            if (_depth != 0) throw Error("đối tượng/mảng chưa đóng");
            int b = PeekByte();
            // Any non-whitespace byte after the root value is an error.
            if (b >= 0) throw Error(string.Format("dữ liệu thừa sau giá trị gốc ('{0}')", (char)b));
        }

        #endregion

        #region Giá trị

        /// <summary>
        /// Bỏ qua một giá trị bất kỳ, lồng hay không.
        /// </summary>
        public void Skip()
        {
            // Records the starting depth and loops until every container this call opened is
            // closed again.
            int to = _depth;
            do
            {
                switch (Peek())
                {
                    case PtJsonToken.StartObject: ReadStartObject(); break;
                    case PtJsonToken.StartArray: ReadStartArray(); break;
                    case PtJsonToken.String: SkipString(); break;
                    // The number is fully validated even though its value is discarded.
                    case PtJsonToken.Number: { long l; bool i; ReadNumberToken(out l, out i); } break;
                    case PtJsonToken.True: case PtJsonToken.False: ReadBool(); break;
                    case PtJsonToken.Null: ReadNull(); break;
                    case PtJsonToken.EndOfInput: throw Error("hết dữ liệu, cần một giá trị");
                    default: throw Error(string.Format("ký tự không mở đầu giá trị: '{0}'", (char)PeekByte()));
                }
                // Inside a container, an existing member breaks out so the outer loop skips its
                // value, and a close pops one level and checks the parent. Example: {"a":[1]} from
                // depth 0 pushes to depth 2, reads 1, then ']' pops to 1 and '}' pops to 0, which
                // ends the loop.
                while (_depth > to)
                {
                    bool more = _isObject[_depth - 1] ? NextProperty() : NextItem();
                    if (more) break;
                }
            }
            while (_depth > to);
        }

        public void ReadNull() { ReadLiteral("null"); }

        /// <summary>Đọc `null` nếu gặp, trả true.</summary>
        public bool TryReadNull()
        {
            if (Peek() != PtJsonToken.Null) return false;
            ReadNull();
            return true;
        }

        public bool ReadBool()
        {
            int b = PeekByte();
            // The first byte picks the literal; ReadLiteral then checks every byte of it.
            if (b == 't') { ReadLiteral("true"); return true; }
            if (b == 'f') { ReadLiteral("false"); return false; }
            throw Error("cần true/false");
        }

        private void ReadLiteral(string lit)
        {
            SkipWhitespace();
            for (int i = 0; i < lit.Length; i++)
            {
                // Has may refill partway through, so a literal split across stream reads still
                // matches.
                if (!Has() || _buf[_pos] != (byte)lit[i]) throw Error("cần " + lit);
                _pos++;
            }
            // "nullx" không phải "null + x"
            if (Has() && IsIdentByte(_buf[_pos])) throw Error("cần " + lit);
        }

        private static bool IsIdentByte(byte c)
        {
            // ASCII letters, digits and underscore, used to reject a literal or number that runs
            // into a word, such as 'truex' or '12a'.
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_';
        }

        /// <summary>Đọc số nguyên; tràn int32 là lỗi. Không chấp nhận số có phần lẻ hay phần mũ.</summary>
        public int ReadInt()
        {
            // The range check follows the full 64-bit parse, so 3000000000 is read and then
            // rejected.
            long l = ReadLong();
            if (l < int.MinValue || l > int.MaxValue) throw Error("số nguyên vượt int32: " + l.ToString(CultureInfo.InvariantCulture));
            return (int)l;
        }

        /// <summary>Đọc số nguyên không âm vào uint32; ngoài khoảng là lỗi.</summary>
        public uint ReadUInt()
        {
            long l = ReadLong();
            // Negative values and values above 4294967295 are rejected.
            if (l < 0 || l > uint.MaxValue) throw Error("số không nằm trong uint32: " + l.ToString(CultureInfo.InvariantCulture));
            return (uint)l;
        }

        /// <summary>Đọc số nguyên; tràn int64 là lỗi. Không chấp nhận số có phần lẻ hay phần mũ.</summary>
        public long ReadLong()
        {
            long v;
            bool integer;
            string tok = ReadNumberToken(out v, out integer);
            // integer is false both for fractions or exponents and for integers too large for
            // long, so 1e2 and 9223372036854775808 both fail here with the token text.
            if (!integer) throw Error("cần số nguyên, gặp " + tok);
            return v;
        }

        public double ReadDouble()
        {
            long v;
            bool integer;
            string tok = ReadNumberToken(out v, out integer);
            // Integers that fit in long convert directly; anything else is parsed from the token
            // text with the invariant culture, so '.' is the decimal point.
            if (integer) return v;
            return double.Parse(tok, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>Số nguyên, hoặc <paramref name="fallback"/> nếu `null`.</summary>
        public int ReadIntOrNull(int fallback) { return TryReadNull() ? fallback : ReadInt(); }

        /// <summary>
        /// Returns null and sets value when the token is an integer that fits in long; otherwise it
        /// sets integer to false and returns the token's ASCII text.
        /// </summary>
        private string ReadNumberToken(out long value, out bool integer)
        {
            SkipWhitespace();
            value = 0;
            integer = true;
            if (!Has()) throw Error("hết dữ liệu, cần số");

            // Gom trọn token số, nạp thêm dữ liệu khi vượt cuối đệm
            int end = _pos;
            while (true)
            {
                if (end >= _end)
                {
                    int n = Refill();
                    // Refill shifted the data left by n, so end is rebased by n; if no new byte
                    // arrived past end, the token stops at the end of the data.
                    if (n < 0 || end - n >= _end) { if (n > 0) end -= n; break; }
                    end -= n;
                }
                byte c = _buf[end];
                // The scan collects any mix of digits, signs, dots and exponent letters, and the
                // grammar is checked afterwards over the collected range.
                if ((c >= '0' && c <= '9') || c == '-' || c == '+' || c == '.' || c == 'e' || c == 'E') end++;
                else break;
            }

            int start = _pos;
            // Ngay sau số không được là chữ hay chữ số
            if (end < _end && IsIdentByte(_buf[end])) throw Error("số sai");

            int q = start;
            bool neg = false;
            if (q < end && _buf[q] == '-') { neg = true; q++; }
            // A lone '-', or a token that starts with '+' or '.', fails here.
            if (q >= end || _buf[q] < '0' || _buf[q] > '9') throw Error("số sai");
            // Leading zeros: '0' and '0.5' pass, but '01' fails.
            if (_buf[q] == '0' && q + 1 < end && _buf[q + 1] >= '0' && _buf[q + 1] <= '9') throw Error("số có số 0 đầu");

            // Tính trực tiếp; tràn thì trả về chuỗi token.
            ulong acc = 0;
            bool ovf = false;
            while (q < end && _buf[q] >= '0' && _buf[q] <= '9')
            {
                ulong d = (ulong)(_buf[q] - '0');
                // acc*10+d fits in ulong only when acc <= (MaxValue - d)/10; after an overflow,
                // acc stops changing and ovf stays set.
                if (acc > (ulong.MaxValue - d) / 10) ovf = true;
                else acc = acc * 10 + d;
                q++;
            }

            if (q < end && _buf[q] == '.')
            {
                integer = false;
                q++;
                int f = q;
                while (q < end && _buf[q] >= '0' && _buf[q] <= '9') q++;
                // A dot must be followed by a digit, so '1.' fails.
                if (q == f) throw Error("số thiếu phần lẻ sau '.'");
            }
            if (q < end && (_buf[q] == 'e' || _buf[q] == 'E'))
            {
                integer = false;
                q++;
                if (q < end && (_buf[q] == '+' || _buf[q] == '-')) q++;
                int f = q;
                while (q < end && _buf[q] >= '0' && _buf[q] <= '9') q++;
                // An exponent needs at least one digit after its optional sign, so '1e' and '1e+'
                // fail.
                if (q == f) throw Error("số thiếu phần mũ");
            }

            // Any collected byte left over breaks the grammar; for '1-2' or '1.2.3', parsing stops
            // with q before end.
            if (q != end) throw Error("số sai");
            _pos = end;

            // A negative value may reach 9223372036854775808 because long extends one further
            // below zero; exactly that magnitude maps to long.MinValue, since negating it as a
            // long would overflow.
            if (integer && !ovf && (neg ? acc <= 9223372036854775808UL : acc <= (ulong)long.MaxValue))
            {
                value = neg ? (acc == 9223372036854775808UL ? long.MinValue : -(long)acc) : (long)acc;
                return null;
            }
            integer = false;
            return Encoding.ASCII.GetString(_buf, start, end - start);
        }

        public string ReadString(PtStringPool pool = null)
        {
            // Only a quote may start a string value; null must go through ReadStringOrNull.
            if (PeekByte() != '"') throw Error("cần chuỗi");
            // With a pool, strings of any length pass through it, unlike property names, which are
            // capped at 64 bytes.
            return ReadStringCore(pool, int.MaxValue);
        }

        public string ReadStringOrNull(PtStringPool pool = null) { return TryReadNull() ? null : ReadString(pool); }

        /// <summary>Đi qua chuỗi mà không giải mã.</summary>
        private void SkipString()
        {
            // Steps over the opening quote, which the caller has already seen.
            _pos++;
            while (true)
            {
                int start = _pos;
                while (true)
                {
                    if (start >= _end)
                    {
                        // The cursor moves to the scan point before Refill, so compaction keeps
                        // only unscanned bytes and start is re-read from the new _pos.
                        _pos = start;
                        if (Refill() < 0 || _pos >= _end) throw Error("chuỗi chưa đóng");
                        start = _pos;
                    }
                    byte c = _buf[start];
                    if (c == '"' || c == '\\') break;
                    // Raw control bytes below 0x20 are rejected at the exact offset of the
                    // offending byte rather than at the cursor.
                    if (c < 0x20) throw new PtJsonException("JSON sai: ký tự điều khiển trong chuỗi", _base + start);
                    start++;
                }
                _pos = start + 1;
                if (_buf[start] == '"') return;
                if (!Has()) throw Error("chuỗi chưa đóng");
                byte e = _buf[_pos++];
                if (e == 'u')
                {
                    for (int i = 0; i < 4; i++)
                    {
                        if (!Has()) throw Error("chuỗi chưa đóng");
                        // The four digits are only validated, not combined.
                        if (Hex(_buf[_pos++]) < 0) throw Error(@"\u cần 4 chữ số hex");
                    }
                }
                else if (Unescape(e) < 0) break;
            }
            // Reached only through the break on an unknown escape, whose byte is the one just
            // consumed.
            throw Error(string.Format(@"escape lạ \{0}", (char)_buf[_pos - 1]));
        }

        /// <summary>
        /// Đọc chuỗi, dedup qua pool nếu đủ ngắn.
        /// </summary>
        /// <param name="pool">Pool dedup; null: không dedup.</param>
        /// <param name="poolMax">Chiều dài byte tối đa được dedup.</param>
        private string ReadStringCore(PtStringPool pool, int poolMax)
        {
            // start scans ahead without moving _pos, so the string's bytes from _pos onward
            // survive each Refill compaction.
            _pos++;
            int start = _pos;
            while (true)
            {
                if (start >= _end)
                {
                    int n = Refill();
                    if (n < 0 || start - n >= _end) throw Error("chuỗi chưa đóng");
                    // Rebases the scan index by the shift Refill reported.
                    start -= n;
                    continue;
                }
                byte c = _buf[start];
                if (c == '"') break;
                // The first backslash hands off to the builder path with the escape's index; the
                // bytes before it are still unread from _pos.
                if (c == '\\') return ReadEscapedString(start);
                if (c < 0x20) throw new PtJsonException("JSON sai: ký tự điều khiển trong chuỗi", _base + start);
                start++;
            }

            int len = start - _pos;
            string s;
            try
            {
                // Decodes the bytes between the quotes; the pool receives them with the strict
                // encoding only when a pool is given and len is within poolMax.
                s = pool != null && len <= poolMax ? pool.Get(_buf, _pos, len, Utf8Strict) : Utf8Strict.GetString(_buf, _pos, len);
            }
            catch (DecoderFallbackException)
            {
                // The reported position is the start of the string content, because _pos has not
                // moved yet.
                throw Error("UTF-8 không hợp lệ trong chuỗi");
            }
            // Moves past the closing quote.
            _pos = start + 1;
            return s;
        }

        private string ReadEscapedString(int firstEscape)
        {
            // The initial capacity is twice the raw prefix length, but at least 16 chars.
            StringBuilder sb = new StringBuilder(Math.Max(16, (firstEscape - _pos) * 2));
            AppendUtf8(sb, _pos, firstEscape - _pos);
            _pos = firstEscape;

            while (true)
            {
                // Chép tiếp phần thường
                int start = _pos;
                byte c;
                while (true)
                {
                    if (start >= _end)
                    {
                        int n = Refill();
                        if (n < 0 || start - n >= _end) throw Error("chuỗi chưa đóng");
                        start -= n;
                        continue;
                    }
                    c = _buf[start];
                    if (c == '"' || c == '\\') break;
                    if (c < 0x20) throw new PtJsonException("JSON sai: ký tự điều khiển trong chuỗi", _base + start);
                    start++;
                }
                // Runs end only at an ASCII quote or backslash, so one multi-byte UTF-8 sequence
                // is never split between two AppendUtf8 calls.
                AppendUtf8(sb, _pos, start - _pos);
                _pos = start;
                if (_buf[_pos] == '"')
                {
                    _pos++;
                    return sb.ToString();
                }
                _pos++;
                if (!Has()) throw Error("chuỗi chưa đóng");

                byte e = _buf[_pos++];
                if (e == 'u')
                {
                    int code = 0;
                    for (int i = 0; i < 4; i++)
                    {
                        if (!Has()) throw Error("chuỗi chưa đóng");
                        int h = Hex(_buf[_pos++]);
                        if (h < 0) throw Error(@"\u cần 4 chữ số hex");
                        code = (code << 4) | h;
                    }
                    sb.Append((char)code);
                    continue;
                }
                int plain = Unescape(e);
                // Only the eight simple JSON escapes are accepted here.
                if (plain < 0) throw Error(string.Format(@"escape lạ \{0}", (char)e));
                sb.Append((char)plain);
            }
        }

        private void AppendUtf8(StringBuilder sb, int start, int len)
        {
            // Empty runs, such as two escapes in a row, decode nothing.
            if (len <= 0) return;
            try
            {
                int chars = Utf8Strict.GetCharCount(_buf, start, len);
                // The scratch array grows to the size needed, at least 256 chars, and is kept for
                // later runs.
                if (_chars == null || _chars.Length < chars) _chars = new char[Math.Max(chars, MaxDepth)];
                Utf8Strict.GetChars(_buf, start, len, _chars, 0);
                sb.Append(_chars, 0, chars);
            }
            catch (DecoderFallbackException)
            {
                throw Error("UTF-8 không hợp lệ trong chuỗi");
            }
        }

        /// <summary>
        /// Maps a single-char escape byte to its char code and returns -1 for anything else; 'u' is
        /// handled by the callers before this is reached.
        /// </summary>
        private static int Unescape(byte e)
        {
            switch (e)
            {
                case (byte)'"': return '"';
                case (byte)'\\': return '\\';
                case (byte)'/': return '/';
                case (byte)'b': return '\b';
                case (byte)'f': return '\f';
                case (byte)'n': return '\n';
                case (byte)'r': return '\r';
                case (byte)'t': return '\t';
                default: return -1;
            }
        }

        /// <summary>
        /// Returns 0 to 15 for an ASCII hex digit of either case and -1 otherwise.
        /// </summary>
        private static int Hex(byte c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        #endregion
    }
}
