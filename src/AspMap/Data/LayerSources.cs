using System;
using System.Collections.Generic;
using System.Data;

namespace AspMap.Data
{
    /// <summary>
    /// Puts the data layers on the map: the engine reads and edits their records through a
    /// FeatureSource.
    /// </summary>
    internal static class LayerSources
    {
        /// <summary>
        /// A FeatureSource for a SpatialDatabaseLayer or a PointDataTableLayer; null for any
        /// other object.
        /// </summary>
        internal static FeatureSource Create(object source)
        {
            PointDataTableLayer points = source as PointDataTableLayer;
            if (points != null)
                return new DatabaseSource(new DataTableLayer(points));
            SpatialDatabaseLayer layer = source as SpatialDatabaseLayer;
            return layer == null ? null : new DatabaseSource(layer);
        }

        /// <summary>
        /// The row's geometry as the layer decodes it: X/Y columns, shape bytes or WKB at
        /// spatialIndex. Null when the geometry is null.
        /// </summary>
        internal static Shape ReadShape(SpatialDatabaseLayer layer, DataRow row, int spatialIndex)
        {
            if (layer.m_shapeFieldType == EShapeFieldType.XY)
            {
                object x = row[layer.m_xField], y = row[layer.m_yField];
                if (x is DBNull || y is DBNull)
                    return null;
                Shape point = new Shape();
                point.ShapeType = ShapeType.Point;
                Points part = new Points(ShapeType.Point);
                part.Add(Convert.ToDouble(x), Convert.ToDouble(y));
                point.m_parts.Add(part);
                return point;
            }
            byte[] data = row[spatialIndex] as byte[];
            return layer.m_shapeFieldType == EShapeFieldType.Shape ? ShapeCodec.Read(data) : Wkb.Read(data);
        }
    }

    /// <summary>
    /// The records of a SpatialDatabaseLayer. Each record's Tag is the DataRow it came from, so
    /// Update and Delete go through the layer's own Update and Delete.
    /// </summary>
    internal class DatabaseSource : FeatureSource
    {
        private readonly SpatialDatabaseLayer m_layer;
        private readonly string[] m_names;
        private readonly FieldType[] m_types;

        private class RowRef
        {
            internal DataRow Row;
            internal int SpatialIndex;
        }

        /// <summary>
        /// Runs the layer's Init once; its header columns become the fields.
        /// </summary>
        internal DatabaseSource(SpatialDatabaseLayer layer)
        {
            m_layer = layer;
            if (!layer.IsInited)
                layer.Init();
            DataColumnCollection cols = layer.m_header.Columns;
            m_names = new string[cols.Count];
            m_types = new FieldType[cols.Count];
            for (int i = 0; i < cols.Count; i++)
            {
                m_names[i] = cols[i].ColumnName;
                m_types[i] = ToFieldType(cols[i].DataType);
            }
        }

        internal override ShapeType ShapeType
        {
            get { return m_layer.m_shapeType; }
        }

        /// <summary>
        /// A DataTable's extent is its records' bounds; a database layer's is the one given to
        /// the layer (whole world until set).
        /// </summary>
        internal override Rectangle Extent
        {
            get
            {
                if (!(m_layer is DataTableLayer))
                    return m_layer.m_extent;
                Rectangle r = new Rectangle();
                foreach (FeatureRecord rec in Select(null))
                    r.Union(rec.Shape.Extent);
                return r;
            }
        }

        /// <summary>
        /// A DataTable's coordinates are the map's; a database layer's are its SRID's.
        /// </summary>
        internal override CoordSystem CoordinateSystem
        {
            get { return m_layer is DataTableLayer ? null : m_layer.m_cs; }
        }

        internal override string[] FieldNames
        {
            get { return m_names; }
        }

        internal override FieldType[] FieldTypes
        {
            get { return m_types; }
        }

