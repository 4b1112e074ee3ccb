// Stand-in for the database engine and its driver, which can't be had here: a connection to a
// data folder that holds one <TABLE>.xml file a table, as DataTable.WriteXml writes it with its
// schema. The table's indexes are listed in its extended property INDEXES: indexes split by ';',
// the fields of one by ','; the first index is the table's unique key.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace Sage.Data.Pervasive.Transactional {
	public class ConnectionFactory {
		public static IDataConnection CreateConnection (string type)
		{
			if (type != "Transactional") {
				throw new ArgumentException ("Unknown connection type " + type);
			}
			return new Connection ();
		}
	}

	public class Connection :
		IDataConnection, IDataTransaction {
		// Record locks of all connections of the process, by record key.
		private static Dictionary<string, Connection> _locks = new Dictionary<string, Connection> ();
		private string _folder = null;
		// The tables read or changed inside a transaction; null outside one.
		private Dictionary<string, DataTable> _pending = null;

		public string DatabaseQualifier { get; set; }
		public string UserID { get; set; }
		public string Password { get; set; }

		public void Open ()
		{
			_folder = Path.GetFullPath (DatabaseQualifier);
			if (!Directory.Exists (_folder)) {
				throw new TSMarshalDataException ("No data folder " + _folder, tsErrorCodes.Tx_ERROR_NO_DATA_FOLDER);
			}
		}

		public void Close ()
		{
			UnlockAll ();
			_pending = null;
		}

		public IDataCursor CreateCursor (string tableName, CursorMode mode, bool transactional)
		{
			DataTable table = tableName == "ZZ_SCHEMA_TABLES" ? SchemaTables () : Load (tableName);
			return table == null ? null : new Cursor (this, table);
		}

		public void CreateFile (string fileName, string dictionaryName)
		{
			DataTable dictionary = Load (dictionaryName);
			if (dictionary == null || File.Exists (FilePath (fileName))) {
				throw new TSMarshalDataException (
					"Cannot create " + fileName + " from " + dictionaryName, tsErrorCodes.Tx_ERROR_CREATE_FILE);
			}
			DataTable table = dictionary.Clone ();
			table.TableName = fileName;
			table.WriteXml (FilePath (fileName), XmlWriteMode.WriteSchema);
		}

		public IDataTransaction BeginTransaction ()
		{
			_pending = new Dictionary<string, DataTable> ();
			return this;
		}

		public void Commit ()
		{
			Dictionary<string, DataTable> pending = _pending;
			_pending = null;
			foreach (DataTable table in pending.Values) {
				Save (table);
			}
		}

		public void Rollback ()
		{
			_pending = null;
		}

		internal DataTable Load (string tableName)
		{
			if (_pending != null && _pending.ContainsKey (tableName)) {
				return _pending[tableName];
			}
			if (!File.Exists (FilePath (tableName))) {
				return null;
			}
			DataTable table = new DataTable ();
			table.ReadXml (FilePath (tableName));
			if (_pending != null) {
				_pending[tableName] = table;
			}
			return table;
		}

		// Outside a transaction a change is written at once; inside one, at Commit.
		internal void Save (DataTable table)
		{
			if (_pending == null) {
				table.WriteXml (FilePath (table.TableName), XmlWriteMode.WriteSchema);
			}
		}

		// A record's key in the lock table is its folder, table and key values.
		internal void Lock (string key)
		{
			lock (_locks) {
				CheckUnlocked (key);
				_locks[Path.Combine (_folder, key)] = this;
			}
		}

		internal void CheckUnlocked (string key)
		{
			lock (_locks) {
				Connection owner;
				if (_locks.TryGetValue (Path.Combine (_folder, key), out owner) && owner != this) {
					throw new TSMarshalDataException ("Record " + key + " is locked", tsErrorCodes.Tx_ERROR_RECORD_LOCKED);
				}
			}
		}

		internal void UnlockAll ()
		{
			lock (_locks) {
				foreach (KeyValuePair<string, Connection> entry in new List<KeyValuePair<string, Connection>> (_locks)) {
					if (entry.Value == this) {
						_locks.Remove (entry.Key);
					}
				}
			}
		}

		private string FilePath (string tableName)
		{
			return Path.Combine (_folder, tableName + ".xml");
		}

		private DataTable SchemaTables ()
		{
			DataTable table = new DataTable ("ZZ_SCHEMA_TABLES");
			table.Columns.Add ("TABLE_NAME", typeof (string));
			table.ExtendedProperties["INDEXES"] = "TABLE_NAME";
			foreach (string file in Directory.GetFiles (_folder, "*.xml")) {
				table.Rows.Add (Path.GetFileNameWithoutExtension (file));
			}
			return table;
		}
	}
}
