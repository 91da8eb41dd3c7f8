/*
 * Implements the script language's base functions: assertions, errors, garbage-collector control,
 * loading and running chunks, iteration, protected calls, printing and warnings, raw table access,
 * metatables and conversions. Every function reads its arguments from numbered stack slots and
 * returns how many values at the top of the stack are its results. Functions that may yield across
 * a call (dofile, pairs, pcall, xpcall) pass a continuation to CallK or PCallK and then call that
 * same continuation directly, so the normal return and a resumed return share one path. Chunk
 * loading sends strings, files and reader functions through LoadFinalize. For a reader function,
 * GenericReader pulls pieces on demand and parks the latest one in ReservedSlot. OpenModule
 * installs everything into the global table and records it among the loaded modules.
 */
namespace YScript.Libraries {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using YScript.IO;
    using YScript.Locales;
    using YScript.Modules;


    public class BaseLibrary : BaseScriptModule {
        /// Stack slot above load's arguments that keeps the piece last returned by the reader function
        private const int ReservedSlot = 5;
        /// <summary>
        /// Whitespace accepted before and after the digits in StrToInt.
        /// </summary>
        private const string SpaceChars = " \f\n\r\t\v";


        [Function("assert")]
        public int Assert(IScript script) {
            // A true first argument returns all arguments unchanged, so assert(x, msg) yields x
            // and msg.
            if (script.ToBoolean(1)) {
                return script.Top();
            } else {
                ScriptAuxiliary.CheckAny(script, 1);
                // Removing the failed value leaves the caller's message, if given, at slot 1. The
                // default is pushed to slot 2, and Top(1) then keeps only slot 1, which holds the
                // default only when no message was passed.
                script.Remove(1);
                // set the message
                script.PushString(SRBaseLib.AssertDefaultMessage);
                script.Top(1);
                return script.Error();
            }       
        }

        [Function("collectgarbage")]
        public int CollectGarbage(IScript script) {
            // Option names are the GcCommand names lowercased, so CycleCount is matched as
            // "cyclecount". The returned index maps back to the enum by a case-insensitive parse.
            string[] cmds = Enum.GetNames(typeof(GcCommand)).Select(n => n.ToLower()).ToArray();
            int cmdOption = ScriptAuxiliary.CheckOption(script, 1, "collect", cmds);
            GcCommand cmd = (GcCommand)Enum.Parse(typeof(GcCommand), cmds[cmdOption], true);
            switch (cmd) {
                case GcCommand.Count:
                case GcCommand.CycleCount:
                case GcCommand.StepCount:
                case GcCommand.Pause:
                    script.PushInt(script.ControlGC(cmd, -1));
                    return 1;
                case GcCommand.Mode:
                    // ControlGC returns 0 for full-collect mode; any other value is reported as
                    // incremental.
                    script.PushString(script.ControlGC(cmd, -1) == 0 ? "fullcollect" : "incremental");
                    return 1;
                case GcCommand.IsRunning:
                case GcCommand.IsPaused: {
                    script.PushBool(script.ControlGC(cmd, -1) != 0);
                    return 1;
                }
                case GcCommand.SetMode: {
                    // Index 0 means "fullcollect" and 1 means "incremental"; the index itself is
                    // handed to ControlGC. The case then falls through to return true.
                    int modeOption = ScriptAuxiliary.CheckOption(script, 2, "incremental", new string[] { "fullcollect", "incremental" });
                    script.ControlGC(cmd, modeOption);
                    break;
                }
                case GcCommand.SetPause: {
                    long p = ScriptAuxiliary.CheckInteger(script, 2);
                    script.PushInt(script.ControlGC(GcCommand.SetPause, (int)p));
                    return 1;
                }
                default:
                    // Any other command returns false when ControlGC gives 0, otherwise true.
                    if (script.ControlGC(cmd, -1) == 0) {
                        script.PushBool(false);
                        return 1;
                    }
                    break;
            }
            script.PushBool(true);
            return 1;
        }

