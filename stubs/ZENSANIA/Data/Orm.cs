// Stand-in for the ZENSANIA ORM: an entity class is a table of the same name, its simple public
// read/write properties are the columns, and [Key] marks the properties that identify a row.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using ZENSANIA.Data.Access;

namespace ZENSANIA.Data.ORM
{
    /// <summary>
    /// Marks a key column of an entity.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class KeyAttribute : Attribute
    {
    }

    /// <summary>
    /// A column of an entity's table.
    /// </summary>
    public class Column
    {
        public string Name { get; internal set; }

        public PropertyInfo Property { get; internal set; }

        public DbType DataType { get; internal set; }

        internal bool IsKey { get; set; }

        internal object GetValue(object entity)
        {
            return Property.GetValue(entity, null);
        }

        internal void SetValue(object entity, object value)
        {
            Type type = Nullable.GetUnderlyingType(Property.PropertyType) ?? Property.PropertyType;
            if (value == null || value is DBNull)
                value = null;
            else if (type.IsEnum)
                value = Enum.ToObject(type, Convert.ToInt64(value));
            else if (type == typeof(Guid))
                value = new Guid(value.ToString());
            else if (type == typeof(DateTime) && value is string)
                value = DateTime.Parse((string)value);
            else if (!type.IsInstanceOfType(value))
                value = Convert.ChangeType(value, type);
            if (value != null || !Property.PropertyType.IsValueType || type != Property.PropertyType)
                Property.SetValue(entity, value, null);
        }

        /// <summary>
        /// Whether the entity holds a value other than the type's default in this column.
        /// </summary>
        internal bool IsSet(object entity)
        {
            object value = GetValue(entity);
            return value != null && !(Property.PropertyType.IsValueType && value.Equals(Activator.CreateInstance(Property.PropertyType)));
        }
    }

    /// <summary>
    /// The table of an entity type.
    /// </summary>
    internal class EntityTable
    {
        private static readonly Dictionary<Type, EntityTable> tables = new Dictionary<Type, EntityTable>();

        public string Name { get; private set; }

        public List<Column> Columns { get; private set; }

        public static EntityTable Of(Type type)
        {
            lock (tables)
            {
                EntityTable table;
                if (!tables.TryGetValue(type, out table))
                {
                    table = new EntityTable { Name = type.Name, Columns = new List<Column>() };
                    foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        Type propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                        if (property.GetSetMethod() == null || property.GetGetMethod() == null || property.GetIndexParameters().Length > 0 || propertyType == typeof(object))
                            continue;
                        DbType dbType;
                        if (propertyType.IsEnum)
                            dbType = DbType.Int32;
                        else if (propertyType == typeof(byte[]))
                            dbType = DbType.Binary;
                        else if (!Enum.TryParse(propertyType.Name, out dbType))
                            continue;
                        table.Columns.Add(new Column { Name = property.Name, Property = property, DataType = dbType, IsKey = property.IsDefined(typeof(KeyAttribute), true) });
                    }
                    tables[type] = table;
                }
                return table;
            }
        }

        /// <summary>
        /// A condition that finds the entity's row: its key, or where the key is unset, the values that are set.
        /// </summary>
        public string Identify(object entity, List<object> values)
        {
            IEnumerable<Column> columns = Columns.Where(c => c.IsKey);
            if (!columns.Any() || columns.Any(c => !c.IsSet(entity)))
                columns = Columns.Where(c => c.IsSet(entity));
            return "WHERE " + string.Join(" AND ", columns.Select(c => Parameter(c.Name + " = ", c.GetValue(entity), values)).DefaultIfEmpty("1 = 1"));
        }

        public static string Parameter(string prefix, object value, List<object> values)
        {
            values.Add(value);
            return prefix + "@p" + (values.Count - 1);
        }
    }

    /// <summary>
    /// A data entity.
    /// </summary>
    public interface IDataEntity
    {
        List<Column> GetColumns();
    }

    /// <summary>
    /// Base class of the entities: reads and writes its own row.
    /// </summary>
    public abstract class DataEntity : IDataEntity
    {
        /// <summary>
        /// Whether the row was found by the last Read, Refresh or ExistsInDb.
        /// </summary>
        public bool Exists { get; protected set; }

        /// <summary>
        /// The connection to use; the current shared one when not set.
        /// </summary>
        public IDataAccessor DataAccessor { get; set; }

        private EntityTable Table
        {
            get { return EntityTable.Of(GetType()); }
        }

        public List<Column> GetColumns()
        {
            return Table.Columns;
        }

        public void Insert()
        {
            List<object> values = new List<object>();
            string parameters = string.Join(", ", Table.Columns.Select(c => EntityTable.Parameter(string.Empty, c.GetValue(this), values)));
            Access.DataAccessor.Use(a => a.Execute(string.Format("INSERT INTO {0} ({1}) VALUES ({2})", Table.Name, string.Join(", ", Table.Columns.Select(c => c.Name)), parameters), values.ToArray()));
            Exists = true;
        }

        public void Update()
        {
            List<object> values = new List<object>();
            string assignments = string.Join(", ", Table.Columns.Select(c => EntityTable.Parameter(c.Name + " = ", c.GetValue(this), values)));
            string condition = Table.Identify(this, values);
            Access.DataAccessor.Use(a => a.Execute(string.Format("UPDATE {0} SET {1} {2}", Table.Name, assignments, condition), values.ToArray()));
        }

        public void Delete()
        {
            List<object> values = new List<object>();
            string condition = Table.Identify(this, values);
            Access.DataAccessor.Use(a => a.Execute(string.Format("DELETE FROM {0} {1}", Table.Name, condition), values.ToArray()));
            Exists = false;
        }

        /// <summary>
        /// Updates the row when it exists, else inserts it.
        /// </summary>
        public void Save()
        {
            if (ExistsInDb())
                Update();
            else
                Insert();
        }

        /// <summary>
        /// Fills the entity from its row.
        /// </summary>
        public void Read()
        {
            object row = Find();
            Exists = row != null;
            if (row != null)
                foreach (Column column in Table.Columns)
                    column.Property.SetValue(this, column.GetValue(row), null);
        }

        public void Refresh()
        {
            Read();
        }

        public bool ExistsInDb()
        {
            Exists = Find() != null;
            return Exists;
        }

        private object Find()
        {
            List<object> values = new List<object>();
            string condition = Table.Identify(this, values);
            return Access.DataAccessor.Use(a => a.Select(GetType(), condition + " LIMIT 1", values.ToArray()).Select(r => r.Value).FirstOrDefault());
        }
    }

    /// <summary>
    /// Reads entities by type name and SQL condition.
    /// </summary>
    public static class OrmAccessor
    {
        public static IList Select2(string typeName, string condition, List<string> orderBy, int skip, int count)
        {
            Type type = Type.GetType(typeName) ?? AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
                .First(t => t.FullName == typeName || t.Name == typeName);
            string sql = string.Format("{0} {1} LIMIT {2} OFFSET {3}",
                string.IsNullOrEmpty(condition) ? string.Empty : "WHERE " + condition,
                orderBy.Count == 0 ? string.Empty : "ORDER BY " + string.Join(", ", orderBy),
                count > 0 ? count : -1, skip);
            IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type));
            foreach (KeyValuePair<long, object> row in DataAccessor.Use(a => a.Select(type, sql)))
                list.Add(row.Value);
            return list;
        }
    }
}
