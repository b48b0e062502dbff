// Stand-in for the ZENSANIA LINQ layer: a table is an IQueryable over its current rows, so queries
// (nested ones inside predicates too) run over real data; Delete and Update change the matching rows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ZENSANIA.Data.Access;
using ZENSANIA.Data.ORM;

namespace ZENSANIA.Data
{
    /// <summary>
    /// Base of the data contexts: keeps the shared connection open until disposed.
    /// </summary>
    public abstract class DataContext : IDisposable
    {
        private DataAccessor accessor = DataAccessor.Open();

        /// <summary>
        /// Begins a transaction on the shared connection.
        /// </summary>
        public DbTransaction CreateTransaction()
        {
            return accessor.BeginTransaction();
        }

        public void Dispose()
        {
            if (accessor != null)
                accessor.Close();
            accessor = null;
        }
    }
}

namespace ZENSANIA.Data.Linq
{
    /// <summary>
    /// The rows of an entity's table, read when the query runs.
    /// </summary>
    public class DataEntityQuery<T> : EnumerableQuery<T> where T : DataEntity, new()
    {
        public DataEntityQuery() : base(ReadRows())
        {
        }

        private static IEnumerable<T> ReadRows()
        {
            foreach (KeyValuePair<long, T> row in DataAccessor.Use(Rows))
                yield return row.Value;
        }

        /// <summary>
        /// The table's rows with their row ids.
        /// </summary>
        internal static List<KeyValuePair<long, T>> Rows(DataAccessor accessor)
        {
            return accessor.Select(typeof(T), string.Empty).Select(r => new KeyValuePair<long, T>(r.Key, (T)r.Value)).ToList();
        }
    }

    /// <summary>
    /// Writes through a table.
    /// </summary>
    public static class LinqExtensions
    {
        public static void Insert<T>(this DataEntityQuery<T> table, T entity) where T : DataEntity, new()
        {
            entity.Insert();
        }

        public static void Delete<T>(this DataEntityQuery<T> table, T entity) where T : DataEntity, new()
        {
            entity.Delete();
        }

        /// <summary>
        /// Deletes the rows that match the predicate.
        /// </summary>
        public static void Delete<T>(this DataEntityQuery<T> table, Expression<Func<T, bool>> predicate) where T : DataEntity, new()
        {
            Func<T, bool> match = predicate.Compile();
            DataAccessor.Use(a => DataEntityQuery<T>.Rows(a).Where(r => match(r.Value))
                .Sum(row => a.Execute("DELETE FROM " + typeof(T).Name + " WHERE rowid = @p0", row.Key)));
        }

        /// <summary>
        /// Sets, in the rows that match the predicate, the members the setter's new T { ... } assigns.
        /// </summary>
        public static void Update<T>(this DataEntityQuery<T> table, Expression<Func<T, bool>> predicate, Expression<Func<T, T>> setter) where T : DataEntity, new()
        {
            Func<T, bool> match = predicate.Compile();
            Func<T, T> set = setter.Compile();
            List<Column> columns = EntityTable.Of(typeof(T)).Columns
                .Where(c => ((MemberInitExpression)setter.Body).Bindings.Any(b => b.Member.Name == c.Name)).ToList();
            DataAccessor.Use(a => DataEntityQuery<T>.Rows(a).Where(r => match(r.Value)).Sum(row =>
            {
                T changed = set(row.Value);
                List<object> values = new List<object> { row.Key };
                string assignments = string.Join(", ", columns.Select(c => EntityTable.Parameter(c.Name + " = ", c.GetValue(changed), values)));
                return a.Execute("UPDATE " + typeof(T).Name + " SET " + assignments + " WHERE rowid = @p0", values.ToArray());
            }));
        }

        public static void Update<T>(this DataEntityQuery<T> table, Expression<Func<T, T>> setter, Expression<Func<T, bool>> predicate) where T : DataEntity, new()
        {
            Update(table, predicate, setter);
        }
    }

    /// <summary>
    /// Builds predicates.
    /// </summary>
    public static class PredicateExtensions
    {
        /// <summary>
        /// A predicate that every row matches.
        /// </summary>
        public static Expression<Func<T, bool>> Create<T>()
        {
            return item => true;
        }

        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> first, Expression<Func<T, bool>> second)
        {
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(first.Body, Expression.Invoke(second, first.Parameters)), first.Parameters);
        }
    }
}

namespace ZENSANIA.Data.Caching
{
    /// <summary>
    /// Cached tables.
    /// </summary>
    public static class Cache
    {
        public static List<T> Get<T>() where T : DataEntity, new()
        {
            return new Linq.DataEntityQuery<T>().ToList();
        }
    }
}
