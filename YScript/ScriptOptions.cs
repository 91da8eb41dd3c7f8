using System.Globalization;
using YScript.Runtime;

namespace YScript
{
    /// <summary>
    /// Options used when creating new machine state.
    /// </summary>
    public class ScriptOptions
    {
        /// <summary>
        /// Default minimum length of stack: 24.
        /// </summary>
        public const int DefaultMinStackSize = 24;
        /// <summary>
        /// Default maximum length of stack: 1000000.
        /// </summary>
        public const int DefaultMaxStackSize = 1000000;
        /// <summary>
        /// Default size of maximum indexing chain: 200.
        /// </summary>
        public const int DefaultIndexChainMaxSize = 200;
        /// <summary>
        /// Default count of calling: 200.
        /// </summary>
        public const int DefaultMaxCalls = 200;

        /// <summary>
        /// Minimum length of stack.
        /// </summary>
        public int MinStackSize { get; set; } = DefaultMinStackSize;
        /// <summary>
        /// Maximum length of stack.
        /// </summary>
        public int MaxStackSize { get; set; } = DefaultMaxStackSize;
        /// <summary>
        /// Maximum length of indexing chain.
        /// </summary>
        public int IndexChainMaxSize { get; set; } = DefaultIndexChainMaxSize;
        /// <summary>
        /// Maximum count of calls.
        /// </summary>
        public int MaxCalls { get; set; } = DefaultMaxCalls;

        /// <summary>
        /// Culture info of the machine.
        /// </summary>
        public CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;
        /// <summary>
        /// How should to round <see cref="double"/> values to the <see cref="int"/> value.
        /// </summary>
        public FloatToIntRoundingMode FloatToIntMode { get; set; }
    }
}
