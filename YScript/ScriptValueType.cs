/*
 * Byte-sized type tags in which the high nibble is the base type and the low bits are the variant,
 * e.g. Integer = 0x30|1 = 0x31 and ScriptMethod = 0x82. Masking any member with 0xF0 gives its
 * base, e.g. True (0x22) & 0xF0 = Boolean (0x20).
 */
using System;

namespace YScript
{
    public enum ScriptValueType : byte
    {
        None = 0,

        Nil = 0x10,
        Boolean = 0x20,
        False = Boolean | 1,
        True = Boolean | 2,
        Number = 0x30,
        Integer = Number | 1,
        Float = Number | 2,
        String = 0x50,
        Table = 0x60,
        ExternalFunction = 0x70,
        ExternalClosure = ExternalFunction | 1,
        ExternalMethod = ExternalFunction | 2,
        ScriptFunction = 0x80,
        ScriptClosure = ScriptFunction | 1,
        ScriptMethod = ScriptFunction | 2,

        UserData = 0x90,
        LightUserData = UserData | 1,

        Thread = 0xB0
    }
}
