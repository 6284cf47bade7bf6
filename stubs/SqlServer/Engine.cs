// Stand-in for SQL Server: executes the statements that the program sends (SET, SELECT, IF … SELECT)
// over the loaded tables, parsed by ScriptDom. Expressions are bound to their columns first (errors 207/208
// even over no rows, result types for empty results), then run over the rows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    /// <summary>A bound scalar expression: its type and how to compute it for a row.</summary>
    internal sealed class Ex
    {
        public SqlType Type;
        public Func<Ctx, object> Eval;
        public string Name = "";
        public bool IsNull;
    }

    /// <summary>The row being computed, the rows of the enclosing queries, and aggregate results.</summary>
    internal sealed class Ctx
    {
        public object[] Row;
        public Ctx Outer;
        public object[] Aggs;
    }

    internal sealed class Col
    {
        public string Alias, Name;
        public SqlType Type;
    }

    internal sealed class Scope
    {
        public List<Col> Cols = new List<Col>();
        public Scope Outer;
        public List<(string Fn, Ex Arg)> Aggs;
    }

    internal sealed class Source
    {
        public List<Col> Cols;
        public Func<Ctx, IEnumerable<object[]>> Rows;
    }

    internal sealed class Query
    {
        public List<Col> Cols;
        public Func<Ctx, List<object[]>> Run;
    }

    internal sealed class ResultSet
    {
        public List<Col> Columns;
        public List<object[]> Rows;
    }

    internal sealed class Parameter
    {
        public object Value;
        public SqlType Type;
    }

    internal sealed class Engine
    {
        private readonly StandInServer server;
        private readonly Session session;
        private readonly Dictionary<string, Parameter> parameters;

        public Engine(StandInServer server, Session session, Dictionary<string, Parameter> parameters)
        {
            this.server = server;
            this.session = session;
            this.parameters = parameters ?? new Dictionary<string, Parameter>(StringComparer.OrdinalIgnoreCase);
        }

        public static IEnumerable<TSqlStatement> Parse(string sql)
        {
            var fragment = new TSql160Parser(true).Parse(new StringReader(sql), out var errors);
            // Every parse error is reported as error 102 with only the first message, whereas SQL
            // Server raises the number that fits each error, such as 156.
            if (errors.Count > 0)
                throw new SqlError(102, errors[0].Message + " (line " + errors[0].Line + ")", 15);
            return ((TSqlScript)fragment).Batches.SelectMany(b => b.Statements);
        }

        public static string Text(TSqlFragment f)
        {
            var sb = new StringBuilder();
            for (int i = f.FirstTokenIndex; i <= f.LastTokenIndex && i >= 0; i++) sb.Append(f.ScriptTokenStream[i].Text);
            return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
        }

        private static SqlError Unsupported(TSqlFragment f, string what = "statement") =>
            new SqlError(50000, "The SQL Server stand-in does not execute this " + what + ": " + Text(f));

        /// <summary>Runs a batch; each statement's result set (or null for a statement without one) goes to the sink.</summary>
        public void Execute(string sql, Action<ResultSet> sink)
        {
            foreach (var statement in Parse(sql)) Run(statement, sink);
        }

        private void Run(TSqlStatement statement, Action<ResultSet> sink)
        {
            switch (statement)
            {
                // LOCK_TIMEOUT and isolation level settings are accepted but change nothing here,
                // unlike SQL Server, which applies them to later statements of the session.
                case SetCommandStatement set when set.Commands.All(c => c is GeneralSetCommand g && g.CommandType == GeneralSetCommandType.LockTimeout):
                case SetTransactionIsolationLevelStatement _:
                    sink(null);
                    break;
                case SelectStatement select when select.Into == null && select.WithCtesAndXmlNamespaces == null:
                    var query = CompileQuery(select.QueryExpression, null);
                    sink(new ResultSet { Columns = query.Cols, Rows = query.Run(null) });
                    break;
                case IfStatement ifStatement:
                    var condition = Predicate(ifStatement.Predicate, null);
                    if (condition(new Ctx()) == true) Run(ifStatement.ThenStatement, sink);
                    else if (ifStatement.ElseStatement != null) Run(ifStatement.ElseStatement, sink);
                    else sink(null);
                    break;
                default:
                    throw Unsupported(statement);
            }
        }

        // ---------------------------------------------------------------- queries

        private Query CompileQuery(QueryExpression expression, Scope outer)
        {
            if (expression is QueryParenthesisExpression parenthesis) return CompileQuery(parenthesis.QueryExpression, outer);
            // GROUP BY, HAVING, FOR, OFFSET, TOP PERCENT and WITH TIES raise error 50000 here,
            // though SQL Server executes all of them.
            if (!(expression is QuerySpecification q) || q.GroupByClause != null || q.HavingClause != null || q.ForClause != null
                || q.OffsetClause != null || (q.TopRowFilter != null && (q.TopRowFilter.Percent || q.TopRowFilter.WithTies)))
                throw Unsupported(expression, "query");

            // A comma-separated FROM list is refused here, unlike SQL Server, which accepts it.
            var source = q.FromClause == null
                ? new Source { Cols = new List<Col>(), Rows = c => new[] { new object[0] } }
                : q.FromClause.TableReferences.Count == 1 ? From(q.FromClause.TableReferences[0], outer) : throw Unsupported(q.FromClause, "FROM list");
            var scope = new Scope { Cols = source.Cols, Outer = outer };
            var where = q.WhereClause == null ? null : Predicate(q.WhereClause.SearchCondition, scope);
            scope.Aggs = new List<(string, Ex)>();

            var select = new List<Ex>();
            foreach (var element in q.SelectElements)
            {
                if (element is SelectStarExpression star)
                {
                    string qualifier = star.Qualifier?.Identifiers.Last().Value;
                    var matches = source.Cols.Select((c, i) => (c, i)).Where(x => qualifier == null || Same(x.c.Alias, qualifier)).ToList();
                    if (matches.Count == 0) throw new SqlError(4104, "The multi-part identifier \"" + qualifier + "\" could not be bound.");
                    foreach (var (c, i) in matches) select.Add(new Ex { Type = c.Type, Name = c.Name, Eval = x => x.Row[i] });
                }
                else if (element is SelectScalarExpression scalar)
                {
                    var ex = Scalar(scalar.Expression, scope);
                    var alias = scalar.ColumnName?.Value;
                    select.Add(alias == null ? ex : new Ex { Type = ex.Type, Eval = ex.Eval, Name = alias, IsNull = ex.IsNull });
                }
                else throw Unsupported(element, "select element");
            }

            var order = new List<(Ex Key, int Output, bool Descending)>();
            foreach (var item in q.OrderByClause?.OrderByElements ?? new List<ExpressionWithSortOrder>())
            {
                int output = -1;
                if (item.Expression is ColumnReferenceExpression cr && cr.MultiPartIdentifier.Identifiers.Count == 1)
                {
                    var name = cr.MultiPartIdentifier.Identifiers[0].Value;
                    if (!source.Cols.Any(c => Same(c.Name, name)))
                        output = select.FindIndex(s => Same(s.Name, name));
                }
                order.Add((output >= 0 ? null : Scalar(item.Expression, scope), output, item.SortOrder == SortOrder.Descending));
            }
            var aggregates = scope.Aggs;
            scope.Aggs = null;
            var top = q.TopRowFilter == null ? null : Scalar(q.TopRowFilter.Expression, outer);

            var columns = select.Select(s => new Col { Name = s.Name, Type = s.Type }).ToList();
            return new Query
            {
                Cols = columns,
                Run = outerCtx =>
                {
                    var rows = source.Rows(outerCtx);
                    if (where != null) rows = rows.Where(r => where(new Ctx { Row = r, Outer = outerCtx }) == true);
                    var output = new List<(object[] Values, object[] Keys)>();
                    if (aggregates.Count > 0)
                    {
                        var all = rows.ToList();
                        var results = aggregates.Select(a => Aggregate(a.Fn, a.Arg, all, outerCtx)).ToArray();
                        var ctx = new Ctx { Row = new object[source.Cols.Count], Outer = outerCtx, Aggs = results };
                        output.Add((select.Select(s => s.Eval(ctx)).ToArray(), null));
                    }
                    else
                    {
                        foreach (var row in rows)
                        {
                            var ctx = new Ctx { Row = row, Outer = outerCtx };
                            var values = select.Select(s => s.Eval(ctx)).ToArray();
                            output.Add((values, order.Select(o => o.Key == null ? values[o.Output] : o.Key.Eval(ctx)).ToArray()));
                        }
                        if (order.Count > 0)
                            output = output.OrderBy(o => o.Keys, new KeyComparer(order.Select(o => o.Descending).ToArray())).ToList();
                    }
                    var result = output.Select(o => o.Values);
                    if (top != null) result = result.Take((int)Math.Min(int.MaxValue, Convert.ToInt64(top.Eval(outerCtx ?? new Ctx()))));
                    return result.ToList();
                },
            };
        }

        private static object Aggregate(string fn, Ex arg, List<object[]> rows, Ctx outer)
        {
            if (arg == null) return rows.Count;
            var values = rows.Select(r => arg.Eval(new Ctx { Row = r, Outer = outer })).Where(v => v != null).ToList();
            if (fn == "COUNT") return values.Count;
            if (values.Count == 0) return null;
            return values.Aggregate((a, b) => (Values.Compare(a, b) >= 0) == (fn == "MAX") ? a : b);
        }

        private sealed class KeyComparer : IComparer<object[]>
        {
            private readonly bool[] descending;
            public KeyComparer(bool[] descending) { this.descending = descending; }

            public int Compare(object[] x, object[] y)
            {
                for (int i = 0; i < descending.Length; i++)
                {
                    int c = x[i] == null ? (y[i] == null ? 0 : -1) : y[i] == null ? 1 : Values.Compare(x[i], y[i]);
                    if (c != 0) return descending[i] ? -c : c;
                }
                return 0;
            }
        }

        private Source From(TableReference reference, Scope outer)
        {
            switch (reference)
            {
                case NamedTableReference named:
                    return Named(named);
                case JoinParenthesisTableReference parenthesis:
                    return From(parenthesis.Join, outer);
                case QualifiedJoin join when join.QualifiedJoinType == QualifiedJoinType.Inner || join.QualifiedJoinType == QualifiedJoinType.LeftOuter:
                    {
                        var left = From(join.FirstTableReference, outer);
                        var right = From(join.SecondTableReference, outer);
                        var cols = left.Cols.Concat(right.Cols).ToList();
                        var on = Predicate(join.SearchCondition, new Scope { Cols = cols, Outer = outer });
                        return Join(left, right, on, join.QualifiedJoinType == QualifiedJoinType.LeftOuter);
                    }
                case UnqualifiedJoin join when join.SecondTableReference is QueryDerivedTable applied:
                    {
                        var left = From(join.FirstTableReference, outer);
                        var query = CompileQuery(applied.QueryExpression, new Scope { Cols = left.Cols, Outer = outer });
                        var right = Derived(query, applied.Alias.Value, applied.Columns);
                        bool keep = join.UnqualifiedJoinType == UnqualifiedJoinType.OuterApply;
                        return new Source
                        {
                            Cols = left.Cols.Concat(right.Cols).ToList(),
                            Rows = ctx => left.Rows(ctx).SelectMany(l =>
                            {
                                var inner = query.Run(new Ctx { Row = l, Outer = ctx });
                                return inner.Count == 0 && keep
                                    ? new[] { l.Concat(new object[right.Cols.Count]).ToArray() }
                                    : inner.Select(r => l.Concat(r).ToArray());
                            }),
                        };
                    }
                // RIGHT and FULL joins, and CROSS JOIN of two tables, raise error 50000 here,
                // though SQL Server runs them.
                default:
                    throw Unsupported(reference, "table source");
            }
        }

        private static Source Derived(Query query, string alias, IList<Identifier> names)
        {
            var cols = query.Cols.Select((c, i) => new Col { Alias = alias, Name = names.Count > i ? names[i].Value : c.Name, Type = c.Type }).ToList();
            var empty = cols.FirstOrDefault(c => c.Name == "");
            if (empty != null) throw new SqlError(8155, "No column name was specified for column " + (cols.IndexOf(empty) + 1) + " of '" + alias + "'.");
            return new Source { Cols = cols, Rows = ctx => query.Run(ctx) };
        }

        private static Source Join(Source left, Source right, Func<Ctx, bool?> on, bool leftOuter)
        {
            return new Source
            {
                Cols = left.Cols.Concat(right.Cols).ToList(),
                Rows = ctx =>
                {
                    var rights = right.Rows(ctx).ToList();
                    int n = left.Cols.Count;
                    var buffer = new Ctx { Row = new object[n + right.Cols.Count], Outer = ctx };
                    return left.Rows(ctx).SelectMany(l =>
                    {
                        var matched = new List<object[]>();
                        Array.Copy(l, buffer.Row, n);
                        foreach (var r in rights)
                        {
                            Array.Copy(r, 0, buffer.Row, n, r.Length);
                            if (on(buffer) == true) matched.Add((object[])buffer.Row.Clone());
                        }
                        if (matched.Count == 0 && leftOuter) matched.Add(l.Concat(new object[right.Cols.Count]).ToArray());
                        return matched;
                    });
                },
            };
        }

        /// <summary>A table of a database, or one of the system views that the program reads.</summary>
        private Source Named(NamedTableReference named)
        {
            var name = named.SchemaObject;
            string alias = named.Alias?.Value ?? name.BaseIdentifier.Value;
            string schema = name.SchemaIdentifier?.Value ?? "dbo";
            var db = name.DatabaseIdentifier == null ? session.Database : server.Catalog.Find(name.DatabaseIdentifier.Value);
            var invalid = new SqlError(208, "Invalid object name '" + Text(name) + "'.");
            if (db == null || name.ServerIdentifier != null) throw invalid;
            Source Make(string[] names, SqlType[] types, Func<IEnumerable<object[]>> rows) =>
                new Source { Cols = names.Select((n, i) => new Col { Alias = alias, Name = n, Type = types[i] }).ToList(), Rows = c => rows() };
            var sys = SqlType.SysName;
            switch ((schema + "." + name.BaseIdentifier.Value).ToLowerInvariant())
            {
                case "sys.databases":
                    // Every database shows state 0, ONLINE, one collation and user_access 0
                    // whatever its real settings, and only these six of the view's columns exist.
                    return Make(new[] { "name", "database_id", "state", "state_desc", "collation_name", "user_access" },
                        new[] { sys, SqlType.Int, SqlType.TinyInt, new SqlType(SqlKind.NVarChar, 60), sys, SqlType.TinyInt },
                        () => server.Catalog.Databases.Values.OrderBy(d => d.Id).Select(d => new object[] { d.Name, d.Id, (byte)0, "ONLINE", StandInServer.CollationName, (byte)0 }));
                case "sys.dm_exec_sessions":
                    // is_user_process is always true and status is only running or sleeping,
                    // whereas SQL Server also lists system sessions with is_user_process 0.
                    return Make(new[] { "session_id", "login_time", "host_name", "program_name", "login_name", "status", "database_id", "is_user_process" },
                        new[] { SqlType.SmallInt, SqlType.DateTime, sys, sys, sys, new SqlType(SqlKind.NVarChar, 30), SqlType.SmallInt, SqlType.Bit },
                        () => server.Sessions().Select(s => new object[] { (short)s.Id, s.LoginTime, s.Host, s.Program, s.Login,
                            s == session ? "running" : "sleeping", (short)s.Database.Id, true }));
                // Only eight of the view's columns exist, and TABLE_SCHEMA is always dbo, whatever
                // schema a table would have in SQL Server.
                case "information_schema.columns":
                    return Make(new[] { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "COLUMN_NAME", "ORDINAL_POSITION", "IS_NULLABLE", "DATA_TYPE", "CHARACTER_MAXIMUM_LENGTH" },
                        new[] { sys, sys, sys, sys, SqlType.Int, new SqlType(SqlKind.VarChar, 3), sys, SqlType.Int },
                        () => db.Tables.Values.SelectMany(t => t.Columns.Select((c, i) => new object[]
                        {
                            db.Name, "dbo", t.Name, c.Name, i + 1, c.Nullable ? "YES" : "NO", c.Type.Name,
                            c.Type.IsString || c.Type.IsBinary ? (object)c.Type.Length : null,
                        })));
            }
            // Only the dbo schema holds user tables here, while SQL Server resolves any schema.
            if (!Same(schema, "dbo") || !db.Tables.TryGetValue(name.BaseIdentifier.Value, out var table)) throw invalid;
            return new Source { Cols = table.Columns.Select(c => new Col { Alias = alias, Name = c.Name, Type = c.Type }).ToList(), Rows = c => table.Rows };
        }

        // ---------------------------------------------------------------- predicates

        private Func<Ctx, bool?> Predicate(BooleanExpression expression, Scope scope)
        {
            switch (expression)
            {
                case BooleanParenthesisExpression p:
                    return Predicate(p.Expression, scope);
                case BooleanBinaryExpression b:
                    {
                        var x = Predicate(b.FirstExpression, scope);
                        var y = Predicate(b.SecondExpression, scope);
                        if (b.BinaryExpressionType == BooleanBinaryExpressionType.And)
                            return c => { var l = x(c); if (l == false) return false; var r = y(c); return r == false ? false : l == true && r == true ? true : (bool?)null; };
                        return c => { var l = x(c); if (l == true) return true; var r = y(c); return r == true ? true : l == false && r == false ? false : (bool?)null; };
                    }
                case BooleanNotExpression n:
                    {
                        var x = Predicate(n.Expression, scope);
                        return c => !x(c);
                    }
                case BooleanComparisonExpression cmp:
                    {
                        var x = Scalar(cmp.FirstExpression, scope);
                        var y = Scalar(cmp.SecondExpression, scope);
                        Func<int, bool> test;
                        switch (cmp.ComparisonType)
                        {
                            case BooleanComparisonType.Equals: test = r => r == 0; break;
                            case BooleanComparisonType.NotEqualToBrackets: case BooleanComparisonType.NotEqualToExclamation: test = r => r != 0; break;
                            case BooleanComparisonType.GreaterThan: test = r => r > 0; break;
                            case BooleanComparisonType.GreaterThanOrEqualTo: test = r => r >= 0; break;
                            case BooleanComparisonType.LessThan: test = r => r < 0; break;
                            case BooleanComparisonType.LessThanOrEqualTo: test = r => r <= 0; break;
                            default: throw Unsupported(cmp, "comparison");
                        }
                        return c =>
                        {
                            var l = x.Eval(c);
                            var r = l == null ? null : y.Eval(c);
                            return r == null ? (bool?)null : test(Values.Compare(l, r));
                        };
                    }
                case BooleanIsNullExpression isNull:
                    {
                        var x = Scalar(isNull.Expression, scope);
                        return c => (x.Eval(c) == null) != isNull.IsNot;
                    }
                case InPredicate inPredicate:
                    {
                        var x = Scalar(inPredicate.Expression, scope);
                        Func<Ctx, IEnumerable<object>> list;
                        if (inPredicate.Subquery != null)
                        {
                            var query = CompileQuery(inPredicate.Subquery.QueryExpression, scope);
                            if (query.Cols.Count != 1) throw new SqlError(116, "Only one expression can be specified in the select list when the subquery is not introduced with EXISTS.");
                            list = c => query.Run(c).Select(r => r[0]);
                        }
                        else
                        {
                            var items = inPredicate.Values.Select(v => Scalar(v, scope)).ToList();
                            list = c => items.Select(i => i.Eval(c));
                        }
                        bool not = inPredicate.NotDefined;
                        return c =>
                        {
                            var v = x.Eval(c);
                            if (v == null) return null;
                            bool? found = false;
                            foreach (var item in list(c))
                            {
                                if (item == null) found = null;
                                else if (Values.Compare(v, item) == 0) { found = true; break; }
                            }
                            return not ? !found : found;
                        };
                    }
                case LikePredicate like when like.EscapeExpression == null:
                    {
                        var x = Scalar(like.FirstExpression, scope);
                        var pattern = Scalar(like.SecondExpression, scope);
                        return c =>
                        {
                            var v = x.Eval(c);
                            var p = pattern.Eval(c);
                            if (v == null || p == null) return null;
                            bool match = LikeRegex(Values.Text(p)).IsMatch(Values.Text(v).TrimEnd(' '));
                            return match != like.NotDefined;
                        };
                    }
                default:
                    throw Unsupported(expression, "condition");
            }
        }

        private static Regex LikeRegex(string pattern)
        {
            var sb = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char ch = pattern[i];
                if (ch == '%') sb.Append(".*");
                else if (ch == '_') sb.Append('.');
                else if (ch == '[' && pattern.IndexOf(']', i + 1) > i + 1)
                {
                    int end = pattern.IndexOf(']', i + 1);
                    var set = pattern.Substring(i + 1, end - i - 1);
                    sb.Append('[').Append(set.StartsWith("^") ? "^" + Regex.Escape(set.Substring(1)) : Regex.Escape(set)).Append(']');
                    i = end;
                }
                else sb.Append(Regex.Escape(ch.ToString()));
            }
            return new Regex(sb.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }

        // ---------------------------------------------------------------- scalar expressions

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static Ex Const(object value, SqlType type) => new Ex { Type = type, Eval = c => value, IsNull = value == null };

        /// <summary>A constant expression of a data script (literals, N'…', 0x…, -n, CONVERT/CAST of those).</summary>
        public static object Constant(ScalarExpression expression) =>
            new Engine(null, null, null).Scalar(expression, null).Eval(new Ctx());

        public static SqlType TypeOf(DataTypeReference reference, bool inConvert)
        {
            var args = (reference as ParameterizedDataTypeReference)?.Parameters
                .Select(p => p is MaxLiteral ? -1 : int.Parse(p.Value, CultureInfo.InvariantCulture)).ToArray() ?? new int[0];
            return SqlType.Parse(reference.Name.BaseIdentifier.Value, args, inConvert)
                ?? throw new SqlError(2715, "Column, parameter, or variable: cannot find data type " + Text(reference) + ".");
        }

        private Ex Scalar(ScalarExpression expression, Scope scope)
        {
            switch (expression)
            {
                case ParenthesisExpression p:
                    return Scalar(p.Expression, scope);
                case IntegerLiteral i:
                    {
                        long v = long.Parse(i.Value, CultureInfo.InvariantCulture);
                        return v <= int.MaxValue ? Const((int)v, SqlType.Int) : Const((decimal)v, new SqlType(SqlKind.Numeric, 0, i.Value.Length, 0));
                    }
                case NumericLiteral n:
                    {
                        var v = decimal.Parse(n.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
                        int scale = n.Value.Contains('.') ? n.Value.Length - n.Value.IndexOf('.') - 1 : 0;
                        return Const(v, new SqlType(SqlKind.Numeric, 0, Math.Max(n.Value.Count(char.IsDigit), 1), scale));
                    }
                case StringLiteral s:
                    return Const(s.Value, new SqlType(s.IsNational ? SqlKind.NVarChar : SqlKind.VarChar, Math.Max(s.Value.Length, 1)));
                case NullLiteral _:
                    return Const(null, SqlType.Int);
                case BinaryLiteral b:
                    {
                        var hex = b.Value.Substring(2);
                        if (hex.Length % 2 == 1) hex = "0" + hex;
                        var bytes = Enumerable.Range(0, hex.Length / 2).Select(k => Convert.ToByte(hex.Substring(k * 2, 2), 16)).ToArray();
                        return Const(bytes, new SqlType(SqlKind.VarBinary, Math.Max(bytes.Length, 1)));
                    }
                case VariableReference variable:
                    {
                        if (!parameters.TryGetValue(variable.Name, out var parameter))
                            throw new SqlError(137, "Must declare the scalar variable \"" + variable.Name + "\".", 15);
                        return Const(parameter.Value, parameter.Type);
                    }
                case ColumnReferenceExpression column when column.ColumnType == ColumnType.Regular:
                    return ColumnRef(column, scope);
                case UnaryExpression unary when unary.UnaryExpressionType != UnaryExpressionType.BitwiseNot:
                    {
                        var x = Scalar(unary.Expression, scope);
                        if (!x.Type.IsNumeric) throw new SqlError(8117, "Operand data type " + x.Type.Name + " is invalid for minus operator.");
                        if (unary.UnaryExpressionType == UnaryExpressionType.Positive) return x;
                        return new Ex { Type = x.Type, Eval = c => { var v = x.Eval(c); return v == null ? null : Values.Convert(-Convert.ToDecimal(v), x.Type); } };
                    }
                case BinaryExpression binary when binary.BinaryExpressionType == BinaryExpressionType.Add || binary.BinaryExpressionType == BinaryExpressionType.Subtract:
                    return Arithmetic(Scalar(binary.FirstExpression, scope), Scalar(binary.SecondExpression, scope), binary.BinaryExpressionType == BinaryExpressionType.Subtract);
                case ConvertCall convert:
                    return Converted(Scalar(convert.Parameter, scope), TypeOf(convert.DataType, true));
                case NullIfExpression nullIf:
                    {
                        var x = Scalar(nullIf.FirstExpression, scope);
                        var y = Scalar(nullIf.SecondExpression, scope);
                        return new Ex { Type = x.Type, Eval = c => { var a = x.Eval(c); var b = a == null ? null : y.Eval(c); return b != null && Values.Compare(a, b) == 0 ? null : a; } };
                    }
                case SearchedCaseExpression searched:
                    {
                        var whens = searched.WhenClauses.Select(w => (When: Predicate(w.WhenExpression, scope), Then: Scalar(w.ThenExpression, scope))).ToList();
                        return Case(whens.Select(w => w.Then).ToList(), searched.ElseExpression == null ? null : Scalar(searched.ElseExpression, scope),
                            c => whens.FindIndex(w => w.When(c) == true));
                    }
                case FunctionCall call when call.CallTarget == null && call.OverClause == null:
                    return Function(call, scope);
                default:
                    throw Unsupported(expression, "expression");
            }
        }

        private Ex ColumnRef(ColumnReferenceExpression column, Scope scope)
        {
            var ids = column.MultiPartIdentifier.Identifiers;
            string name = ids.Last().Value;
            string qualifier = ids.Count > 1 ? ids[ids.Count - 2].Value : null;
            bool qualifierSeen = false;
            int depth = 0;
            for (var s = scope; s != null; s = s.Outer, depth++)
            {
                qualifierSeen |= qualifier != null && s.Cols.Any(c => Same(c.Alias, qualifier));
                var hits = s.Cols.Select((c, i) => (c, i)).Where(x => Same(x.c.Name, name) && (qualifier == null || Same(x.c.Alias, qualifier))).ToList();
                if (hits.Count > 1) throw new SqlError(209, "Ambiguous column name '" + name + "'.");
                if (hits.Count == 0) continue;
                int d = depth, index = hits[0].i;
                return new Ex
                {
                    Type = hits[0].c.Type,
                    Name = hits[0].c.Name,
                    Eval = c => { for (int k = 0; k < d; k++) c = c.Outer; return c.Row[index]; },
                };
            }
            if (qualifier != null && !qualifierSeen)
                throw new SqlError(4104, "The multi-part identifier \"" + string.Join(".", ids.Select(i => i.Value)) + "\" could not be bound.");
            throw new SqlError(207, "Invalid column name '" + name + "'.");
        }

        private static Ex Converted(Ex x, SqlType type) =>
            new Ex { Type = type, Eval = c => Values.Convert(x.Eval(c), type), IsNull = x.IsNull };

        private static Ex Arithmetic(Ex x, Ex y, bool subtract)
        {
            if (x.Type.IsString && y.Type.IsString && !subtract)
            {
                bool unicode = x.Type.IsUnicode || y.Type.IsUnicode;
                int length = x.Type.Length < 0 || y.Type.Length < 0 ? -1 : x.Type.Length + y.Type.Length;
                if (length > (unicode ? 4000 : 8000)) length = -1;
                var type = new SqlType(unicode ? SqlKind.NVarChar : SqlKind.VarChar, length);
                return new Ex { Type = type, Eval = c => { var a = x.Eval(c); var b = a == null ? null : y.Eval(c); return b == null ? null : Values.Text(a) + Values.Text(b); } };
            }
            if (x.Type.IsDate || y.Type.IsDate)
            {
                var date = x.Type.IsDate ? x : y;
                var days = x.Type.IsDate ? y : x;
                if (days.Type.IsDate || (subtract && days == x)) throw new SqlError(8117, "Operand data type " + date.Type.Name + " is invalid for " + (subtract ? "subtract" : "add") + " operator.");
                return new Ex
                {
                    Type = date.Type,
                    Eval = c =>
                    {
                        var d = date.Eval(c); var n = d == null ? null : days.Eval(c);
                        return n == null ? null : Values.Convert(((DateTime)d).AddDays((subtract ? -1 : 1) * Convert.ToDouble(Values.Convert(n, new SqlType(SqlKind.Float)))), date.Type);
                    },
                };
            }
            var numeric = x.Type.IsNumeric ? (y.Type.IsNumeric ? Values.Higher(x.Type, y.Type) : x.Type) : y.Type.IsNumeric ? y.Type : null;
            if (numeric == null || x.Type.IsBinary || y.Type.IsBinary || x.Type.Kind == SqlKind.UniqueIdentifier || y.Type.Kind == SqlKind.UniqueIdentifier)
                throw new SqlError(402, "The data types " + x.Type.Name + " and " + y.Type.Name + " are incompatible in the " + (subtract ? "subtract" : "add") + " operator.");
            // Decimal sums always get precision 38 and the larger scale, whereas SQL Server
            // derives both from the operands, so decimal(5,2) + decimal(5,2) gives decimal(6,2)
            // there.
            if (numeric.Kind == SqlKind.Decimal || numeric.Kind == SqlKind.Numeric)
                numeric = new SqlType(SqlKind.Decimal, 0, 38, Math.Max(x.Type.IsExact ? x.Type.Scale : 0, y.Type.IsExact ? y.Type.Scale : 0));
            else if (numeric.Kind == SqlKind.Bit || numeric.Kind == SqlKind.Real) numeric = numeric.Kind == SqlKind.Bit ? SqlType.Int : new SqlType(SqlKind.Float);
            var result = numeric;
            bool floating = result.Kind == SqlKind.Float;
            return new Ex
            {
                Type = result,
                Eval = c =>
                {
                    var a = x.Eval(c); var b = a == null ? null : y.Eval(c);
                    if (b == null) return null;
                    a = Values.Convert(a, result, true); b = Values.Convert(b, result, true);
                    if (floating) return (double)a + (subtract ? -1 : 1) * (double)b;
                    var sum = Convert.ToDecimal(a) + (subtract ? -1 : 1) * Convert.ToDecimal(b);
                    try { return Values.Convert(sum, result); }
                    catch (SqlError) { throw new SqlError(8115, "Arithmetic overflow error converting expression to data type " + result.Name + "."); }
                },
            };
        }

        /// <summary>The type of CASE/COALESCE: the highest precedence of the branches (NULL literals aside).</summary>
        private static SqlType Common(IEnumerable<Ex> branches)
        {
            var typed = branches.Where(b => b != null && !b.IsNull).Select(b => b.Type).ToList();
            if (typed.Count == 0) return SqlType.Int;
            var top = typed.Aggregate(Values.Higher);
            if (top.IsString || top.IsBinary)
            {
                var same = typed.Where(t => t.IsString == top.IsString).ToList();
                int length = same.Any(t => t.Length < 0) ? -1 : same.Max(t => t.Length);
                return new SqlType(top.Kind == SqlKind.Char ? SqlKind.VarChar : top.Kind == SqlKind.NChar ? SqlKind.NVarChar : top.Kind, length);
            }
            // Precision is fixed at 38 here as well, where SQL Server computes it from the
            // branches.
            if (top.Kind == SqlKind.Decimal || top.Kind == SqlKind.Numeric)
                return new SqlType(top.Kind, 0, 38, typed.Where(t => t.IsExact).Max(t => t.Scale));
            return top;
        }

        private static Ex Case(List<Ex> thens, Ex otherwise, Func<Ctx, int> pick)
        {
            var type = Common(thens.Concat(new[] { otherwise }));
            return new Ex
            {
                Type = type,
                Eval = c =>
                {
                    int i = pick(c);
                    return Values.Convert(i >= 0 ? thens[i].Eval(c) : otherwise?.Eval(c), type);
                },
            };
        }

        private static Ex FirstNotNull(List<Ex> items, SqlType type)
        {
            type = type ?? Common(items);
            return new Ex
            {
                Type = type,
                Eval = c =>
                {
                    foreach (var item in items)
                    {
                        var v = item.Eval(c);
                        if (v != null) return Values.Convert(v, type);
                    }
                    return null;
                },
            };
        }

        private Ex Function(FunctionCall call, Scope scope)
        {
            string fn = call.FunctionName.Value.ToUpperInvariant();
            var ps = call.Parameters;
            void Arity(int min, int max)
            {
                if (ps.Count < min || ps.Count > max)
                    throw new SqlError(174, "The " + fn.ToLowerInvariant() + " function requires " + (min == max ? min.ToString() : min + " to " + max) + " argument(s).", 15);
            }
            Ex Arg(int i) => Scalar(ps[i], scope);

            switch (fn)
            {
                case "COUNT":
                case "MIN":
                case "MAX":
                    {
                        Arity(1, 1);
                        if (scope?.Aggs == null)
                            throw new SqlError(147, "An aggregate may not appear in the WHERE clause unless it is in a subquery contained in a HAVING clause or a select list, and the column being aggregated is an outer reference.", 15);
                        // COUNT, MIN or MAX with DISTINCT raises error 50000 here, though SQL
                        // Server accepts it.
                        if (call.UniqueRowFilter == UniqueRowFilter.Distinct) throw Unsupported(call, "aggregate");
                        var aggs = scope.Aggs;
                        scope.Aggs = null;
                        var arg = ps[0] is ColumnReferenceExpression star && star.ColumnType == ColumnType.Wildcard ? null : Arg(0);
                        scope.Aggs = aggs;
                        if (arg == null && fn != "COUNT") throw Unsupported(call, "aggregate");
                        int index = aggs.Count;
                        aggs.Add((fn, arg));
                        return new Ex { Type = fn == "COUNT" ? SqlType.Int : arg.Type, Eval = c => c.Aggs[index] };
                    }
                case "ISNULL":
                    {
                        Arity(2, 2);
                        var x = Arg(0);
                        return FirstNotNull(new List<Ex> { x, Arg(1) }, x.IsNull ? Arg(1).Type : x.Type);
                    }
                case "LTRIM":
                case "RTRIM":
                    {
                        Arity(1, 1);
                        var x = Arg(0);
                        var type = new SqlType(x.Type.IsUnicode ? SqlKind.NVarChar : SqlKind.VarChar, x.Type.IsString ? x.Type.Length : 30);
                        bool left = fn == "LTRIM";
                        return new Ex { Type = type, Eval = c => { var v = Values.Text(x.Eval(c)); return v == null ? null : left ? v.TrimStart(' ') : v.TrimEnd(' '); } };
                    }
                case "GETDATE":
                    Arity(0, 0);
                    return new Ex { Type = SqlType.DateTime, Eval = c => Values.Convert(DateTime.Now, SqlType.DateTime) };
                case "DATEADD":
                    {
                        Arity(3, 3);
                        string part = (ps[0] as IdentifierLiteral)?.Value ?? (ps[0] as ColumnReferenceExpression)?.MultiPartIdentifier.Identifiers.Last().Value ?? "";
                        Func<DateTime, int, DateTime> add;
                        switch (part.ToLowerInvariant())
                        {
                            case "year": case "yy": case "yyyy": add = (d, n) => d.AddYears(n); break;
                            case "month": case "mm": case "m": add = (d, n) => d.AddMonths(n); break;
                            case "day": case "dd": case "d": add = (d, n) => d.AddDays(n); break;
                            case "hour": case "hh": add = (d, n) => d.AddHours(n); break;
                            case "minute": case "mi": case "n": add = (d, n) => d.AddMinutes(n); break;
                            case "second": case "ss": case "s": add = (d, n) => d.AddSeconds(n); break;
                            // Only year, month, day, hour, minute and second are accepted, whereas
                            // SQL Server also takes quarter, week, dayofyear, millisecond and
                            // others, which give error 155 here.
                            default: throw new SqlError(155, "'" + part + "' is not a recognized dateadd option.", 15);
                        }
                        var amount = Arg(1);
                        var date = Arg(2);
                        var type = date.Type.IsDate ? date.Type : SqlType.DateTime;
                        return new Ex
                        {
                            Type = type,
                            Eval = c =>
                            {
                                var n = amount.Eval(c); var d = n == null ? null : date.Eval(c);
                                return d == null ? null : Values.Convert(add((DateTime)Values.Convert(d, type), Convert.ToInt32(Values.Convert(n, SqlType.Int))), type);
                            },
                        };
                    }
                case "OBJECT_ID":
                    {
                        Arity(1, 2);
                        var x = Arg(0);
                        var kind = ps.Count > 1 ? Arg(1) : null;
                        // Only dbo user tables are found, and any type argument other than U gives
                        // null, whereas SQL Server also resolves views, procedures and other
                        // objects.
                        return new Ex { Type = SqlType.Int, Eval = c => { var t = FindTable(Values.Text(x.Eval(c))); var k = Values.Text(kind?.Eval(c))?.Trim(); return t != null && (k == null || Same(k, "U")) ? (object)t.ObjectId : null; } };
                    }
                case "COL_LENGTH":
                    {
                        Arity(2, 2);
                        var x = Arg(0);
                        var y = Arg(1);
                        return new Ex
                        {
                            Type = SqlType.SmallInt,
                            Eval = c =>
                            {
                                var t = FindTable(Values.Text(x.Eval(c)));
                                int i = t == null ? -1 : t.IndexOf(Values.Text(y.Eval(c)));
                                return i < 0 ? null : (object)(short)t.Columns[i].Type.ByteLength;
                            },
                        };
                    }
                case "DB_ID":
                    {
                        Arity(0, 1);
                        var x = ps.Count == 0 ? null : Arg(0);
                        // Typed smallint here, whereas SQL Server's DB_ID returns int.
                        return new Ex { Type = SqlType.SmallInt, Eval = c => { var db = x == null ? session.Database : server.Catalog.Find(Values.Text(x.Eval(c))); return db == null ? null : (object)(short)db.Id; } };
                    }
                case "HAS_DBACCESS":
                    {
                        Arity(1, 1);
                        var x = Arg(0);
                        // Any known database gives 1 without checking permissions, whereas SQL
                        // Server returns 0 when the login lacks access.
                        return new Ex { Type = SqlType.Int, Eval = c => server.Catalog.Find(Values.Text(x.Eval(c))) == null ? null : (object)1 };
                    }
                default:
                    // Any other built-in function, such as LEN or DATEDIFF, raises error 195 here
                    // even though SQL Server defines it.
                    throw new SqlError(195, "'" + call.FunctionName.Value + "' is not a recognized built-in function name (the SQL Server stand-in executes only the functions the program uses).", 15);
            }
        }

        /// <summary>A user table named as OBJECT_ID and COL_LENGTH take it: [db].[schema].table, schema.table or table.</summary>
        private Table FindTable(string name)
        {
            if (name == null) return null;
            var parts = new List<string>();
            var part = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                if (name[i] == '.') { parts.Add(part.ToString().Trim()); part.Clear(); }
                else if (name[i] != '[') part.Append(name[i]);
                else
                    for (i++; i < name.Length && !(name[i] == ']' && (i + 1 == name.Length || name[i + 1] != ']')); i++)
                        part.Append(name[i] == ']' ? name[++i] : name[i]);
            }
            parts.Add(part.ToString().Trim());
            if (parts.Count == 0 || parts.Count > 3) return null;
            var db = parts.Count == 3 ? server.Catalog.Find(parts[0]) : session.Database;
            string schema = parts.Count >= 2 ? parts[parts.Count - 2] : "dbo";
            if (db == null || !(schema == "" || Same(schema, "dbo"))) return null;
            return db.Tables.TryGetValue(parts.Last(), out var table) ? table : null;
        }
    }
}
