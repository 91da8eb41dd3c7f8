/*
 * File reader exposing its name and FileMode, readable as text or binary, and able to be reopened
 * in another mode.
 */
using System.IO;

namespace YScript.IO
{
    public interface IFileReader : ITextReader, IBinaryReader
    {
        string FileName { get; }
        FileMode Mode { get; }
        void Reopen(FileMode mode);
    }
}
