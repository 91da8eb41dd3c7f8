/*
 * Seekable contract: current position, length, and Seek relative to a System.IO.SeekOrigin,
 * returning a long.
 */
namespace YScript.IO
{
    public interface ISeekable
    {
        long Position { get; }
        long Length { get; }
        long Seek(long offset, System.IO.SeekOrigin origin);
    }
}
