/*
 * Operations of a bridge to a data folder: open and close it, list and describe tables and fields,
 * count, scan or change records under a filter, and get a transaction. Every test opens the bridge
 * with OpenConnection before calling the rest.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Data;

namespace Sage.Data.Pervasive {
	public interface IDataBridge {
		void OpenConnection (
			string datafolder,
			string connectiontype,
			string username,
			string password,
			OpenOptions options);
		void CloseConnection ();
		void CreateFile (string fileName, string dictionaryName);
		bool ValidTableName (string tablename);
		/// <summary>
		/// With several tables, field names come back qualified as TABLE.FIELD, as in
		/// CUSTOMERS.REGION.
		/// </summary>
		ITSFieldInfo[] GetFields (StringCollection tablenames);
		DataTable GetRecordCount (string tableName);
		ITSFieldInfo[] GetFields (string tablename);
		ITSFieldInfo GetFieldObject (string tableName, string fieldName);
		ITSFieldInfo GetFieldObject (StringCollection tableNames, string fieldName);
		/// <summary>
		/// A comma-separated table list joins those tables; selectFields null returns every field.
		/// </summary>
		DataTable ExecuteScan (
			string tablename,
			string filters,
			Hashtable parameterHash,
			StringCollection selectFields,
			LockAction lockAction);
		void ExecuteNonQuery (
			string tablename,
			string filters,
			Hashtable parameterHash,
			Hashtable values,
			QueryType querytype,
			out int recordsAffected);
		ITSTransaction GetTransaction ();
	}
}
