/*
 * Callback signature for SetPanic, receiving a userData object and an Exception.
 */
using System;

namespace YScript
{
    public delegate void PanicFunction(object userData, Exception error);
}
