/*
 * Smallest reading contract, shared by text and binary readers: Read and Peek, both returning int.
 */
namespace YScript.IO
{
    public interface IReader
    {
        int Read();
        int Peek();
    }
}
