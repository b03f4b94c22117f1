// Stand-in for Microsoft SQL Server: runs T-SQL batches on SQLite. ScriptDom parses each batch; the
// control flow (DECLARE, SET, SELECT @v = ..., IF, BEGIN ... END) runs here and every other
// statement goes to SQLite, rewritten where T-SQL and SQLite differ.
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public class Engine
{
    public enum SqlType { Bit, Int, BigInt, Float, NVarChar, VarBinary }
    public class Column { public string Name; public SqlType Type; public bool Max; }
    public class Output
    {
        public List<Column> Columns;
        public List<object[]> Rows;
        public long RowCount;
        public string Error;
        public int ErrorNumber;
    }
    class SqlError : Exception { public int Number; public bool Reported; public SqlError(int number, string message) : base(message) { Number = number; } }

    const string Now = "(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))";
    const string NewGuid = "(lower(hex(randomblob(4))||'-'||hex(randomblob(2))||'-'||hex(randomblob(2))||'-'||hex(randomblob(2))||'-'||hex(randomblob(6))))";
    static readonly string[] Undeclared = { "INTEGER", "REAL", "TEXT", "BLOB" };

    readonly string _dataFolder;
    readonly string _schema;
    readonly Dictionary<string, SqliteConnection> _catalogs = new Dictionary<string, SqliteConnection>(StringComparer.OrdinalIgnoreCase);
    readonly object _gate = new object();

    public Engine(string dataFolder, string schema)
    {
        _dataFolder = dataFolder;
        _schema = schema;
    }

    /// <summary>Runs one batch in the catalog; batches run one at a time.</summary>
    public List<Output> Execute(string catalog, string sql, Dictionary<string, object> parameters)
    {
        // All catalogs share one lock, so batches from every connection run strictly one after
        // another, unlike SQL Server, which runs sessions side by side.
        lock (_gate)
        {
            if (!_catalogs.TryGetValue(catalog, out SqliteConnection db))
            {
                string path = Path.Combine(_dataFolder, catalog.ToLowerInvariant() + ".db");
                bool created = !File.Exists(path);
                db = new SqliteConnection("Data Source=" + path);
                db.Open();
                _catalogs[catalog] = db;
                if (created && _schema != null) new Batch(db, _schema, null).Run();
            }
            return new Batch(db, sql, parameters).Run();
        }
    }

    class Batch : TSqlFragmentVisitor
    {
        readonly SqliteConnection _db;
        readonly string _sql;
        readonly Dictionary<string, object> _variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> _tables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<int, (int End, Func<string> Text)> _edits = new Dictionary<int, (int, Func<string>)>();
        readonly Dictionary<int, Func<string>> _after = new Dictionary<int, Func<string>>();
        readonly Dictionary<InsertSpecification, OutputIntoClause> _outputs = new Dictionary<InsertSpecification, OutputIntoClause>();
        readonly Dictionary<string, string> _parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<int> _appended = new HashSet<int>();
        readonly List<Output> _results = new List<Output>();
        IList<TSqlParserToken> _tokens;
        long _rowCount;

        public Batch(SqliteConnection db, string sql, Dictionary<string, object> parameters)
        {
            _db = db;
            _sql = sql;
            if (parameters != null) foreach (var p in parameters) _variables[p.Key] = p.Value;
        }

        public List<Output> Run()
        {
            TSqlFragment script = new TSql160Parser(true).Parse(new StringReader(_sql), out IList<ParseError> errors);
            if (errors.Count > 0)
            {
                Fail(_sql, 102, "Incorrect syntax near line " + errors[0].Line + ": " + errors[0].Message);
                return _results;
            }
            _tokens = script.ScriptTokenStream;
            script.Accept(this);
            try
            {
                // A failed statement ends the whole batch here and the remaining statements are
                // skipped, unlike SQL Server, where many statement errors such as a duplicate key
                // still let the following statements run.
                foreach (TSqlBatch batch in ((TSqlScript)script).Batches)
                    foreach (TSqlStatement statement in batch.Statements) Execute(statement);
            }
            catch (SqlError) { }
            finally
            {
                foreach (string table in _tables.Values) Command("DROP TABLE IF EXISTS temp." + table).ExecuteNonQuery();
            }
            return _results;
        }

        void Fail(string statement, int number, string message)
        {
            Console.Error.WriteLine("stand-in: statement failed: " + statement.Trim() + Environment.NewLine + "  " + message);
            _results.Add(new Output { Error = message, ErrorNumber = number });
        }

        // Variables reach SQLite as parameters, bound with their values at the time the statement runs.
        SqliteCommand Command(string sql, object[] values = null)
        {
            SqliteCommand command = _db.CreateCommand();
            command.CommandText = sql;
            foreach (var p in _parameters) command.Parameters.AddWithValue(p.Value, Value(_variables[p.Key]));
            for (int i = 0; values != null && i < values.Length; i++) command.Parameters.AddWithValue("$r" + i, Value(values[i]));
            return command;
        }

        static object Value(object value)
        {
            return value == null ? DBNull.Value : value is bool b ? (b ? 1L : 0L) : value;
        }

        string Parameter(string variable)
        {
            if (!_variables.ContainsKey(variable)) throw new SqlError(137, "Must declare the scalar variable \"" + variable + "\".");
            if (!_parameters.TryGetValue(variable, out string name)) _parameters[variable] = name = "$v" + _parameters.Count;
            return name;
        }

        void Execute(TSqlStatement statement)
        {
            string sql = null;
            try
            {
                switch (statement)
                {
                    case BeginEndBlockStatement block:
                        foreach (TSqlStatement inner in block.StatementList.Statements) Execute(inner);
                        return;
                    case IfStatement ifStatement:
                        sql = "SELECT CASE WHEN " + Render(ifStatement.Predicate) + " THEN 1 ELSE 0 END";
                        if (Convert.ToInt64(Command(sql).ExecuteScalar()) == 1) Execute(ifStatement.ThenStatement);
                        else if (ifStatement.ElseStatement != null) Execute(ifStatement.ElseStatement);
                        return;
                    case DeclareVariableStatement declare:
                        foreach (DeclareVariableElement element in declare.Declarations)
                            _variables[element.VariableName.Value] = element.Value == null ? null : Scalar(sql = "SELECT " + Render(element.Value));
                        return;
                    case DeclareTableVariableStatement declareTable:
                        string table = "tv_" + _tables.Count;
                        _tables[declareTable.Body.VariableName.Value] = table;
                        Command(sql = "CREATE TEMP TABLE " + table + " (" + Render(declareTable.Body.Definition) + ")").ExecuteNonQuery();
                        return;
                    case SetVariableStatement set:
                        _variables[set.Variable.Name] = Scalar(sql = "SELECT " + Render(set.Expression));
                        return;
                    // SET options such as NOCOUNT or ANSI_NULLS are accepted and do nothing in
                    // this stub, unlike SQL Server, which applies them to the session.
                    case PredicateSetStatement:
                        return;
                    case SelectStatement select:
                        sql = Render(select);
                        var result = Query(sql);
                        _rowCount = result.Rows.Count;
                        if (select.QueryExpression is QuerySpecification spec && spec.SelectElements.Any(e => e is SelectSetVariable))
                        {
                            // SELECT @v = ...: the last row's values stay in the variables.
                            var targets = spec.SelectElements.OfType<SelectSetVariable>().ToList();
                            foreach (object[] row in result.Rows)
                                for (int i = 0; i < targets.Count; i++) _variables[targets[i].Variable.Name] = row[i];
                            return;
                        }
                        _results.Add(result);
                        return;
                    case InsertStatement insert when _outputs.TryGetValue(insert.InsertSpecification, out OutputIntoClause output):
                        // OUTPUT inserted.col INTO @table becomes RETURNING col, copied into the table.
                        var columns = output.SelectColumns.Cast<SelectScalarExpression>()
                            .Select(c => ((ColumnReferenceExpression)c.Expression).MultiPartIdentifier.Identifiers.Last().Value).ToList();
                        sql = Render(insert) + " RETURNING " + string.Join(",", columns);
                        var returned = Query(sql);
                        string into = _tables[((VariableTableReference)output.IntoTable).Variable.Name];
                        foreach (object[] row in returned.Rows)
                            Command("INSERT INTO " + into + " VALUES (" + string.Join(",", row.Select((v, i) => "$r" + i)) + ")", row).ExecuteNonQuery();
                        _rowCount = returned.Rows.Count;
                        _results.Add(new Output { RowCount = _rowCount });
                        return;
                    default:
                        sql = Render(statement);
                        _rowCount = Command(sql).ExecuteNonQuery();
                        _results.Add(new Output { RowCount = _rowCount });
                        return;
                }
            }
            catch (SqliteException e)
            {
                // Every SQLite failure is given number 50000 with SQLite's own message, unlike SQL
                // Server, which raises its specific numbers, such as 2627 for a duplicate key.
                Fail(sql ?? "", 50000, e.Message);
                throw new SqlError(50000, e.Message) { Reported = true };
            }
            catch (SqlError e) when (!e.Reported)
            {
                // Reported once, by the statement that failed, not again by the IF or BEGIN around it.
                Fail(sql ?? _sql.Substring(statement.StartOffset, statement.FragmentLength), e.Number, e.Message);
                e.Reported = true;
                throw;
            }
        }

        object Scalar(string sql)
        {
            object value = Command(sql).ExecuteScalar();
            return value is DBNull ? null : value;
        }

        // Materialises a result set, typed from the declared column types (BIT, INT, VARBINARY...)
        // or, for expressions, from the values.
        Output Query(string sql)
        {
            using SqliteDataReader reader = Command(sql).ExecuteReader();
            var rows = new List<object[]>();
            var declared = new string[reader.FieldCount];
            while (reader.Read())
            {
                if (rows.Count == 0)
                    for (int i = 0; i < reader.FieldCount; i++) declared[i] = reader.GetDataTypeName(i).ToUpperInvariant();
                var row = new object[reader.FieldCount];
                for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(row);
            }
            if (rows.Count == 0)
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    try { declared[i] = reader.GetDataTypeName(i).ToUpperInvariant(); }
                    catch (Exception) { declared[i] = "TEXT"; }
                }
            var columns = new List<Column>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var values = rows.Select(r => r[i]).Where(v => v != null).ToList();
                string d = declared[i];
                SqlType type;
                if (Undeclared.Contains(d))
                    type = values.Any(v => v is string) ? SqlType.NVarChar : values.Any(v => v is byte[]) ? SqlType.VarBinary
                        : values.Any(v => v is double) ? SqlType.Float : values.Any() ? SqlType.BigInt : SqlType.NVarChar;
                else if (d.Contains("BIT")) type = SqlType.Bit;
                else if (d.Contains("BIGINT")) type = SqlType.BigInt;
                else if (d.Contains("INT")) type = SqlType.Int;
                else if (d.Contains("BINARY") || d.Contains("IMAGE")) type = SqlType.VarBinary;
                else if (d.Contains("FLOAT") || d.Contains("REAL") || d.Contains("DEC") || d.Contains("NUMERIC") || d.Contains("MONEY")) type = SqlType.Float;
                else type = SqlType.NVarChar;
                if (type == SqlType.BigInt && values.All(v => v is long l && l >= int.MinValue && l <= int.MaxValue)) type = SqlType.Int;
                foreach (object[] row in rows)
                {
                    object v = row[i];
                    if (v == null) continue;
                    row[i] = type switch
                    {
                        SqlType.Bit => v is string s ? (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)) : Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0,
                        SqlType.NVarChar => v as string ?? (v is byte[] b ? Encoding.UTF8.GetString(b) : Convert.ToString(v, CultureInfo.InvariantCulture)),
                        SqlType.VarBinary => v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)),
                        _ => v,
                    };
                }
                bool max = rows.Any(r => r[i] is string s && s.Length > 4000 || r[i] is byte[] b && b.Length > 8000);
                columns.Add(new Column { Name = reader.GetName(i), Type = type, Max = max });
            }
            return new Output { Columns = columns, Rows = rows, RowCount = rows.Count };
        }

        string Render(TSqlFragment fragment)
        {
            _appended.Clear();
            return Render(fragment.FirstTokenIndex, fragment.LastTokenIndex);
        }

        string Render(int first, int last)
        {
            var sb = new StringBuilder();
            for (int i = first; i <= last;)
            {
                int end = i;
                if (_edits.TryGetValue(i, out var edit) && edit.End <= last)
                {
                    sb.Append(edit.Text());
                    end = edit.End;
                }
                else sb.Append(_tokens[i].Text);
                if (_after.TryGetValue(end, out Func<string> append) && _appended.Add(end)) sb.Append(append());
                i = end + 1;
            }
            return sb.ToString();
        }

        string Part(TSqlFragment fragment) => Render(fragment.FirstTokenIndex, fragment.LastTokenIndex);

        void Edit(TSqlFragment fragment, Func<string> text)
        {
            if (!_edits.TryGetValue(fragment.FirstTokenIndex, out var old) || old.End < fragment.LastTokenIndex)
                _edits[fragment.FirstTokenIndex] = (fragment.LastTokenIndex, text);
        }

        static string SqliteType(DataTypeReference type)
        {
            string name = type.Name.BaseIdentifier.Value.ToUpperInvariant();
            if (name.Contains("CHAR") || name.Contains("TEXT") || name.Contains("DATE") || name.Contains("TIME") || name == "UNIQUEIDENTIFIER") return "TEXT";
            if (name.Contains("INT") || name == "BIT") return "INTEGER";
            if (name.Contains("BINARY") || name == "IMAGE") return "BLOB";
            return "REAL";
        }

        // The rewrites, found once for the whole batch and applied whenever a statement is rendered.
        public override void Visit(FunctionCall node)
        {
            var p = node.Parameters;
            switch (node.FunctionName.Value.ToUpperInvariant())
            {
                case "GETDATE": Edit(node, () => Now); break;
                // NEWID gives lowercase hex text here, while a SQL Server uniqueidentifier
                // converts to uppercase text.
                case "NEWID": Edit(node, () => NewGuid); break;
                case "DATEADD":
                    // Units not listed here, such as week or quarter, fall through to years,
                    // unlike SQL Server, which adds weeks or quarters.
                    string unit = Part(p[0]).Trim().ToLowerInvariant() switch { "day" or "dd" or "d" => "days", "hour" or "hh" => "hours", "minute" or "mi" or "n" => "minutes", "second" or "ss" or "s" => "seconds", "month" or "mm" or "m" => "months", _ => "years" };
                    Edit(node, () => "(strftime('%Y-%m-%d %H:%M:%f', " + Part(p[2]) + ", (" + Part(p[1]) + ") || ' " + unit + "'))");
                    break;
            }
        }

        public override void Visit(ConvertCall node) => Edit(node, () => "CAST(" + Part(node.Parameter) + " AS " + SqliteType(node.DataType) + ")");

        public override void Visit(CastCall node) => Edit(node, () => "CAST(" + Part(node.Parameter) + " AS " + SqliteType(node.DataType) + ")");

        public override void Visit(QuerySpecification node)
        {
            if (node.TopRowFilter == null) return;
            Edit(node.TopRowFilter, () => "");
            // Only the TOP count moves into LIMIT; PERCENT and WITH TIES are dropped. So TOP 10
            // PERCENT returns ten rows here, rather than a tenth of the rows as in SQL Server.
            _after[node.LastTokenIndex] = () => " LIMIT " + Part(node.TopRowFilter.Expression);
        }

        public override void Visit(GlobalVariableExpression node)
        {
            // Only @@ROWCOUNT has a value in this stub; every other global, such as @@IDENTITY or
            // @@ERROR, becomes NULL, unlike SQL Server, which fills them.
            Edit(node, () => node.Name.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase) ? _rowCount.ToString() : "NULL");
        }

        public override void Visit(VariableReference node)
        {
            Edit(node, () => Parameter(node.Name));
        }

        public override void Visit(SelectSetVariable node) => Edit(node, () => Part(node.Expression));

        public override void Visit(VariableTableReference node)
        {
            Edit(node.Variable, () => _tables.TryGetValue(node.Variable.Name, out string table) ? table
                : throw new SqlError(1087, "Must declare the table variable \"" + node.Variable.Name + "\"."));
        }

        public override void Visit(InsertSpecification node)
        {
            if (node.OutputIntoClause == null) return;
            _outputs[node] = node.OutputIntoClause;
            Edit(node.OutputIntoClause, () => "");
        }

        public override void Visit(StringLiteral node)
        {
            if (node.IsNational) Edit(node, () => "'" + node.Value.Replace("'", "''") + "'");
        }

        // Column definitions keep the type's name (SQLite takes no (MAX)); text compares as the
        // default collation does, without case.
        public override void Visit(ColumnDefinition node)
        {
            if (node.DataType == null) return;
            Edit(node.DataType, () => node.DataType.Name.BaseIdentifier.Value);
            if (SqliteType(node.DataType) == "TEXT" && node.Collation == null)
                _after[node.DataType.LastTokenIndex] = () => " COLLATE NOCASE";
        }
    }
}
