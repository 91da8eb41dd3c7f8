/*
 * Binary writing contract with one Write overload for each type that IBinaryReader reads.
 */
using System;

namespace YScript.IO
{
    public interface IBinaryWriter: IDisposable
    {
        void Write(char[] value);
        void Write(byte value);
        void Write(long value);
        void Write(int value);
        void Write(uint value);
        void Write(double value);
        void Write(string value);
    }
}
