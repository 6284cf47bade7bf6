// Stand-in for SQL Server: the databases, loaded from one T-SQL script per database
// (CREATE TABLE dbo.X (…) and INSERT INTO dbo.X (…) VALUES (…), …); master, tempdb, model and msdb always exist.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    internal sealed class Column
    {
        public string Name;
        public SqlType Type;
        public bool Nullable = true;
    }

    internal sealed class Table
    {
        public string Name;
        public int ObjectId;
        public readonly List<Column> Columns = new List<Column>();
        public readonly List<object[]> Rows = new List<object[]>();

        public int IndexOf(string column) =>
            Columns.FindIndex(c => string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase));
    }

    internal sealed class Database
    {
        public string Name;
        public int Id;
        public readonly Dictionary<string, Table> Tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
    }

    internal sealed class Catalog
    {
        public readonly Dictionary<string, Database> Databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);

        public Database Find(string name) => name != null && Databases.TryGetValue(name, out var db) ? db : null;

        /// <summary>Loads every &lt;database&gt;.sql of the folder; the four system databases come first (ids 1–4), the others by name.</summary>
        public static Catalog Load(string folder)
        {
            var catalog = new Catalog();
            var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.sql").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList() : new List<string>();
            var names = new List<string> { "master", "tempdb", "model", "msdb" };
            names.AddRange(files.Select(Path.GetFileNameWithoutExtension).Where(n => !names.Contains(n, StringComparer.OrdinalIgnoreCase)));
            foreach (var name in names)
                catalog.Databases[name] = new Database { Name = name, Id = catalog.Databases.Count + 1 };
            foreach (var file in files)
            {
                var db = catalog.Find(Path.GetFileNameWithoutExtension(file));
                try
                {
                    LoadScript(db, File.ReadAllText(file));
                }
                catch (SqlError ex)
                {
                    throw new InvalidDataException(Path.GetFileName(file) + ": " + ex.Message, ex);
                }
            }
            return catalog;
        }

        private static void LoadScript(Database db, string script)
        {
            foreach (var statement in Engine.Parse(script))
            {
                switch (statement)
                {
                    case CreateTableStatement create:
                        CreateTable(db, create);
                        break;
                    case InsertStatement insert:
                        Insert(db, insert);
                        break;
                    default:
                        throw new SqlError(50000, "line " + statement.StartLine + ": the stand-in loads only CREATE TABLE and INSERT … VALUES, not: " + Engine.Text(statement));
                }
            }
        }

        private static void CreateTable(Database db, CreateTableStatement create)
        {
            var name = create.SchemaObjectName;
            if (name.SchemaIdentifier != null && !name.SchemaIdentifier.Value.Equals("dbo", StringComparison.OrdinalIgnoreCase))
                throw new SqlError(2760, "The stand-in keeps tables of schema dbo only: " + Engine.Text(name));
            if (db.Tables.ContainsKey(name.BaseIdentifier.Value))
                throw new SqlError(2714, "There is already an object named '" + name.BaseIdentifier.Value + "' in the database.");
            // The object id comes from a fixed formula of the database id and the table count,
            // whereas SQL Server assigns object ids itself.
            var table = new Table { Name = name.BaseIdentifier.Value, ObjectId = 245575913 + db.Id * 100003 + db.Tables.Count * 16001 };
            foreach (var definition in create.Definition.ColumnDefinitions)
            {
                var column = new Column
                {
                    Name = definition.ColumnIdentifier.Value,
                    Type = Engine.TypeOf(definition.DataType, false),
                };
                foreach (var constraint in definition.Constraints)
                {
                    if (constraint is NullableConstraintDefinition nullable) column.Nullable = nullable.Nullable;
                    if (constraint is UniqueConstraintDefinition unique && unique.IsPrimaryKey) column.Nullable = false;
                }
                table.Columns.Add(column);
            }
            db.Tables[table.Name] = table;
        }

        private static void Insert(Database db, InsertStatement insert)
        {
            var spec = insert.InsertSpecification;
            var target = (spec.Target as NamedTableReference)?.SchemaObject;
            if (target == null || !db.Tables.TryGetValue(target.BaseIdentifier.Value, out var table))
                throw new SqlError(208, "Invalid object name '" + Engine.Text(spec.Target) + "'.");
            var indexes = spec.Columns.Count == 0
                ? Enumerable.Range(0, table.Columns.Count).ToArray()
                : spec.Columns.Select(c =>
                {
                    int i = table.IndexOf(c.MultiPartIdentifier.Identifiers.Last().Value);
                    if (i < 0) throw new SqlError(207, "Invalid column name '" + c.MultiPartIdentifier.Identifiers.Last().Value + "'.");
                    return i;
                }).ToArray();
            if (!(spec.InsertSource is ValuesInsertSource values))
                throw new SqlError(50000, "The stand-in loads INSERT … VALUES only: " + Engine.Text(insert));
            foreach (var rowValue in values.RowValues)
            {
                // Any mismatch gives 110, the "fewer columns" message, even when there are fewer
                // values than columns, where SQL Server reports 109.
                if (rowValue.ColumnValues.Count != indexes.Length)
                    throw new SqlError(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause (line " + rowValue.StartLine + ").");
                // Columns missing from the column list stay NULL. CreateTable does not read
                // DEFAULT or IDENTITY definitions, whereas SQL Server fills those columns in.
                var row = new object[table.Columns.Count];
                for (int i = 0; i < indexes.Length; i++)
                {
                    try { row[indexes[i]] = Values.Convert(Engine.Constant(rowValue.ColumnValues[i]), table.Columns[indexes[i]].Type); }
                    catch (SqlError e) { throw new SqlError(e.Number, e.Message + " (" + table.Columns[indexes[i]].Name + ", line " + rowValue.StartLine + ")"); }
                }
                for (int i = 0; i < table.Columns.Count; i++)
                    if (row[i] == null && !table.Columns[i].Nullable)
                        throw new SqlError(515, "Cannot insert the value NULL into column '" + table.Columns[i].Name + "', table '" + db.Name + ".dbo." + table.Name + "' (line " + rowValue.StartLine + ").");
                table.Rows.Add(row);
            }
        }
    }
}
