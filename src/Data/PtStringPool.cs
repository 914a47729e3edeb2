/*
 * A bounded pool that hands back one string instance for the same bytes, so that property names
 * repeated across objects are decoded and allocated once. Each byte run hashes (FNV-1a) to one
 * of a fixed number of slots; a slot keeps a copy of the last bytes that landed there and their
 * string, and a different run that lands on it replaces them. The pool therefore never holds
 * more than its capacity. New bytes are decoded with the caller's encoding, so a strict encoding
 * still throws on invalid input, and nothing is stored then.
 */
using System;
using System.Text;

namespace FenvaDex.ClientKit.Data
{
    /// <summary>Bộ dedup chuỗi theo byte, tối đa <c>capacity</c> mục.</summary>
    public sealed class PtStringPool
    {
        private readonly byte[][] _keys;
        private readonly string[] _values;

        public PtStringPool(int capacity)
        {
            _keys = new byte[capacity][];
            _values = new string[capacity];
        }

        /// <summary>Chuỗi của <c>buffer[offset .. offset+count)</c>; cùng byte thì cùng một đối tượng chuỗi.</summary>
        public string Get(byte[] buffer, int offset, int count, Encoding encoding)
        {
            uint hash = 2166136261;
            for (int i = offset; i < offset + count; i++) hash = (hash ^ buffer[i]) * 16777619;
            int slot = (int)(hash % (uint)_keys.Length);
            byte[] key = _keys[slot];
            if (key != null && key.Length == count)
            {
                int i = 0;
                while (i < count && key[i] == buffer[offset + i]) i++;
                if (i == count) return _values[slot];
            }
            string s = encoding.GetString(buffer, offset, count);
            key = new byte[count];
            Buffer.BlockCopy(buffer, offset, key, 0, count);
            _keys[slot] = key;
            _values[slot] = s;
            return s;
        }
    }
}