        [Function("dofile")]
        public int DoFile(IScript script) {
            string filename = ScriptAuxiliary.OptionalString(script, 1, null);
            // Extra arguments are dropped so that slot 1 alone sits below the loaded chunk; a
            // missing filename leaves nil there.
            script.Top(1);
            if (ScriptAuxiliary.LoadFile(script, filename, FileMode.BinaryOrText) != ScriptStatus.Ok) {
                // A failed load leaves its message on top, which Error raises.
                return script.Error();
            }
            // The chunk runs with no arguments and keeps all its results. DoFileCont computes the
            // result count both here and after a yield.
            script.CallK(0, null, null, DoFileCont);
            return DoFileCont(script, ScriptStatus.Ok, 0);
        }

        private int DoFileCont(IScript script, ScriptStatus status, object ctx) {
            // Everything above slot 1 is a result of the chunk. With the filename at slot 1 and
            // two results, Top() is 3 and 2 values are returned.
            return script.Top() - 1;
        }

        [Function("error")]
        public int Error(IScript script) {
            // The level defaults to 1; level 0 or a non-string message skips the position prefix.
            int level = (int)ScriptAuxiliary.OptionalInteger(script, 2, 1);
            // Dropping the level argument leaves the message alone on the stack, so Error raises
            // exactly that value.
            script.Top(1);
            if (script.Type(1) == ScriptValueType.String && level > 0) {
                ScriptAuxiliary.Where(script, level);    /* add extra information */
                // Where pushes the position text; the message is copied above it and Concat(2)
                // joins them as prefix followed by message.
                script.PushStack(1);
                script.Concat(2);
            }
            return script.Error();
        }

        [Function("getmetatable")]
        public int GetMetatable(IScript script) {
            ScriptAuxiliary.CheckAny(script, 1);
            // GetMetatable pushes the metatable only when there is one.
            if (!script.GetMetatable(1)) {
                script.PushNil();  /* no metatable */
                return 1;
            }
            // Whichever value ends on top is returned: the __metatable field if the lookup pushed
            // it, otherwise the metatable pushed before it.
            ScriptAuxiliary.GetMetafield(script, 1, "__metatable");
            return 1;  
        }
        
        [Function("ipairs")]
        public int Ipairs(IScript script) {
            ScriptAuxiliary.CheckAny(script, 1);
            script.PushFunction(IpairTraverse);  /* iteration function */
            script.PushStack(1);  /* state */
            // Starting at 0 makes the first call to IpairTraverse ask for index 1.
            script.PushInt(0);  /* initial value */
            return 3;
        }

        protected int IpairTraverse(IScript script) {
            // The control value from the previous step is the last index returned; the next index
            // is one higher.
            int i = (int)ScriptAuxiliary.CheckInteger(script, 2);
            i++;  /* next value */
            script.PushInt(i);
            // GetI pushes the element. A non-nil value returns index and value. Otherwise
            // returning 1 gives back only that nil, which ends the loop, so iteration stops at the
            // first hole.
            if (script.GetI(1, i) != ScriptValueType.Nil) {
                return 2;
            } else {
                return 1;
            }
        }

        [Function("loadfile")]
        public int LoadFile(IScript script) {
            string filename = ScriptAuxiliary.OptionalString(script, 1, null);
            string mode = ScriptAuxiliary.OptionalString(script, 2, "bt");  /* default is "bt" */
            // The environment is taken only when a third argument is actually present; passing nil
            // explicitly still counts as present.
            int env = (script.IsNone(3)) ? 0 : 3;  /* 'env' index or 0 if no 'env' */
            
            FileMode m = FileMode.BinaryOrText;
            // Only the exact strings "t" and "b" narrow the mode; any other string keeps both
            // binary and text allowed.
            if (string.Equals("t", mode))
                m = FileMode.Text;
            else if (string.Equals("b", mode))
                m = FileMode.Binary;
                
            ScriptStatus status = ScriptAuxiliary.LoadFile(script, filename, m);
            return LoadFinalize(script, status, env);
        }

