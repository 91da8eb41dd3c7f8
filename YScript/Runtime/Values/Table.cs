using System;
using System.Collections.Generic;
using System.Linq;
using YScript.Code;
using YScript.Runtime.Memory;
using YScript.Runtime.Stack;

namespace YScript.Runtime.Values
{
    /// <summary>
    /// Hybrid table: a dense 1-based array part plus a doubly linked hash list indexed by three
    /// dictionaries (integer, string, other keys). Iteration walks the array part first, then the
    /// node list in insertion order.
    /// </summary>
    public sealed class Table : CollectableObject, IMetaValue
    {
        public Table Metatable { get; set; }
        private readonly List<StackSlot> _arrayPart = new List<StackSlot>();
        private TableNode _hashHead;
        private TableNode _hashTail;
        private int _nodeCount;
        private readonly Dictionary<long, TableNode> _intIndex = new Dictionary<long, TableNode>();
        private readonly Dictionary<string, TableNode> _stringIndex = new Dictionary<string, TableNode>();
        private readonly Dictionary<StackSlot, TableNode> _index = new Dictionary<StackSlot, TableNode>();

        public int ArrayLength => _arrayPart.Count;
        public int TableLength => _arrayPart.Count + _nodeCount;

        /// <summary>
        /// Counts the nils stored since the last cleanup pass. The pass runs when an entry is added
        /// and they are half the table, so its cost is spread over the writes that made them, and
        /// writes to existing entries never move entries under a walk.
        /// </summary>
        private int _nilEntries;
        private bool ManyNilEntries => _nilEntries * 2 >= TableLength && _nilEntries > 0;
        /// <summary>
        /// Reentrancy guard: CollectNilEntries calls SetNode, which can call CollectNilEntries
        /// again.
        /// </summary>
        private bool _collectingNilEntries;

        protected override void TraverseForMark(Action<ICollectableObject> mark, Func<ICollectableObject, bool> isAlive)
        {
            // Weak mode comes from the metatable "__mode" field: "k" weakens keys, "v" weakens
            // values, "kv" both. Any other value keeps both strong.
            var metamode = Metatable?.Get("__mode");
            string modeName = metamode.HasValue ? (string)metamode.Value : null;
            bool weakKeys = modeName == TableWeakModes.WeakKeyMode || modeName == TableWeakModes.WeakKeyValueMode;
            bool weakValues = modeName == TableWeakModes.WeakValueMode || modeName == TableWeakModes.WeakKeyValueMode;

            // The array part first
            int gcCount = 0;    // Entries cleared as dead; when there are any, the table needs a cleanup
            for (int i = 0, cnt = _arrayPart.Count; i < cnt; i++)
            {
                ICollectableObject obj;
                if ((obj = _arrayPart[i].RawValue as ICollectableObject) != null)
                {
                    // Weak table
                    if (weakValues)
                    {
                        if (isAlive(obj) == false)
                        {
                            // A dead value in the array leaves a hole; it is counted so the array
                            // can be compacted after the walk.
                            _arrayPart[i].SetNil();
                            gcCount++;
                        }
                    }
                    else
                        mark(obj);
                }
            }
            // Then the hash list
            var node = _hashHead;
            while (node != null)
            {
                bool needClearNode = false;
                ICollectableObject obj;
                // When either the key or the value is dead, the whole entry is cleared
                if ((obj = node.Key.RawValue as ICollectableObject) != null)
                {
                    // Weak table
                    if (weakKeys)
                    {
                        if (isAlive(obj) == false)
                            needClearNode = true;
                    }
                    else
                        mark(obj);
                }

                if ((obj = node.Value.RawValue as ICollectableObject) != null)
                {
                    // Weak table
                    if (weakValues)
                    {
                        if (isAlive(obj) == false)
                            needClearNode = true;
                    }
                    else
                        mark(obj);
                }
                if (needClearNode)
                {
                    // The node stays for the later cleanup pass, so a walk standing on its key
                    // still finds it.
                    node.Value.SetNil();
                    gcCount++;
                }
                node = node.Next;
            }
            // Marks the metatable
            if (Metatable != null)
                mark(Metatable);
            // Nothing is compacted here, so a walk over a weak table goes on after a collection;
            // the holes are counted for a later cleanup pass.
            if (gcCount > 0)
            {
                _nilEntries += gcCount;
                TrimArrayEnd();
            }
        }

