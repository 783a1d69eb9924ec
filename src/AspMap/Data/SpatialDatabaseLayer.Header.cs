using System.Data;
using System.Data.Common;

namespace AspMap.Data
{
    abstract public partial class SpatialDatabaseLayer
    {
        internal DataTable m_header;
        internal int m_headerX = -1, m_headerY = -1, m_headerShape = -1;
        internal EShapeFieldType m_shapeFieldType;

        /// <summary>
        /// Keeps the attribute columns of the layer's result (schema only), the ordinals of the
        /// X, Y and shape columns among them (-1 = none) and how the geometry is decoded.
        /// </summary>
        internal void SetHeaderColumns(DataTable dt, int xField, int yField, int shapeField,
            EShapeFieldType type)
        {
            m_header = dt.Clone();
            m_headerX = xField;
            m_headerY = yField;
            m_headerShape = shapeField;
            m_shapeFieldType = type;
        }

        /// <summary>
        /// The extent polygon (WKT) of the filter GetFilterCode built last on this thread; the
        /// next query binds it as parameter "extent0".
        /// </summary>
        [System.ThreadStatic]
        private static string t_filterWkt;

        /// <summary>
        /// The spatial filter for an extent: ext holds four doubles, left, bottom, right, top.
        /// The rectangle goes as a WKT parameter in the SRID of the row's own geometry (MySQL/
        /// MariaDB and PostGIS).
        /// </summary>
        unsafe internal string GetFilterCode(SExtent* ext)
        {
            double* e = (double*)ext;
            string l = ConvertToString(e[0]), b = ConvertToString(e[1]);
            string r = ConvertToString(e[2]), t = ConvertToString(e[3]);
            t_filterWkt = string.Format("POLYGON(({0} {1},{2} {1},{2} {3},{0} {3},{0} {1}))", l, b, r, t);
            return string.Format("ST_Intersects({0},ST_GeomFromText({1},ST_SRID({0})))",
                m_spatialDataField, GetParam("extent", 0));
        }

        /// <summary>
        /// Binds the pending filter polygon to a command whose text uses it.
        /// </summary>
        internal void AddFilterParameter(DbCommand cmd)
        {
            string name = GetParam("extent", 0);
            if (t_filterWkt != null && cmd.CommandText.Contains(name))
            {
                DbParameter param = cmd.CreateParameter();
                param.ParameterName = name;
                param.DbType = DbType.String;
                param.Value = t_filterWkt;
                cmd.Parameters.Add(param);
            }
            t_filterWkt = null;
        }

        /// <summary>
        /// The function (ST_GeomFromWKB unless named) of parameter p0 with the SRID of the layer's
        /// coordinate system (0 when it has none).
        /// </summary>
        internal string GeomFromWkbCode(string function = "ST_GeomFromWKB")
        {
            int srid = m_cs == null ? 0 : (int)m_cs.Code;
            return string.Format("{0}({1}p0,{2})", function, GetParamPrefix(), srid);
        }

        /// <summary>
        /// A table of the layer's select columns holding one new, empty row (nulls allowed until
        /// the fields are set); Update inserts it.
        /// </summary>
        unsafe internal virtual DataTable NewRecord(int* spatialFieldIndex)
        {
            DataTable dt = Select(null, "1=0", spatialFieldIndex);
            foreach (DataColumn col in dt.Columns)
                col.AllowDBNull = true;
            dt.Rows.Add(dt.NewRow());
            return dt;
        }

        /// <summary>
        /// The columns live in managed fields; there is nothing native to free.
        /// </summary>
        unsafe internal void ReleaseNative()
        {
            m_pColumns = null;
        }
    }
}