        [Function("load")]
        public int Load(IScript script) {
            // A non-null result means slot 1 holds a string chunk; otherwise slot 1 must be a
            // reader function.
            string chunk = script.ToString(1);
            string mode = ScriptAuxiliary.OptionalString(script, 3, "bt");  /* default is "bt" */
            int env = (script.IsNone(4)) ? 0 : 4;  /* 'env' index or 0 if no 'env' */

            FileMode m = FileMode.BinaryOrText;
            if (string.Equals("t", mode))
                m = FileMode.Text;
            else if (string.Equals("b", mode))
                m = FileMode.Binary;
                
            ScriptStatus status;
            if (chunk != null) { /* loading a string? */
                // A string chunk names itself unless a chunk name is given.
                string chunkname = ScriptAuxiliary.OptionalString(script, 2, chunk);
                // A binary chunk, one byte a character as string.dump gives it, or any chunk where
                // the mode refuses text, goes through the loader that checks the mode.
                if (chunk.StartsWith(script.Signature[0]) || !m.HasFlag(FileMode.Text))
                    status = script.Load(new System.IO.MemoryStream(System.Text.Encoding.Latin1.GetBytes(chunk)), chunkname, m);
                else
                    status = script.Load(chunk, chunkname);
            } else {  /* loading from the reader function */
                string chunkname = ScriptAuxiliary.OptionalString(script, 2, "=(load)");
                // The reader may be either an external or a script function.
                ScriptAuxiliary.CheckType(script, 1, "function", ScriptValueType.ExternalFunction, ScriptValueType.ScriptFunction);  /* must be a function */
                // Slots 1 to 4 hold load's own arguments; raising the top to ReservedSlot makes
                // slot 5 exist for the reader's current piece.
                script.Top(ReservedSlot);  /* reserve slots for post-processing */
                // Disposing the reader after the load ends its use of the reader function.
                using (GenericReader gr = new GenericReader(script, 1, m))
                   status = script.Load(gr, chunkname, m);
            }
            return LoadFinalize(script, status, env);
        }

        private int LoadFinalize( IScript script, ScriptStatus status, int envIdx ) {
            // On success the loaded function is on top of the stack.
            if (status == ScriptStatus.Ok) {  /* OK? */
                if (envIdx != 0) {  /* 'env' parameter? */
                    script.PushStack(envIdx);  /* environment for loaded function */
                    // The environment becomes the function's first upvalue. When SetUpValue
                    // reports no such upvalue, the pushed copy is popped so the function stays on
                    // top as the single result.
                    if (!script.SetUpValue(-2, 1))  /* set it as 1st upvalue */
                        script.Pop(1);  /* remove 'env' if not used by previous call */
                }
                return 1;
            } else {  /* error (message is on top of the stack) */
                ScriptAuxiliary.PushFail(script);
                // The fail value is pushed above the message and Insert(-2) moves it below, so the
                // caller receives fail followed by the message.
                script.Insert(-2);  /* put before error message */
                return 2;
            }
        }

        /// <summary>
        /// Adapts a script reader function, found at FuncIdx on the stack, to the chunk loader's
        /// file-reader interface. Both the text and the binary views draw on one lazily created
        /// GenericTextReader.
        /// </summary>
        protected class GenericReader : TextBinaryFileReader {
            public override string FileName { get; }

            /// <summary>
            /// The mode given at construction is the one reported to the loader.
            /// </summary>
            public override FileMode Mode => this.CurrentMode;
            protected FileMode CurrentMode { get; set; }

            public IScript Script { get; }
            public int FuncIdx { get; }

            public GenericReader(IScript script, int funcIdx, FileMode mode) {
                this.Script = script;
                this.FuncIdx = funcIdx;
                this.CurrentMode = mode;
            }
            
            public override void Reopen( FileMode mode ) {
                throw new NotImplementedException(); //no working implementation right now
            }

            protected override IBinaryReader OpenBinaryReader() {
                // A binary chunk is read whole from the reader function, one byte a character,
                // starting with any character the text reader has only peeked.
                var bytes = new List<byte>();
                // Reading goes through the same text reader, so characters already buffered or
                // peeked are not lost when the loader switches to binary. Each character is cast
                // to a byte.
                for (int c; (c = OpenTextReader().Read()) >= 0; )
                    bytes.Add((byte)c);
                return new YScriptBinaryReader(bytes.ToArray());
            }

