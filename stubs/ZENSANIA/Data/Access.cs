// Stand-in for the ZENSANIA data access layer: one SQLite connection (Mono.Data.Sqlite) shared by
// everything opened while another DbEntities or TransactionExecute is open, with its transaction.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using ZENSANIA.Data.ORM;

namespace ZENSANIA.Data.Access
{
    /// <summary>
    /// An open connection to the database.
    /// </summary>
    public interface IDataAccessor
    {
    }

    /// <summary>
    /// Work done inside a transaction.
    /// </summary>
    public delegate void TransactionHandler(IDataAccessor accessor, object[] parameters);

    /// <summary>
    /// The connection shared on this thread while any user keeps it open.
    /// </summary>
    public class DataAccessor : IDataAccessor
    {
        [ThreadStatic]
        private static DataAccessor current;

        private readonly SqliteConnection connection;
        private SqliteTransaction transaction;
        private int users;

        private DataAccessor()
        {
            string path = Settings.ResolvePath((string)Settings.Root.Attribute("database"));
            bool created = !File.Exists(path);
            connection = new SqliteConnection("Data Source=" + path);
            connection.Open();
            if (created)
                Execute(File.ReadAllText(Settings.ResolvePath((string)Settings.Root.Attribute("schema"))));
        }

        /// <summary>
        /// Runs the handler in a transaction that commits when it returns.
        /// </summary>
        public static void TransactionExecute(TransactionHandler handler, params object[] parameters)
        {
            DataAccessor accessor = Open();
            try
            {
                using (DbTransaction transaction = accessor.BeginTransaction())
                {
                    handler(accessor, parameters);
                    transaction.Commit();
                }
            }
            finally
            {
                accessor.Close();
            }
        }

        /// <summary>
        /// Runs the work on the shared connection, opened for it when none is open.
        /// </summary>
        internal static TResult Use<TResult>(Func<DataAccessor, TResult> work)
        {
            DataAccessor accessor = Open();
            try
            {
                return work(accessor);
            }
            finally
            {
                accessor.Close();
            }
        }

        internal static DataAccessor Open()
        {
            if (current == null)
                current = new DataAccessor();
            current.users++;
            return current;
        }

        internal void Close()
        {
            if (--users > 0)
                return;
            if (transaction != null)
                EndTransaction(false);
            connection.Dispose();
            current = null;
        }

        internal DbTransaction BeginTransaction()
        {
            if (transaction != null)
                return new DbTransaction(null);
            transaction = connection.BeginTransaction();
            return new DbTransaction(this);
        }

        internal void EndTransaction(bool commit)
        {
            if (commit)
                transaction.Commit();
            else
                transaction.Rollback();
            transaction.Dispose();
            transaction = null;
        }

        internal int Execute(string sql, params object[] values)
        {
            using (SqliteCommand command = Command(sql, values))
                return command.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads the rows of the entity's table that match the condition, with their row ids.
        /// </summary>
        internal List<KeyValuePair<long, object>> Select(Type type, string condition, params object[] values)
        {
            EntityTable table = EntityTable.Of(type);
            List<KeyValuePair<long, object>> rows = new List<KeyValuePair<long, object>>();
            string sql = string.Format("SELECT rowid, {0} FROM {1} {2}",
                string.Join(", ", table.Columns.Select(c => c.Name)), table.Name, condition);
            using (SqliteCommand command = Command(sql, values))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    object entity = Activator.CreateInstance(type);
                    for (int i = 0; i < table.Columns.Count; i++)
                        table.Columns[i].SetValue(entity, reader.GetValue(i + 1));
                    rows.Add(new KeyValuePair<long, object>(reader.GetInt64(0), entity));
                }
            }
            return rows;
        }

        private SqliteCommand Command(string sql, object[] values)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = transaction;
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i] is Enum ? Convert.ToInt32(values[i]) : values[i] ?? DBNull.Value);
            return command;
        }
    }

    /// <summary>
    /// A transaction: Commit keeps its work, Dispose without Commit rolls it back.
    /// A transaction begun inside another one leaves both to the outer one.
    /// </summary>
    public class DbTransaction : IDisposable
    {
        private DataAccessor owner;

        internal DbTransaction(DataAccessor owner)
        {
            this.owner = owner;
        }

        public void Commit()
        {
            if (owner != null)
                owner.EndTransaction(true);
            owner = null;
        }

        public void Dispose()
        {
            if (owner != null)
                owner.EndTransaction(false);
            owner = null;
        }
    }
}
