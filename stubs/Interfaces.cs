// Stand-in for the database engine and its driver, which can't be had here: the driver's
// interfaces, with the members that DataBridge calls.
using System;
using System.Collections;

namespace Sage.Data.Pervasive.Transactional {
	public interface IDataConnection {
		string DatabaseQualifier { get; set; }
		string UserID { get; set; }
		string Password { get; set; }
		void Open ();
		void Close ();
		IDataCursor CreateCursor (string tableName, CursorMode mode, bool transactional);
		void CreateFile (string fileName, string dictionaryName);
		IDataTransaction BeginTransaction ();
	}

	public interface IDataTransaction {
		void Commit ();
		void Rollback ();
	}

	public interface IDataCursor {
		IDataRecordBuffer RecordBuffer { get; }
		IDataIndexSchema IndexSchema { get; }
		int Index { get; set; }
		bool FetchFirst ();
		bool FetchNext ();
		bool FetchPrevious ();
		bool FetchEQ ();
		void Close ();
	}

	public interface IDataCursorEx {
		int FetchCount ();
		void FetchDefaults ();
	}

	public interface IDataRecordBuffer {
		object this[string fieldName] { get; set; }
		IDataFieldSchema FieldSchema { get; }
		void GetValues (object[] values);
	}

	public interface IDataFieldSchema {
		int FieldCount { get; }
		int GetFieldNumByOrdinal (int ordinal);
		int GetFieldNum (string fieldName);
		string GetFieldName (int fieldNum);
		Type GetFieldType (int fieldNum);
		string GetFieldDescription (int fieldNum);
	}

	public interface IDataIndexSchema {
		int IndexCount { get; }
		int GetIndexNumByOrdinal (int ordinal);
		int[] GetIndexFieldNumbers (int index);
	}

	public interface IDataRecordLock {
		void LockRecord ();
		void UnlockAllRecords ();
	}

	public interface IDataRecordSecurity {
		void EnableRLS (ArrayList settings);
		void DisableRLS (ArrayList settings);
	}

	public interface IDataFilter {
		void SetFilter (ArrayList filters, bool pushDown);
		void ClearFilter ();
	}

	public interface IDataChange {
		void Insert ();
		void Update ();
		void Delete ();
	}
}
