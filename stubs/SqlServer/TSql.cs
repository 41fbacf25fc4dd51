// Stand-in for SQL Server's T-SQL, part of the listener in TdsListener.cs: SQL text that a client sends is parsed by
// T-SQL's grammar (Microsoft.SqlServer.TransactSql.ScriptDom) and run on MariaDB statement by statement. Local
// variables are MariaDB user variables (DECLARE sets them NULL); SET and SELECT @v = … assign them, the latter row by
// row in the query's order; IF runs the branch its predicate picks; SELECT * FROM fn(args) calls the routine fn that
// stands for a table-valued function. Within a statement, the forms MariaDB reads otherwise are written as MariaDB's:
// + between character values (CONCAT: NULL + text is NULL), CAST to character types (nvarchar is nvarchar(30), and
// character variables keep their declared length), TOP n (LIMIT), isnull(a, b), table hints (dropped),
// name = expression in a select list, FOR XML PATH('') over one unnamed column (the values joined, XML-escaped), a
// character literal in a UNION column of numbers (converted), and a number written against a keyword (1AND).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using MySqlConnector;

namespace SYNORA.SqlServer
{
    enum SqlKind { Unknown, Text, Integer, Number }

    /// <summary>Runs one parsed T-SQL request on the session's MariaDB connection.</summary>
    sealed class TSqlRunner
    {
        readonly MySqlConnection db;
        readonly List<Parameter> parameters;
        readonly Func<MySqlCommand, long> results; // sends a command's result sets; returns the affected rows
        readonly Dictionary<int, List<TSqlFragment>> starts = new Dictionary<int, List<TSqlFragment>>();
        readonly Dictionary<TSqlFragment, string> overrides = new Dictionary<TSqlFragment, string>();
        readonly HashSet<TSqlFragment> rendering = new HashSet<TSqlFragment>();
        readonly Dictionary<string, DataTypeReference> variables = new Dictionary<string, DataTypeReference>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> tables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> columns; // "table.column" → MariaDB data type, read when first needed
        IList<TSqlParserToken> tokens;

        public TSqlRunner(MySqlConnection db, List<Parameter> parameters, Func<MySqlCommand, long> results)
        {
            this.db = db;
            this.parameters = parameters;
            this.results = results;
        }

        /// <summary>Runs every statement, or the text as it is when it is not T-SQL; returns the affected-row count (-1: none).</summary>
        public long Run(string text)
        {
            var script = new TSql170Parser(true).Parse(new StringReader(text), out var errors) as TSqlScript;
            if (errors.Count > 0) return results(Command(text));
            tokens = script.ScriptTokenStream;
            script.Accept(new Collector(this));
            foreach (var union in starts.Values.SelectMany(l => l).OfType<BinaryQueryExpression>()) ConvertUnion(union);
            long affected = -1;
            foreach (var statement in script.Batches.SelectMany(b => b.Statements)) affected = Sum(affected, Statement(statement));
            return affected;
        }

        static long Sum(long a, long b) => a < 0 ? b : b < 0 ? a : a + b;

        long Statement(TSqlStatement statement)
        {
            switch (statement)
            {
                case DeclareVariableStatement declare:
                    foreach (var v in declare.Declarations)
                    {
                        variables[v.VariableName.Value] = v.DataType;
                        // NULL of the declared type: an untyped one would make what it is joined to binary
                        string initial = v.Value != null ? Assigned(v.VariableName.Value, v.Value)
                            : CastType(v.DataType) is string type ? $"CAST(NULL AS {type})" : "NULL";
                        Execute($"SET {v.VariableName.Value} = {initial}");
                    }
                    return -1;
                case SetVariableStatement set when set.AssignmentKind == AssignmentKind.Equals && set.Expression != null:
                    Execute($"SET {set.Variable.Name} = {Assigned(set.Variable.Name, set.Expression)}");
                    return -1;
                case IfStatement @if:
                    var branch = Scalar("SELECT 1 FROM DUAL WHERE " + Render(@if.Predicate)) != null ? @if.ThenStatement : @if.ElseStatement;
                    return branch == null ? -1 : Statement(branch);
                case BeginEndBlockStatement block:
                    return block.StatementList.Statements.Aggregate(-1L, (n, s) => Sum(n, Statement(s)));
                case SelectStatement select when select.QueryExpression is QuerySpecification q && q.SelectElements.Any(e => e is SelectSetVariable):
                    Execute(Assignment(q));
                    return -1;
                case SelectStatement select when TableFunction(select) is SchemaObjectFunctionTableReference function:
                    return results(Command($"CALL {Render(function.SchemaObject)}({string.Join(", ", function.Parameters.Select(Render))})"));
                default:
                    return results(Command(Render(statement)));
            }
        }

