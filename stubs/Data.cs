// Stand-in for the host platform's data layer: the context, SQL objects and DBUtils, run on
// PostgreSQL through Npgsql. The given SQL is written for SQL Server; Dialect adapts it at run time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Npgsql;
using NpgsqlTypes;

namespace Kingdee.BOS
{
    public enum DatabaseType { MS_SQL_Server, Oracle }

    public enum KDDbType { Int32, Int64, String, AnsiString, DateTime, udt_inttable }

    public class UserLocale
    {
        /// <summary>
        /// Fixed here for every user, where the host gives the locale of the user who is logged in.
        /// </summary>
        public int LCID { get; } = 2052;
    }

    /// <summary>The user's session: the database it works on, who the user is, the open transaction.</summary>
    public class Context
    {
        /// <summary>The environment variable that holds the connection string.</summary>
        public const string ConnectionVariable = "CRM_DB";

        public string ConnectionString { get; } = Environment.GetEnvironmentVariable(ConnectionVariable);

        /// <summary>
        /// Always SQL Server here, though the statements run on PostgreSQL; the host reports the
        /// type of the account's own database, so code that branches on this value always takes its
        /// SQL Server path in this stub.
        /// </summary>
        public DatabaseType DatabaseType { get; } = DatabaseType.MS_SQL_Server;

        /// <summary>
        /// A fixed default user unless a caller sets it; the host's context carries the id of the
        /// user who is logged in.
        /// </summary>
        public long UserId { get; set; } = 100;

        public UserLocale UserLocale { get; } = new UserLocale();

        internal NpgsqlConnection Connection;
        internal NpgsqlTransaction Transaction;
    }

    public class SqlParam
    {
        public SqlParam(string name, KDDbType dbType, object value)
        {
            Name = name;
            DbType = dbType;
            Value = value;
        }

        public string Name { get; }
        public KDDbType DbType { get; }
        public object Value { get; }
    }

    public class SqlObject
    {
        public SqlObject(string sql, List<SqlParam> param)
        {
            Sql = sql;
            Param = param ?? new List<SqlParam>();
        }

        public string Sql { get; }
        public List<SqlParam> Param { get; }
    }

    /// <summary>A table of rows, each row one statement; the where expressions name its columns.</summary>
    public class BatchSqlParam
    {
        private readonly List<(string Column, KDDbType DbType, string DbColumn, string Alias)> _where = new List<(string, KDDbType, string, string)>();

        public BatchSqlParam(string tableName, DataTable data)
        {
            TableName = tableName;
            Data = data;
        }

        public string TableName { get; }
        public DataTable Data { get; }
        public string TableAliases { get; set; }

        public void AddWhereExpression(string column, KDDbType dbType, string dbColumn, string alias)
        {
            _where.Add((column, dbType, dbColumn, alias));
        }

        internal IEnumerable<SqlObject> DeleteCommands()
        {
            string where = string.Join(" AND ", _where.Select((w, i) => $"{w.Alias}.{w.DbColumn}=@P{i}"));
            string sql = $"DELETE FROM {TableName} {TableAliases} WHERE {where}";
            foreach (DataRow row in Data.Rows)
            {
                yield return new SqlObject(sql, _where.Select((w, i) => new SqlParam("@P" + i, w.DbType, row[w.Column])).ToList());
            }
        }
    }

    public static class StringHelper
    {
        public static string ListToStringForSqlIN(List<int> ids)
        {
            return string.Join(",", ids);
        }
    }
}

namespace Kingdee.BOS.App.Data
{
    public static class DBUtils
    {
        /// <summary>
        /// Runs work on the context's open transaction; without one, opens a connection and a
        /// transaction of its own, kept on the context while work runs, so that calls inside join it.
        /// </summary>
        internal static T InTransaction<T>(Context ctx, Func<T> work)
        {
            if (ctx.Connection != null)
            {
                return work();
            }
            using (var conn = new NpgsqlConnection(ctx.ConnectionString))
            {
                conn.Open();
                using (var tx = conn.BeginTransaction())
                {
                    ctx.Connection = conn;
                    ctx.Transaction = tx;
                    try
                    {
                        T result = work();
                        tx.Commit();
                        return result;
                    }
                    finally
                    {
                        ctx.Connection = null;
                        ctx.Transaction = null;
                    }
                }
            }
        }

        internal static void InTransaction(Context ctx, Action work)
        {
            InTransaction(ctx, () => { work(); return 0; });
        }

        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql)
        {
            DataTable table = Query(ctx, sql, new List<SqlParam>());
            var type = new DynamicObjectType("Row");
            foreach (DataColumn column in table.Columns)
            {
                type.Properties[column.ColumnName] = null;
            }
            var rows = new DynamicObjectCollection(type);
            foreach (DataRow row in table.Rows)
            {
                var obj = new DynamicObject(type);
                foreach (DataColumn column in table.Columns)
                {
                    obj[column.ColumnName] = row[column];
                }
                rows.Add(obj);
            }
            return rows;
        }

        public static void ExecuteBatch(Context ctx, List<SqlObject> commands)
        {
            ExecuteBatchWithTime(ctx, commands, 0);
        }

        public static void ExecuteBatch(Context ctx, List<string> sqls, int batchSize)
        {
            // The statements run one by one in the same transaction, so the batch size changes nothing.
            ExecuteBatch(ctx, sqls.Select(s => new SqlObject(s, null)).ToList());
        }

