// Stand-in for the database engine and its driver, which can't be had here: a cursor on one
// table, held as a DataTable. It is its own record buffer, field schema and index schema. The
// records it sees pass the filter and the record-level security, in the order of the current
// index; FetchFirst and FetchEQ read them afresh, FetchNext and FetchPrevious step through them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace Sage.Data.Pervasive.Transactional {
	public class Cursor :
		IDataCursor, IDataCursorEx, IDataRecordLock, IDataRecordSecurity, IDataFilter, IDataChange,
		IDataRecordBuffer, IDataFieldSchema, IDataIndexSchema {
		private Connection _connection;
		private DataTable _table;
		private string[][] _indexes;
		private int _index = 0;
		private ArrayList _filters = new ArrayList ();
		// The values each security field may hold, while record-level security is on.
		private Dictionary<string, List<string>> _grants = new Dictionary<string, List<string>> ();
		private List<DataRow> _view = new List<DataRow> ();
		private int _position = -1;
		private DataRow _buffer;

		public Cursor (Connection connection, DataTable table)
		{
			_connection = connection;
			_table = table;
			_indexes = ((string) table.ExtendedProperties["INDEXES"]).Split (';').Select (index => index.Split (',')).ToArray ();
			_buffer = table.NewRow ();
		}

		public IDataRecordBuffer RecordBuffer { get { return this; } }
		public IDataIndexSchema IndexSchema { get { return this; } }
		public IDataFieldSchema FieldSchema { get { return this; } }
		public int Index { get { return _index; } set { _index = value; } }

		public object this[string fieldName] {
			get { return _buffer[fieldName]; }
			set { _buffer[fieldName] = value; }
		}

		public void GetValues (object[] values)
		{
			_buffer.ItemArray.CopyTo (values, 0);
		}

		public int FieldCount { get { return _table.Columns.Count; } }

		public int GetFieldNumByOrdinal (int ordinal)
		{
			return ordinal + 1;
		}

		public int GetFieldNum (string fieldName)
		{
			return _table.Columns.IndexOf (fieldName) + 1;
		}

		public string GetFieldName (int fieldNum)
		{
			return _table.Columns[fieldNum - 1].ColumnName;
		}

		public Type GetFieldType (int fieldNum)
		{
			return _table.Columns[fieldNum - 1].DataType;
		}

		public string GetFieldDescription (int fieldNum)
		{
			return _table.Columns[fieldNum - 1].Caption;
		}

		public int IndexCount { get { return _indexes.Length; } }

		public int GetIndexNumByOrdinal (int ordinal)
		{
			return ordinal;
		}

		public int[] GetIndexFieldNumbers (int index)
		{
			return _indexes[index].Select (GetFieldNum).ToArray ();
		}

		public bool FetchFirst ()
		{
			_view = Visible ();
			return Move (0);
		}

		public bool FetchNext ()
		{
			return Move (_position + 1);
		}

		public bool FetchPrevious ()
		{
			return Move (_position - 1);
		}

		public bool FetchEQ ()
		{
			_view = Visible ();
			return Move (_view.FindIndex (row => _indexes[_index].All (field => Compare (row[field], _buffer[field]) == 0)));
		}

		public int FetchCount ()
		{
			return _table.Rows.Cast<DataRow> ().Count (Passes);
		}

		public void FetchDefaults ()
		{
			_buffer = _table.NewRow ();
		}

		public void Close ()
		{
			_view.Clear ();
			_table = null;
		}

		public void SetFilter (ArrayList filters, bool pushDown)
		{
			_filters = filters;
		}

		public void ClearFilter ()
		{
			_filters = new ArrayList ();
		}

		// A table with no grants stays open. Otherwise the user needs grants on it, and the
		// records must hold one of the granted values in each granted field (of those named in
		// settings, where it is given).
		public void EnableRLS (ArrayList settings)
		{
			DataTable security = _connection.Load ("ZZ_SECURITY") ?? new DataTable ();
			List<DataRow> grants = security.Rows.Cast<DataRow> ().Where (row => _table.TableName.Equals (row["TABLE_NAME"])).ToList ();
			List<DataRow> mine = grants.Where (row => _connection.UserID.Equals (row["USER_ID"])).ToList ();
			if (grants.Count > 0 && mine.Count == 0) {
				throw new TSMarshalDataException (
					"No record-level permissions for " + _table.TableName, tsErrorCodes.Tx_ERROR_RLS_PERMISSIONS_FOR_FILE);
			}
			_grants = mine.Where (row => settings == null || settings.Contains (row["FIELD_NAME"]))
				.GroupBy (row => (string) row["FIELD_NAME"], row => (string) row["FIELD_VALUE"])
				.ToDictionary (field => field.Key, field => field.ToList ());
		}

		public void DisableRLS (ArrayList settings)
		{
			_grants.Clear ();
		}

		public void LockRecord ()
		{
			_connection.Lock (Key (_view[_position]));
		}

		public void UnlockAllRecords ()
		{
			_connection.UnlockAll ();
		}

		public void Insert ()
		{
			DataRow row = _table.NewRow ();
			row.ItemArray = _buffer.ItemArray;
			CheckKey (row, null);
			_table.Rows.Add (row);
			_connection.Save (_table);
		}

		public void Update ()
		{
			DataRow row = _view[_position];
			_connection.CheckUnlocked (Key (row));
			CheckKey (_buffer, row);
			row.ItemArray = _buffer.ItemArray;
			_connection.Save (_table);
		}

		// The record leaves the records seen, so the next FetchNext gives the one after it.
		public void Delete ()
		{
			DataRow row = _view[_position];
			_connection.CheckUnlocked (Key (row));
			_table.Rows.Remove (row);
			_view.RemoveAt (_position--);
			_connection.Save (_table);
		}

		// Before the first record or after the last, the cursor stays just outside the records.
		private bool Move (int position)
		{
			_position = Math.Max (-1, Math.Min (position, _view.Count));
			if (_position == -1 || _position == _view.Count) {
				return false;
			}
			_buffer.ItemArray = _view[_position].ItemArray;
			return true;
		}

		private List<DataRow> Visible ()
		{
			string[] fields = _indexes[_index];
			return _table.Rows.Cast<DataRow> ().Where (Passes)
				.OrderBy (row => row, Comparer<DataRow>.Create (
					(left, right) => fields.Select (field => Compare (left[field], right[field])).FirstOrDefault (order => order != 0)))
				.ToList ();
		}

		// AND binds tighter than OR: the record passes when every condition of one AND run does.
		private bool Passes (DataRow row)
		{
			if (!_grants.All (grant => grant.Value.Contains (row[grant.Key].ToString ()))) {
				return false;
			}
			bool any = _filters.Count == 0;
			bool all = true;
			foreach (ValueFilter filter in _filters) {
				all = all && Test (row, filter);
				if (filter._connector != FilterConnector.AND) {
					any = any || all;
					all = true;
				}
			}
			return any;
		}

		private bool Test (DataRow row, ValueFilter filter)
		{
			object value = row[filter._fieldNumber - 1];
			object other = filter._valueIsFieldNumber ? row[(int) filter._value - 1] : filter._value;
			if (filter._compareOperator == FilterCompareOperator.LIKE || filter._compareOperator == FilterCompareOperator.NOTLIKE) {
				string pattern = "^" + Regex.Escape (other.ToString ()).Replace ("%", ".*").Replace ("_", ".") + "$";
				return Regex.IsMatch (value.ToString (), pattern, RegexOptions.Singleline) == (filter._compareOperator == FilterCompareOperator.LIKE);
			}
			int order = Compare (value, other);
			switch (filter._compareOperator) {
				case FilterCompareOperator.EQUAL:
					return order == 0;
				case FilterCompareOperator.NOTEQUAL:
					return order != 0;
				case FilterCompareOperator.LESSTHAN:
					return order < 0;
				case FilterCompareOperator.GREATERTHAN:
					return order > 0;
				case FilterCompareOperator.LESSTHANEQ:
					return order <= 0;
				default:
					return order >= 0;
			}
		}

		private static int Compare (object left, object right)
		{
			return Comparer.Default.Compare (left, right);
		}

		// The key of a record: its table and the values of its unique key, the first index.
		private string Key (DataRow row)
		{
			return _table.TableName + ":" + string.Join (",", _indexes[0].Select (field => row[field]));
		}

		private void CheckKey (DataRow record, DataRow current)
		{
			string key = Key (record);
			if (_table.Rows.Cast<DataRow> ().Any (row => row != current && Key (row) == key)) {
				throw new TSMarshalDataException ("Duplicate key " + key, tsErrorCodes.Tx_ERROR_DUPLICATE_KEY);
			}
		}
	}
}