        protected override void Free()
        {
            Clear();
        }

        /// <summary>
        /// Copies the value into a fresh slot, so later writes to the source do not change what the
        /// table holds.
        /// </summary>
        private StackSlot NewSlot(IScriptValue value)
        {
            var s = new StackSlot();
            s.SetFrom(value);
            return s;
        }

        private ScriptValue MakeKeyValue(long idx) => new ScriptValue(ScriptValueType.Integer, idx);
        private ScriptValue MakeKeyValue(string idx) => idx != null ? new ScriptValue(ScriptValueType.String, idx) : ScriptValue.Nil;

        /// <summary>
        /// Checks whether value can stand as a positive integer index: returns that index if it can, -1 otherwise
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <returns>The index</returns>
        private int MakeIntegerKey(double value)
        {
            // The double is truncated and the cast must round-trip, so only exact positive
            // integers qualify. For example 3.0 gives 3, while 3.5, 0 and -2 give -1. Values
            // beyond int range give -1 unless the truncated int happens to compare equal.
            int result = (int)value;
            if (value >= 1 && value == result)
                return result;
            return -1;
        }

        private TableNode FindNode(IScriptValue key)
        {
            // Nil or none keys never match anything.
            if (key.IsNoneOrNil()) return null;
            TableNode result;
            if (key.ValueType == ScriptValueType.String)
            {
                if (_stringIndex.TryGetValue(key.AsString(), out result))
                {
                    return result;
                }
            }
            else if (key.ValueType == ScriptValueType.Integer)
            {
                if (_intIndex.TryGetValue(key.AsInt().Value, out result))
                {
                    return result;
                }
            }
            // Falls back to the general index for keys of other types and for string or integer
            // keys not found in their fast index.
            if (_index.TryGetValue(NewSlot(key), out result))
            {
                return result;
            }
            return null;
        }

        private void SetNode(IScriptValue key, IScriptValue value)
        {
            var node = FindNode(key);
            bool added = node == null;
            if (added)
            {
                if (value.IsNoneOrNil())
                {
                    return;
                }
                // New nodes are appended at the tail, so the hash list keeps insertion order for
                // Next.
                node = new TableNode()
                {
                    Prev = null,
                    Next = null,
                };
                node.Key.SetFrom(key);
                node.Value.SetFrom(value);
                if (_hashHead == null)
                {
                    _hashHead = node;
                }
                if (_hashTail == null)
                {
                    _hashTail = node;
                }
                else
                {
                    node.Prev = _hashTail;
                    _hashTail.Next = node;
                    _hashTail = node;
                }
                _nodeCount++;
            }
            else
            {
                // An existing key keeps its position in the list; only the value changes, even
                // when the new value is nil.
                node.Value.SetFrom(value);
            }

            if (key.ValueType == ScriptValueType.String)
            {
                _stringIndex[key.AsString()] = node;
            }
            else if (key.ValueType == ScriptValueType.Integer)
            {
                _intIndex[key.AsInt().Value] = node;
            }
            else
            {
                _index[NewSlot(key)] = node;
            }
            // A nil value is left in place and only counted for a later pass, which runs when a
            // new node is added.
            if (value.IsNil())
            {
                _nilEntries++;
            }
            else if (added && ManyNilEntries)
            {
                CollectNilEntries();
            }
        }

