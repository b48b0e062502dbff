/*
 * Turns data entities into DataTable objects: a schema is built from the entity's column list, and
 * each entity then fills one row. The public methods ToDataTable and EntityToDataTable both call
 * CreateDataTableSchema first and Convert once per row, and they rely on both iterating GetColumns
 * in the same order. Column types come from each column's reflected property type, or from its
 * DbType when the column has no property.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using ZENSANIA.Data.ORM;

namespace DataTableConversion
{
	/// <summary>
	/// 提供数据实体扩展
	/// </summary>
	internal static class DataTableExtensions
	{
		#region IDataEntity To DataTable
        /// <summary>
        /// 将数据实体集合转换成数据表
        /// </summary>
        /// <param name="dataList"></param>
        /// <returns></returns>
        public static DataTable ToDataTable(this List<IDataEntity> dataList)
        {
            // An empty list yields null rather than an empty table, so callers must check for null
            // before using the result.
            if (dataList.Count == 0)
            {
                return null;
            }
            // The schema comes from a fresh instance of the first element's runtime type, so that
            // type needs a parameterless constructor. Every later element fills its row by column
            // position, so all elements are expected to share that column layout.
            IDataEntity t = Activator.CreateInstance(dataList[0].GetType()) as IDataEntity;
            DataTable dt = t.CreateDataTableSchema();
            foreach (IDataEntity ent in dataList)
            {
                // Convert only creates the row, and adding it here is a separate step.
                DataRow row = ent.Convert(dt);
                dt.Rows.Add(row);
            }
            return dt;
        }

        /// <summary>
        /// 将当前的数据实体转换成数据表
        /// </summary>
        /// <param name="dataEntity"></param>
        /// <returns></returns>
        public static DataTable EntityToDataTable(this IDataEntity dataEntity)
        {
            // Returns a table with exactly one row, built the same way as each row in ToDataTable.
            DataTable dt = dataEntity.CreateDataTableSchema();
            DataRow dr = dataEntity.Convert(dt);
            dt.Rows.Add(dr);
            return dt;
        }

        /// <summary>
        /// Fills a new row by position: entry i of GetColumns goes into table column i, the same
        /// order CreateDataTableSchema used when adding columns. Columns without a Property are
        /// skipped and keep the row's default value. A null property value is stored as
        /// DBNull.Value.
        /// </summary>
        private static DataRow Convert(this IDataEntity dataEntity, DataTable dt)
        {
            DataRow dr = dt.NewRow();
            for (int i = 0; i < dataEntity.GetColumns().Count; i++)
            {
                Column col = dataEntity.GetColumns()[i];
                if (col.Property != null)
                    dr[i] = col.Property.GetValue(dataEntity, null) ?? DBNull.Value;
            }
            return dr;
        }

        /// <summary>
        /// Adds one DataColumn per entry of GetColumns, in list order and named by col.Name. Two
        /// entries with the same name would make Columns.Add throw a DuplicateNameException.
        /// </summary>
        private static DataTable CreateDataTableSchema(this IDataEntity t)
        {
            DataTable dt = new DataTable();
            Type type;
            foreach (Column col in t.GetColumns())
            {
                if (col.Property != null)
                {
                    // DataColumn does not accept Nullable<T>, so an int? property becomes an int
                    // column. Null values still arrive as DBNull through Convert.
                    type = Nullable.GetUnderlyingType(col.Property.PropertyType) ?? col.Property.PropertyType;
                }
                else
                {
                    // A column without a property gets its type from its DbType. For example,
                    // Date, DateTime and Time all map to DateTime, and Currency maps to decimal.
                    switch (col.DataType)
                    {
                        case DbType.AnsiString:
                        case DbType.String:
                        case DbType.StringFixedLength:
                        case DbType.AnsiStringFixedLength:
                        case DbType.Xml:
                            type = typeof(string);
                            break;
                        case DbType.Binary:
                            type = typeof(byte[]);
                            break;
                        case DbType.Byte:
                            type = typeof(byte);
                            break;
                        case DbType.Boolean:
                            type = typeof(bool);
                            break;
                        case DbType.Currency:
                        case DbType.Decimal:
                            type = typeof(decimal);
                            break;
                        case DbType.Date:
                        case DbType.DateTime:
                        case DbType.Time:
                            type = typeof(DateTime);
                            break;
                        case DbType.Double:
                            type = typeof(double);
                            break;
                        case DbType.Guid:
                            type = typeof(Guid);
                            break;
                        case DbType.Int16:
                            type = typeof(short);
                            break;
                        case DbType.Int32:
                            type = typeof(int);
                            break;
                        case DbType.Int64:
                            type = typeof(long);
                            break;
                        // Object, VarNumeric and SByte, along with any DbType not listed here,
                        // produce an object column.
                        case DbType.Object:
                        case DbType.VarNumeric:
                        case DbType.SByte:
                            type = typeof(object);
                            break;
                        case DbType.Single:
                            type = typeof(float);
                            break;
                        case DbType.UInt16:
                            type = typeof(ushort);
                            break;
                        case DbType.UInt32:
                            type = typeof(uint);
                            break;
                        case DbType.UInt64:
                            type = typeof(ulong);
                            break;
                        default:
                            type = typeof(object);
                            break;
                    }
                }
                dt.Columns.Add(new DataColumn(col.Name, type));
            }
            return dt;
        }
		#endregion
	}
}
