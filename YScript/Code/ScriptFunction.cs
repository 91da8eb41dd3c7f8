using System.Collections.Generic;
using YScript;

namespace YScript.Code
{

    /// <summary>
    /// A class representing a function code prototype containing opcodes, line numbers, upvalues, and debugging info
    /// </summary>
    public class ScriptFunction
    {

        /// <summary>
        /// Gets or sets the identifier of the script function.
        /// </summary>
        /// <value>
        /// The identifier of the script function.
        /// </value>
        public string Id { get; set; }

        /// <summary>
        /// List of opcodes in this function
        /// </summary>
        public List<uint> Code { get; } = new List<uint>();

        /// <summary>
        /// List of upvalue references in this function
        /// </summary>
        public List<UpValueDef> UpValues { get; } = new List<UpValueDef>();

        /// <summary>
        /// List of constants in this function (strings and numbers)
        /// </summary>
        public List<ScriptValue> Constants { get; } = new List<ScriptValue>();

        /// <summary>
        /// Map of label -> code position (only filled when in DEBUG mode)
        /// </summary>
        public Dictionary<string, int> Labels { get; } = new Dictionary<string, int>();

        /// <summary>
        /// Map of code position -> line number (only filled when in DEBUG mode)
        /// </summary>
        public Dictionary<int, int> Lines { get; } = new Dictionary<int, int>();

        /// <summary>
        /// List of nested functions defined in this function
        /// </summary>
        public List<ScriptFunction> Functions { get; } = new List<ScriptFunction>();

        /// <summary>
        /// List of local variables definitions (only filled when debugging info should be kept)
        /// </summary>
        public List<LocalVar> LocalVars { get; } = new List<LocalVar>();

        /// <summary>
        /// Gets or sets the name of this script function (native or simulated)
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the name of the chunk the function comes from (only filled when debugging info should be kept)
        /// </summary>
        /// <value>
        /// The chunk name.
        /// </value>
        public string Source { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is var arguments (function has "..." in parameters)
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is var arguments; otherwise, <c>false</c>.
        /// </value>
        public bool IsVarArgs { get; set; }

        /// <summary>
        /// Gets or sets the number of fixed parameters
        /// </summary>
        /// <value>
        /// The parameters count.
        /// </value>
        public int ParamsCount { get; set; }

        /// <summary>
        /// Gets or sets the first line of the function definition
        /// </summary>
        /// <value>
        /// The start line.
        /// </value>
        public int StartLine { get; set; }

        /// <summary>
        /// Gets or sets the last line of the function definition
        /// </summary>
        /// <value>
        /// The end line.
        /// </value>
        public int EndLine { get; set; }

        /// <summary>
        /// Gets or sets the number of registers used by this function
        /// </summary>
        /// <value>
        /// The registers.
        /// </value>
        public int Registers { get; set; }

        /// <summary>
        /// Registers the line number to the specified PC address if there is no lower number for this address. Note that addresses
        /// have to be explored in a decreasing order for this to work properly.
        /// </summary>
        /// <param name="pc">The PC.</param>
        /// <param name="line">The line.</param>
        public void RegisterLineOfAddress(int pc, int line)
        {
            

            // Lines below 1 carry no position and are ignored.
            if (line < 1)
                return;

            // The first mapping is always stored, since there is no lower entry to compare it
            // with.
            if (Lines.Count == 0)
            {
                Lines[pc] = line;
                return;
            }

            int address = pc;

            while(address >= 0)
            {
                // The scan goes down from pc itself, so an existing entry at the same address
                // counts as the lower known line.
                if (Lines.TryGetValue(address--, out int existingLine))
                {
                    // A new entry is stored only when the line is greater than the nearest lower
                    // entry. With 5 mapped to address 10, line 7 at address 12 is kept, but line 4
                    // at address 12 is dropped because address 12 already resolves to 5.
                    if(line > existingLine)
                       Lines[pc] = line;

                    // The method stops at the first entry found, mapped or not.
                    return;
                }
            }

            // Nothing lies at or below pc, so the line is stored.
            Lines[pc] = line;
        }

        /// <summary>
        /// Given an address finds the lower known line number for it. Returns -1 if not found.
        /// </summary>
        /// <param name="pc">The pc address.</param>
        /// <returns></returns>
        public int FindLineOfAddress(int pc)
        {
            // With no mappings at all, -1 is returned at once rather than scanning from pc down to
            // zero.
            if (Lines.Count == 0)
                return -1;

            // An exact hit is returned without walking back through lower addresses.
            if (Lines.TryGetValue(pc, out int existingLine))
                return existingLine;

            while(pc >= 0)
            {
                // The search walks back to the nearest lower address that has a mapping; addresses
                // between entries inherit the line of the entry before them.
                if (Lines.TryGetValue(pc--, out int line))
                    return line;
            }

            return -1;
        }

        /// <summary>
        /// Find the local variable (if inside debug mode) at the specified PC, i.e. if its registers is in the specified opcode range.
        /// </summary>
        /// <param name="reg">The register (0 .. n).</param>
        /// <param name="pc">The pc.</param>
        /// <returns></returns>
        public LocalVar FindLocalVar(int reg, int pc)
        {
            foreach (LocalVar localVar in LocalVars)
            {
                // Locals in scope at pc are counted in list order; the one reached when reg drops
                // below zero is the reg-th live local. With reg 1 and two live locals, the second
                // one is returned.
                if (localVar.StartPC <= pc && pc < localVar.EndPC && --reg < 0)
                    return localVar;
            }

            // No local is live at this pc, or fewer than reg + 1 are, so the register has no debug
            // name.
            return null;
        }
    }

    /// <summary>
    /// An upvalue definition
    /// </summary>
    public class UpValueDef
    {
        /// <summary>
        /// Gets or sets the name of the upvalue (if debugging is enabled).
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this instance is in stack for the parent function.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is in stack; otherwise, <c>false</c>.
        /// </value>
        public bool InStack { get; set; }

        /// <summary>
        /// Gets or sets the index into outer function's locals if InStack is true; else an index in UpValues of the outer function
        /// </summary>
        /// <value>
        /// The index.
        /// </value>
        public int Index { get; set; }
    }

    /// <summary>
    /// A local variable definition (exists only if debug is enabled)
    /// </summary>
    public class LocalVar
    {
        /// <summary>
        /// Gets or sets the name of the variable
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the first PC address of the bytecode for which this local is in scope.
        /// </summary>
        /// <value>
        /// The start pc.
        /// </value>
        public int StartPC { get; set; }

        /// <summary>
        /// Gets or sets the last PC address of the bytecode for which this local is in scope.
        /// </summary>
        /// <value>
        /// The end pc.
        /// </value>
        public int EndPC { get; set; }
    }
}
