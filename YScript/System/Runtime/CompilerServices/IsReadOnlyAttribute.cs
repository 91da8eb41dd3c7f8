using System;

#if !SYSTEM_RUNTIME_COMPILERSERVICES_ISREADONLYATTRIBUTE
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Reserved for use by a compiler for tracking metadata.
    /// This class should not be used by developers in source code.
    /// </summary>
    internal sealed class IsReadOnlyAttribute : Attribute
    {
    }
}
#endif