        private bool RemoveNode(TableNode node)
        {
            if (node != null)
            {
                if (node.Prev != null)
                {
                    node.Prev.Next = node.Next;
                }
                if (node.Next != null)
                {
                    node.Next.Prev = node.Prev;
                }
                if (_hashHead == node)
                {
                    _hashHead = node.Next;
                }
                if (_hashTail == node)
                {
                    _hashTail = node.Prev;
                }
                // The node is removed from every index that may hold its key, including the
                // general index, because FindNode may have found it there.
                _nodeCount--;
                _index.Remove(node.Key);
                if (node.Key.ValueType == ScriptValueType.String)
                {
                    _stringIndex.Remove(node.Key.AsString());
                }
                else if (node.Key.ValueType == ScriptValueType.Integer)
                {
                    _intIndex.Remove(node.Key.AsInt().Value);
                }
                return true;
            }
            return false;
        }

        private bool RemoveNode(IScriptValue key)
        {
            TableNode node = FindNode(key);
            return RemoveNode(node);
        }

        /// <summary>
        /// Cleans up entries that hold nothing:<br/>
        /// 1. nil values in the nodes<br/>
        /// 2. holes in the array<br/>
        /// </summary>
        private void CollectNilEntries()
        {
            if (_collectingNilEntries)
            {
                return;
            }
            _collectingNilEntries = true;
            try
            {
                var node = _hashHead;
                while (node != null)
                {
                    // Next is read from the removed node after unlinking; this works because
                    // RemoveNode does not clear the node's own links.
                    if (node.Value.IsNoneOrNil())
                    {
                        RemoveNode(node);
                    }
                    node = node.Next;
                }
                // Walks backwards so removing an array hole does not shift indices that are still
                // to be checked.
                for (int i = _arrayPart.Count - 1; i >= 0; i--)
                {
                    if (_arrayPart[i].IsNil())
                    {
                        _arrayPart.RemoveAt(i);
                        // After a hole at zero-based i, the element that was at position i+1 has
                        // 1-based key i+2. For example, a hole at index 1 of [a, nil, c, d] moves
                        // c to key 3 and d to key 4 in the hash part, leaving the array as [a].
                        long idx = i + 2;
                        for (int j = i; j < _arrayPart.Count; j++, idx++)
                        {
                            SetNode(MakeKeyValue(idx), _arrayPart[j]);
                        }
                        _arrayPart.RemoveRange(i, _arrayPart.Count - i);
                    }
                }
                _nilEntries = 0;
            }
            finally
            {
                _collectingNilEntries = false;
            }
        }

        private void TrimArrayEnd()
        {
            while (_arrayPart.Count > 0 && _arrayPart[_arrayPart.Count - 1].IsNoneOrNil())
            {
                _arrayPart.RemoveAt(_arrayPart.Count - 1);
            }
        }

        private void CheckMoveHashNodeToArray()
        {
            // Pulls hash entries keyed ArrayLength+1, ArrayLength+2 and so on into the array while
            // they continue the sequence; a cleared entry ends it.
            while (_intIndex.TryGetValue(ArrayLength + 1, out var node) && !node.Value.IsNoneOrNil())
            {
                _arrayPart.Add(node.Value);
                RemoveNode(node);
            }
        }
        public void Clear()
        {
            _arrayPart.Clear();

            _intIndex.Clear();
            _stringIndex.Clear();
            _index.Clear();

            // Unlinks every node so no old node still references the others after clearing.
            var node = _hashHead;
            while (node != null)
            {
                var curr = node;
                node = node.Next;
                curr.Prev = null;
                curr.Next = null;
            }
            _hashHead = null;
            _hashTail = null;
            _nodeCount = 0;
            _nilEntries = 0;
        }
        /// <summary>
        /// Returns the new element's 1-based key, which is the array length right after the add.
        /// </summary>
        public int Append(IScriptValue value)
        {
            _arrayPart.Add(NewSlot(value));
            int result = _arrayPart.Count;
            // A cleared entry of the same key left in the hash part goes, so the key lives in one place.
            RemoveNode(_intIndex.GetValueOrDefault(result));
            if (value.IsNoneOrNil())
            {
                _nilEntries++;
            }
            else if (ManyNilEntries)
            {
                CollectNilEntries();
            }
            CheckMoveHashNodeToArray();
            return result;
        }