            private GenericTextReader textReader;

            protected override ITextReader OpenTextReader() {
                // Created once and reused, so every later call continues from the same buffered
                // piece and position.
                return textReader ??= new GenericTextReader(this.Script, this.FuncIdx);
            }

            /// <summary>
            /// Serves characters one at a time from the strings the reader function returns,
            /// calling it again whenever the current string is used up.
            /// </summary>
            protected class GenericTextReader : ITextReader {
                /// <summary>
                /// Latest string from the reader function; null before the first call and after the
                /// end of input.
                /// </summary>
                private string currentPiece;
                private int currentSize;
                private int currentPos;

                public IScript Script { get; }
                public int FuncIdx { get; }

                public GenericTextReader(IScript script, int funcIdx) {
                    this.Script = script;
                    this.FuncIdx = funcIdx;
                }

                public void Dispose() {
                }

                /// <summary>
                /// Returns the current char and advances by move (0 for Peek, 1 for Read),
                /// refilling from the reader function when the buffer is empty or exhausted.
                /// Returns -1 once the function returns nil or an empty string.
                /// </summary>
                private int CheckChar(int move) {
                    // A refill happens on the first access and whenever the position has passed
                    // the last character, including after an earlier end of input.
                    if (currentPiece == null || currentPos >= currentSize) {  /* no buffer or all buffer read? */
                        Script.CheckStack(2);  /* space for string and message */
                        Script.PushStack(FuncIdx);  /* copy main function */
                        // The reader function gets no arguments and must leave one result.
                        Script.Call(0, 1);  /* call it */
                        // Nil or an empty string both end the chunk. The buffer is cleared so a
                        // later call asks the function again. For pieces "ab" then nil, Read gives
                        // 'a', 'b', then -1.
                        if (Script.IsNil(-1) || Script.IsString(-1) && Script.ToString(-1).Length == 0) {  /* function signaled end? */
                            Script.Pop(1);  /* pop result */
                            currentPiece = null;  /* no buffer */
                            currentPos = 0;
                            currentSize = 0;
                            return -1;  /* end of chunk */
                        }
                        else if (!Script.IsString(-1)) {                            
                            ScriptAuxiliary.Error(Script, SRBaseLib.Err_FunctionReaderMustReturnString);
                        }
                        // Replace moves the piece from the top into ReservedSlot, which both keeps
                        // the stack height unchanged and keeps the string on the stack while it is
                        // being read.
                        Script.Replace(ReservedSlot);
                        currentPiece = Script.ToString(ReservedSlot);
                        currentSize = currentPiece.Length;
                        currentPos = 0;  /* reset pointer */
                    }
                    char result = currentPiece[currentPos];
                    // A move of 0 leaves the position alone, so repeated Peek calls return the
                    // same character.
                    currentPos += move;
                    return result;
                }

                public int Peek() {
                    return CheckChar(0);
                }

                public int Read()
                {
                    return CheckChar(1);
                }

                public string ReadLine() {
                    throw new NotImplementedException();
                }

                public string ReadToEnd() {
                    throw new NotImplementedException();
                }
            }
        }

        [Function("next")]  
        public int Next(IScript script) {
            ScriptAuxiliary.CheckType(script, 1, ScriptValueType.Table);
            // A missing second argument becomes nil, which asks for the first key.
            script.Top(2);  /* create a 2nd argument if there isn't one */
            // Next replaces the key on top with the following key and its value when there is one.
            if (script.Next(1))
                return 2;
            else {
                // Past the last key a single nil is returned.
                script.PushNil();
                return 1;
            }           
        }

        [Function("pairs")] 
        public int Pairs(IScript script) {
            ScriptAuxiliary.CheckAny(script, 1);
            // Without a __pairs metafield the result is the Next function, the table and a nil
            // starting key.
            if (ScriptAuxiliary.GetMetafield(script, 1, "__pairs") == ScriptValueType.Nil) {  /* no metamethod? */
                script.PushFunction(Next);  /* will return generator, */
                script.PushStack(1);  /* state, */
                script.PushNil();  
            }
            else {
                script.PushStack(1);  /* argument 'self' to metamethod */
                // The metamethod's three results are the returned values; PairsCont supplies the
                // same count when resuming after a yield.
                script.CallK(1, 3, 0, PairsCont);  /* get 3 values from metamethod */
            }
            return 3;
        }