        /// <summary>
        /// The layer selects with the extent (as left, bottom, right, top) and its
        /// FilterExpression; records without geometry or outside rect are left out.
        /// </summary>
        internal override unsafe IEnumerable<FeatureRecord> Select(Rectangle rect)
        {
            int index;
            DataTable dt;
            if (rect == null)
            {
                dt = m_layer.Select(null, null, &index);
            }
            else
            {
                double* ext = stackalloc double[4];
                ext[0] = rect.Left; ext[1] = rect.Bottom; ext[2] = rect.Right; ext[3] = rect.Top;
                dt = m_layer.Select((SExtent*)ext, null, &index);
            }
            List<FeatureRecord> list = new List<FeatureRecord>();
            int[] map = ColumnMap(dt);
            foreach (DataRow row in dt.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;
                Shape shape = LayerSources.ReadShape(m_layer, row, index);
                if (shape == null || (rect != null && !shape.Extent.Intersects(rect)))
                    continue;
                FeatureRecord rec = new FeatureRecord();
                rec.Shape = shape;
                rec.Tag = new RowRef { Row = row, SpatialIndex = index };
                rec.Values = ReadValues(row, map);
                list.Add(rec);
            }
            return list;
        }

        internal override unsafe FeatureRecord NewRecord()
        {
            int index;
            DataTable dt = m_layer.NewRecord(&index);
            FeatureRecord rec = new FeatureRecord();
            rec.Values = new object[m_names.Length];
            rec.Tag = new RowRef { Row = dt.Rows[0], SpatialIndex = index };
            return rec;
        }

        /// <summary>
        /// Stores the changed fields (not read-only or generated ones) and the shape in the row
        /// and writes its table through the layer; generated values (an auto-increment key) are
        /// read back into the record.
        /// </summary>
        internal override void Update(FeatureRecord record)
        {
            RowRef r = (RowRef)record.Tag;
            DataRow row = r.Row;
            DataTable dt = row.Table;
            int[] map = ColumnMap(dt);
            object[] old = ReadValues(row, map);
            for (int i = 0; i < map.Length; i++)
            {
                if (map[i] < 0 || Equals(old[i], record.Values[i]))
                    continue;
                DataColumn col = dt.Columns[map[i]];
                if (!col.ReadOnly && !col.AutoIncrement)
                    row[col] = record.Values[i] ?? DBNull.Value;
            }
            Shape shape = record.Shape;
            if (shape != null)
            {
                switch (m_layer.m_shapeFieldType)
                {
                    case EShapeFieldType.XY:
                        Point p = shape.m_parts[0][0];
                        row[m_layer.m_xField] = p.X;
                        row[m_layer.m_yField] = p.Y;
                        break;
                    case EShapeFieldType.Shape:
                        row[r.SpatialIndex] = ShapeCodec.Write(shape);
                        break;
                    default:
                        row[r.SpatialIndex] = Wkb.Write(shape);
                        break;
                }
            }
            DataTableLayer tableLayer = m_layer as DataTableLayer;
            bool isNew = row.RowState == DataRowState.Added && tableLayer != null &&
                dt != tableLayer.m_dataTable;
            m_layer.Update(dt);
            if (isNew)
            {
                DataRowCollection rows = tableLayer.m_dataTable.Rows;
                r.Row = row = rows[rows.Count - 1];
                map = ColumnMap(row.Table);
            }
            record.Values = ReadValues(row, map);
        }

        internal override void Delete(FeatureRecord record)
        {
            DataRow row = ((RowRef)record.Tag).Row;
            m_layer.Delete(row.Table, row.Table.Rows.IndexOf(row));
        }

        /// <summary>
        /// The ordinal in dt of each field (-1 when dt lacks it).
        /// </summary>
        private int[] ColumnMap(DataTable dt)
        {
            int[] map = new int[m_names.Length];
            for (int i = 0; i < map.Length; i++)
                map[i] = dt.Columns.IndexOf(m_names[i]);
            return map;
        }

        private object[] ReadValues(DataRow row, int[] map)
        {
            object[] values = new object[map.Length];
            for (int i = 0; i < map.Length; i++)
            {
                object v = map[i] < 0 ? DBNull.Value : row[map[i]];
                if (v is DBNull)
                    continue;
                switch (m_types[i])
                {
                    case FieldType.Integer: values[i] = Convert.ToInt32(v); break;
                    case FieldType.Double: values[i] = Convert.ToDouble(v); break;
                    case FieldType.Boolean: values[i] = Convert.ToBoolean(v); break;
                    case FieldType.Date: values[i] = Convert.ToDateTime(v); break;
                    default: values[i] = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture); break;
                }
            }
            return values;
        }

        private static FieldType ToFieldType(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
                    return FieldType.Integer;
                case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
                    return FieldType.Double;
                case TypeCode.Boolean:
                    return FieldType.Boolean;
                case TypeCode.DateTime:
                    return FieldType.Date;
                default:
                    return FieldType.Char;
            }
        }
    }
}
