/*
 * String constants for the weak-key, weak-value and combined modes; as const values they are
 * compiled into each caller.
 */
namespace YScript.Runtime.Values
{
    public static class TableWeakModes
    {
        public const string WeakKeyMode = "k";
        public const string WeakValueMode = "v";
        public const string WeakKeyValueMode = "kv";
    }
}
