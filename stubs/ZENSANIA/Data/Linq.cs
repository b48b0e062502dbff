// Stand-in for the ZENSANIA LINQ layer: a table is an IQueryable over its current rows, so queries
// (nested ones inside predicates too) run over real data; Delete and Update change the matching rows.
// As in SQL, a string method called on NULL is not true there (one giving a string gives NULL).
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
    public class DataEntityQuery<T> : RowQuery<T> where T : DataEntity, new()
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
    /// A query over rows, read as SQL reads it; the queries built on it are too.
    /// </summary>
    public class RowQuery<T> : EnumerableQuery<T>, IQueryProvider
    {
        public RowQuery(IEnumerable<T> rows) : base(rows)
        {
        }

        public RowQuery(Expression expression) : base(NullColumns.Rewrite(expression))
        {
        }

        private static readonly IQueryProvider Plain = new EnumerableQuery<T>(Enumerable.Empty<T>());

        IQueryable<TElement> IQueryProvider.CreateQuery<TElement>(Expression expression)
        {
            return new RowQuery<TElement>(expression);
        }

        IQueryable IQueryProvider.CreateQuery(Expression expression)
        {
            return Plain.CreateQuery(NullColumns.Rewrite(expression));
        }

        TResult IQueryProvider.Execute<TResult>(Expression expression)
        {
            return Plain.Execute<TResult>(NullColumns.Rewrite(expression));
        }

        object IQueryProvider.Execute(Expression expression)
        {
            return Plain.Execute(NullColumns.Rewrite(expression));
        }
    }

    /// <summary>
    /// Guards each string method called in a query: on NULL it gives false, or NULL where it gives a string.
    /// </summary>
    internal class NullColumns : ExpressionVisitor
    {
        private static readonly ConstantExpression Null = Expression.Constant(null, typeof(string));

        public static Expression Rewrite(Expression expression)
        {
            return new NullColumns().Visit(expression);
        }

        /// <summary>
        /// Leaves a guard as it is: the query it comes from was rewritten when it was built.
        /// </summary>
        protected override Expression VisitConditional(ConditionalExpression node)
        {
            return node.Test is BinaryExpression && ((BinaryExpression)node.Test).Right == Null ? node : base.VisitConditional(node);
        }

        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            node = (MethodCallExpression)base.VisitMethodCall(node);
            if (node.Object == null || node.Object.Type != typeof(string) || (node.Type != typeof(bool) && node.Type != typeof(string)))
                return node;
            return Expression.Condition(Expression.Equal(node.Object, Null), Expression.Default(node.Type), node);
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
            Func<T, bool> match = ((Expression<Func<T, bool>>)NullColumns.Rewrite(predicate)).Compile();
            DataAccessor.Use(a => DataEntityQuery<T>.Rows(a).Where(r => match(r.Value))
                .Sum(row => a.Execute("DELETE FROM " + typeof(T).Name + " WHERE rowid = @p0", row.Key)));
        }

        /// <summary>
        /// Sets, in the rows that match the predicate, the members the setter's new T { ... } assigns.
        /// </summary>
        public static void Update<T>(this DataEntityQuery<T> table, Expression<Func<T, bool>> predicate, Expression<Func<T, T>> setter) where T : DataEntity, new()
        {
            Func<T, bool> match = ((Expression<Func<T, bool>>)NullColumns.Rewrite(predicate)).Compile();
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
