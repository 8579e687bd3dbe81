/*
 * Turns integer keys into strings kept in encoded form in a manifest resource of the executing
 * assembly. Lookup serves keys from a concurrent cache, and DecodeCore handles misses. On its
 * first run it opens the resource, reads a key header and derives a seed. For each key it seeks to
 * an offset derived from the key and reads a record. It undoes a byte keystream and an optional
 * XOR with the assembly's public key token, optionally decompresses the bytes, then builds the
 * text. The reader, derived keys and cache are shared static state, guarded by a lock on the
 * cache.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;

internal static partial class EmbeddedStrings {
    /// <summary>
    /// Holds decoded strings by lookup key. Reads outside the lock are safe because it is a
    /// ConcurrentDictionary.
    /// </summary>
    private static readonly ConcurrentDictionary<int, string> _mmap;

    /// <summary>
    /// Seed derived during the first reader set-up. Later calls reuse it once _reader exists.
    /// </summary>
    private static int _seed;
    private static byte[] _publicKeyToken;
    private static byte[] _sharedKey;
    private static int _state;
    private static LoaderFlags _flags;
    private static ResourceStreamReader _reader;

    /// <summary>
    /// Folded into the seed during the first reader set-up and then zeroed.
    /// </summary>
    private static int _salt;
    private static short _keyLength;

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static EmbeddedStrings() {
        int seedA = -1080765407;
        int seedB = 1799956298 + seedA;
        _mmap = new ConcurrentDictionary<int, string>();
        _salt += ~~(~(-1 + ~(~(-1 + ((seedA ^ -848501660) + seedB)))));
        _flags = LoaderFlags.Initialized | _flags;
    }

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static string Lookup(int key) {
        // Fast path with no lock; only misses pay for decoding. Passing true lets the result be
        // cached.
        if (_mmap.TryGetValue(key, out string resource)) return resource;
        return DecodeCore(key, true);
    }

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string DecodeCore(int key, bool isConstCall) {
        int keyA = -223457633;
        int keyB = 392195299 - keyA;
        string str = null;
        int sid;
        byte[] buffer, info, sa;
        int rid, key2, num, num3, actualKey;

        // The loop runs again only when a record redirects to another key. On each retry the cache
        // is checked first, in case another thread has already stored the string.
        for (bool retry = false; ; retry = true) {
            if (retry && _mmap.TryGetValue(key, out str)) return str;
            // The reader has one shared stream position, so seeking and reading have to be
            // serialized.
            lock (_mmap) {
                if (_reader == null) {
                    Assembly m = Assembly.GetExecutingAssembly();

                    _state |= (keyA ^ 700988065) + keyB;

                    Assembly assembly = m; StringBuilder sb = new StringBuilder();
                    int num6 = 2124530219 - keyA - keyB;
                    sb.Append((char)(byte)(num6 >> 16)).Append((char)(byte)(num6 >> 24))
                        .Append((char)(byte)(num6 >> 8)).Append((char)(byte)num6);
                    num6 = keyA + 1614155901 ^ keyB;
                    sb.Append((char)(byte)num6).Append((char)(byte)(num6 >> 24))
                        .Append((char)(byte)(num6 >> 16)).Append((char)(byte)(num6 >> 8));
                    num6 = (keyA ^ -702800370) - keyB;
                    sb.Append((char)(byte)num6).Append((char)(byte)(num6 >> 8));
                    Stream input = assembly.GetManifestResourceStream(sb.ToString());
                    // Without the string table nothing is decoded: the key's token stands in.
                    if (input == null) return "Str" + ((long)key).ToString().TrimStart('-');
                    _reader = new ResourceStreamReader(input);

                    // A nonzero count means one key shared by every record. Zero means a key
                    // length follows, and a length of -1 means each record carries its own length
                    // prefix.
                    short stable = (short)(_reader.ReadInt16() ^ (short)(-((-392215161 + keyA) ^ keyB) - 4));
                    if (stable == 0) _keyLength = (short)(_reader.ReadInt16() ^ (short)(2 - (-839101722 - keyA + keyB)));
                    else _sharedKey = _reader.ReadBytes(stable);

                    var assemblyName = GetAssemblyName(m);
                    _publicKeyToken = GetPublicKeyToken(assemblyName);
                    // The salt is used once and cleared, so it affects only this first seed.
                    sid = _salt;
                    sid ^= (keyA ^ -1401981613) - keyB;
                    _salt = 0;
                    int mixed = (keyA + -995021274 + keyB) ^ sid;
                    int acc = mixed * ((392190344 - keyA) ^ keyB) % (keyA + -364453622 + keyB);
                    int step = 392195416 - keyA - keyB;
                    // Mixes each value of the generated sequence into acc. acc then contributes to
                    // the seed.
                    var sequence = ((IAsyncEnumerable2<int>)new SequenceGenerators.TransformedSequence((702787365 ^ keyA) | keyB) { Seed = acc }).GetEnumerator();
                    try {
                        while (sequence.IsReset()) {
                            int value = sequence.GetValue();
                            acc ^= value - step;
                            step -= acc + 3 >> 8;
                        }
                    } finally {
                        if (sequence != null) sequence.DisposeScope();
                    }
                    sid ^= -391480241 + keyA + keyB - ((keyA ^ -702786672) - keyB) - 3;
                    sid ^= 1 - (keyA + 482615062 + keyB);
                    sid += acc;
                    _state = _state & (-639389783 ^ keyA ^ keyB) ^ 392202087 - keyA - keyB;
                    _seed = sid;
                    if (((int)_flags & (-((keyA + -392195318) | keyB) - 3)) == 0)
                        _state = (392234141 - keyA) ^ keyB;
                }
                else sid = _seed;

                if (_state == 839154527 + keyA - keyB) {
                    char[] chars0 = new char[] { (char)((702786699 ^ keyA) + keyB), '0', (char)(839110653 + keyA - keyB) };
                    return new string(chars0);
                }

                int key3 = key ^ (280642174 ^ keyA ^ keyB) ^ sid;
                key3 ^= keyA + 1714961471 + keyB;
                // Each record lives at an offset taken from the key and the seed, not from its
                // position in a list.
                _reader.GetStream().Position = key3;
                if (_sharedKey != null) buffer = _sharedKey;
                else {
                    short length;
                    if (_keyLength == -1) length = (short)(_reader.ReadInt16() ^ (-702801776 ^ keyA ^ keyB) ^ key3);
                    else length = _keyLength;

                    if (length == 0) buffer = null;
                    else {
                        buffer = _reader.ReadBytes(length);
                        // XORs each key byte with one byte of _seed, in little-endian order and
                        // cycling every four: (3 & j) << 3 gives shifts 0, 8, 16 and 24, so j = 4
                        // uses bits 0–7 again.
                        for (int j = 0; j != buffer.Length; j++) buffer[j] ^= (byte)(_seed >> ((3 & j) << 3));
                    }
                }
                rid = _reader.ReadInt32() ^ key3 ^ (-(-1488222482 - keyA + keyB) - 3) ^ sid;
                // A redirect record holds four bytes, in a shuffled byte order, that make up a new
                // key. Decoding restarts with that key.
                if (rid == ((-392195301 + keyA) | keyB)) {
                    byte[] header = _reader.ReadBytes(4);
                    int newSeed = (-189998651 - keyA + keyB) ^ sid;
                    key = (header[2] | header[3] << 16 | header[0] << 8 | header[1] << 24) ^ -newSeed;
                    continue;
                }

                num = _state;
                num3 = (838617123 + keyA) ^ keyB;
                key2 = rid;
                actualKey = num - 12;

                // The masked header word gives the payload length. ReadBytes returns fewer bytes
                // if the stream ends first.
                rid &= 660630754 - keyA - keyB;
                info = _reader.ReadBytes(rid);
                sa = _publicKeyToken;
            }
            break;
        }

        // Three bits of the record header choose single-byte characters, compressed payload and
        // skipping the cache.
        bool isAnsi = (key2 & ((-370954461 ^ keyA) + keyB)) != 0;
        bool isCompressed = (key2 & (929066211 - keyA - keyB)) != 0;
        bool noCache = (key2 & ((keyA ^ -1444696285) + keyB)) != 0;

        byte[] sharedBuffer = buffer;
        byte[] out2 = info; byte[] data = sharedBuffer;
        uint dataMulResult; ushort val16; byte dataByte, prev, nEnck, low;

        int i5, olen;
        // The key buffer must hold at least three bytes here, because bytes 0 to 2 seed the
        // keystream.
        nEnck = data[1]; olen = out2.Length;
        prev = (byte)((olen + 11) ^ (nEnck + 7));
        dataMulResult = (data[0] | (uint)data[2] << 8) + ((uint)prev << 3);

        // The linear congruential state advances on every even index. Each step's high 16 bits
        // supply two keystream bytes, low byte first. Each output also XORs the previous encoded
        // byte plus 3, so every byte depends on the one before it.
        for (i5 = 0, val16 = 0; i5 < olen; i5 = 1 + i5) {
            if ((1 & i5) == 0) {
                dataMulResult = dataMulResult * (uint)((392146008 - keyA) ^ keyB) + (uint)((keyA ^ 702205664) + keyB);
                val16 = (ushort)(dataMulResult >> 16);
            }
            low = (byte)val16; val16 >>= 8;
            dataByte = out2[i5];
            out2[i5] = (byte)(nEnck ^ dataByte ^ (prev + 3) ^ low); prev = dataByte;
        }

        // The token layer applies only when exactly one of these holds: a token is present, or num
        // differs from num3. Each token byte is rotated left by three bits, for example 0x81
        // becomes 0x0C, and the eight bytes are used in turn.
        byte[] buffer2 = out2; if ((sa != null) != (num != num3)) {
            for (int j4 = 0; j4 < rid; j4++) {
                byte argByte = sa[7 & j4];

                argByte = (byte)(argByte << 3 | argByte >> 5);
                buffer2[j4] = (byte)(buffer2[j4] ^ argByte);
            }
        }

        int blen; byte[] info0;
        if (isCompressed) {
            // The first four bytes hold the decompressed length with their order swapped (byte 1
            // highest, then 0, 3, 2). The compressed data starts at offset 4.
            blen = buffer2[2] | buffer2[0] << 16 | buffer2[3] << 8 | buffer2[1] << 24;
            info0 = new byte[blen];
            Decompress(buffer2, 4, info0);
        } else { blen = rid; info0 = buffer2; }
        // Single-byte text maps each byte to one char. Otherwise the bytes are read as UTF-16
        // little-endian pairs.
        if (isAnsi && actualKey == num3 - 12) {
            var chars = new char[blen];
            for (int j3 = 0; j3 < blen; j3 = 1 + j3) chars[j3] = (char)info0[j3];
            str = new string(chars);
        } else {
            var chars2 = new char[blen / 2];

            for (int j2 = 0, n = 0; j2 < blen; j2 = 2 + j2) chars2[n++] = (char)(info0[j2] | info0[j2 + 1] << 8);

            str = new string(chars2);
        }

        actualKey += (((392195290 - keyA) ^ keyB) + (actualKey & 3)) << 5;
        // When this state check fails, the decoded text is replaced by a number computed from the
        // length, the key and the state.
        if (actualKey != num3 - 12 + (((702786724 ^ keyA) + keyB + ((num3 - 12) & 3)) << 5)) {
            var key0 = ((rid + key) ^ ((839779741 + keyA) ^ keyB)) ^ (actualKey & (392196592 - keyA - keyB));
            var sb = new StringBuilder();
            int num6 = (keyA + 839110525) ^ keyB;
            sb.Append((char)(byte)num6);
            str = key0.ToString(sb.ToString());
        }
        // Strings are interned and cached only when called from Lookup and the record does not
        // forbid caching.
        if (!noCache && isConstCall) {
            str = string.Intern(str);
            _mmap[key] = str;
            // Once the cache reaches a fixed size, the reader and key material are dropped. The
            // null check under the lock keeps two threads from releasing them twice.
            if (_mmap.Count == 392196668 - keyA - keyB) {
                lock (_mmap) {
                    if (_reader != null) {
                        _reader.Release();
                        _reader = null;
                        _sharedKey = null;
                        _publicKeyToken = null;
                    }
                }
            }
        }

        return str;
    }
    /// <summary>
    /// If GetName throws, the name is rebuilt by parsing FullName.
    /// </summary>
    private static AssemblyName GetAssemblyName(Assembly a) { try { return a.GetName(); } catch { return new AssemblyName(a.FullName); } }

    private static byte[] GetPublicKeyToken(AssemblyName an) {
        // An empty token is treated as null, so both cases count as having no token in the
        // token-layer test.
        byte[] pk = an.GetPublicKeyToken(); if (pk != null && pk.Length == 0) pk = null;
        return pk;
    }

    /// <summary>
    /// Back-reference decompressor. Each flag byte governs the next eight items, starting from the
    /// lowest bit. A clear bit copies one literal byte. A set bit reads two bytes: the top six bits
    /// of the first plus 3 give the length (3 to 66), and the low ten bits across both give the
    /// distance. For example, 0x0C 0x05 copies 6 bytes from 5 back. Copying byte by byte lets a run
    /// overlap what it is producing.
    /// </summary>
    private static void Decompress(byte[] src, int srcOff, byte[] dst) {

        int pos = 0; int flagByte = 0;
        int mask = 128;

        int end = dst.Length;
        while (pos < end) {
            // mask starts at 128, so the first shift reaches 256 and loads a flag byte before any
            // item is read.
            if ((mask <<= 1) == 256) { mask = 1; flagByte = src[srcOff++]; }
            if ((flagByte & mask) != 0) {
                int length = (src[srcOff] >> 2) + 3;
                int dist = ((src[srcOff] << 8) | src[srcOff + 1]) & 1023; srcOff += 2;
                // A distance that reaches before the output start ends decompression early and
                // leaves the remaining bytes as zero.
                int srcPos = pos - dist; if (srcPos < 0) return;
                while ((length = length - 1) >= 0 && pos < end) dst[pos++] = dst[srcPos++];
            } else dst[pos++] = src[srcOff++];
        }
    }

    /// <summary>
    /// Little-endian reader over the resource stream. Fill loops because Stream.Read may return
    /// fewer bytes than requested.
    /// </summary>
    private sealed class ResourceStreamReader {
        private Stream _stream;
        private byte[] _buffer;

        public ResourceStreamReader(Stream s) {
            _stream = s;
            _buffer = new byte[4];
        }

        public Stream GetStream() { return _stream; }

        public short ReadInt16() {
            Fill(2);
            return (short)(_buffer[0] | _buffer[1] << 8);
        }

        public int ReadInt32() {
            Fill(4);
            return _buffer[0] | _buffer[1] << 8 | _buffer[2] << 16 | _buffer[3] << 24;
        }

        private static void ThrowEndOfStream() => throw new EndOfStreamException();

        private void Fill(int count) {
            int offset = 0; int b = 0;
            if (count == 1) {
                b = _stream.ReadByte();
                if (b == -1) ThrowEndOfStream();
                _buffer[0] = (byte)b;
                return;
            }
            do {
                b = _stream.Read(_buffer, offset, count - offset);
                // A read of zero bytes means the stream ended before a whole value arrived.
                if (b == 0) ThrowEndOfStream();
                offset += b;
            }
            while (offset < count);
        }

        public void Release() {
            var s = _stream; _stream = null; if (s != null) s.Close(); _buffer = null;
        }

        /// <summary>
        /// Unlike Fill, this returns a shorter array at the end of the stream instead of throwing.
        /// </summary>
        public byte[] ReadBytes(int length) {
            if (length < 0) throw new ArgumentOutOfRangeException();
            byte[] buffer = new byte[length];
            var x = 0; int read;
            do {
                read = _stream.Read(buffer, (int)x, length);
                if (read == 0) break;

                x += read; length -= read;

            } while (length > 0);
            if (x != buffer.Length) {
                byte[] shorter = new byte[x];
                Buffer.BlockCopy(buffer, 0, shorter, 0, x);
                buffer = shorter;
            }
            return buffer;
        }
    }
}
