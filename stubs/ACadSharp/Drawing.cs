// Stand-in for ACadSharp: an in-memory drawing with only the members RvtToCAD calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace ACadSharp
{
    public sealed class CadDocument
    {
        public CadDocument()
        {
            Layers.Add(new Layer("0"));
            TextStyles.Add(new TextStyle("Standard"));
        }

        /// <summary>Model space.</summary>
        public List<Entity> Entities { get; } = new List<Entity>();
        public List<BlockRecord> BlockRecords { get; } = new List<BlockRecord>();
        public Table<Layer> Layers { get; } = new Table<Layer>();
        public Table<TextStyle> TextStyles { get; } = new Table<TextStyle>();
        public Table<AppId> AppIds { get; } = new Table<AppId>();

        public BlockRecord? Block(string name) =>
            BlockRecords.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}

namespace ACadSharp.Tables
{
    public abstract class TableEntry
    {
        protected TableEntry(string name) { Name = name; }

        public string Name { get; set; }
    }

    public sealed class Layer : TableEntry { public Layer(string name) : base(name) { } }

    public sealed class TextStyle : TableEntry { public TextStyle(string name) : base(name) { } }

    public sealed class AppId : TableEntry { public AppId(string name) : base(name) { } }

    /// <summary>Named entries, compared case-insensitively as DWG tables are.</summary>
    public sealed class Table<T> : IEnumerable<T> where T : TableEntry
    {
        private readonly List<T> _items = new List<T>();

        public int Count => _items.Count;

        public void Add(T item)
        {
            if (TryGetValue(item.Name, out _))
                throw new ArgumentException($"Entry {item.Name} already exists.");
            _items.Add(item);
        }

        public T GetOrAdd(string name, Func<string, T> create)
        {
            if (TryGetValue(name, out var found)) return found;
            var item = create(name);
            _items.Add(item);
            return item;
        }

        public bool TryGetValue(string name, out T value)
        {
            value = _items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase))!;
            return value != null;
        }

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class BlockRecord : TableEntry
    {
        public BlockRecord(string name) : base(name) { }

        public List<Entity> Entities { get; private set; } = new List<Entity>();

        /// <summary>Deep copy: the entities are cloned too.</summary>
        public object Clone()
        {
            var copy = (BlockRecord)MemberwiseClone();
            copy.Entities = Entities.Select(e => (Entity)e.Clone()).ToList();
            return copy;
        }
    }
}
