// Stand-in for DevExpress XPO's data store layer: tables, statements, results and a store kept in
// an XML file (InMemoryDataStore with a Data Source), whose data survives a restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace DevExpress.Xpo.DB {
    public class DBTable {
        public string Name { get; set; }
        public List<string> Columns { get; set; } = new List<string>();
    }
    /// <summary>Reads the columns of a table's rows, of all rows or of those whose Column equals Value.</summary>
    public class SelectStatement {
        public string Table { get; set; }
        public List<string> Columns { get; set; }
        /// <summary>
        /// Column and Value allow one equality filter only, where XPO's select statement carries a
        /// criteria condition.
        /// </summary>
        public string Column { get; set; }
        public object Value { get; set; }
    }
    /// <summary>
    /// One statement class with a Kind stands in for XPO's separate insert, update and delete
    /// statement classes.
    /// </summary>
    public enum ModificationKind { Insert, Update, Delete }
    /// <summary>Inserts, updates or deletes the row of a table with the key Key; an insert without a key gets a new one.</summary>
    public class ModificationStatement {
        public ModificationKind Kind { get; set; }
        public string Table { get; set; }
        public object Key { get; set; }
        public string ObjectType { get; set; }
        public List<string> Columns { get; set; } = new List<string>();
        public object[] Values { get; set; } = new object[0];
    }
    public class SelectStatementResult {
        public List<object[]> Rows { get; set; } = new List<object[]>();
    }
    public class SelectedData {
        public SelectStatementResult[] ResultSet { get; set; }
    }
    public class ModificationResult {
        /// <summary>The key each statement's row has, in statement order.</summary>
        public object[] Identities { get; set; }
    }
    public enum UpdateSchemaResult { SchemaExists, FirstTableNotExists }

    public interface IDataStore {
        UpdateSchemaResult UpdateSchema(bool dontCreateIfFirstTableNotExist, params DBTable[] tables);
        SelectedData SelectData(params SelectStatement[] selects);
        ModificationResult ModifyData(params ModificationStatement[] dmlStatements);
    }

    public class InMemoryDataStore : IDataStore {
        public class Table {
            public string Name { get; set; }
            public List<string> Columns { get; set; } = new List<string>();
            public List<object[]> Rows { get; set; } = new List<object[]>();
        }
        static readonly XmlSerializer serializer = new XmlSerializer(typeof(List<Table>));
        readonly string file;
        readonly List<Table> tables = new List<Table>();
        public InMemoryDataStore(string file) {
            this.file = Path.GetFullPath(file);
            if (File.Exists(this.file))
                using (var stream = File.OpenRead(this.file)) tables = (List<Table>)serializer.Deserialize(stream);
        }
        Table Find(string name) => tables.FirstOrDefault(t => t.Name == name);
        void Save() {
            using (var stream = File.Create(file)) serializer.Serialize(stream, tables);
        }
        public UpdateSchemaResult UpdateSchema(bool dontCreateIfFirstTableNotExist, params DBTable[] tables) {
            lock (this) {
                if (dontCreateIfFirstTableNotExist && tables.Length > 0 && Find(tables[0].Name) == null) return UpdateSchemaResult.FirstTableNotExists;
                foreach (DBTable dbTable in tables) {
                    Table table = Find(dbTable.Name);
                    if (table == null) this.tables.Add(table = new Table { Name = dbTable.Name });
                    foreach (string column in dbTable.Columns.Except(table.Columns).ToList()) {
                        table.Columns.Add(column);
                        for (int i = 0; i < table.Rows.Count; i++) table.Rows[i] = table.Rows[i].Append(null).ToArray();
                    }
                }
                Save();
                return UpdateSchemaResult.SchemaExists;
            }
        }
        public SelectedData SelectData(params SelectStatement[] selects) {
            lock (this) return new SelectedData { ResultSet = selects.Select(Select).ToArray() };
        }
        SelectStatementResult Select(SelectStatement select) {
            var result = new SelectStatementResult();
            Table table = Find(select.Table);
            if (table == null) return result;
            int filter = select.Column == null ? -1 : table.Columns.IndexOf(select.Column);
            int[] columns = select.Columns.Select(c => table.Columns.IndexOf(c)).ToArray();
            foreach (object[] row in table.Rows.Where(r => filter < 0 || Equals(r[filter], select.Value)))
                result.Rows.Add(columns.Select(i => i < 0 ? null : row[i]).ToArray());
            return result;
        }
        public ModificationResult ModifyData(params ModificationStatement[] dmlStatements) {
            lock (this) {
                var identities = new List<object>();
                foreach (ModificationStatement statement in dmlStatements) {
                    Table table = Find(statement.Table) ?? throw new InvalidOperationException("No table " + statement.Table);
                    object[] row = table.Rows.FirstOrDefault(r => Equals(r[0], statement.Key));
                    if (statement.Kind == ModificationKind.Insert) {
                        row = new object[table.Columns.Count];
                        row[0] = statement.Key ?? table.Rows.Select(r => (int)r[0]).DefaultIfEmpty().Max() + 1;
                        row[table.Columns.IndexOf("ObjectType")] = statement.ObjectType;
                        table.Rows.Add(row);
                    }
                    else if (row == null) throw new InvalidOperationException($"No row {statement.Key} in {statement.Table}");
                    else if (statement.Kind == ModificationKind.Delete) table.Rows.Remove(row);
                    for (int i = 0; i < statement.Columns.Count; i++) row[table.Columns.IndexOf(statement.Columns[i])] = statement.Values[i];
                    identities.Add(row[0]);
                }
                Save();
                return new ModificationResult { Identities = identities.ToArray() };
            }
        }
    }
}
