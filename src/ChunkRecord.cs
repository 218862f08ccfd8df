/*
 * Holds a chunk record's string, two long sizes and a deflate flag, plus a message-only mismatch
 * exception.
 */
using System;

namespace ElvaLio
{
    public sealed class ChunkRecord
    {
        public string Sha;
        public long Plain, Stored;
        public bool Deflated;
    }

    public sealed class ChunkMismatchException : Exception
    {
        public ChunkMismatchException(string message) : base(message) { }
    }
}