        public Table Set(int key, IScriptValue value)
        {
            if (key > 0)
            {
                if (key <= _arrayPart.Count)
                {
                    _arrayPart[key - 1].SetFrom(value);
                    if (value.IsNoneOrNil())
                    {
                        // A nil written in the middle only counts a hole. A nil written at the end
                        // is trimmed off with the holes before it, so the length stays a border
                        // and no entry moves under a walk that clears fields.
                        if (key < _arrayPart.Count)
                        {
                            _nilEntries++;
                        }
                        else
                        {
                            TrimArrayEnd();
                        }
                    }
                    CheckMoveHashNodeToArray();
                    return this;
                }
                if (key == _arrayPart.Count + 1)
                {
                    // Writing nil one past the end stores nothing; the array never grows with a
                    // trailing nil.
                    if (!value.IsNoneOrNil())
                    {
                        _arrayPart.Add(NewSlot(value));
                        RemoveNode(_intIndex.GetValueOrDefault(key));
                        if (ManyNilEntries)
                        {
                            CollectNilEntries();
                        }
                        CheckMoveHashNodeToArray();
                    }
                    return this;
                }
            }
            // Zero, negative keys and keys past the end plus one go to the hash part as integer
            // keys.
            SetNode(MakeKeyValue(key), value);
            return this;
        }

        public Table Set(long key, IScriptValue value)
        {
            // The long is passed to MakeIntegerKey as a double, so positive longs that fit in int
            // take the array path.
            int idx = MakeIntegerKey(key);
            if (idx > 0) return Set(idx, value);
            return Set((IScriptValue)MakeKeyValue(key), value);
        }

        public Table Set(string key, IScriptValue value)
        {
            if (key == null)
            {
                throw new RuntimeError(Locales.SR.Err_TableIndexIsNil);
            }
            SetNode(MakeKeyValue(key), value);
            return this;
        }
        /// <summary>
        /// Sets a value in the table, as t[key] = value does
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value</param>
        /// <returns>t</returns>
        /// <remarks>
        /// See: http://www.lua.org/manual/5.4/manual.html#lua_settable <br/>
        /// Throws an error when key == nil<br />
        /// Throws an error when key == NaN<br />
        /// </remarks>
        public Table Set(IScriptValue key, IScriptValue value)
        {
            if (key.IsNil())
            {
                throw new RuntimeError(Locales.SR.Err_TableIndexIsNil);
            }
            if (key.IsNaN())
            {
                throw new RuntimeError(Locales.SR.Err_TableIndexIsNaN);
            }
            // String keys are routed to the string overload. Numbers that are exact positive
            // integers are normalized to int keys, so 2.0 and 2 address the same entry.
            if (key.ValueType == ScriptValueType.String)
            {
                return Set(key.AsString(), value);
            }
            else if (key.IsNumber())
            {
                int idx = MakeIntegerKey(key.AsNumber().Value);
                if (idx > 0)
                {
                    return Set(idx, value);
                }
                if (key.AsFloat() is double d && d == Math.Floor(d) && d >= long.MinValue && d < long.MaxValue)
                    return Set((long)d, value);
            }
            SetNode(key, value);
            return this;
        }


        /// <summary>
        /// Keys outside the array part are looked up only in the integer index; a key stored under
        /// the general index is not found here.
        /// </summary>
        public ScriptValue? RawGet(int key)
        {
            if (key > 0 && key <= _arrayPart.Count)
            {
                return _arrayPart[key - 1].AsValue();
            }
            _intIndex.TryGetValue(key, out var node);
            return node?.Value.AsValue();
        }

        public ScriptValue? RawGet(long key)
        {
            int idx = MakeIntegerKey(key);
            if (idx > 0) return RawGet(idx);
            return RawGet((IScriptValue)MakeKeyValue(key));
        }

        public ScriptValue? RawGet(string key)
        {
            if (key == null) return null;
            _stringIndex.TryGetValue(key, out var node);
            return node?.Value.AsValue();
        }

