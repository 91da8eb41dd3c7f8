/*
 * Fixed registry slot numbers declared as const, so their values are compiled into each caller,
 * e.g. MainThread = 1.
 */
namespace YScript
{
    public static class RegistryIndexes
    {
        public const int MainThread = 1;
        public const int Globals = 2;
    }
}
