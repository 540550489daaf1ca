// Stand-in for Mirror's SyncObject, SyncList<T>, SyncIDictionary<TKey, TValue> and
// SyncDictionary<TKey, TValue>: collections whose changes on the server reach every client.
// OnChange runs wherever a change happens (so on a host at once) and on a client when the change
// arrives; a client's first copy is filled quietly before OnStartClient, as in Mirror.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Mirror
{
    public abstract class SyncObject
    {
        /// <summary>The behaviour whose object carries this collection, bound when it is spawned.</summary>
        internal NetworkBehaviour Owner;

        /// <summary>Changes are kept for sending only on a server that has spawned the object.</summary>
        internal bool Recording => NetworkServer.active && Owner != null && Owner.isServer;

        internal void Recorded() => NetworkServer.MarkChanged(Owner);

        internal abstract bool HasChanges { get; }

        internal abstract void WriteAll(NetworkWriter writer);

        internal abstract void ReadAll(NetworkReader reader);

        internal abstract void WriteChanges(NetworkWriter writer);

        internal abstract void ReadChanges(NetworkReader reader);

        internal abstract void ClearChanges();
    }

    public class SyncList<T> : SyncObject
    {
        /// <summary>
        /// This stub has only add and clear. Mirror's SyncList also has insert, set and remove-at
        /// operations and implements IList&lt;T&gt;, which this stub does not.
        /// </summary>
        public enum Operation : byte { OP_ADD, OP_CLEAR }

        /// <summary>Raised with the operation, the index and the item.</summary>
        public Action<Operation, int, T> OnChange;

        private readonly List<T> _items = new List<T>();
        private readonly List<(Operation Op, T Item)> _changes = new List<(Operation, T)>();

        public int Count => _items.Count;

        public T this[int index] => _items[index];

        public void Add(T item) => Apply(Operation.OP_ADD, item, Recording);

        public void Clear() => Apply(Operation.OP_CLEAR, default, Recording);

        private void Apply(Operation op, T item, bool record)
        {
            if (op == Operation.OP_ADD) _items.Add(item);
            else _items.Clear();
            if (record)
            {
                _changes.Add((op, item));
                Recorded();
            }

            OnChange?.Invoke(op, op == Operation.OP_ADD ? _items.Count - 1 : 0, item);
        }

        internal override bool HasChanges => _changes.Count > 0;

        internal override void WriteAll(NetworkWriter writer)
        {
            writer.WriteVarULong((ulong)_items.Count);
            foreach (T item in _items) Serializer.Write(writer, typeof(T), item);
        }

        internal override void ReadAll(NetworkReader reader)
        {
            _items.Clear();
            for (ulong count = reader.ReadVarULong(); count > 0; count--) _items.Add((T)Serializer.Read(reader, typeof(T)));
        }

        internal override void WriteChanges(NetworkWriter writer)
        {
            writer.WriteVarULong((ulong)_changes.Count);
            foreach ((Operation op, T item) in _changes)
            {
                writer.WriteByte((byte)op);
                if (op == Operation.OP_ADD) Serializer.Write(writer, typeof(T), item);
            }
        }

        internal override void ReadChanges(NetworkReader reader)
        {
            for (ulong count = reader.ReadVarULong(); count > 0; count--)
            {
                var op = (Operation)reader.ReadByte();
                Apply(op, op == Operation.OP_ADD ? (T)Serializer.Read(reader, typeof(T)) : default, false);
            }
        }

        internal override void ClearChanges() => _changes.Clear();
    }

    public class SyncIDictionary<TKey, TValue> : SyncObject, IEnumerable<KeyValuePair<TKey, TValue>>
    {
        /// <summary>
        /// This stub has only add and set, with no Add, Remove or Clear methods. Mirror's
        /// SyncIDictionary also has remove and clear operations and implements IDictionary&lt;TKey,
        /// TValue&gt;.
        /// </summary>
        public enum Operation : byte { OP_ADD, OP_SET }

        /// <summary>Raised with the operation, the key and the new value.</summary>
        public Action<Operation, TKey, TValue> OnChange;

        protected readonly IDictionary<TKey, TValue> objects;
        private readonly List<(TKey Key, TValue Value)> _changes = new List<(TKey, TValue)>();

        public SyncIDictionary(IDictionary<TKey, TValue> objects)
        {
            this.objects = objects;
        }

        public int Count => objects.Count;

        public TValue this[TKey key]
        {
            get => objects[key];
            set => Apply(key, value, Recording);
        }

        public bool TryGetValue(TKey key, out TValue value) => objects.TryGetValue(key, out value);

        public bool ContainsKey(TKey key) => objects.ContainsKey(key);

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void Apply(TKey key, TValue value, bool record)
        {
            Operation op = objects.ContainsKey(key) ? Operation.OP_SET : Operation.OP_ADD;
            objects[key] = value;
            if (record)
            {
                _changes.Add((key, value));
                Recorded();
            }

            OnChange?.Invoke(op, key, value);
        }

        internal override bool HasChanges => _changes.Count > 0;

        internal override void WriteAll(NetworkWriter writer)
        {
            writer.WriteVarULong((ulong)objects.Count);
            foreach (KeyValuePair<TKey, TValue> pair in objects) WritePair(writer, pair.Key, pair.Value);
        }

        internal override void ReadAll(NetworkReader reader)
        {
            objects.Clear();
            for (ulong count = reader.ReadVarULong(); count > 0; count--)
            {
                var key = (TKey)Serializer.Read(reader, typeof(TKey));
                objects[key] = (TValue)Serializer.Read(reader, typeof(TValue));
            }
        }

        internal override void WriteChanges(NetworkWriter writer)
        {
            writer.WriteVarULong((ulong)_changes.Count);
            foreach ((TKey key, TValue value) in _changes) WritePair(writer, key, value);
        }

        internal override void ReadChanges(NetworkReader reader)
        {
            for (ulong count = reader.ReadVarULong(); count > 0; count--)
            {
                var key = (TKey)Serializer.Read(reader, typeof(TKey));
                Apply(key, (TValue)Serializer.Read(reader, typeof(TValue)), false);
            }
        }

        internal override void ClearChanges() => _changes.Clear();

        private static void WritePair(NetworkWriter writer, TKey key, TValue value)
        {
            Serializer.Write(writer, typeof(TKey), key);
            Serializer.Write(writer, typeof(TValue), value);
        }
    }

    public class SyncDictionary<TKey, TValue> : SyncIDictionary<TKey, TValue>
    {
        public SyncDictionary() : base(new Dictionary<TKey, TValue>())
        {
        }
    }
}
