/*
 * Script-facing table functions, registered as the global table module: concat, insert, move,
 * remove, sort, pack, unpack and merge. Each reads its arguments from the script stack and checks
 * them with CheckTable, which also accepts a non-table whose metatable supplies the needed
 * metamethods. Each returns the number of results it pushed. Sorting is an in-place quicksort
 * whose partition swaps elements through stack get and set calls. Merge copies key/value pairs
 * from later tables into the first one, recursing into nested tables when asked.
 */
using System;
using System.Text;

using YScript.Locales;
using YScript.Modules;

namespace YScript.Libraries
{
    [Module("table", IsGlobal = true)]
    public class TableLibrary : BaseScriptModule
    {
        /// <summary>
        /// Flags naming what a caller will do to a table, so CheckTable knows which metamethods a
        /// non-table must provide.
        /// </summary>
        [Flags]
        protected enum TableOperation
        {
            Read = 0x01,
            Write = 0x02,
            Length = 0x04,
            ReadWrite = Read | Write,
        }

        protected void CheckTable(IScript script, int arg, TableOperation operation)
        {
            var t = script.Type(arg);

            // A real table passes at once, with nothing pushed.
            if (t != ScriptValueType.Table)
            {
                // count is the number of values pushed: the metatable plus one per field looked
                // up. So -n reaches the metatable after pushing a key, and Pop(count) clears them
                // all.
                int count = 1;
                bool CheckField(string key, int n)
                {
                    script.PushString(key);
                    return script.RawGetTable(-n) != ScriptValueType.Nil;
                }

                // The checks short-circuit: a missing field leaves its values pushed and falls
                // through to the CheckType call for the table type.
                if (t != ScriptValueType.None && script.GetMetatable(arg))
                {
                    if (!operation.HasFlag(TableOperation.Read) || CheckField("__index", ++count))
                    {
                        if (!operation.HasFlag(TableOperation.Write) || CheckField("__newindex", ++count))
                        {
                            if (!operation.HasFlag(TableOperation.Length) || CheckField("__len", ++count))
                            {
                                script.Pop(count);
                                return;
                            }
                        }
                    }
                }
                script.CheckType(arg, ScriptValueType.Table);
            }
        }

        protected int AuxGetLen(IScript script, int tbl, TableOperation operation)
        {
            // Length is always added, so a non-table also needs __len here.
            CheckTable(script, tbl, operation | TableOperation.Length);
            return script.GetLen(tbl);
        }

        /// <summary>
        /// Lomuto partition over the array at stack slot 1, taking the middle element as pivot.
        /// Slot 2 holds the comparator, or nil to use the plain less-than comparison.
        /// </summary>
        protected int Partition(IScript script, int lo, int up)
        {
            // Both values are pushed and then stored back in the opposite order: SetI stores the
            // top value, so slot a gets e's old value and slot e gets a's.
            void Swap(int a, int e)
            {
                script.GetI(1, a);
                script.GetI(1, e);
                script.SetI(1, a);
                script.SetI(1, e);
            } 
            // The middle element becomes the pivot at up; for example, lo=1 and up=6 give (1+6)>>1
            // = 3.
            Swap((lo + up) >> 1, up);

            int low = lo - 1;
            for (int i = lo; i < up; i++)
            {
                bool b;
                // Without a comparator, the script's less-than compares element i with the pivot.
                // The pivot stays at up for the whole loop because i never reaches it.
                if (script.IsNoneOrNil(2))
                {
                    script.GetI(1, i);
                    script.GetI(1, up);
                    b = script.Compare(-2, -1, OpeRel.Lt);
                    script.Pop(2);
                }
                else
                {
                    // The comparator is called as comp(a[i], pivot) for one result, which is read
                    // as a boolean and popped.
                    script.PushStack(2);
                    script.GetI(1, i);
                    script.GetI(1, up);
                    script.Call(2, 1);
                    b = script.ToBoolean(-1);
                    script.Pop(1);
                }

                if (b)
                {
                    low++;
                    Swap(low, i);
                }
            }

            // A comparator that puts every element before the pivot, and the pivot before itself,
            // is no strict order (one that always returns true, for instance).
            if (low == up - 1 && !script.IsNoneOrNil(2))
            {
                // Only this case, where every element went before the pivot, pays for the extra
                // comp(pivot, pivot) call.
                script.PushStack(2);
                script.GetI(1, up);
                script.PushStack(-1);
                script.Call(2, 1);
                if (script.ToBoolean(-1))
                    script.Error("invalid order function for sorting");
                script.Pop(1);
            }
            
            // Everything at or below low compared less than the pivot, so the pivot goes
            // into slot low + 1. For example, with lo=1, up=5 and two elements accepted, low is 2
            // and the pivot ends at 3.
            Swap(low + 1, up);
            return low + 1;
        }