        public static void ExecuteBatchWithTime(Context ctx, List<SqlObject> commands, int timeout)
        {
            InTransaction(ctx, () =>
            {
                foreach (SqlObject command in commands)
                {
                    using (var cmd = Command(ctx, command.Sql, command.Param, timeout))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            });
        }

        public static int Execute(Context ctx, string sql)
        {
            return InTransaction(ctx, () =>
            {
                using (var cmd = Command(ctx, sql, null, 0))
                {
                    return cmd.ExecuteNonQuery();
                }
            });
        }

        public static IDataReader ExecuteReader(Context ctx, string sql, SqlParam param)
        {
            return ExecuteReader(ctx, sql, new List<SqlParam> { param });
        }

        /// <summary>The rows are read in full, so the connection is free again when the reader is returned.</summary>
        public static IDataReader ExecuteReader(Context ctx, string sql, List<SqlParam> param)
        {
            return Query(ctx, sql, param).CreateDataReader();
        }

        public static void BatchDelete(Context ctx, BatchSqlParam param)
        {
            ExecuteBatch(ctx, param.DeleteCommands().ToList());
        }

        private static DataTable Query(Context ctx, string sql, List<SqlParam> param)
        {
            return InTransaction(ctx, () => Read(Command(ctx, sql, param, 0)));
        }

        /// <summary>The stand-in's own SQL, with positional parameters ($1, $2...) typed by their values.</summary>
        internal static DataTable Select(Context ctx, string sql, params object[] values)
        {
            return InTransaction(ctx, () =>
            {
                var cmd = new NpgsqlCommand(sql, ctx.Connection, ctx.Transaction);
                foreach (object value in values)
                {
                    cmd.Parameters.Add(new NpgsqlParameter { Value = value is DateTime time ? DateTime.SpecifyKind(time, DateTimeKind.Unspecified) : value ?? DBNull.Value });
                }
                return Read(cmd);
            });
        }

        private static DataTable Read(NpgsqlCommand cmd)
        {
            using (cmd)
            using (var reader = cmd.ExecuteReader())
            {
                var table = new DataTable();
                table.Load(reader);
                return table;
            }
        }

        private static NpgsqlCommand Command(Context ctx, string sql, List<SqlParam> param, int timeout)
        {
            sql = Dialect.Adapt(sql);
            var cmd = new NpgsqlCommand(sql, ctx.Connection, ctx.Transaction);
            if (timeout > 0)
            {
                cmd.CommandTimeout = timeout;
            }
            foreach (SqlParam p in param ?? new List<SqlParam>())
            {
                // A parameter that the text no longer names is left out.
                if (Regex.IsMatch(sql, Regex.Escape(p.Name) + @"\b"))
                {
                    cmd.Parameters.Add(ToNpgsql(p));
                }
            }
            return cmd;
        }

        private static NpgsqlParameter ToNpgsql(SqlParam p)
        {
            var np = new NpgsqlParameter { ParameterName = p.Name };
            if (p.Value == null || p.Value == DBNull.Value)
            {
                np.Value = DBNull.Value;
                np.NpgsqlDbType = NpgsqlDbType.Unknown;
                return np;
            }
            switch (p.DbType)
            {
                case KDDbType.Int32:
                    np.NpgsqlDbType = NpgsqlDbType.Integer;
                    np.Value = Convert.ToInt32(p.Value);
                    break;
                case KDDbType.Int64:
                    np.NpgsqlDbType = NpgsqlDbType.Bigint;
                    np.Value = Convert.ToInt64(p.Value);
                    break;
                case KDDbType.DateTime:
                    np.NpgsqlDbType = NpgsqlDbType.Timestamp;
                    np.Value = DateTime.SpecifyKind(Convert.ToDateTime(p.Value), DateTimeKind.Unspecified);
                    break;
                case KDDbType.udt_inttable:
                    np.NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Bigint;
                    np.Value = ((IEnumerable)p.Value).Cast<object>().Select(Convert.ToInt64).ToArray();
                    break;
                default:
                    // Untyped: PostgreSQL converts the text to the type of the column it meets.
                    np.NpgsqlDbType = NpgsqlDbType.Unknown;
                    np.Value = Convert.ToString(p.Value);
                    break;
            }
            return np;
        }
    }

    /// <summary>Turns the SQL Server dialect of the given SQL into PostgreSQL's.</summary>
    internal static class Dialect
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase;

        public static string Adapt(string sql)
        {
            sql = Regex.Replace(sql, @"\bMERGE\s+(?!INTO\b)", "MERGE INTO ", Options);
            Match merge = Regex.Match(sql, @"\bMERGE\s+INTO\s+\w+\s+(\w+)\s+USING\b", Options);
            Match set = Regex.Match(sql, @"\bUPDATE\s+SET\b", Options);
            if (merge.Success && set.Success)
            {
                string alias = merge.Groups[1].Value;
                sql = sql.Substring(0, set.Index)
                    + Regex.Replace(sql.Substring(set.Index), @"\b" + alias + @"\.(\w+)\s*=", "$1=", Options);
            }
            sql = Regex.Replace(sql, @"\bTABLE\s*\(\s*fn_StrSplit\s*\(\s*(@\w+)\s*,\s*','\s*,\s*1\s*\)\s*\)", "unnest($1) AS IDS(FID)", Options);
            sql = Regex.Replace(sql, @"\bTO_DATE\s*\(", "to_timestamp(", Options);
            return sql;
        }
    }

    public static class DBReaderUtils
    {
        public static T GetValue<T>(IDataReader reader, string name)
        {
            object value = reader[name];
            return value == null || value == DBNull.Value ? default(T) : (T)Convert.ChangeType(value, typeof(T));
        }
    }
}