        private int PairsCont(IScript script, ScriptStatus status, object ctx) {
            return 3;
        }

        [Function("pcall")] 
        public int PCall(IScript script) {
            ScriptAuxiliary.CheckAny(script, 1);
            script.PushBool(true);  /* first result if no errors */
            // Stack becomes true, function, arguments, so the success flag lies below every
            // result.
            script.Insert(1);  /* put it in place */
            // The argument count leaves out the true flag and the function. The context 0 tells
            // FinishPCall that results begin at slot 1.
            Exception ex = script.PCallK(script.Top() - 2, out _, null, null, 0, FinishPCall);
            return FinishPCall(script, ex.ToScriptStatus(), 0);
        }

        protected int FinishPCall(IScript script, ScriptStatus status, object extra) {
            // A yield counts as success, like Ok.
            if (status != ScriptStatus.Ok && status != ScriptStatus.Yield) {  /* error? */
                script.PushBool(false);  /* first result */
                // The error message is copied above false, giving the caller false and the
                // message.
                script.PushStack(-2);  /* error message */
                return 2;  /* return false, msg */
            } else
                return script.Top() - (int)extra;  /* return all results */
        }
        
        [Function("print")] 
        public int Print(IScript script) {
            int n = script.Top(); /* number of arguments */
            for (int i = 1; i <= n; i++) {
                // The converted string is pushed and popped again after writing, so the argument
                // slots stay unchanged for the next step.
                string s = ScriptAuxiliary.ToString(script, i, false);  /* get result */
                if (i > 1)
                    ScriptAuxiliary.WriteString(script, "\t");
                ScriptAuxiliary.WriteString(script, s);
                script.Pop(1);  /* pop string */
            }
            // Ends the line after all arguments; with no arguments only the line end is written.
            ScriptAuxiliary.WriteLine(script, string.Empty);
            return 0;
        }

        [Function("warn")] 
        public int Warn(IScript script) {
            int n = script.Top(); /* number of arguments */
            // All arguments are checked before any is emitted, so a bad later argument leaves no
            // half-written warning.
            ScriptAuxiliary.CheckString(script, 1);  /* at least one argument */
            for (int i = 2; i <= n; i++)
                ScriptAuxiliary.CheckString(script, i);  
            for (int i = 1; i < n; i++)
                script.Warning(script.ToString(i), true);  /* warn(all but last) */
            script.Warning(script.ToString(n), false);  /* close warning message */
            return 0;
        }
        
        [Function("rawequal")] 
        public int RawEqual(IScript script) {
            ScriptAuxiliary.CheckAny(script, 1);
            ScriptAuxiliary.CheckAny(script, 2);
            script.PushBool(script.RawEqual(1, 2));
            return 1;
        }
        
        [Function("rawlen")] 
        public int RawLen(IScript script) {
            ScriptValueType t = script.Type(1);
            // Only tables and strings are accepted; other values raise an argument error naming
            // the expected types.
            ScriptAuxiliary.ArgExpected(script, t == ScriptValueType.Table  || t == ScriptValueType.String, 1, SRBaseLib.TableOrString);
            script.PushInt(script.RawLen(1));
            return 1;
        }

        [Function("rawget")] 
        public int RawGet(IScript script) {
            ScriptAuxiliary.CheckType(script, 1, ScriptValueType.Table);
            ScriptAuxiliary.CheckAny(script, 2);
            // Extra arguments are dropped so the key is on top, where RawGetTable replaces it with
            // the value.
            script.Top(2);
            script.RawGetTable(1);
            return 1;
        }

        [Function("rawset")] 
        public int RawSet(IScript script) {
            ScriptAuxiliary.CheckType(script, 1, ScriptValueType.Table);
            ScriptAuxiliary.CheckAny(script, 2);
            ScriptAuxiliary.CheckAny(script, 3);
            // Key and value are left in slots 2 and 3 for RawSetTable. The single returned value
            // is whatever is left on top, the table in slot 1 once both are consumed.
            script.Top(3);
            script.RawSetTable(1);
            return 1;
        }