        /// <summary>SELECT * FROM fn(args) and nothing else: the call of the routine that stands for fn.</summary>
        static SchemaObjectFunctionTableReference TableFunction(SelectStatement select) =>
            select.QueryExpression is QuerySpecification q && q.FromClause?.TableReferences.Count == 1 && q.WhereClause == null
            && q.GroupByClause == null && q.OrderByClause == null && q.TopRowFilter == null
            && q.SelectElements.Count == 1 && q.SelectElements[0] is SelectStarExpression
                ? q.FromClause.TableReferences[0] as SchemaObjectFunctionTableReference : null;

        MySqlCommand Command(string sql)
        {
            var command = new MySqlCommand(sql, db);
            foreach (var p in parameters)
                command.Parameters.AddWithValue("@" + p.Name.TrimStart('@'), p.Value);
            return command;
        }

        void Execute(string sql)
        {
            using var command = Command(sql);
            command.ExecuteNonQuery();
        }

        object Scalar(string sql)
        {
            using var command = Command(sql);
            return command.ExecuteScalar();
        }

        /// <summary>SELECT @v = expression, … FROM …: the rows, in the query's order, in a derived table, and the
        /// assignments made over it row by row.</summary>
        string Assignment(QuerySpecification q)
        {
            if (!q.SelectElements.All(e => e is SelectSetVariable))
                throw new SqlServerError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
            var sets = q.SelectElements.Cast<SelectSetVariable>().ToList();
            if (sets.Any(s => s.AssignmentKind != AssignmentKind.Equals))
                throw new SqlServerError(8009, "Only = assigns a variable in a SELECT here.");
            string Assignments() => string.Join(", ", sets.Select(s => $"{s.Variable.Name} := {Assigned(s.Variable.Name, s.Expression)}"));
            if (q.FromClause == null) return "SELECT " + Assignments();

            var used = new List<ColumnReferenceExpression>();
            foreach (var s in sets) s.Expression.Accept(new ColumnCollector(used));
            string rows = Query(q, used.Count == 0 ? "1" : string.Join(", ", used.Select((c, i) => $"{Render(c)} AS c{i}")), true);
            for (int i = 0; i < used.Count; i++) overrides[used[i]] = "t.c" + i;
            try { return $"SELECT {Assignments()} FROM ({rows}) AS t"; }
            finally { used.ForEach(c => overrides.Remove(c)); }
        }

        /// <summary>An assigned value: a character variable keeps its declared length (nvarchar alone is nvarchar(1)).</summary>
        string Assigned(string variable, ScalarExpression value)
        {
            string sql = Render(value);
            if (variables.TryGetValue(variable, out var type) && Kind(type) == SqlKind.Text && type is SqlDataTypeReference t)
            {
                var length = t.Parameters.FirstOrDefault();
                if (!(length is MaxLiteral)) return $"LEFT({sql}, {length?.Value ?? "1"})";
            }
            return sql;
        }

        /// <summary>A query specification in MariaDB's order: TOP n is LIMIT n after ORDER BY; ordered: its rows keep
        /// their order in a derived table.</summary>
        string Query(QuerySpecification q, string elements, bool ordered)
        {
            var top = q.TopRowFilter;
            if (top != null && (top.Percent || top.WithTies))
                throw new SqlServerError(8009, "TOP with PERCENT or WITH TIES is not supported here.");
            var sql = new StringBuilder("SELECT ");
            if (q.UniqueRowFilter == UniqueRowFilter.Distinct) sql.Append("DISTINCT ");
            sql.Append(elements);
            foreach (var clause in new TSqlFragment[] { q.FromClause, q.WhereClause, q.GroupByClause, q.HavingClause, q.OrderByClause })
                if (clause != null) sql.Append(' ').Append(Render(clause));
            if (top != null) sql.Append(" LIMIT ").Append(Render(top.Expression is ParenthesisExpression p ? p.Expression : top.Expression));
            else if (ordered && q.OrderByClause != null) sql.Append(" LIMIT 18446744073709551615");
            return sql.ToString();
        }