        /// <summary>
        /// Only the smaller part is sorted by recursion and the larger one by the loop, so the depth
        /// stays below log2 n however unbalanced the partitions are (many equal values, say).
        /// </summary>
        protected void QuickSort(IScript script, int lo, int up)
        {
            while (lo < up)
            {
                int mid = Partition(script, lo, up);
                // For example, with lo=1, up=10 and mid=3, the left part 1..2 is the smaller one,
                // so it is sorted by recursion and the loop continues on 4..10.
                if (mid - lo < up - mid)
                {
                    QuickSort(script, lo, mid - 1);
                    lo = mid + 1;
                }
                else
                {
                    QuickSort(script, mid + 1, up);
                    up = mid - 1;
                }
            }
        }

        protected void DoMerge(IScript script, int dest, int src, bool deep)
        {
            // Both indexes are made absolute first, because every push shifts relative indexes.
            dest = script.AbsIndex(dest);
            src = script.AbsIndex(src);

            // Next walks src from a nil key and leaves the key at -2 and the value at -1. Every
            // path below pops back to just the key before the next call.
            script.PushNil();
            while (script.Next(src))
            {
                // When deep is set and both the source value and the existing destination value
                // are tables, they are merged in place recursively instead of the source table
                // replacing the destination one.
                if (deep && script.IsTable(-1))
                {
                    script.PushStack(-2);
                    script.GetTable(dest);
                    if (script.IsTable(-1))
                    {
                        DoMerge(script, script.AbsIndex(-1), script.AbsIndex(-2), true);
                        script.Pop(2);
                        continue;
                    }
                    else
                    {
                        script.Pop(1);
                    }
                }

                // The key and value are copied so SetTable can consume the copies while the
                // original key stays for Next.
                script.PushStack(-2);
                script.PushStack(-2);
                script.SetTable(dest);
                script.Pop(1);
            }
        }

        [Function("concat")]
        public int Concat(IScript script)
        {
            // Joins elements i..n with sep. By default sep is empty, i is 1 and n is the table
            // length.
            var sb = new StringBuilder();
            void AddField(long idx)
            {
                script.GetI(1, idx);
                if (!script.IsString(-1))
                {
                    script.Error(SRTableLib.Err_InvalidValueAtIndexForConcat, script.TypeName(-1), idx);
                }
                sb.Append(script.ToString(-1));
                script.Pop(1);
            }

            long n = AuxGetLen(script, 1, TableOperation.Read);
            var sep = script.OptionalString(2, string.Empty);
            var i = script.OptionalInteger(3, 1);
            n = script.OptionalInteger(4, n);

            // The separator follows every element except the last, which the i == n step adds on
            // its own. When i starts above n, nothing is added and the result is an empty string.
            for (; i < n; i++)
            {
                AddField(i);
                if (sep.Length > 0)
                {
                    sb.Append(sep);
                }
            }

            if (i == n)
            {
                AddField(i);
            }

            script.PushString(sb.ToString());
            return 1;
        }

        [Function("insert")]
        public int Insert(IScript script)
        {
            // e is one past the current length, the slot that a new last element fills.
            long e = AuxGetLen(script, 1, TableOperation.ReadWrite) + 1;
            long pos;

            int top = script.Top();
            // A top of 2 means table and value, and 3 adds a position. In both cases the value is
            // on top of the stack, where the final SetI stores it.
            switch (top)
            {
                case 2:
                    pos = e;
                    break;
                case 3:
                    pos = script.CheckInteger(2);
                    // Casting pos - 1 to ulong turns any pos below 1 into a huge number, so one
                    // comparison enforces 1 <= pos <= e. For example, with length 4, e is 5 and
                    // pos 0 is rejected.
                    script.ArgCheck((ulong)(pos - 1) < (ulong)e, 2, SRTableLib.Err_PositionOutOfBounds);
                    // Elements from pos upward move one slot right, starting at the end so none is
                    // overwritten before it is copied.
                    for (long i = e; i > pos; i--)
                    {
                        script.GetI(1, i - 1);
                        script.SetI(1, i);
                    }
                    break;
                default:
                    return script.Error(SRTableLib.Err_WrongArgsCountToInsert);
            }

            script.SetI(1, pos);
            return 0;
        }

