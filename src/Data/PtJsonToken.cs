/*
 * The kinds of token that PtJsonReader.Peek reports from the first byte after whitespace.
 */
namespace FenvaDex.ClientKit.Data
{
    /// <summary>Loại token JSON kế tiếp.</summary>
    public enum PtJsonToken
    {
        /// <summary>Byte không mở đầu giá trị nào, như '}' hay ','.</summary>
        None,
        /// <summary>Hết dữ liệu.</summary>
        EndOfInput,
        StartObject,
        StartArray,
        String,
        Number,
        True,
        False,
        Null
    }
}