        [Function("select")] 
        public int Select(IScript script) {
            int n = script.Top();
            if (script.Type(1) == ScriptValueType.String && script.ToString(1) == "#") {
                // For select("#", ...) the count excludes the selector itself.
                script.PushInt(n - 1);
                return 1;
            }
            long relIndex  = ScriptAuxiliary.CheckInteger(script, 1);
            // A negative index counts from the end. With select(-1, a, b), n is 3 and relIndex
            // becomes 2, so one value, b, is returned.
            if (relIndex < 0)
                relIndex = n + relIndex;
            else if (relIndex > n)
                relIndex = n;  /* return no results */ 
            // Zero, or a negative index reaching before the first value, is rejected. select(-5,
            // a) gives n 2 and relIndex -3 and fails here.
            ScriptAuxiliary.ArgCheck(script, 1 <= relIndex, 1, SRBaseLib.IndexOutOfRange);
            // The last n minus relIndex values are returned. select(2, a, b, c) gives n 4, so b
            // and c.
            return n - (int)relIndex;
        }

        [Function("setmetatable")]
        public int SetMetatable(IScript script) {
            ScriptValueType t = script.Type(2);
            ScriptAuxiliary.CheckType(script, 1, ScriptValueType.Table);
            ScriptAuxiliary.ArgExpected(script, t == ScriptValueType.Nil || t == ScriptValueType.Table, 2, SRBaseLib.NilOrTable);
            if (ScriptAuxiliary.GetMetafield(script, 1, "__metatable") != ScriptValueType.Nil)
                return ScriptAuxiliary.Error(script, SRBaseLib.Err_CantChangeProtectedMetatable);
            script.Top(2);
            script.SetMetatable(1);
            return 1;
        }

        /// Converts a string in the given base to an integer.
        /// Returns null in failure.
        private static long? StrToInt(string s, uint nBase)
        {
            ulong result = 0;
            bool isNeg = false;

            int idx = 0;
            //skip any preceding whitespace
            while (idx < s.Length && SpaceChars.IndexOf(s[idx]) >= 0)
                idx++;

            //handle sign
            if (idx < s.Length && s[idx] == '-')
            {
                idx++;
                isNeg = true;
            }
            else if (idx < s.Length && s[idx] == '+')
            {
                idx++;
            }

            //must point at a digit or letter or forget it
            if (idx >= s.Length || !IsAlnum(s[idx]))
                return null;

            // The check above guarantees at least one character, so the loop runs at least once.
            // It stops at the end of the string or at the first character that is not a letter or
            // digit.
            do
            {
                char c = s[idx];

                // Digits map to 0 to 9 and letters in either case to 10 to 35.
                uint val = (uint)(IsDigit(c) ? (c - '0') : char.ToUpperInvariant(c) - 'A' + 10);

                // A digit not allowed in the base rejects the string. "z" is 35, so it fails in
                // any base below 36.
                if (val >= nBase)
                    return null;

                // For "ff" in base 16 the value goes 15, then 15 times 16 plus 15, giving 255.
                result = result * nBase + val;
                idx++;

                //if the end is in sight we can stop
                if (idx >= s.Length)
                    break;
            }
            while (IsAlnum(s[idx]));

            //skip any trailing whitespace
            while (idx < s.Length && SpaceChars.IndexOf(s[idx]) >= 0)
                idx++;

            //anything left after the number means it is not a number
            if (idx != s.Length)
                return null;

            // A negative result is negated in 64-bit arithmetic, so "-10" in base 2 gives -2.
            return (long)(isNeg ? (ulong)-(long)result : result);
        }

        private static bool IsDigit(char c) {
            return c >= '0' && c <= '9';
        }

        private static bool IsAlnum( char c ) {
            return IsDigit(c) || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
        }