        /// <summary>FOR XML PATH('') over one unnamed column: its values, XML-escaped, joined into one string; no row
        /// when the query has none.</summary>
        string ForXmlPath(QuerySpecification q, XmlForClause xml)
        {
            if (xml.Options.Count != 1 || xml.Options[0].OptionKind != XmlForClauseOptions.Path || xml.Options[0].Value?.Value != ""
                || q.SelectElements.Count != 1 || !(q.SelectElements[0] is SelectScalarExpression e) || e.ColumnName != null
                || e.Expression is ColumnReferenceExpression)
                throw new SqlServerError(8009, "Only FOR XML PATH('') over one unnamed column is supported here.");
            return "SELECT GROUP_CONCAT(REPLACE(REPLACE(REPLACE(t.x, '&', '&amp;'), '<', '&lt;'), '>', '&gt;') SEPARATOR '') " +
                $"AS \"XML_F52E2B61-18A1-11d1-B105-00805F49916B\" FROM ({Query(q, Render(e.Expression) + " AS x", true)}) AS t HAVING COUNT(*) > 0";
        }

        /// <summary>A UNION column of numbers in one branch and character values in another has the number's type, as
        /// data type precedence gives: the character values are converted.</summary>
        void ConvertUnion(BinaryQueryExpression union)
        {
            var branches = new List<QuerySpecification>();
            void Branches(QueryExpression q)
            {
                if (q is BinaryQueryExpression b) { Branches(b.FirstQueryExpression); Branches(b.SecondQueryExpression); }
                else if (q is QueryParenthesisExpression p) Branches(p.QueryExpression);
                else if (q is QuerySpecification s) branches.Add(s);
            }
            Branches(union);
            if (branches.Select(b => b.SelectElements.Count).Distinct().Count() != 1) return;
            for (int i = 0; i < branches[0].SelectElements.Count; i++)
            {
                var values = branches.Select(b => b.SelectElements[i] as SelectScalarExpression).ToList();
                if (values.Contains(null)) continue;
                var kinds = values.Select(v => Kind(v.Expression)).ToList();
                var number = kinds.Contains(SqlKind.Number) ? "DOUBLE" : kinds.Contains(SqlKind.Integer) ? "SIGNED" : null;
                if (number == null) continue;
                for (int j = 0; j < values.Count; j++)
                    if (kinds[j] == SqlKind.Text) overrides[values[j].Expression] = $"CAST({Render(values[j].Expression)} AS {number})";
            }
        }

        #region Rendering

        /// <summary>A fragment as MariaDB text.</summary>
        string Render(TSqlFragment f)
        {
            if (overrides.TryGetValue(f, out var sql)) return sql;
            rendering.Add(f);
            try { return Rewrite(f) ?? Text(f.FirstTokenIndex, f.LastTokenIndex); }
            finally { rendering.Remove(f); }
        }

        /// <summary>The tokens first..last, each fragment in them that MariaDB reads otherwise written as MariaDB's.</summary>
        string Text(int first, int last)
        {
            var sql = new StringBuilder();
            for (int i = first; i <= last; i++)
            {
                string part = null;
                if (starts.TryGetValue(i, out var fragments))
                    foreach (var f in fragments.Where(f => f.LastTokenIndex <= last && !rendering.Contains(f)))
                    {
                        if (overrides.TryGetValue(f, out part)) { }
                        else
                        {
                            rendering.Add(f);
                            try { part = Rewrite(f); }
                            finally { rendering.Remove(f); }
                        }
                        if (part != null) { i = f.LastTokenIndex; break; }
                    }
                var token = tokens[i];
                if (part == null)
                    part = token.TokenType == TSqlTokenType.SingleLineComment || token.TokenType == TSqlTokenType.MultilineComment ? " " : token.Text;
                // a number written against a keyword (1AND) is two tokens
                if (sql.Length > 0 && part.Length > 0 && Word(sql[sql.Length - 1]) && Word(part[0])) sql.Append(' ');
                sql.Append(part);
            }
            return sql.ToString();
        }

