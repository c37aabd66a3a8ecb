// Stand-in for ACadSharp's extended data: records keep their raw values.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Tables;

namespace ACadSharp.XData
{
    public sealed class ExtendedDataRecord
    {
        public ExtendedDataRecord(object rawValue) { RawValue = rawValue; }

        /// <summary>short, int, long, uint or string.</summary>
        public object RawValue { get; }
    }

    public sealed class ExtendedData
    {
        public ExtendedData(IEnumerable<ExtendedDataRecord> records) { Records = records.ToList(); }

        public List<ExtendedDataRecord> Records { get; }
    }

    /// <summary>The extended data of one entity, one entry per application id.</summary>
    public sealed class ExtendedDataDictionary : IEnumerable<KeyValuePair<AppId, ExtendedData>>
    {
        private readonly List<KeyValuePair<AppId, ExtendedData>> _entries = new List<KeyValuePair<AppId, ExtendedData>>();

        public void Add(AppId app, ExtendedData data) => _entries.Add(new KeyValuePair<AppId, ExtendedData>(app, data));

        public void Clear() => _entries.Clear();

        internal ExtendedDataDictionary Copy()
        {
            var copy = new ExtendedDataDictionary();
            foreach (var e in _entries) copy.Add(e.Key, new ExtendedData(e.Value.Records));
            return copy;
        }

        public IEnumerator<KeyValuePair<AppId, ExtendedData>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
