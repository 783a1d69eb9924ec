using System;
using System.Collections;
using System.Collections.Generic;

namespace AspMap
{
    /// <summary>
    /// Records found on a layer, read one at a time: MoveFirst, MoveNext until EOF. Bindable
    /// (GetEnumerator), and editable where the layer's source allows it.
    /// </summary>
    public class Recordset : IEnumerable
    {
        private readonly Layer m_layer;
        private readonly FeatureSource m_source;
        private readonly List<FeatureRecord> m_records;
        private int m_pos;

        internal Recordset(Layer layer, List<FeatureRecord> records)
        {
            m_layer = layer;
            m_source = layer == null ? null : layer.m_source;
            m_records = records ?? new List<FeatureRecord>();
        }

        /// <summary>
        /// The layer the records come from (null for an empty result).
        /// </summary>
        internal Layer Layer
        {
            get { return m_layer; }
        }

        internal int RecordCount
        {
            get { return m_records.Count; }
        }

        /// <summary>
        /// True when there is no current record.
        /// </summary>
        public bool EOF
        {
            get { return m_pos >= m_records.Count; }
        }

        /// <summary>
        /// Moves to the first record; throws InvalidOperationException when there is none.
        /// </summary>
        public void MoveFirst()
        {
            m_pos = 0;
            if (EOF)
                throw new InvalidOperationException("No current record.");
        }

        /// <summary>
        /// Moves to the next record; at EOF it stays there.
        /// </summary>
        public void MoveNext()
        {
            if (m_pos < m_records.Count)
                m_pos++;
        }

        public int FieldCount
        {
            get { return m_source == null ? 0 : m_source.FieldNames.Length; }
        }

        public string get_FieldName(int index)
        {
            return m_source.FieldNames[index];
        }

        /// <summary>
        /// The type of the field at index.
        /// </summary>
        public FieldType this[int index]
        {
            get { return m_source.FieldTypes[index]; }
        }

        /// <summary>
        /// The current record's value of the field: string, int, double, bool or DateTime, or
        /// DBNull when the field is empty.
        /// </summary>
        public object get_FieldValue(int index)
        {
            object v = Current.Values[index];
            return v ?? DBNull.Value;
        }

        /// <summary>
        /// Sets a field of the current record; Update writes it.
        /// </summary>
        public void set_FieldValue(int index, object value)
        {
            Current.Values[index] = value;
        }

        /// <summary>
        /// The current record's shape (set, then Update, to change it).
        /// </summary>
        public Shape Shape
        {
            get { return Current.Shape; }
            set { Current.Shape = value; }
        }

        /// <summary>
        /// Adds a new empty record (not written until Update) and makes it current.
        /// </summary>
        public void AddNew()
        {
            if (m_source == null)
                throw new NotSupportedException();
            FeatureRecord rec = m_source.NewRecord();
            if (rec.Values == null)
                rec.Values = new object[FieldCount];
            m_records.Add(rec);
            m_pos = m_records.Count - 1;
        }

        /// <summary>
        /// Writes the current record to the layer's source.
        /// </summary>
        public void Update()
        {
            if (m_source == null)
                throw new NotSupportedException();
            m_source.Update(Current);
        }

        /// <summary>
        /// Deletes the current record from the source; the next record becomes current.
        /// </summary>
        public void Delete()
        {
            if (m_source == null)
                throw new NotSupportedException();
            m_source.Delete(Current);
            m_records.RemoveAt(m_pos);
        }

        /// <summary>
        /// An enumerator that binds each record's fields as properties (RecordsetColumn).
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            RecordsetEnumerator e = new RecordsetEnumerator();
            e.m_rs = this;
            e.Reset();
            return e;
        }

        private FeatureRecord Current
        {
            get
            {
                if (EOF)
                    throw new InvalidOperationException("No current record.");
                return m_records[m_pos];
            }
        }
    }

    /// <summary>
    /// The fields of a recordset's current record, walked record by record.
    /// </summary>
    public class Fields
    {
        internal Recordset m_rs;

        internal Fields() { }

        public virtual void Reset()
        {
            m_rs.MoveFirst();
        }

        public virtual bool MoveNext()
        {
            m_rs.MoveNext();
            return !m_rs.EOF;
        }

        public virtual object Current
        {
            get { return this; }
        }
    }
}