        [Function("tonumber")]
        public int ToNumber(IScript script) {
            if (script.IsNoneOrNil(2)) {  /* standard conversion? */
                // A value that is already a number is returned as the only result.
                if (script.Type(1).IsType(ScriptValueType.Number)) {
                    script.Top(1);
                    return 1;
                }
                else {
                    string s = script.ToString(1);
                    if (s != null) {
                        // When conversion succeeds, its number is the value returned.
                        if (script.StringToNumber(s).HasValue)
                            return 1;  /* successful conversion to number */
                        /* else not a number */
                    }
                    // A missing argument raises an error here; a present but non-convertible value
                    // falls through to fail.
                    ScriptAuxiliary.CheckAny(script, 1);
                }
            }
            else {
                int nBase = (int)ScriptAuxiliary.CheckInteger(script, 2);
                ScriptAuxiliary.CheckType(script, 1, ScriptValueType.String);
                string str = script.ToString(1);
                // The base must lie between 2 and 36, matching the digits and letters StrToInt
                // accepts.
                ScriptAuxiliary.ArgCheck(script, 2 <= nBase && nBase <= 36, 2, SRBaseLib.Err_BaseOutOfRange);
                var n = StrToInt(str, (uint)nBase);
                if (n.HasValue) {
                    script.PushInt(n.Value);
                    return 1;
                }
                /* else not a number */
            }
            // Any failed conversion returns the fail value rather than raising an error.
            ScriptAuxiliary.PushFail(script);
            return 1;
        }

        [Function("tostring")]
        public int ToString(IScript script) {
            ScriptAuxiliary.CheckAny(script, 1);
            ScriptAuxiliary.ToString(script, 1, false);
            return 1;
        }
        
        [Function("type")]      
        public int Type(IScript script) {
            ScriptValueType t = script.Type(1);
            // Only a missing argument is rejected; nil is a valid value and is named.
            ScriptAuxiliary.ArgCheck(script, (t != ScriptValueType.None), 1, SRBaseLib.ValueExpected);
            // The value's type is reduced to its main type before its name is looked up.
            t = t.MainType();
            script.PushString(script.TypeName(t));
            return 1;
        }

        [Function("xpcall")] 
        public int XPCall(IScript script) {
            int n = script.Top();
            ScriptAuxiliary.CheckType(script, 2, "function", ScriptValueType.ExternalFunction, ScriptValueType.ScriptFunction);

            script.PushBool(true);  /* first result */
            script.PushStack(1);  /* function */
            // Stack before the rotation is f, handler, args, true, f. Rotating from slot 3 moves
            // true and the copy of f below the arguments. For xpcall(f, h, x) this gives f h true
            // f x, and the call gets 1 argument.
            script.Rotate(3, 2);  /* move them below function's arguments */
            
            // The handler at slot 2 receives errors. The context 2 tells FinishPCall to skip the
            // original function and handler when counting results.
            Exception ex = script.PCallK(n - 2, out _, null, 2, 2, FinishPCall);
            return FinishPCall(script, ex.ToScriptStatus(), 2);
        }

        protected override void BuildModuleTable(IScript script) {
            // The module table is the global table itself, so the base functions become globals.
            script.PushGlobalTable();
        }

        protected override void BuildModuleFunctions(Dictionary<string, ExternalFunction> funcs) {
            base.BuildModuleFunctions(funcs);
            // Null entries reserve the names _G and _VERSION, whose values OpenModule sets after
            // the functions.
            funcs["_G"] = null;
            funcs["_VERSION"] = null;
        }

        public override void OpenModule(IScript script) {
            var funcDict = GetModuleFunctions();
            
            BuildModuleTable(script);
            ScriptAuxiliary.SetFunctions(script, funcDict, 0);
            // _G is set to the global table itself, which sits on top.
            script.PushStack(-1).SetField(-2, "_G");
            // _VERSION holds the script version as text.
            script.PushString(script.Version.ToString()).SetField(-2, "_VERSION");
            // Recorded among the loaded modules as "_G", where tracebacks find global functions.
            script.GetSubTable(script.RegistryIndex, ScriptAuxiliary.LoadedTable);
            script.PushStack(-2).SetField(-2, ScriptAuxiliary.GName);
            // Pops the loaded-modules table, leaving the global table on top.
            script.Pop(1);
        }
    }
}
