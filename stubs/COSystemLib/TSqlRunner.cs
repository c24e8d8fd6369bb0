// Part of the SQL Server stand-in inside DataSource (SQL Server can't be had here): T-SQL is parsed
// with ScriptDom, its control flow (variables, IF/ELSE, WHILE, EXEC, RETURN) runs here, and each
// plain statement goes to PostgreSQL, translated where PostgreSQL lacks T-SQL's form, with the
// variables bound as parameters. Only what ExamManagerLib and db/ExamManager.sql use is covered.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using COSystemLib.Base;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Npgsql;
using NpgsqlTypes;

namespace COSystemLib
{
    /// <summary>
    /// Runs T-SQL scripts and stored procedures on the caller's one PostgreSQL connection and
    /// transaction. ScriptDom parses the text, and this class walks the statements with a Scope of
    /// variables. Conditions and expressions go to PostgreSQL as a one-value SELECT. Every other
    /// statement is rewritten token by token by Translator, with Finder first marking the fragments
    /// that need another form, and variables are sent as $n parameters. CREATE PROCEDURE keeps the
    /// procedure's text in the tsql_procedure table. Each distinct text is parsed once into a
    /// static cache shared by all runners.
    /// </summary>
    internal class TSqlRunner
    {
        private static readonly Dictionary<string, CreateProcedureStatement> procedures = new Dictionary<string, CreateProcedureStatement>();
        /// <summary>
        /// Unlike SQL Server's SCOPE_IDENTITY, lastval gives the last sequence value drawn anywhere
        /// in the session, so an insert made by a trigger or a called procedure after the wanted
        /// one is what it returns.
        /// </summary>
        private static readonly Dictionary<string, string> functions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "IsNull", "coalesce" }, { "NewID", "gen_random_uuid" }, { "SCOPE_IDENTITY", "lastval" }
        };

        private readonly NpgsqlConnection conn;
        private readonly NpgsqlTransaction tx;
        private DataTable result;

        private class Variable
        {
            public NpgsqlDbType Type;
            public object Value;
        }

        private class Scope : Dictionary<string, Variable>
        {
            public Scope() : base(StringComparer.OrdinalIgnoreCase) { }
        }

        private class ReturnSignal : Exception
        {
            public readonly int Code;
            public ReturnSignal(int code) { Code = code; }
        }

        public TSqlRunner(NpgsqlConnection conn, NpgsqlTransaction tx)
        {
            this.conn = conn;
            this.tx = tx;
        }

        public int RunBatches(string sql, ParameterList pl, DataTable dt)
        {
            result = dt;
            Scope scope = new Scope();
            if (pl != null)
                foreach (ParameterList.Parameter p in pl.Items)
                    scope[p.Name] = new Variable { Type = DbType(p.Type), Value = p.Value };
            // One Scope serves every batch here, so a variable declared before GO stays visible in
            // later batches, where SQL Server ends it with its batch.
            foreach (TSqlBatch batch in Parse(sql).Batches)
            {
                try { RunList(batch.Statements, scope); }
                catch (ReturnSignal) { }
            }
            return 1;
        }

        public int RunProc(string name, ParameterList pl)
        {
            Dictionary<string, object> args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (pl != null)
                foreach (ParameterList.Parameter p in pl.Items)
                    args[p.Name] = p.Value;
            return CallProc(name, args);
        }

        private static TSqlScript Parse(string sql)
        {
            IList<ParseError> errors;
            TSqlScript script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out errors);
            if (errors.Count > 0)
                throw new Exception("Incorrect syntax near line " + errors[0].Line + ": " + errors[0].Message);
            return script;
        }

        private void RunList(IList<TSqlStatement> statements, Scope scope)
        {
            foreach (TSqlStatement s in statements) Run(s, scope);
        }

        private void Run(TSqlStatement s, Scope scope)
        {
            if (s is BeginEndBlockStatement)
                RunList(((BeginEndBlockStatement)s).StatementList.Statements, scope);
            else if (s is BeginTransactionStatement || s is CommitTransactionStatement)
                return;   // the whole call is one transaction already
            else if (s is DeclareVariableStatement)
            {
                // Each run of a DECLARE resets the variable, to null when it has no initial value.
                // In SQL Server a DECLARE without a value inside a WHILE keeps the value from the
                // previous pass.
                foreach (DeclareVariableElement d in ((DeclareVariableStatement)s).Declarations)
                    scope[d.VariableName.Value] = new Variable { Type = DbType(d.DataType), Value = d.Value == null ? null : Eval(d.Value, scope) };
            }
            else if (s is SetVariableStatement)
            {
                SetVariableStatement set = (SetVariableStatement)s;
                scope[set.Variable.Name].Value = Eval(set.Expression, scope);
            }
            else if (s is IfStatement)
            {
                IfStatement i = (IfStatement)s;
                if (Test(i.Predicate, scope)) Run(i.ThenStatement, scope);
                else if (i.ElseStatement != null) Run(i.ElseStatement, scope);
            }
            else if (s is WhileStatement)
            {
                WhileStatement w = (WhileStatement)s;
                while (Test(w.Predicate, scope)) Run(w.Statement, scope);
            }
            else if (s is ReturnStatement)
            {
                ScalarExpression e = ((ReturnStatement)s).Expression;
                throw new ReturnSignal(e == null ? 0 : Convert.ToInt32(Eval(e, scope)));
            }
            else if (s is ExecuteStatement)
                Exec(((ExecuteStatement)s).ExecuteSpecification, scope);
            else if (s is CreateProcedureStatement)
                SaveProc((CreateProcedureStatement)s);
            else if (s is CreateTableStatement)
                CreateTable((CreateTableStatement)s);
            else if (s is SelectStatement)
                Select((SelectStatement)s, scope);
            else if (s is UpdateStatement && ((UpdateStatement)s).UpdateSpecification.FromClause != null)
                UpdateFrom(((UpdateStatement)s).UpdateSpecification, scope);
            else
            {
                Translator t = new Translator(this, scope);
                t.Emit(s);
                t.Command().ExecuteNonQuery();
            }
        }

        private bool Test(BooleanExpression predicate, Scope scope)
        {
            Translator t = new Translator(this, scope);
            t.Text.Append("SELECT CASE WHEN ");
            t.Emit(predicate);
            t.Text.Append(" THEN 1 ELSE 0 END");
            return Convert.ToInt32(t.Command().ExecuteScalar()) == 1;
        }

        private object Eval(ScalarExpression e, Scope scope)
        {
            if (e is VariableReference) return scope[((VariableReference)e).Name].Value;
            if (e is NullLiteral) return null;
            if (e is StringLiteral) return ((StringLiteral)e).Value;
            if (e is IntegerLiteral) return long.Parse(((IntegerLiteral)e).Value, CultureInfo.InvariantCulture);
            Translator t = new Translator(this, scope);
            t.Text.Append("SELECT ");
            t.Emit(e);
            object value = t.Command().ExecuteScalar();
            return value is DBNull ? null : value;
        }

        /// <summary>SELECT @a = x, @b = y [FROM …]: the last row wins; no row leaves them as they were.
        /// Any other SELECT is a result set, the first of which goes to the caller's table.</summary>
        private void Select(SelectStatement s, Scope scope)
        {
            Translator t = new Translator(this, scope);
            QuerySpecification q = s.QueryExpression as QuerySpecification;
            List<SelectSetVariable> sets = q == null ? new List<SelectSetVariable>() : q.SelectElements.OfType<SelectSetVariable>().ToList();
            if (sets.Count == 0)
                t.Emit(s);
            else
            {
                t.Find(s);
                t.Text.Append("SELECT ");
                for (int i = 0; i < sets.Count; i++)
                {
                    if (i > 0) t.Text.Append(", ");
                    t.Emit(sets[i].Expression);
                }
                t.Emit(sets[sets.Count - 1].LastTokenIndex + 1, s.LastTokenIndex, s.ScriptTokenStream);
            }
            using (NpgsqlDataReader r = t.Command().ExecuteReader())
            {
                if (sets.Count > 0)
                {
                    object[] row = null;
                    while (r.Read())
                    {
                        row = new object[r.FieldCount];
                        r.GetValues(row);
                    }
                    for (int i = 0; row != null && i < sets.Count; i++)
                        scope[sets[i].Variable.Name].Value = row[i] is DBNull ? null : row[i];
                }
                else if (result != null)
                {
                    // columns named as SqlDataAdapter names them: a repeated name gets 1, 2, …
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        string name = r.GetName(i);
                        for (int k = 1; result.Columns.Contains(name); k++) name = r.GetName(i) + k;
                        result.Columns.Add(name, r.GetFieldType(i));
                    }
                    while (r.Read())
                    {
                        object[] row = new object[r.FieldCount];
                        r.GetValues(row);
                        result.Rows.Add(row);
                    }
                    result = null;
                }
            }
        }

        /// <summary>T-SQL's UPDATE t SET … FROM … t … JOIN …: the target is the FROM clause's table of that
        /// name or alias; PostgreSQL gets it as a second instance joined on its row id.</summary>
        private void UpdateFrom(UpdateSpecification u, Scope scope)
        {
            string target = ((NamedTableReference)u.Target).SchemaObject.BaseIdentifier.Value;
            NamedTableReference table = Tables(u.FromClause.TableReferences).First(n =>
                string.Equals((n.Alias ?? n.SchemaObject.BaseIdentifier).Value, target, StringComparison.OrdinalIgnoreCase)
                || string.Equals(n.SchemaObject.BaseIdentifier.Value, target, StringComparison.OrdinalIgnoreCase));
            Translator t = new Translator(this, scope);
            t.Text.Append("UPDATE ");
            t.Emit(table.SchemaObject);
            t.Text.Append(" AS update_target SET ");
            for (int i = 0; i < u.SetClauses.Count; i++)
            {
                AssignmentSetClause set = (AssignmentSetClause)u.SetClauses[i];
                t.Text.Append((i > 0 ? ", " : "") + set.Column.MultiPartIdentifier.Identifiers.Last().Value + " = ");
                t.Emit(set.NewValue);
            }
            t.Text.Append(" ");
            t.Emit(u.FromClause);
            t.Text.Append(" WHERE update_target.ctid = " + (table.Alias ?? table.SchemaObject.BaseIdentifier).Value + ".ctid");
            if (u.WhereClause != null)
            {
                t.Text.Append(" AND (");
                t.Emit(u.WhereClause.SearchCondition);
                t.Text.Append(")");
            }
            t.Command().ExecuteNonQuery();
        }

        private static IEnumerable<NamedTableReference> Tables(IEnumerable<TableReference> refs)
        {
            foreach (TableReference r in refs)
            {
                if (r is NamedTableReference) yield return (NamedTableReference)r;
                if (r is JoinTableReference)
                {
                    JoinTableReference j = (JoinTableReference)r;
                    foreach (NamedTableReference n in Tables(new[] { j.FirstTableReference, j.SecondTableReference })) yield return n;
                }
            }
        }

        /// <summary>CREATE TABLE: T-SQL types mapped, IDENTITY an identity column, a computed column
        /// "x AS (expr)" a stored generated column of the type PostgreSQL gives the expression.</summary>
        private void CreateTable(CreateTableStatement s)
        {
            Scope none = new Scope();
            Translator t = new Translator(this, none);
            t.Text.Append("CREATE TABLE ");
            t.Emit(s.SchemaObjectName);
            t.Text.Append(" (");
            List<ColumnDefinition> computed = new List<ColumnDefinition>();
            foreach (ColumnDefinition c in s.Definition.ColumnDefinitions)
            {
                if (c.ComputedColumnExpression != null) { computed.Add(c); continue; }
                if (t.Text[t.Text.Length - 1] != '(') t.Text.Append(", ");
                t.Emit(c);
            }
            t.Text.Append(")");
            t.Command().ExecuteNonQuery();
            foreach (ColumnDefinition c in computed)
            {
                Translator probe = new Translator(this, none);
                probe.Text.Append("SELECT ");
                probe.Emit(c.ComputedColumnExpression);
                probe.Text.Append(" FROM ");
                probe.Emit(s.SchemaObjectName);
                string type;
                using (NpgsqlDataReader r = probe.Command().ExecuteReader(CommandBehavior.SchemaOnly))
                    type = r.GetDataTypeName(0);
                Translator add = new Translator(this, none);
                add.Text.Append("ALTER TABLE ");
                add.Emit(s.SchemaObjectName);
                add.Text.Append(" ADD COLUMN " + c.ColumnIdentifier.Value + " " + type + " GENERATED ALWAYS AS (");
                add.Emit(c.ComputedColumnExpression);
                add.Text.Append(") STORED");
                add.Command().ExecuteNonQuery();
            }
        }

        /// <summary>CREATE PROCEDURE: its text is kept in the database, so any process can call it.</summary>
        private void SaveProc(CreateProcedureStatement s)
        {
            string source = string.Join("", s.ScriptTokenStream.Skip(s.FirstTokenIndex)
                .Take(s.LastTokenIndex - s.FirstTokenIndex + 1).Select(token => token.Text));
            // An existing procedure of the same name is replaced here, where SQL Server's CREATE
            // PROCEDURE fails. The name is lowercased and its schema dropped, so dbo.P and x.P are
            // one procedure.
            using (NpgsqlCommand cmd = new NpgsqlCommand("INSERT INTO tsql_procedure(name, source) VALUES ($1, $2) "
                + "ON CONFLICT (name) DO UPDATE SET source = excluded.source", conn, tx))
            {
                cmd.Parameters.Add(new NpgsqlParameter { Value = s.ProcedureReference.Name.BaseIdentifier.Value.ToLowerInvariant() });
                cmd.Parameters.Add(new NpgsqlParameter { Value = source });
                cmd.ExecuteNonQuery();
            }
        }

        private void Exec(ExecuteSpecification spec, Scope scope)
        {
            ExecutableProcedureReference proc = (ExecutableProcedureReference)spec.ExecutableEntity;
            Dictionary<string, object> args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (ExecuteParameter p in proc.Parameters)
                args[p.Variable.Name] = Eval(p.ParameterValue, scope);
            // The procedure's return code is dropped and OUTPUT arguments are not written back, so
            // EXEC @r = P and @v OUTPUT leave the caller's variables unchanged, unlike SQL Server.
            CallProc(proc.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value, args);
        }

        /// <summary>Runs a kept procedure with its own variables; the result is its RETURN value, else 0.</summary>
        private int CallProc(string name, Dictionary<string, object> args)
        {
            object source;
            using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT source FROM tsql_procedure WHERE name = $1", conn, tx))
            {
                cmd.Parameters.Add(new NpgsqlParameter { Value = name.ToLowerInvariant() });
                source = cmd.ExecuteScalar();
            }
            if (source == null) throw new Exception("Could not find stored procedure '" + name + "'.");
            CreateProcedureStatement proc;
            lock (procedures)
                if (!procedures.TryGetValue((string)source, out proc))
                    procedures[(string)source] = proc = (CreateProcedureStatement)Parse((string)source).Batches[0].Statements[0];
            Scope scope = new Scope();
            foreach (ProcedureParameter p in proc.Parameters)
            {
                object value;
                // A parameter with no argument and no default starts as null. SQL Server refuses
                // such a call, saying the parameter was not supplied.
                if (!args.TryGetValue(p.VariableName.Value, out value) && p.Value != null) value = Eval(p.Value, scope);
                scope[p.VariableName.Value] = new Variable { Type = DbType(p.DataType), Value = value };
            }
            foreach (string given in args.Keys)
                if (!scope.ContainsKey(given))
                    throw new Exception("Procedure or function " + name + " has too many arguments specified (" + given + ").");
            try { RunList(proc.StatementList.Statements, scope); }
            catch (ReturnSignal r) { return r.Code; }
            return 0;
        }

        private static NpgsqlDbType DbType(SqlDbType type)
        {
            switch (type)
            {
                case SqlDbType.BigInt: return NpgsqlDbType.Bigint;
                case SqlDbType.Int: return NpgsqlDbType.Integer;
                case SqlDbType.DateTime: return NpgsqlDbType.Timestamp;
                case SqlDbType.Float: return NpgsqlDbType.Double;
                default: return NpgsqlDbType.Unknown;   // strings: PostgreSQL infers their type, as T-SQL converts them
            }
        }

        private static NpgsqlDbType DbType(DataTypeReference type)
        {
            SqlDbType sqlType;
            SqlDataTypeReference sql = type as SqlDataTypeReference;
            return sql != null && Enum.TryParse(sql.SqlDataTypeOption.ToString(), out sqlType) ? DbType(sqlType) : NpgsqlDbType.Unknown;
        }

        private static NpgsqlParameter Bind(Variable v)
        {
            object value = v.Value;
            if (value != null)
            {
                switch (v.Type)
                {
                    case NpgsqlDbType.Bigint: value = Convert.ToInt64(value, CultureInfo.InvariantCulture); break;
                    case NpgsqlDbType.Integer: value = Convert.ToInt32(value, CultureInfo.InvariantCulture); break;
                    case NpgsqlDbType.Double: value = Convert.ToDouble(value, CultureInfo.InvariantCulture); break;
                    case NpgsqlDbType.Timestamp: value = Convert.ToDateTime(value, CultureInfo.InvariantCulture); break;
                    default:
                        value = value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff") : Convert.ToString(value, CultureInfo.InvariantCulture);
                        break;
                }
            }
            return new NpgsqlParameter { NpgsqlDbType = v.Type, Value = value ?? DBNull.Value };
        }

        /// <summary>Writes one statement or expression as PostgreSQL takes it, variables as $n.</summary>
        private class Translator
        {
            public readonly StringBuilder Text = new StringBuilder();
            private readonly TSqlRunner runner;
            private readonly Scope scope;
            private readonly List<string> names = new List<string>();
            private readonly Dictionary<int, TSqlFragment> special = new Dictionary<int, TSqlFragment>();

            public Translator(TSqlRunner runner, Scope scope)
            {
                this.runner = runner;
                this.scope = scope;
            }

            public NpgsqlCommand Command()
            {
                NpgsqlCommand cmd = new NpgsqlCommand(Text.ToString(), runner.conn, runner.tx);
                foreach (string name in names)
                {
                    // This check happens only when a statement using the variable runs, where SQL
                    // Server rejects the whole batch before running any of it.
                    if (!scope.ContainsKey(name)) throw new Exception("Must declare the scalar variable \"" + name + "\".");
                    cmd.Parameters.Add(Bind(scope[name]));
                }
                return cmd;
            }

            public void Find(TSqlFragment f)
            {
                f.Accept(new Finder(special));
            }

            public void Emit(TSqlFragment f)
            {
                Find(f);
                if (f is ExistsPredicate) Text.Append(" EXISTS");   // its tokens begin after the keyword
                Emit(f.FirstTokenIndex, f.LastTokenIndex, f.ScriptTokenStream);
            }

            public void Emit(int first, int last, IList<TSqlParserToken> tokens)
            {
                for (int i = first; i <= last; i++)
                {
                    TSqlFragment f;
                    if (special.TryGetValue(i, out f))
                    {
                        special.Remove(i);
                        EmitSpecial(f);
                        i = f.LastTokenIndex;
                        continue;
                    }
                    TSqlParserToken token = tokens[i];
                    string text = token.Text;
                    switch (token.TokenType)
                    {
                        case TSqlTokenType.Variable:
                            if (!names.Contains(text)) names.Add(text);
                            text = "$" + (names.IndexOf(text) + 1);
                            break;
                        case TSqlTokenType.QuotedIdentifier:
                            text = "\"" + text.Substring(1, text.Length - 2).Replace("]]", "]").Replace("\"", "\"\"").ToLowerInvariant() + "\"";
                            break;
                        case TSqlTokenType.Identifier:
                            string function;
                            if (functions.TryGetValue(text, out function)) text = function;
                            break;
                    }
                    // tokens that touch in T-SQL (1=1Order By) get a space between them
                    if (Text.Length > 0 && IsWord(Text[Text.Length - 1]) && text.Length > 0 && (IsWord(text[0]) || text[0] == '$'))
                        Text.Append(' ');
                    Text.Append(text);
                }
            }

            private static bool IsWord(char c)
            {
                return char.IsLetterOrDigit(c) || c == '_';
            }

            private void EmitSpecial(TSqlFragment f)
            {
                if (f is ConvertCall)
                {
                    ConvertCall c = (ConvertCall)f;
                    Text.Append(" CAST(");
                    Emit(c.Parameter);
                    Text.Append(" AS " + TypeName(c.DataType) + ")");
                }
                else if (f is FunctionCall)   // DateDiff(unit, a, b)
                {
                    FunctionCall c = (FunctionCall)f;
                    Text.Append(" datediff('" + c.ScriptTokenStream[c.Parameters[0].FirstTokenIndex].Text + "', ");
                    Emit(c.Parameters[1]);
                    Text.Append(", ");
                    Emit(c.Parameters[2]);
                    Text.Append(")");
                }
                else if (f is DataTypeReference)
                    Text.Append(" " + TypeName((DataTypeReference)f));
                else if (f is IdentityOptions)
                    Text.Append(" GENERATED BY DEFAULT AS IDENTITY");
                else   // the target of DELETE written without FROM
                {
                    Text.Append(" FROM ");
                    Emit(f.FirstTokenIndex, f.LastTokenIndex, f.ScriptTokenStream);
                }
            }

            private static string TypeName(DataTypeReference type)
            {
                SqlDataTypeReference sql = (SqlDataTypeReference)type;
                if (sql.Parameters.Any(p => p is MaxLiteral)) return "text";
                string name = sql.SqlDataTypeOption == SqlDataTypeOption.DateTime ? "timestamp" : sql.Name.BaseIdentifier.Value;
                return sql.Parameters.Count == 0 ? name : name + "(" + string.Join(",", sql.Parameters.Select(p => p.Value)) + ")";
            }
        }

        /// <summary>Finds the parts of a fragment that PostgreSQL needs written another way.</summary>
        private class Finder : TSqlFragmentVisitor
        {
            private readonly Dictionary<int, TSqlFragment> special;

            public Finder(Dictionary<int, TSqlFragment> special) { this.special = special; }

            private void Add(TSqlFragment f)
            {
                if (!special.ContainsKey(f.FirstTokenIndex)) special[f.FirstTokenIndex] = f;
            }

            public override void Visit(ConvertCall node) { Add(node); }
            public override void Visit(FunctionCall node)
            {
                if (node.FunctionName.Value.Equals("DateDiff", StringComparison.OrdinalIgnoreCase)) Add(node);
            }
            public override void Visit(ColumnDefinition node)
            {
                if (node.DataType != null) Add(node.DataType);
                if (node.IdentityOptions != null) Add(node.IdentityOptions);
            }
            public override void Visit(DeleteSpecification node)
            {
                IList<TSqlParserToken> tokens = node.ScriptTokenStream;
                int i = node.Target.FirstTokenIndex - 1;
                while (tokens[i].TokenType == TSqlTokenType.WhiteSpace) i--;
                if (tokens[i].TokenType != TSqlTokenType.From) Add(node.Target);
            }
        }
    }
}
