using System;
using System.Data;
using System.Data.OleDb;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.Odbc;
using System.Runtime.InteropServices;

namespace AspMap.Data
{
    /// <summary>
    /// Represents a spatial database layer that stores the spatial data in a DataTable.
    /// </summary>
    public class DataTableLayer : SpatialDatabaseLayer
    {
        internal DataTable m_dataTable;
        internal SpatialDataFormat m_spatialDataFormat;

        /// <summary>
        /// A layer of the rows of dataTable whose column spatialDataField holds WKB or shape
        /// bytes. That column is moved to ordinal 0 (where Select reports it); the shape type is
        /// taken from the first non-null geometry.
        /// </summary>
        internal DataTableLayer(DataTable dataTable, string spatialDataField, SpatialDataFormat format)
        {
            m_dataTable = dataTable;
            m_spatialDataFormat = format;
            m_spatialDataField = spatialDataField;
            dataTable.Columns[CheckSpatialDataField(dataTable, spatialDataField)].SetOrdinal(0);
            DataTable header = dataTable.Clone();
            header.Columns.RemoveAt(0);
            SetHeaderColumns(header, -1, -1, -1, GetDataType());
            foreach (DataRow row in dataTable.Rows)
            {
                Shape shape = LayerSources.ReadShape(this, row, 0);
                if (shape != null)
                {
                    m_shapeType = shape.ShapeType;
                    break;
                }
            }
            m_isInited = true;
        }

        /// <summary>
        /// A layer of the points in the X and Y columns of a PointDataTableLayer's table.
        /// </summary>
        internal DataTableLayer(PointDataTableLayer points)
        {
            m_dataTable = points.m_dataTable;
            m_xField = points.m_xField;
            m_yField = points.m_yField;
            int xf = m_dataTable.Columns.IndexOf(m_xField), yf = m_dataTable.Columns.IndexOf(m_yField);
            if (xf < 0) { throw new Exception("X field not found."); }
            if (yf < 0) { throw new Exception("Y field not found."); }
            SetHeaderColumns(m_dataTable, xf, yf, -1, EShapeFieldType.XY);
            m_isInited = true;
        }

        internal override void Init()
        {
        }

        internal override unsafe DataTable Select(SExtent* ext, string whereExpr, int* spatialFieldIndex)
        {
            *spatialFieldIndex = 0;

            // The held table itself is returned, not a copy, so caller edits change the layer's
            // data directly. The extent is ignored and every row is returned.
            DataTable result = m_dataTable;

            if (!String.IsNullOrEmpty(whereExpr))
            {
                throw new Exception("Searh by expression is not supported by DataTableLayer.");
            }

            return result;
        }

        internal override void Delete(DataTable dt, int record)
        {
            dt.Rows[record].Delete();
            Update(dt);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        internal override bool Update(DataTable dt)
        {            
            // We have to remove the row physically since there is
            // no way to bypass validation system that prevents 
            // the row to be imported again with original rid
            for (int i = m_dataTable.Rows.Count - 1; i >= 0; --i)
            {
                DataRow row = m_dataTable.Rows[i];
                if (row.RowState == DataRowState.Deleted)
                {
                    m_dataTable.Rows.RemoveAt(i);
                }
            }

            // Only a table produced by NewRecord (named "newrecord", holding one row) is imported;
            // any other table only triggers the removal of deleted rows.
            if (string.Compare(dt.TableName, "newrecord") == 0 && dt.Rows.Count == 1)
            {
                m_dataTable.ImportRow(dt.Rows[0]);
            }

            return true;
        }

        internal override unsafe DataTable NewRecord(int* spatialFieldIndex)
        {
            *spatialFieldIndex = 0;
            // Clone copies the schema without rows. Nulls are allowed so that an empty new row
            // passes validation before its fields are filled.
            DataTable result = m_dataTable.Clone();

            for (int i = 0; i < result.Columns.Count; ++i)
            {
                result.Columns[i].AllowDBNull = true;
            }

            DataRow row = result.NewRow();
            result.Rows.Add(row);
            result.TableName = "newrecord";

            return result;
        }

        internal virtual EShapeFieldType GetDataType()
        {
            // WKB data maps to the Binary field type; any other format is treated as shape bytes.
            return m_spatialDataFormat == SpatialDataFormat.WKB ?
                EShapeFieldType.Binary : EShapeFieldType.Shape;
        }
    }

    /// <summary>
    /// Represents a spatial database layer that stores the point geometries
    /// as X, Y fields and does not need connecting to specific spatial database.
    /// </summary>
    public class PointDataTableLayer
    {
        internal DataTable m_dataTable;
        internal string m_xField;
        internal string m_yField;

        /// <summary>
        /// Initializes a new instance of the PointDataTableLayer class.
        /// </summary>
        /// <param name="dataTable">*The DataTable that contains the spatial information.</param>
        /// <param name="xField">*The name of the database field that contains X coordinate.</param>
        /// <param name="yField">*The name of the database field that contains Y coordinate.</param>
       public PointDataTableLayer(DataTable dataTable, string xField, string yField)
        {
            m_dataTable = dataTable;
            m_xField = xField;
            m_yField = yField;
        }
    }
}
