/*
 * Exposes a Recordset's current row to data binding through the ComponentModel type descriptor.
 * RecordsetEnumerator is both the enumerator and the item it yields, so each step moves the
 * recordset's cursor and Current returns the same object. A binder then calls GetProperties on
 * that item, which builds one read-only RecordsetColumn per field. Each column reads its field
 * from the shared recordset when asked, so the value depends on where the cursor is at that
 * moment. After Reset, the first MoveNext reports the first record without advancing.
 */
using System;
using AspMap;
using System.ComponentModel;
using System.Collections;

namespace AspMap {
    /// <summary>
    /// A read-only descriptor for one field; it keeps the column index and the recordset, never a
    /// copied value.
    /// </summary>
    class RecordsetColumn : PropertyDescriptor {
        private int m_nIndex;
        private FieldType m_type;
        private Recordset m_rs;

        public RecordsetColumn(string name, int nIndex, FieldType type, Recordset rs) : base(name, null) {
            m_nIndex = nIndex;
            m_type = type;
            m_rs = rs;
        }

        public override bool IsReadOnly {
            get { return true; }
        }

        /// <summary>
        /// Writes are silently dropped, which matches IsReadOnly returning true.
        /// </summary>
        public override void SetValue(Object component, Object value) {
        }

        public override bool CanResetValue(Object component) { return false; }

        public override void ResetValue(object component) { }

        public override bool ShouldSerializeValue(object component) { return false; }

        public override System.Type ComponentType {
            get { return typeof(RecordsetEnumerator); }
        }

        /// <summary>
        /// Date and any field type not listed here are reported to binders as string.
        /// </summary>
        public override Type PropertyType {
            get {
                switch (m_type) {
                    case FieldType.Char:
                        return typeof(string);
                    case FieldType.Integer:
                        return typeof(int);
				case FieldType.Double:
					return typeof(Double);
				case FieldType.Boolean:
					return typeof(bool);
				case FieldType.Date:
					return typeof(String);
				default:
					return typeof(String);
				}
			}
		}

		/// <summary>
		/// The component argument is ignored; the value is field m_nIndex of the recordset's
		/// current row, so reads at different cursor positions differ.
		/// </summary>
		public override object GetValue(object component) {
			return m_rs.get_FieldValue(m_nIndex);
		}
	}

	class RecordsetEnumerator : Fields, System.Collections.IEnumerator, ICustomTypeDescriptor {
		/// <summary>
		/// Set by Reset only when MoveFirst succeeds; it tells the next MoveNext that the cursor
		/// already sits on the first record.
		/// </summary>
		bool m_bReset;
		public override void Reset() {
			m_bReset = true;
			try {
				m_rs.MoveFirst();
			}
			catch (Exception) {
				// If MoveFirst throws, the flag stays false, so the following MoveNext advances
				// instead of reporting the first row.
				m_bReset = false;
			}
		}
		/// <summary>
		/// After a successful Reset, the first call returns true without moving; later calls
		/// advance and return true until EOF, and an exception from the move ends enumeration with
		/// false.
		/// </summary>
		public override bool MoveNext() {
			if (m_bReset) {
				m_bReset = false;
				return true;
			}
			else {
				try {
					m_rs.MoveNext();
				}
				catch (Exception) {
					return false;
				}
				return !m_rs.EOF;
			}
		}

		/// <summary>
		/// Every item handed out is this same enumerator, seen at successive cursor positions.
		/// </summary>
		public override object Current {
			get {
				return this;
			}
		}



		public virtual PropertyDescriptorCollection GetProperties(Attribute[] attributes) {
			return GetProperties();
		}

		/// <summary>
		/// Builds a fresh collection on each call, sized by FieldCount; each column is named by
		/// get_FieldName and typed by m_rs[idx], and zero fields give an empty collection.
		/// </summary>
		public virtual PropertyDescriptorCollection GetProperties() {
			int idx;
			int max = m_rs.FieldCount;
			PropertyDescriptor[] descriptors = new PropertyDescriptor[max];
			for (idx = 0; idx < max; idx++) {
				descriptors[idx] = new RecordsetColumn(m_rs.get_FieldName(idx), idx, m_rs[idx], m_rs);
			}
			return new PropertyDescriptorCollection(descriptors);
		}

		public virtual AttributeCollection GetAttributes() {
			return new AttributeCollection((Attribute[])null);
		}

		public virtual string GetClassName() {
			return "";
		}

		public virtual string GetComponentName() {
			return "";
		}

		public virtual TypeConverter GetConverter() {
			return null;
		}

		public virtual EventDescriptor GetDefaultEvent() {
			return null;
		}

		public virtual PropertyDescriptor GetDefaultProperty() {
			return null;
		}

		public virtual object GetEditor(Type editorBaseType) {
			return null;
		}

		public virtual EventDescriptorCollection GetEvents(Attribute[] attributes) {
			return new EventDescriptorCollection(null);
		}

		public virtual EventDescriptorCollection GetEvents() {
			return null;
		}

		/// <summary>
		/// The enumerator owns the properties, and its descriptors read from the recordset, not
		/// from the component.
		/// </summary>
		public virtual object GetPropertyOwner(PropertyDescriptor pd) {
			return this;
		}
	}
}