        static bool Word(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$';

        /// <summary>The MariaDB form of a fragment that MariaDB reads otherwise; null for the others.</summary>
        string Rewrite(TSqlFragment f)
        {
            switch (f)
            {
                case BinaryExpression b when b.BinaryExpressionType == BinaryExpressionType.Add
                                             && Kind(b.FirstExpression) == SqlKind.Text && Kind(b.SecondExpression) == SqlKind.Text:
                    return $"CONCAT({Render(b.FirstExpression)}, {Render(b.SecondExpression)})";
                case CastCall c when CastType(c.DataType) is string type:
                    return $"CAST({Render(c.Parameter)} AS {type})";
                case ConvertCall c when CastType(c.DataType) is string type:
                    return $"CAST({Render(c.Parameter)} AS {type})";
                case FunctionCall call when call.CallTarget == null && call.Parameters.Count == 2
                                            && string.Equals(call.FunctionName.Value, "isnull", StringComparison.OrdinalIgnoreCase):
                    return $"IFNULL({Render(call.Parameters[0])}, {Render(call.Parameters[1])})";
                case NamedTableReference table when table.TableHints.Count > 0:
                    return Render(table.SchemaObject) + (table.Alias == null ? "" : " AS " + Render(table.Alias));
                case SelectScalarExpression e when e.ColumnName != null:
                    return $"{Render(e.Expression)} AS \"{e.ColumnName.Value.Replace("\"", "\"\"")}\"";
                case QuerySpecification q when q.ForClause is XmlForClause xml:
                    return ForXmlPath(q, xml);
                case QuerySpecification q when q.TopRowFilter != null:
                    return Query(q, string.Join(", ", q.SelectElements.Select(Render)), false);
            }
            return null;
        }

        /// <summary>MariaDB's CAST target for T-SQL's character and integer types; null for the others, which it reads alike.</summary>
        static string CastType(DataTypeReference type)
        {
            if (!(type is SqlDataTypeReference t)) return null;
            if (Kind(type) == SqlKind.Integer && t.SqlDataTypeOption != SqlDataTypeOption.Bit) return "SIGNED";
            if (Kind(type) != SqlKind.Text) return null;
            var length = t.Parameters.FirstOrDefault();
            return length == null ? "CHAR(30)" : length is MaxLiteral ? "CHAR" : $"CHAR({length.Value})";
        }

        #endregion

        #region Types

        static SqlKind Kind(DataTypeReference type)
        {
            switch ((type as SqlDataTypeReference)?.SqlDataTypeOption)
            {
                case SqlDataTypeOption.Char: case SqlDataTypeOption.VarChar: case SqlDataTypeOption.NChar:
                case SqlDataTypeOption.NVarChar: case SqlDataTypeOption.Text: case SqlDataTypeOption.NText:
                    return SqlKind.Text;
                case SqlDataTypeOption.Int: case SqlDataTypeOption.BigInt: case SqlDataTypeOption.SmallInt:
                case SqlDataTypeOption.TinyInt: case SqlDataTypeOption.Bit:
                    return SqlKind.Integer;
                case SqlDataTypeOption.Decimal: case SqlDataTypeOption.Numeric: case SqlDataTypeOption.Float:
                case SqlDataTypeOption.Real: case SqlDataTypeOption.Money: case SqlDataTypeOption.SmallMoney:
                    return SqlKind.Number;
            }
            return SqlKind.Unknown;
        }

        /// <summary>The type two values of an expression share: the other one's where one is character (data type precedence).</summary>
        static SqlKind Common(SqlKind a, SqlKind b) =>
            a == b ? a : a == SqlKind.Text ? b : b == SqlKind.Text ? a : a == SqlKind.Unknown || b == SqlKind.Unknown ? SqlKind.Unknown : SqlKind.Number;

        SqlKind Common(IEnumerable<ScalarExpression> values) =>
            values.Where(v => v != null && !(v is NullLiteral)).Select(Kind).DefaultIfEmpty(SqlKind.Unknown).Aggregate(Common);

