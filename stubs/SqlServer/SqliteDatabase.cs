/*
 * Runs the T-SQL meant for SQL Server against a SQLite file. Batches are split into statements,
 * T-SQL forms are rewritten with regular expressions, variables live in a dictionary, and
 * SqliteException messages are mapped to SQL Server error numbers.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// One database: a SQLite file, and the T-SQL that RealTimeServer sends, run on it.
/// </summary>
public sealed class SqliteDatabase : IDisposable
{
    private static readonly object CreateLock = new object();
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    private static readonly string[] StatementKeywords = { "DECLARE", "SET", "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "ALTER", "EXEC" };
    private readonly SqliteConnection m_Connection;

    public SqliteDatabase(string filePath, string[] scriptFolders)
    {
        lock (CreateLock)
        {
            bool isNew = !File.Exists(filePath);
            m_Connection = new SqliteConnection("Data Source=" + filePath);
            m_Connection.Open();
            m_Connection.CreateFunction<string, string>("REVERSE", s => s == null ? null : new string(s.Reverse().ToArray()));
            // CHARINDEX always ignores case here, while in SQL Server its case sensitivity follows
            // the collation of its arguments.
            m_Connection.CreateFunction<string, string, long?>("CHARINDEX", (find, s) => find == null || s == null ? null : find.Length == 0 ? 0 : s.IndexOf(find, StringComparison.OrdinalIgnoreCase) + 1);
            m_Connection.CreateFunction<string, long?>("LEN", s => s == null ? null : s.TrimEnd(' ').Length);
            m_Connection.CreateFunction<string, long, string>("LEFT_", (s, n) => s == null ? null : s.Substring(0, (int)Math.Clamp(n, 0, s.Length)));
            m_Connection.CreateFunction<string, long, string>("RIGHT_", (s, n) => s == null ? null : s.Substring(s.Length - (int)Math.Clamp(n, 0, s.Length)));
            // LIKE always ignores case in this stub, while in SQL Server it follows the collation.
            m_Connection.CreateFunction<string, string, bool?>("like", (pattern, value) => pattern == null || value == null ? null : Regex.IsMatch(value, LikeToRegex(pattern), Options));
            if (isNew)
            {
                foreach (string folder in scriptFolders)
                {
                    foreach (string script in Directory.GetFiles(folder, "*.sql").OrderBy(f => f, StringComparer.Ordinal))
                        Execute(File.ReadAllText(script), new Dictionary<string, object>());
                }
            }
        }
    }

    /// <summary>
    /// Runs a batch: its statements in order, with the parameters and the variables it declares.
    /// </summary>
    public List<SqlResult> Execute(string batch, Dictionary<string, object> parameters)
    {
        batch = Regex.Replace(batch, @"--[^\n]*", "");
        Match bulk = Regex.Match(batch, @"SET\s+FMTONLY\s+ON\s+select\s+\*\s+from\s+(.+?)\s+SET\s+FMTONLY\s+OFF", Options);
        if (bulk.Success)
            return BulkCopyMetadata(bulk.Groups[1].Value);
        Dictionary<string, object> values = new Dictionary<string, object>(parameters, StringComparer.OrdinalIgnoreCase);
        List<SqlResult> results = new List<SqlResult>();
        foreach (string statement in Split(batch))
        {
            Match match;
            // In this chain, any SET other than a variable assignment, such as SET NOCOUNT ON, is
            // skipped with no effect, and SELECT @@TRANCOUNT always gives 0. SQL Server instead
            // applies the option and counts the open transactions.
            if ((match = Regex.Match(statement, @"^DECLARE\s+(@\w+)", Options)).Success)
                values[match.Groups[1].Value] = null;
            else if ((match = Regex.Match(statement, @"^SET\s+(@\w+)\s*=\s*(.+)$", Options)).Success)
                values[match.Groups[1].Value] = Run("SELECT " + Translate(match.Groups[2].Value), values).Rows.Select(row => row[0]).FirstOrDefault();
            else if (Regex.IsMatch(statement, @"^SET\s+\w+", Options))
                continue;
            else if (Regex.IsMatch(statement, @"^SELECT\s+@@TRANCOUNT$", Options))
                results.Add(new SqlResult { Columns = new List<SqlColumn> { new SqlColumn { Name = "", Type = SqlType.Int } }, Rows = { new object[] { 0L } }, RowCount = 1, HasCount = true });
            else
                results.Add(Run(Translate(statement), values));
        }
        return results;
    }

    /// <summary>
    /// Rows of a bulk load, stored in the table.
    /// </summary>
    public SqlResult Insert(string table, List<string> columns, List<object[]> rows)
    {
        try
        {
            using SqliteTransaction transaction = m_Connection.BeginTransaction();
            using SqliteCommand command = m_Connection.CreateCommand();
            command.CommandText = "INSERT INTO " + table + " (" + string.Join(", ", columns.Select(c => "[" + c + "]")) + ") VALUES (" + string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")";
            foreach (object[] row in rows)
            {
                command.Parameters.Clear();
                for (int i = 0; i < row.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, row[i] ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
            transaction.Commit();
            return new SqlResult { RowCount = rows.Count, HasCount = true };
        }
        catch (SqliteException ex)
        {
            throw Error(ex);
        }
    }

    // SqlBulkCopy's first batch: @@trancount, the table's columns (no rows) and their collations.
    private List<SqlResult> BulkCopyMetadata(string table)
    {
        SqlResult columns = Run("SELECT * FROM " + table + " LIMIT 0", new Dictionary<string, object>());
        SqlResult collations = new SqlResult { Columns = new List<SqlColumn>(), HasCount = true };
        foreach (string name in new[] { "colid", "name", "tds_collation", "collation_name" })
            collations.Columns.Add(new SqlColumn { Name = name, Type = name == "colid" ? SqlType.Int : SqlType.NVarChar });
        // tds_collation and collation_name are null for every column in this stub, while SQL
        // Server reports them for character columns.
        for (int i = 0; i < columns.Columns.Count; i++)
            collations.Rows.Add(new object[] { (long)(i + 1), columns.Columns[i].Name, null, null });
        collations.RowCount = collations.Rows.Count;
        SqlResult trancount = new SqlResult { Columns = new List<SqlColumn> { new SqlColumn { Name = "", Type = SqlType.Int } }, Rows = { new object[] { 0L } }, RowCount = 1, HasCount = true };
        return new List<SqlResult> { trancount, columns, collations };
    }

    private SqlResult Run(string sql, Dictionary<string, object> values)
    {
        try
        {
            using SqliteCommand command = m_Connection.CreateCommand();
            command.CommandText = sql;
            foreach (string name in Regex.Matches(sql, @"(?<!@)@\w+").Select(m => m.Value).Distinct(StringComparer.OrdinalIgnoreCase))
                command.Parameters.AddWithValue(name, values.TryGetValue(name, out object value) && value != null ? value : DBNull.Value);
            if (!Regex.IsMatch(sql, @"^\s*(SELECT|WITH)\b", Options))
            {
                int count = command.ExecuteNonQuery();
                return new SqlResult { RowCount = Math.Max(count, 0), HasCount = Regex.IsMatch(sql, @"^\s*(INSERT|UPDATE|DELETE)\b", Options) };
            }
            using SqliteDataReader reader = command.ExecuteReader();
            SqlResult result = new SqlResult { Columns = new List<SqlColumn>(), HasCount = true };
            string[] declared = new string[reader.FieldCount];
            for (int i = 0; i < reader.FieldCount; i++)
            {
                try { declared[i] = reader.GetDataTypeName(i); } catch (InvalidOperationException) { }
            }
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                for (int i = 0; i < row.Length; i++)
                    row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                result.Rows.Add(row);
            }
            for (int i = 0; i < reader.FieldCount; i++)
                result.Columns.Add(new SqlColumn { Name = reader.GetName(i), Type = TypeOf(declared[i], result.Rows.Select(r => r[i]).FirstOrDefault(v => v != null)) });
            result.RowCount = result.Rows.Count;
            return result;
        }
        catch (SqliteException ex)
        {
            throw Error(ex);
        }
    }

    private static SqlType TypeOf(string declared, object sample)
    {
        string name = (declared ?? "").ToUpperInvariant();
        if (name == "INT" || name == "SMALLINT" || name == "TINYINT" || name == "BIT")
            return SqlType.Int;
        if (name.Contains("DATE"))
            return SqlType.DateTime;
        if (name.Contains("CHAR") || name.Contains("TEXT"))
            return SqlType.NVarChar;
        if (name == "BIGINT")
            return SqlType.BigInt;
        if (name.Contains("REAL") || name.Contains("FLOA") || name.Contains("DOUB"))
            return SqlType.Float;
        return sample is long ? SqlType.BigInt : sample is double ? SqlType.Float : SqlType.NVarChar;
    }

    private static SqlError Error(SqliteException ex)
    {
        Match match;
        if ((match = Regex.Match(ex.Message, @"no such table: (?:\w+\.)?(\w+)")).Success)
            return new SqlError(208, "Invalid object name '" + match.Groups[1].Value + "'.");
        if ((match = Regex.Match(ex.Message, @"no such column: (?:\w+\.)?(\w+)")).Success)
            return new SqlError(207, "Invalid column name '" + match.Groups[1].Value + "'.");
        if ((match = Regex.Match(ex.Message, @"table (\w+) already exists")).Success)
            return new SqlError(2714, "There is already an object named '" + match.Groups[1].Value + "' in the database.");
        // Any error other than the three mapped ones gets number 50000 and SQLite's message here,
        // not SQL Server's own number and text.
        return new SqlError(50000, ex.Message);
    }

    /// <summary>
    /// The statements of a batch: split at ';', and at a line that starts a new statement.
    /// </summary>
    private static IEnumerable<string> Split(string batch)
    {
        StringBuilder current = new StringBuilder();
        int depth = 0;
        char quote = '\0';
        for (int i = 0; i < batch.Length; i++)
        {
            char c = batch[i];
            if (quote != '\0')
            {
                if (c == quote)
                    quote = '\0';
            }
            else if (c == '\'' || c == '[')
            {
                quote = c == '[' ? ']' : '\'';
            }
            else if (c == '(')
            {
                depth++;
            }
            else if (c == ')')
            {
                depth--;
            }
            else if (depth == 0 && (c == ';' || (c == '\n' && StartsStatement(batch, i + 1))))
            {
                if (current.ToString().Trim().Length > 0)
                    yield return current.ToString().Trim();
                current.Clear();
                continue;
            }
            current.Append(c);
        }
        if (current.ToString().Trim().Length > 0)
            yield return current.ToString().Trim();
    }

    private static bool StartsStatement(string batch, int position)
    {
        string rest = batch.Substring(position).TrimStart();
        return StatementKeywords.Any(k => rest.StartsWith(k, StringComparison.OrdinalIgnoreCase) && (rest.Length == k.Length || !char.IsLetterOrDigit(rest[k.Length])));
    }

    /// <summary>
    /// The T-SQL of RealTimeServer as SQLite runs it.
    /// </summary>
    private static string Translate(string sql)
    {
        sql = Regex.Replace(sql, @"(?<![\w'])N'", "'");
        sql = Regex.Replace(sql, @"'\s*\+", "' ||");
        sql = Regex.Replace(sql, @"\+\s*'", "|| '");
        sql = Regex.Replace(sql, @"\(\s*MAX\s*\)", "", Options);
        // Only DATEADD with MINUTE is rewritten; SQL Server accepts every datepart, but this stub
        // passes other dateparts on to SQLite, which has no DATEADD.
        sql = Regex.Replace(sql, @"\bDATEADD\s*\(\s*MINUTE\s*,\s*([^,]+?)\s*,\s*([^)]+?)\s*\)", "strftime('%Y-%m-%d %H:%M:%f', $2, ($1) || ' minutes')", Options);
        sql = Regex.Replace(sql, @"\bLEFT\s*\(", "LEFT_(", Options);
        sql = Regex.Replace(sql, @"\bRIGHT\s*\(", "RIGHT_(", Options);
        sql = Regex.Replace(sql, @"\bsys\.tables\b", "(SELECT name FROM sqlite_master WHERE type = 'table')", Options);
        sql = Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.COLUMNS\b", "(SELECT m.name AS table_name, p.name AS column_name FROM sqlite_master AS m, pragma_table_info(m.name) AS p WHERE m.type = 'table')", Options);
        Match top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+", Options);
        if (top.Success)
            sql = "SELECT " + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
        Match update = Regex.Match(sql, @"^\s*UPDATE\s+(\w+)\s+SET\s+(.+?)\s+FROM\s+(\w+)\s+(?:AS\s+)?\1\s+(?:INNER\s+)?JOIN\s+(\w+)\s+(?:AS\s+)?(\w+)\s+ON\s+(.+)$", Options);
        if (update.Success)
        {
            string alias = update.Groups[1].Value;
            string assignments = Regex.Replace(update.Groups[2].Value, @"\b" + alias + @"\.(?=\w+\s*=)", "");
            sql = "UPDATE " + update.Groups[3].Value + " AS " + alias + " SET " + assignments + " FROM " + update.Groups[4].Value + " AS " + update.Groups[5].Value + " WHERE " + update.Groups[6].Value;
        }
        return sql;
    }

    /// <summary>
    /// A T-SQL LIKE pattern (%, _, [..] and [^..]) as a regular expression.
    /// </summary>
    private static string LikeToRegex(string pattern)
    {
        StringBuilder regex = new StringBuilder("^");
        for (int i = 0; i < pattern.Length; i++)
        {
            char c = pattern[i];
            int close = c == '[' && i + 2 < pattern.Length ? pattern.IndexOf(']', i + 2) : -1;
            if (c == '%')
                regex.Append(".*");
            else if (c == '_')
                regex.Append('.');
            else if (close > 0)
            {
                string set = pattern.Substring(i + 1, close - i - 1);
                bool negate = set.StartsWith("^") && set.Length > 1;
                regex.Append(negate ? "[^" : "[").Append(Regex.Escape(negate ? set.Substring(1) : set).Replace("]", "\\]")).Append(']');
                i = close;
            }
            else
                regex.Append(Regex.Escape(c.ToString()));
        }
        return regex.Append('$').ToString();
    }

    public void Dispose()
    {
        m_Connection.Dispose();
    }
}
