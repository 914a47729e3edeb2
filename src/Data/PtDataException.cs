/*
 * Errors of the data layer. PtJsonReader throws PtJsonException with the absolute byte offset at
 * which the input went wrong; PtAppManifest.Check maps both types to BadFormat.
 */
using System;

namespace FenvaDex.ClientKit.Data
{
    /// <summary>Dữ liệu không đọc được.</summary>
    public class PtDataException : Exception
    {
        public PtDataException(string message) : base(message) { }
    }

    /// <summary>JSON sai, kèm vị trí byte.</summary>
    public sealed class PtJsonException : Exception
    {
        public PtJsonException(string message, long position) : base(message) { Position = position; }

        /// <summary>Vị trí byte của lỗi, tính từ đầu dữ liệu.</summary>
        public long Position { get; }
    }
}
