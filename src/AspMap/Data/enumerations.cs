/*
 * Enumerations choosing SQL Server and PostgreSQL spatial column types and stored spatial formats.
 */
namespace AspMap.Data
{

  public enum SqlServerDataType { Geography = 0, Geometry = 1 };

  public enum SpatialDataFormat { WKB = 0, Shape = 1 };

  public enum PostgreSqlDataType { Geography = 0, Geometry = 1 }

}