        static readonly HashSet<string> TextFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "left", "right", "substring", "ltrim", "rtrim", "trim", "upper", "lower", "replace", "concat", "concat_ws", "stuff",
            "replicate", "reverse", "space", "str", "char", "nchar", "format", "quotename", "string_agg"
        };

        SqlKind Kind(ScalarExpression e)
        {
            switch (e)
            {
                case StringLiteral _: return SqlKind.Text;
                case IntegerLiteral _: return SqlKind.Integer;
                case NumericLiteral _: case RealLiteral _: case MoneyLiteral _: return SqlKind.Number;
                case ParenthesisExpression p: return Kind(p.Expression);
                case CastCall c: return Kind(c.DataType);
                case ConvertCall c: return Kind(c.DataType);
                case BinaryExpression b: return Common(Kind(b.FirstExpression), Kind(b.SecondExpression));
                case CoalesceExpression c: return Common(c.Expressions);
                case NullIfExpression n: return Kind(n.FirstExpression);
                case SearchedCaseExpression c: return Common(c.WhenClauses.Select(w => w.ThenExpression).Append(c.ElseExpression));
                case SimpleCaseExpression c: return Common(c.WhenClauses.Select(w => w.ThenExpression).Append(c.ElseExpression));
                case FunctionCall f when string.Equals(f.FunctionName.Value, "isnull", StringComparison.OrdinalIgnoreCase): return Common(f.Parameters);
                case FunctionCall f: return TextFunctions.Contains(f.FunctionName.Value) ? SqlKind.Text : SqlKind.Unknown;
                case ScalarSubquery s when s.QueryExpression is QuerySpecification q && q.SelectElements.Count == 1:
                    return q.SelectElements[0] is SelectScalarExpression x ? Kind(x.Expression) : SqlKind.Unknown;
                case VariableReference v:
                    if (variables.TryGetValue(v.Name, out var declared)) return Kind(declared);
                    var sent = parameters.FirstOrDefault(x => string.Equals(x.Name.TrimStart('@'), v.Name.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
                    switch (sent?.Type.Code)
                    {
                        case TdsType.NVarChar: return SqlKind.Text;
                        case TdsType.IntN: case TdsType.BitN: return SqlKind.Integer;
                        case TdsType.FloatN: case TdsType.DecimalN: return SqlKind.Number;
                    }
                    return SqlKind.Unknown;
                case ColumnReferenceExpression c when c.MultiPartIdentifier != null:
                    return Column(c.MultiPartIdentifier.Identifiers.Select(i => i.Value).ToList());
            }
            return SqlKind.Unknown;
        }

        /// <summary>A column's type from the tables the request names (by the qualifier when there is one).</summary>
        SqlKind Column(List<string> name)
        {
            if (columns == null)
            {
                columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                using var command = new MySqlCommand("SELECT TABLE_NAME, COLUMN_NAME, DATA_TYPE FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE()", db);
                using var reader = command.ExecuteReader();
                while (reader.Read()) columns[reader.GetString(0) + "." + reader.GetString(1)] = reader.GetString(2);
            }
            var candidates = name.Count > 1 ? (tables.TryGetValue(name[name.Count - 2], out var t) ? new[] { t } : new string[0]) : tables.Values.Distinct();
            foreach (var table in candidates)
                if (columns.TryGetValue(table + "." + name[name.Count - 1], out var type))
                    switch (type.ToLowerInvariant())
                    {
                        case "char": case "varchar": case "tinytext": case "text": case "mediumtext": case "longtext": case "enum":
                            return SqlKind.Text;
                        case "tinyint": case "smallint": case "mediumint": case "int": case "bigint": case "bit":
                            return SqlKind.Integer;
                        case "decimal": case "float": case "double":
                            return SqlKind.Number;
                        default:
                            return SqlKind.Unknown;
                    }
            return SqlKind.Unknown;
        }

        #endregion

        /// <summary>Every fragment by its first token, largest first; the tables the request names, by alias and name.</summary>
        sealed class Collector : TSqlFragmentVisitor
        {
            readonly TSqlRunner runner;

            public Collector(TSqlRunner runner) { this.runner = runner; }

            public override void Visit(TSqlFragment node)
            {
                if (node.FirstTokenIndex < 0) return;
                if (!runner.starts.TryGetValue(node.FirstTokenIndex, out var list)) runner.starts[node.FirstTokenIndex] = list = new List<TSqlFragment>();
                int at = list.FindIndex(f => f.LastTokenIndex < node.LastTokenIndex);
                list.Insert(at < 0 ? list.Count : at, node);
                if (node is NamedTableReference t && t.SchemaObject.BaseIdentifier != null)
                {
                    runner.tables[t.SchemaObject.BaseIdentifier.Value] = t.SchemaObject.BaseIdentifier.Value;
                    if (t.Alias != null) runner.tables[t.Alias.Value] = t.SchemaObject.BaseIdentifier.Value;
                }
            }
        }

        /// <summary>The column references of an expression, outside its subqueries.</summary>
        sealed class ColumnCollector : TSqlFragmentVisitor
        {
            readonly List<ColumnReferenceExpression> found;

            public ColumnCollector(List<ColumnReferenceExpression> found) { this.found = found; }

            public override void ExplicitVisit(ScalarSubquery node) { }

            public override void Visit(ColumnReferenceExpression node) { if (node.ColumnType == ColumnType.Regular) found.Add(node); }
        }
    }
}
