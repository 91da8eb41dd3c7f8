/*
 * Typed binary reading built on IReader's Read and Peek, and disposable like the other readers.
 */
using System;

namespace YScript.IO
{
    public interface IBinaryReader: IReader, IDisposable
    {
        char[] ReadChars(int count);
        byte ReadByte();
        long ReadInt64();
        int ReadInt32();
        uint ReadUInt32();
        double ReadDouble();
        string ReadString();
    }
}
