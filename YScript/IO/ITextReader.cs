/*
 * Text reading by line or to the end, built on IReader and disposable.
 */
using System;

namespace YScript.IO
{
    public interface ITextReader: IReader, IDisposable
    {
        string ReadLine();
        string ReadToEnd();
    }
}