        /// <summary>
        /// Gets an entry of the table
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>nil when the key is absent, else its value.</returns>
        /// <remarks>
        /// When the value under key is a table, getting it calls no metamethod<br />
        /// </remarks>
        public ScriptValue? RawGet(IScriptValue key)
        {
            if (key.IsNoneOrNil()) return null;
            if (key.ValueType == ScriptValueType.String)
            {
                return RawGet(key.AsString());
            }
            else if (key.IsNumber())
            {
                int idx = MakeIntegerKey(key.AsNumber().Value);
                if (idx > 0)
                {
                    return RawGet(idx);
                }
                if (key.AsFloat() is double d && d == Math.Floor(d) && d >= long.MinValue && d < long.MaxValue)
                    return RawGet((long)d);
            }
            return FindNode(key)?.Value.AsValue();
        }

        public ScriptValue Get(string key) => RawGet(key) ?? ScriptValue.Nil;
        public ScriptValue Get(int key) => RawGet(key) ?? ScriptValue.Nil;
        public ScriptValue Get(long key) => RawGet(key) ?? ScriptValue.Nil;
        public ScriptValue Get(IScriptValue key) => RawGet(key) ?? ScriptValue.Nil;

        public bool Remove(int key)
        {
            if (key > 0 && key <= _arrayPart.Count)
            {
                // Removing from the array leaves a hole that is compacted right away, so later
                // elements move to the hash part.
                _arrayPart[key - 1].SetNil();
                CollectNilEntries();
                return true;
            }
            return RemoveNode(MakeKeyValue(key));
        }

        public bool Remove(string key)
        {
            return RemoveNode(MakeKeyValue(key));
        }

        public bool Remove(IScriptValue key)
        {
            if (key.ValueType == ScriptValueType.String)
                return Remove(key.AsString());
            if (key.IsNumber())
            {
                int idx = MakeIntegerKey(key.AsNumber().Value);
                if (idx > 0)
                    return Remove(idx);
                if (key.AsFloat() is double d && d == Math.Floor(d) && d >= long.MinValue && d < long.MaxValue)
                    return RemoveNode(MakeKeyValue((long)d));
            }
            return RemoveNode(key);
        }

        /// <summary>
        /// Gets the next key and value, for a walk over the table.
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>The entry after key; nil when key is the last one</returns>
        public (ScriptValue key, ScriptValue value) Next(IScriptValue key)
        {
            // Entries that hold nil (cleared fields, array holes) are skipped and nothing is
            // removed, so fields may be cleared while a walk goes on.
            int idx = key.IsNoneOrNil() ? 0 : key.IsNumber() ? MakeIntegerKey(key.AsNumber().Value) : -1;
            TableNode node;
            // Array keys step by index. After the last array element, iteration continues at
            // the head of the hash list.
            if (idx >= 0 && idx <= _arrayPart.Count)
            {
                for (; idx < _arrayPart.Count; idx++)
                {
                    if (!_arrayPart[idx].IsNoneOrNil())
                    {
                        return (MakeKeyValue(idx + 1), _arrayPart[idx].AsValue());
                    }
                }
                node = _hashHead;
            }
            else
            {
                // Walks the hash list. A positive integer key found in neither part was trimmed off the
                // array's end during the walk, which goes on at the head of the hash list.
                node = FindNode(key);
                node = node != null ? node.Next : idx > 0 ? _hashHead : null;
            }
            while (node != null && node.Value.IsNoneOrNil())
            {
                node = node.Next;
            }
            // At the end this returns a nil pair, which ends the iteration.
            return node == null ? (ScriptValue.Nil, ScriptValue.Nil) : (node.Key.AsValue(), node.Value.AsValue());
        }

        private class TableNode
        {
            public TableNode Prev { get; set; }
            public TableNode Next { get; set; }
            public StackSlot Key { get; } = new StackSlot();
            public StackSlot Value { get; } = new StackSlot();
        }
    }
}
