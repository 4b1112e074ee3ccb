/*
 * Exposes cursor-based table files as ADO.NET DataTables. It covers schema lookups, filtered
 * scans, writes and two-table joins done in memory. OpenConnection must run first: it sets the
 * option flags, opens the connection, keeps a cursor on ZZ_SCHEMA_TABLES for table-name checks and
 * creates the transaction. Every other method uses that shared state. A query either pushes its
 * filters into the cursor or, when it can't, filters the finished DataTable afterwards. Inserts,
 * updates and deletes reuse the same private scan loop, and two-table queries are scanned one
 * table at a time and then matched row by row.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Sage.Configuration;
using Sage.Data.Pervasive.Transactional;

namespace Sage.Data.Pervasive {
	public class DataBridge :
		IDataBridge {
		/// <summary>
		/// Opened by OpenConnection and released by CloseConnection; every cursor is created from
		/// it.
		/// </summary>
		private IDataConnection _connection = null;
		/// <summary>
		/// Long-lived cursor over ZZ_SCHEMA_TABLES. ValidTableName and GetTableNames reposition it,
		/// so those calls move a shared position.
		/// </summary>
		private IDataCursor _tableCursor = null;
		private ITSTransaction _transaction = null;
		/// <summary>
		/// When OpenConnection sets this, EnableSecurity and DisableSecurity call the cursor's RLS
		/// methods even if the filters supplied no RLS settings.
		/// </summary>
		private bool _rlsOn = false;
		/// <summary>
		/// Its negation is passed as the last CreateCursor argument everywhere in this class.
		/// </summary>
		private bool _open_compatible = false;
		/// <summary>
		/// ExecuteNonQuery refuses every insert, update and delete unless this is set.
		/// </summary>
		private bool _can_write = false;
		/// <summary>
		/// PREFILTERING means the cursor itself filters. POSTFILTERING means filter text existed
		/// but produced no cursor filter, so DataTable.Select applies it after the scan.
		/// </summary>
		private enum FilterType {
			NONE, PREFILTERING, POSTFILTERING
		};

		private enum ActionType {
			SELECT, INSERT, UPDATE, DELETE
		};

		#region constants
		private const int XIO_RECORD = 2;
		private const int XIO_HEADER = 1;
		/// <summary>
		/// Sentinel stored in rnfSettings.Key meaning no row-number window was requested.
		/// </summary>
		private const int UNINITIALIZED = -100;
		/// <summary>
		/// Marks an update value of the form "___verb___data" that ResolveValue turns into a
		/// command instead of storing literally.
		/// </summary>
		private const string COMMANDLEADER = "___";
		private const int NOTFOUND = -1;
		/// <summary>
		/// Passed as the only select field, this asks for one row of default record values instead
		/// of stored records.
		/// </summary>
		private const string DEFAULT_VALUES = "__DEFAULT_RECORD_VALUES__";
		#endregion
		#region IDataBridge interface implementation
		public void OpenConnection (
			string datafolder,
			string connectiontype,
			string username,
			string password,
			OpenOptions options)
		{
			// With OpenOptions.None the flags keep their current values, which are false on a new
			// instance.
			if (options != OpenOptions.None) {
				_rlsOn = ((options & OpenOptions.ApplySecurity) == OpenOptions.ApplySecurity);
				_open_compatible = ((options & OpenOptions.SQLCompatible) == OpenOptions.SQLCompatible);
				_can_write = ((options & OpenOptions.AllowWrite) == OpenOptions.AllowWrite);
			}
			_connection = ConnectionFactory.CreateConnection (connectiontype);
			// The data folder is resolved through PathRegistrar before the connection opens.
			_connection.DatabaseQualifier = PathRegistrar.ResolveUrl (datafolder);
			_connection.Password = password;
			_connection.UserID = username;
			_connection.Open ();
			// The connection must be open before this cursor can be created.
			_tableCursor = _connection.CreateCursor ("ZZ_SCHEMA_TABLES", CursorMode.Indexed, !_open_compatible);
			_transaction = new Transaction (_connection);
		}

		public void CloseConnection ()
		{
			// Each member is nulled after closing, so a second call does nothing.
			if (_tableCursor != null) {
				_tableCursor.Close ();
				_tableCursor = null;
			}
			if (_connection != null) {
				_connection.Close ();
				_connection = null;
			}
		}

		public void CreateFile (string fileName, string dictionaryName)
		{
			_connection.CreateFile (fileName, dictionaryName);
			// The schema cursor is reopened after the file is created, so ValidTableName and
			// GetTableNames see the new table.
			_tableCursor.Close ();
			_tableCursor = _connection.CreateCursor ("ZZ_SCHEMA_TABLES", CursorMode.Indexed, !_open_compatible);
			_transaction = new Transaction (_connection);
		}
		public bool ValidTableName (string tablename)
		{
			// Looks up the name as a key in the schema table. FetchEQ returns true on an exact
			// match, and the shared cursor is left on that row.
			_tableCursor.RecordBuffer["TABLE_NAME"] = tablename;
			return _tableCursor.FetchEQ ();
		}

		public ITSFieldInfo[] GetFields (StringCollection tablenames)
		{
			// Collects every field of every listed table. Field names are qualified with the table
			// name only when more than one table is asked for. For example, ["A","B"] gives names
			// tagged "A" and "B", while ["A"] gives untagged names. A table whose cursor is null
			// is skipped. The list is sorted with the field info objects' own comparison before it
			// is returned.
			ArrayList returnValue = new ArrayList ();

			int tCount = tablenames.Count;
			
			foreach (string tablename in tablenames) {
				IDataCursor cursor = _connection.CreateCursor (tablename, CursorMode.Indexed, !_open_compatible);
				if (cursor != null) {
					try {
						IDataFieldSchema fieldSchema = cursor.RecordBuffer.FieldSchema;

						for (int i = 0; i < fieldSchema.FieldCount; i++) {
							string tName = string.Empty;

							if (tCount > 1) {
								tName = tablename;
							}
							int fieldNumber = fieldSchema.GetFieldNumByOrdinal (i);
							tsFieldInfo fieldInfo = new tsFieldInfo (fieldSchema, tName, fieldNumber);
							returnValue.Add (fieldInfo);
						}
					}
					finally {
						cursor.Close ();
					}
				}
			}
			returnValue.Sort ();
			return (ITSFieldInfo[]) returnValue.ToArray (typeof (ITSFieldInfo));
		}

		public DataTable GetRecordCount (string tableName)
		{
			// Always returns a one-column COUNT table. An unknown table gives no rows at all, not
			// a row holding 0.
			DataTable returnValue = new DataTable (tableName);
			returnValue.Columns.Add ("COUNT", typeof(int));
			if (! ValidTableName (tableName)) {
				return returnValue;
			}
			int recordCount = 0;
			IDataCursor cursor = _connection.CreateCursor (tableName, CursorMode.Indexed_NoBuffer, !_open_compatible);
			if (cursor == null) {
				throw new DataBridgeBaseException ("Unable to create cursor for " + tableName);
			}
			// A cursor without IDataCursorEx cannot count records, so the row then holds 0.
			IDataCursorEx cursorEx = cursor as IDataCursorEx;
			if (cursorEx != null) {
				recordCount = cursorEx.FetchCount ();
			}
			returnValue.Rows.Add (recordCount);
			cursor.Close ();
			return returnValue;
		}

		public ITSFieldInfo[] GetFields (string tablename)
		{
			StringCollection tables = new StringCollection ();
			tables.Add (tablename);
			return GetFields (tables);
		}

		public ITSFieldInfo GetFieldObject (string tableName, string fieldName)
		{
			// Returns null when the field number is 0 or when building the field info throws.
			tsFieldInfo returnValue = null;
			IDataCursor cursor = _connection.CreateCursor (tableName, CursorMode.Indexed, !_open_compatible);
			if (cursor != null) {
				try {
					returnValue = new tsFieldInfo (cursor.RecordBuffer.FieldSchema, string.Empty, fieldName);
					if (returnValue.FieldNumber == 0) {
						returnValue = null;
					}
				}
				catch {
					returnValue = null;
				}
				finally {
					cursor.Close ();
				}
			}
			return returnValue;
		}
		public ITSFieldInfo GetFieldObject (StringCollection tableNames, string fieldName)
		{
			ITSFieldInfo returnValue = null;

			//Ok, we have to figure out where that sucker is
			if (fieldName.IndexOf (".") == NOTFOUND && tableNames.Count == 1) {
				returnValue = GetFieldObject (tableNames[0], fieldName);
			}
			else if (fieldName.IndexOf (".") != NOTFOUND) {
				string[] splitField = fieldName.Split (new char[]{'.'});
				if (splitField.Length == 2) {
					IDataCursor cursor = _connection.CreateCursor (splitField[0], CursorMode.Indexed, !_open_compatible);
					if (cursor != null) {
						try {
							returnValue =
								new tsFieldInfo (cursor.RecordBuffer.FieldSchema, splitField[0], splitField[1]);
							if (returnValue.FieldNumber == 0) {
								returnValue = null;
							}
						}
						catch {
							returnValue = null;
						}
						finally {
							cursor.Close ();
						}
					}
				}
			}
			return returnValue;
		}

		public DataTable ExecuteScan (
			string tablename,
			string filters,
			Hashtable parameterHash,
			StringCollection selectFields,
			LockAction lockAction)
		{
			string[] tables;
			DataTable returnValue;
			int recordsAffected;
			try {
				// A comma-separated name selects a join. "A,B" scans A and B separately, each with
				// its part of the filters, and then JoinTables matches the rows. The joined table
				// takes the full "A,B" text as its name.
				tables = tablename.Split (new char[]{','});
				if (tables.Length == 2) {
					ArrayList tableList = new ArrayList ();

					foreach (string tName in tables) {
						returnValue = ExecuteModifiedScan (
							tName,
							filters,
							new ArrayList (tables),
							parameterHash,
							selectFields,
							lockAction,
							out recordsAffected);

						tableList.Add (returnValue);
					}
					returnValue = JoinTables (
						tableList,
						filters,
						new ArrayList (tables),
						selectFields,
						out recordsAffected);
					returnValue.TableName = tablename;
				}
				else if (tables.Length == 1) {
					returnValue = ExecuteScan (
						tablename,
						filters,
						parameterHash,
						selectFields,
						null,
						ActionType.SELECT,
						lockAction,
						out recordsAffected);
				}
				else {
					throw new DataBridgeBaseException ("Only 1 or 2 table queries are allowed.");
				}
			}
			catch (TSMarshalDataException tsDataException) {
				if (tsDataException.GetErrorCode () == tsErrorCodes.Tx_ERROR_RLS_PERMISSIONS_FOR_FILE) {
					throw new SecurityException (tsDataException.Message, tsDataException);
				}
				else if (tsDataException.GetErrorCode () == tsErrorCodes.Tx_HARD_WORKAREA_LIMIT_REACHED) {
					throw new OutOfMemoryException (tsDataException.Message, tsDataException);
				}
				else {
					throw tsDataException;
				}
			}
			return returnValue;
		}

		public void ExecuteNonQuery (
			string tablename,
			string filters,
			Hashtable parameterHash,
			Hashtable values,
			QueryType querytype,
			out int recordsAffected)
		{
			try {
				recordsAffected = 0;
				ActionType action = ActionType.SELECT;
				// Any QueryType other than INSERT, DELETE or UPDATE leaves the action as SELECT
				// and is rejected below, before the write permission is checked.
				switch (querytype) {
					case QueryType.INSERT:
						action = ActionType.INSERT;
						break;
					case QueryType.DELETE:
						action = ActionType.DELETE;
						break;
					case QueryType.UPDATE:
						action = ActionType.UPDATE;
						break;
				}
				if (action == ActionType.SELECT) {
					throw new InvalidOperationException ("Invalid argument, ACTIONTYPE.SELECT");
				}
				if (!_can_write) {
					throw new InvalidOperationException ("You do not have write permission.");
				}
				// Writes use the shared scan loop with no select fields and no locking, so the
				// filters decide which records are changed.
				ExecuteScan (tablename, filters, parameterHash, null, values, action, LockAction.NoLock, out recordsAffected);
			}
			catch (TSMarshalDataException tsDataException) {
				if (tsDataException.GetErrorCode () == tsErrorCodes.Tx_ERROR_RLS_PERMISSIONS_FOR_FILE) {
					throw new SecurityException (tsDataException.Message, tsDataException);
				}
				else if (tsDataException.GetErrorCode () == tsErrorCodes.Tx_HARD_WORKAREA_LIMIT_REACHED) {
					throw new OutOfMemoryException (tsDataException.Message, tsDataException);
				}
				else {
					throw tsDataException;
				}
			}
		}

		public ITSTransaction GetTransaction ()
		{
			return _transaction;
		}
		#endregion //IDataBridge implementation

		public string[] GetTableNames ()
		{
			ArrayList tableNames = new ArrayList ();
			// Walks the shared schema cursor from its first row to its last. Any position left by
			// ValidTableName is discarded.
			bool fetchResult = _tableCursor.FetchFirst ();

			while (fetchResult) {
				tableNames.Add (_tableCursor.RecordBuffer["TABLE_NAME"]);
				fetchResult = _tableCursor.FetchNext ();
			}
			return (tableNames.ToArray (typeof (string)) as string[]);
		}

		private string RemoveSpaces (string source)
		{
			// Only spaces are replaced. For example, "Order Lines" becomes "Order_Lines".
			return source.Replace (" ", "_");
		}

		private DataTable ExecuteScan (
			string tablename,
			string filters,
			Hashtable parameterHash,
			StringCollection selectFields,
			Hashtable values,
			ActionType action,
			LockAction lockAction,
			out int recordsAffected)
		{
			// Core loop shared by queries and writes. SetupTable validates the table and opens the
			// cursor. SetupFilters installs the filters. The records are then walked and each one
			// is either added as a row, deleted or updated, and recordsAffected counts them. An
			// insert writes one record and returns without walking any records.
			recordsAffected = 0;
			bool pushDown = false;
			bool retrieveDefaults = false;

			IDataCursor cursor = null;
			// The table name is first passed through FilterBuilder.GetValue with the parameters,
			// and its result is used as the table to open.
			tablename = (string) FilterBuilder.GetValue (tablename, parameterHash);

			DataTable resultSet = SetupTable (
				tablename,
				selectFields,
				action,
				ref cursor,
				ref retrieveDefaults);

			IDataCursorEx cursorEx = cursor as IDataCursorEx;
			// An empty table ends a SELECT at once with an empty result. An insert carries on so
			// it can add the first record.
			if (cursorEx != null && (cursorEx.FetchCount () == 0) && action == ActionType.SELECT) {
				cursor.Close ();
				return resultSet;
			}

			IDataRecordLock dataRecordLock = cursor as IDataRecordLock;
			// UnlockAll only releases the cursor's locks and returns the empty, column-only table.
			if (lockAction == LockAction.UnlockAll && dataRecordLock != null) {
				dataRecordLock.UnlockAllRecords ();
				cursor.Close ();
				return resultSet;
			}

			ArrayList rlsSettings = null;

			// Key holds the first and Value the last zero-based record position wanted.
			// UNINITIALIZED in Key means there is no window.
			DictionaryEntry rnfSettings = new DictionaryEntry (UNINITIALIZED, 0);

			FilterType type = FilterType.NONE;
			bool fetchResult;
			try {
				type = SetupFilters (cursor, filters, parameterHash, ref pushDown, ref rlsSettings, ref rnfSettings);
				EnableSecurity (cursor, rlsSettings);
				fetchResult = cursor.FetchFirst ();
				int resultCount = 0;

				if (action == ActionType.INSERT) {
					// Defaults are loaded into the record buffer first, so any field missing from
					// values keeps its default value on insert.
					if (cursorEx != null) {
						cursorEx.FetchDefaults ();
					}
					SetValues (cursor, values, ActionType.INSERT);
					recordsAffected = 1;
				}
				else {
					if (type == FilterType.PREFILTERING) {
						// With a cursor filter installed, the cursor steps back one and then
						// forward one, and the loop starts from that FetchNext result instead of
						// the FetchFirst above.
						cursor.FetchPrevious ();
						fetchResult = cursor.FetchNext ();
					}
					if (cursorEx != null && retrieveDefaults) {
						cursorEx.FetchDefaults ();
					}

					while (fetchResult) {
						switch (action) {
							case ActionType.SELECT:
								if (MeetsCriteria (cursor, rnfSettings, resultCount)) {
									if (lockAction == LockAction.LockRecord && dataRecordLock != null) {
										dataRecordLock.LockRecord ();
									}
									AddRow (ref resultSet, cursor, selectFields);
									recordsAffected = recordsAffected + 1;
								}
								break;
							case ActionType.DELETE:
								if (MeetsCriteria (cursor, rnfSettings, resultCount)) {
									DeleteRow (cursor as IDataChange);
									recordsAffected = recordsAffected + 1;
								}
								break;
							case ActionType.UPDATE:
								if (MeetsCriteria (cursor, rnfSettings, resultCount)) {
									SetValues (cursor, values, ActionType.UPDATE);
									recordsAffected = recordsAffected + 1;
								}
								break;
						}
						// Stops once the position counter passes the window end. With Key 2 and
						// Value 4, records at positions 2, 3 and 4 are used, and the record at
						// position 5 is read before the loop breaks.
						if ((int) rnfSettings.Key != UNINITIALIZED &&
							resultCount > (int) rnfSettings.Value) {
							break;
						}

						fetchResult = cursor.FetchNext ();
						resultCount++;
						// In defaults mode the buffer already holds the default values, so exactly
						// one row is added.
						if (retrieveDefaults) {
							break;
						}
					}
				}
			}
			finally {
				// Runs on both normal and exceptional exit. Security is switched off with the same
				// settings used to switch it on, and the BeginLoadData from SetupTable is closed.
				// recordsAffected counts rows before post-filtering and is not reduced by it.
				DisableSecurity (cursor, rlsSettings);
				cursor.Close ();
				resultSet.EndLoadData ();
				if (type == FilterType.POSTFILTERING) {
					resultSet = PerformPostFiltering (resultSet, filters, parameterHash);
				}
			}
			return resultSet;
		}

		private DataTable PerformPostFiltering (DataTable dataTable, string filters, Hashtable parameters)
		{
			try {
				// Clone copies only the schema, so the new table starts empty. Matching rows are
				// then copied into it by value.
				DataTable returnValue = dataTable.Clone ();
				StringBuilder builder = new StringBuilder (filters);
				// Parameter names are replaced with their values as invariant text. Strings are quoted
				// with doubled inner quotes, so "O'Neil" becomes 'O''Neil' for DataTable.Select, and
				// dates are written #MM/dd/yyyy HH:mm:ss#.
				foreach (DictionaryEntry entry in parameters) {
					// Other values, such as numbers, are written with invariant culture, so 1.5
					// stays "1.5" whatever the thread culture is.
					string myValue = Convert.ToString (entry.Value, CultureInfo.InvariantCulture);
					if (entry.Value is string) {
						myValue = String.Format ("'{0}'", ((string) entry.Value).Replace ("'", "''"));
					}
					else if (entry.Value is DateTime) {
						myValue = String.Format (CultureInfo.InvariantCulture, "#{0:MM/dd/yyyy HH:mm:ss}#", entry.Value);
					}
					builder.Replace ((string) entry.Key, myValue);
				}
				DataRow[] rows = dataTable.Select (builder.ToString ());
				foreach (DataRow row in rows) {
					returnValue.Rows.Add (row.ItemArray);
				}
				dataTable = returnValue;
			}
			catch (Exception ex) {
				// Any failure is rethrown as ApplicationException carrying only the original
				// message.
				throw new ApplicationException (
					string.Format ("Error in post-filtering step: {0}", ex.Message));
			}
			return dataTable;
		}

		private void EnableSecurity (IDataCursor cursor, ArrayList rlsSettings)
		{
			if (cursor is IDataRecordSecurity) {
				IDataRecordSecurity dataSec = (IDataRecordSecurity) cursor;
				// RLS is enabled when the filters supplied settings or when the connection-wide
				// flag is on.
				if ((rlsSettings != null) || _rlsOn) { //If explicit, or global
					dataSec.EnableRLS (rlsSettings);
				}
			}
		}

		private void DisableSecurity (IDataCursor cursor, ArrayList rlsSettings)
		{
			if (cursor is IDataRecordSecurity) {
				IDataRecordSecurity dataSec = cursor as IDataRecordSecurity;
				if (dataSec != null) {
					// Uses the same condition as EnableSecurity, so each enable has a matching
					// disable.
					if ((rlsSettings != null) || _rlsOn) {
						dataSec.DisableRLS (rlsSettings);
					}
				}
			}
		}

		private object ResolveValue (IDataCursor cursor, object currentValue, ActionType type)
		{
			// Only updates can carry commands. Inserts store the string exactly as given.
			if (type != ActionType.UPDATE) {
				return currentValue;
			}
			object returnValue = currentValue;
			if (currentValue is string) {
				string commandString = (string) currentValue;
				// A command needs text after the leading marker and a second marker after it.
				// "___ITSFieldInfo___X" splits into the verb "ITSFieldInfo" and the data "X". A
				// string without the second marker is stored unchanged.
				if (commandString.Length > COMMANDLEADER.Length &&
					commandString.Substring (0, COMMANDLEADER.Length) == COMMANDLEADER) {
					int pos = commandString.IndexOf (COMMANDLEADER, COMMANDLEADER.Length);
					if (pos != NOTFOUND) {
						string commandVerb = commandString.Substring (COMMANDLEADER.Length, pos - COMMANDLEADER.Length);
						string command = commandString.Substring (pos + COMMANDLEADER.Length);
						returnValue = ProcessCommand (cursor, commandVerb, command);
					}
				}
			}
			return returnValue;
		}

		private FilterType
			SetupFilters (
				IDataCursor cursor,
				string filters,
				Hashtable parameterHash,
				ref bool pushDown,
				ref ArrayList rlsSettings,
				ref DictionaryEntry rnfSettings)
		{
			IDataFilter dataFilter = cursor as IDataFilter;
			if (dataFilter != null) {
				// Clears any filter left on the cursor before the new one is installed.
				dataFilter.ClearFilter ();
			}
			FilterType returnValue = FilterType.NONE;
			if (dataFilter != null && filters.Length != 0) {
				FilterBuilder.PushDownOverride pushOverride = FilterBuilder.PushDownOverride.NOOVERRIDE;
				ParenRemover remover = new ParenRemover ();
				ArrayList parsedFilters = remover.Process (filters);
				// BuildFilters also fills the ref arguments: RLS settings, the row-number window
				// and any push-down override found in the filter text.
				ArrayList actualFilters = FilterBuilder.BuildFilters (
					parsedFilters,
					cursor.RecordBuffer.FieldSchema,
					parameterHash,
					ref rlsSettings,
					ref rnfSettings,
					ref pushOverride);

				int shouldIndex = 0;
				// If the filters match an index better than the current one, the cursor switches
				// to it.
				if (FilterBuilder.DetermineIndexEligability (
					actualFilters,
					cursor.IndexSchema,
					cursor.Index,
					ref shouldIndex)) {

					cursor.Index = shouldIndex;
				}

				pushDown = FilterBuilder.CanPushDown (actualFilters);
				// An override from the filter text wins over CanPushDown's own decision.
				switch (pushOverride) {
					case FilterBuilder.PushDownOverride.PUSHDOWN_OFF:
						pushDown = false;
						break;
					case FilterBuilder.PushDownOverride.PUSHDOWN_ON:
						pushDown = true;
						break;
				}
				dataFilter.SetFilter (actualFilters, pushDown);
				// A row-number window alone is enough to count as prefiltering, because the loop
				// in ExecuteScan applies it.
				if (actualFilters.Count != 0 || (int) rnfSettings.Key != UNINITIALIZED) {
					returnValue = FilterType.PREFILTERING;
				}
			}
			if (returnValue == FilterType.NONE && filters.Length != 0) {
				returnValue = FilterType.POSTFILTERING;
			}
			return returnValue;
		}

		private DataTable SetupTable (
			string tablename,
			StringCollection selectFields,
			ActionType action,
			ref IDataCursor cursor,
			ref bool retrieveDefaults)
		{
			DataTable resultSet = null;
			// The default-values request applies only to SELECT. Clearing the caller's collection
			// makes the result carry every column of the table.
			if (selectFields != null && selectFields.Count == 1 &&
				selectFields[0] == DEFAULT_VALUES && action == ActionType.SELECT) {
				retrieveDefaults = true;
				selectFields.Clear ();
			}

			// An unknown table has no cursor.
			if (!ValidTableName (tablename)) {
				throw new DataBridgeBaseException ("Unable to create cursor for " + tablename);
			}

			resultSet = new DataTable (tablename);

			// Paired with EndLoadData in the finally block of ExecuteScan.
			resultSet.BeginLoadData ();
			SetupSelectFields (resultSet, selectFields);
			cursor = _connection.CreateCursor (tablename, CursorMode.Indexed_NoBuffer, !_open_compatible);
			if (cursor == null) {
				throw new DataBridgeBaseException ("Unable to create cursor for " + tablename);
			}
			cursor.FetchFirst ();
			return resultSet;
		}

		private object ProcessCommand (IDataCursor cursor, string command, string data)
		{
			object returnValue = null;
			// Only the ITSFieldInfo verb exists. It reads the named field's current value from the
			// record being updated. SetValues assigns keys in Hashtable order, so that field may
			// already hold its new value.
			if (command == "ITSFieldInfo") {
				ITSFieldInfo fieldInfo = new tsFieldInfo (data);
				returnValue = cursor.RecordBuffer[fieldInfo.Name];
			}
			else {
				throw new DataBridgeBaseException ("Unknown processing command");
			}
			return returnValue;
		}

		private DataTable
			ExecuteModifiedScan (
			string tablename,
			string filters,
			ArrayList allTables,
			Hashtable parameterHash,
			StringCollection selectFields,
			LockAction lockAction,
			out int recordsAffected)
		{
			// Joins reject OR. The match is case-sensitive and needs spaces on both sides of the
			// word.
			Regex regExpr = new Regex (@".*[ ]+OR[ ]+.*");
			if (regExpr.Match (filters).Success) {
				throw new DataBridgeBaseException (
					"OR keyword invalid in this context.  The OR keyword is not allowed within a join operation.");
			}
			ParenRemover remover = new ParenRemover ();
			ArrayList parsedFilters = remover.Process (filters);
			StringCollection leftoverSelects = new StringCollection ();
			// Reduces the filters to the ones that apply to this table. leftoverSelects receives
			// extra field names this table must return, used below.
			string newFilter = FilterBuilder.ModifyFiltersForTable (
				tablename, allTables, parsedFilters, ref leftoverSelects);

			StringCollection newSelectFields = new StringCollection ();
			// Keeps only fields qualified with this table and strips the qualifier. With table
			// "ORD", "ORD.ID" becomes "ID", while "ORDX.ID" and "ID" are dropped.
			foreach (string selField in selectFields) {
				if (selField.Length > tablename.Length &&
					selField.IndexOf (".") != NOTFOUND &&
					selField.Substring (0, selField.IndexOf (".")) == tablename) {
					newSelectFields.Add (selField.Substring (tablename.Length + 1));
				}
			}
			// An empty list means all columns are returned, so the leftover fields are added only
			// when an explicit list exists.
			if (newSelectFields.Count > 0) { //May have been a SELECT *
				foreach (string s in leftoverSelects) {
					if (!newSelectFields.Contains (s)) {
						newSelectFields.Add (s);
					}
				}
			}
			return ExecuteScan (
				tablename,
				newFilter,
				parameterHash,
				newSelectFields,
				null,
				ActionType.SELECT,
				lockAction,
				out recordsAffected);
		}

		private DataTable JoinTables (
			ArrayList resultSets,
			string filters,
			ArrayList allTables,
			StringCollection selectFields,
			out int recordsAffected)
		{
			recordsAffected = 0;
			DataTable left = (DataTable) resultSets[0];
			DataTable right = (DataTable) resultSets[1];
			StringCollection leftFields = new StringCollection ();
			ParenRemover remover = new ParenRemover ();

			ArrayList parsedFilters = remover.Process (filters);
			// Returns the join condition text. leftFields receives the left-table fields it refers
			// to.
			string critRet = FilterBuilder.ExtractJoinCriteria (left.TableName, allTables, parsedFilters, ref leftFields);

			DataTable myDt = new DataTable ();

			// Join columns are named "Table.Column". The right table's own columns are renamed in
			// place, so the criteria can refer to them by qualified name in right.Select.
			foreach (DataColumn column in left.Columns) {
				DataColumn newCol = new DataColumn (
					string.Format ("{0}.{1}", left.TableName, column.ColumnName),
					column.DataType);
				newCol.Caption = column.Caption;
				myDt.Columns.Add (newCol);
			}
			foreach (DataColumn column in right.Columns) {
				column.ColumnName = string.Format ("{0}.{1}", right.TableName, column.ColumnName);
				DataColumn newCol = new DataColumn (column.ColumnName, column.DataType);
				newCol.Caption = column.Caption;
				myDt.Columns.Add (newCol);
			}
			// DataTable expressions use AND, so && in the filter text is rewritten.
			critRet = critRet.Replace ("&&", "AND");
			foreach (DataRow lRow in left.Rows) {
				// Nested-loop join. For each left row, every left field reference is replaced by
				// its value as a quoted literal with inner quotes doubled, and the right rows
				// matching that expression are appended.
				string critLine = critRet;
				foreach (string key in leftFields) {
					string s = lRow[key].ToString ().Replace ("'", "''");
					critLine = critLine.Replace (string.Format ("{0}.{1}", left.TableName, key), string.Format ("'{0}'", s));
				}
				DataRow[] rows = right.Select (critLine);

				// One buffer is reused for each match. With 3 left and 2 right columns, the buffer
				// grows to 5 values, that row is added, and then RemoveRange(3, 2) trims it back
				// to the left values.
				ArrayList ar = new ArrayList (lRow.ItemArray);
				int startingPoint = ar.Count;
				int arLen = right.Columns.Count;
				foreach (DataRow rRow in rows) {
					ar.AddRange (rRow.ItemArray);
					myDt.Rows.Add (ar.ToArray ());
					ar.RemoveRange (startingPoint, arLen);
				}
			}
			recordsAffected = myDt.Rows.Count;
			// selectFields holds qualified names here. Columns not listed are dropped after the
			// join, and an empty list keeps them all.
			if (selectFields.Count > 0) {
				ArrayList removeColumn = new ArrayList ();
				foreach (DataColumn dc in myDt.Columns) {
					if (!selectFields.Contains (dc.ColumnName)) {
						removeColumn.Add (dc);
					}
				}
				foreach (DataColumn dc in removeColumn) {
					myDt.Columns.Remove (dc);
				}
			}
			return myDt;
		}


		private void AddRow (ref DataTable sourceTable, IDataCursor cursor, StringCollection selectFields)
		{
			// Without a field list, the buffer is copied by position. The table's column order
			// must therefore match the order GetValues writes in, and the array length is taken
			// from the column count.
			if (selectFields == null || (selectFields != null && selectFields.Count == 0)) {
				object[] rowArray = new object[sourceTable.Columns.Count];
				cursor.RecordBuffer.GetValues (rowArray);
				sourceTable.Rows.Add (rowArray);
			}
			else {
				// With a field list, each column is read from the buffer by its name.
				DataRow newRow = sourceTable.NewRow ();
				foreach (DataColumn column in sourceTable.Columns) {
					if (selectFields == null || selectFields.Contains (column.ColumnName)) {
						newRow[column] = cursor.RecordBuffer[column.ColumnName];
					}
				}
				sourceTable.Rows.Add (newRow);
			}
		}

		private void SetValues (IDataCursor cursor, Hashtable values, ActionType type)
		{
			// The cursor must implement IDataChange or this cast throws. A DELETE type only sets
			// values and calls neither Insert nor Update.
			IDataChange dataUpd = (IDataChange) cursor;
			foreach (string key in values.Keys) {
				cursor.RecordBuffer[key] = ResolveValue (cursor, values[key], type);
			}
			if (type == ActionType.INSERT) {
				dataUpd.Insert ();
			}
			else if (type == ActionType.UPDATE) {
				dataUpd.Update ();
			}
		}

		private void DeleteRow (IDataChange dataChange)
		{
			dataChange.Delete ();
		}


		private Hashtable GetFieldHash (string tableName)
		{
			// Maps unqualified field name to field info for one table. Hashtable.Add throws if two
			// fields share a name.
			Hashtable returnValue = new Hashtable ();
			IDataCursor cursor = _connection.CreateCursor (tableName, CursorMode.Indexed, !_open_compatible);
			if (cursor != null) {
				try {
					IDataFieldSchema fieldSchema = cursor.RecordBuffer.FieldSchema;

					for (int i = 0; i < fieldSchema.FieldCount; i++) {
						int fieldNumber = fieldSchema.GetFieldNumByOrdinal (i);
						tsFieldInfo fieldInfo = new tsFieldInfo (fieldSchema, "", fieldNumber);
						returnValue.Add (fieldInfo.Name, fieldInfo);
					}
				}
				finally {
					cursor.Close ();
				}
			}
			return returnValue;
		}

		private void SetupSelectFields (DataTable dataTable, StringCollection selectFields)
		{
			if (selectFields != null && selectFields.Count > 0) {
				Hashtable htblFields = GetFieldHash (dataTable.TableName);
				// Empty names are skipped. Any failure, such as a name missing from the hash
				// (which yields null) or a column that cannot be added, is reported as a missing
				// field.
				foreach (string sourceFieldName in selectFields) {
					try {
						if (sourceFieldName.Length == 0) continue;
						ITSFieldInfo fieldInfo = (ITSFieldInfo) htblFields[sourceFieldName];
						DataColumn dc = dataTable.Columns.Add (fieldInfo.Name, fieldInfo.DataType);
						dc.Caption = fieldInfo.Description;
					}
					catch {
						throw new DataBridgeBaseException (
							string.Format ("Field {0} does not exist in table {1}.", sourceFieldName, dataTable.TableName));
					}
				}
			}
			else {
				// Without a field list, every field is added in GetFields' sorted order.
				ITSFieldInfo[] fields = GetFields (dataTable.TableName);
				foreach (ITSFieldInfo myField in fields) {
					DataColumn dc = dataTable.Columns.Add (myField.Name, myField.DataType);
					dc.Caption = myField.Description;
				}
			}
		}

		private bool
			MeetsCriteria (IDataCursor cursor, DictionaryEntry rnfSettings, int count)
		{
			// Always true with no window. Otherwise the zero-based position must lie between Key
			// and Value inclusive: with Key 2 and Value 4, positions 2 to 4 pass and 1 and 5 fail.
			bool returnValue = (
				(int) rnfSettings.Key == UNINITIALIZED ||
				(int) rnfSettings.Key != UNINITIALIZED &&
				count >= (int) rnfSettings.Key &&
			   	! (count > (int) rnfSettings.Value)
				);
			return returnValue;
		}
	}
}