        [Function("move")]
        public int Move(IScript script)
        {
            long f = script.CheckInteger(2);
            long e = script.CheckInteger(3);
            long t = script.CheckInteger(4);
            // The destination is argument 5 when given, otherwise the source table itself.
            var tt = !script.IsNoneOrNil(5) ? 5 : 1;

            CheckTable(script, 1, TableOperation.Read);
            CheckTable(script, tt, TableOperation.Write);

            if (e >= f)
            {
                // Guards n = e - f + 1 against overflow: when f <= 0, e must be below
                // long.MaxValue + f.
                script.ArgCheck((f > 0) || (e < (long.MaxValue + f)), 3, "too many elements to move");
                long n = e - f + 1;
                // Ensures that the last destination index, t + n - 1, does not pass long.MaxValue.
                script.ArgCheck(t <= (long.MaxValue - n + 1), 4, "destination wrap around");

                // Copying runs forward when the destination starts after the source end, at or
                // before its start, or is a different table. Otherwise it runs backward, so with
                // f=1, e=3, t=2 the copies a[4]=a[3], a[3]=a[2], a[2]=a[1] read each element
                // before it is overwritten.
                if ((t > e) || (t <= f) || ((tt != 1) && !script.Compare(1, tt, OpeRel.Eq)))
                {
                    for (long i = 0; i < n; i++)
                    {
                        script.GetI(1, f + i);
                        script.SetI(tt, t + i);
                    }
                }
                else
                {
                    for (long i = n - 1; i >= 0; i--)
                    {
                        script.GetI(1, f + i);
                        script.SetI(tt, t + i);
                    }
                }
            }

            // The destination table is the single result.
            script.PushStack(tt);
            return 1;
        }

        [Function("remove")]
        public int Remove(IScript script)
        {
            long size = AuxGetLen(script, 1, TableOperation.ReadWrite);
            // The position defaults to size, the last element.
            var pos = script.OptionalInteger(2, size);

            if (pos != size)
            {
                // The ulong cast allows 1 <= pos <= size + 1, so for size 3 positions 1 to 4 pass
                // and pos 0 fails. When pos equals size, including size 0, the check is skipped.
                script.ArgCheck((ulong)(pos - 1) <= (ulong)(size), 2, SRTableLib.Err_PositionOutOfBounds);
            }

            // The removed value is pushed first and stays as the result while later elements shift
            // down one slot. The last slot reached is then set to nil.
            script.GetI(1, pos);
            for (; pos < size; pos++)
            {
                script.GetI(1, pos + 1);
                script.SetI(1, pos);
            }

            script.PushNil();
            script.SetI(1, pos);
            return 1;
        }

        [Function("sort")]
        public int Sort(IScript script)
        {
            var n = AuxGetLen(script, 1, TableOperation.ReadWrite);
            if (n > 1)
            {
                script.ArgCheck(n < int.MaxValue, 1, "array too big");
                if (!script.IsNoneOrNil(2))
                {
                    script.CheckType(2, "function", ScriptValueType.ExternalFunction, ScriptValueType.ScriptFunction);
                }

                // Setting top to 2 leaves just the table and the comparator slot, which Partition
                // reads as slots 1 and 2.
                script.Top(2);
                QuickSort(script, 1, n);
            }

            return 0;
        }

        [Function("pack")]
        public int Pack(IScript script)
        {
            // Inserting the new table at slot 1 puts arguments 1..n above it. Storing from n down
            // works because each SetI takes the current top, which is argument i at that point.
            int n = script.Top();
            script.PushNewTable();
            script.Insert(1);
            for (int i = n; i >= 1; i--)
            {
                script.SetI(1, i);
            }
            script.PushInt(n);
            // n records the argument count, trailing nils included.
            script.SetField(1, "n");
            return 1;
        }

        [Function("unpack")]
        public int Unpack(IScript script)
        {
            long i = script.OptionalInteger(2, 1);
            // e defaults to the table length, and AuxGetLen is evaluated even when argument 3 is
            // given, because it is a call argument.
            long e = script.OptionalInteger(3, AuxGetLen(script, 1, TableOperation.Read));

            if (i > e) return 0;
            {
                // n is computed in unsigned arithmetic so the range size cannot overflow, then
                // incremented to the element count. For i=1 and e=3 it is 2, and then 3 values are
                // pushed.
                ulong n = (ulong)e - (ulong)i;
                if (n < int.MaxValue)
                {
                    if (script.CheckStack((int)++n))
                    {
                        // Elements i..e-1 are pushed in the loop and e on its own, so i is never
                        // incremented past e, which could overflow when e is long.MaxValue.
                        while (i < e)
                        {
                            script.GetI(1, i);
                            i++;
                        }
                        script.GetI(1, e);
                        return (int)n;
                    }
                }

                return script.Error("too many results to unpack");
            }
        }

        [Function("merge")]
        public int Merge(IScript script)
        {
            int start;
            bool deep;

            // A leading boolean selects deep merging and moves the target to argument 2; otherwise
            // the target is argument 1 and merging is shallow.
            if (script.IsBoolean(1))
            {
                deep = script.ToBoolean(1);
                CheckTable(script, 2, TableOperation.ReadWrite);
                start = 3;
            }
            else
            {
                deep = false;
                CheckTable(script, 1, TableOperation.Write);
                start = 2;
            }

            int target = start - 1;
            int lastSource = script.Top();
            for (int i = start; i <= lastSource; i++)
            {
                // Non-table sources are skipped, and later sources overwrite keys set by earlier
                // ones.
                if (script.IsTable(i))
                {
                    DoMerge(script, target, i, deep);
                }
            }
            // The target table itself is returned.
            script.PushStack(target);
            return 1;
        }
    }
}
