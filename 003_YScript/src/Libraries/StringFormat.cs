namespace YScript.Libraries { internal static class StringFormat { public static string Format(IScript script, string fmt, int arg) => fmt; } }
