/*
 * File handle that combines file reading and seeking with writing, flushing and resizing, and
 * exposes its access flags.
 */
namespace YScript.IO
{
    public interface IFileHandle: IFileReader, ISeekable
    {
        FileAccessMode Access { get; }
        void Write(string value);
        void Write(byte[] value, int offset, int count);
        void Flush();
        void SetLength(long length);
    }
}
