/*
 * Each test drives DataBridge against its own temporary copy of the data folder that sits beside
 * the test binary, so that a write in one test cannot change what another reads. Lock entries
 * include the folder path, so separate copies also keep locks apart. Open, Scan, Ids and Count
 * wrap the calls the tests repeat. Some tests open two bridges on one folder to check locks,
 * transactions and what each connection sees.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Security;
using Sage.Data.Exceptions;
using Sage.Data.Pervasive;
using Sage.Data.Pervasive.Transactional;
using Xunit;

namespace BackEnd.Tests {
	// One test for each thing DataBridge does, each on a fresh copy of stubs/data.
	public class DataBridgeTests {
		internal static string CopyData ()
		{
			// A random name under the temp path gives each call a folder of its own.
			string folder = Path.Combine (Path.GetTempPath (), Path.GetRandomFileName ());
			Directory.CreateDirectory (folder);
			// Directory.GetFiles does not recurse, so only the top-level files are copied.
			foreach (string file in Directory.GetFiles (Path.Combine (AppContext.BaseDirectory, "data"))) {
				File.Copy (file, Path.Combine (folder, Path.GetFileName (file)));
			}
			return folder;
		}

		/// <summary>
		/// Every bridge here uses connection type Transactional, the only type the connection
		/// factory accepts, and the password "secret".
		/// </summary>
		internal static DataBridge Open (string folder, OpenOptions options, string user)
		{
			DataBridge bridge = new DataBridge ();
			bridge.OpenConnection (folder, "Transactional", user, "secret", options);
			return bridge;
		}

		internal static DataTable Scan (DataBridge bridge, string table, string filters, Hashtable parameters = null)
		{
			// A null parameter table becomes an empty one; the scan takes no locks and returns
			// every field.
			return bridge.ExecuteScan (table, filters, parameters ?? new Hashtable (), null, LockAction.NoLock);
		}

		internal static int[] Ids (DataTable table)
		{
			// Reads ID in row order, so an assertion on the result also checks the order of the
			// rows.
			return table.Rows.Cast<DataRow> ().Select (row => (int) row["ID"]).ToArray ();
		}

		private static int Count (DataBridge bridge, string table)
		{
			// GetRecordCount gives a table with a COUNT column. SingleOrDefault turns an empty
			// table, which an unknown table gives, into 0.
			return bridge.GetRecordCount (table).Rows.Cast<DataRow> ().Select (row => (int) row["COUNT"]).SingleOrDefault ();
		}

		[Fact]
		public void OpensAFolderByPathOrUrlAndCloses ()
		{
			string folder = CopyData ();
			DataBridge bridge = Open (folder, OpenOptions.None, "ANNA");
			Assert.True (bridge.ValidTableName ("ORDERS"));
			bridge.CloseConnection ();
			// The same folder given as a file: URL opens as a plain path does.
			bridge.OpenConnection (new Uri (folder).AbsoluteUri, "Transactional", "ANNA", "", OpenOptions.SQLCompatible);
			Assert.Equal (5, Count (bridge, "ORDERS"));
			bridge.CloseConnection ();
			// Any connection type other than Transactional throws ArgumentException.
			Assert.Throws<ArgumentException> (() => bridge.OpenConnection (folder, "Other", "ANNA", "", OpenOptions.None));
			// A folder that does not exist makes the open fail with TSMarshalDataException.
			Assert.Throws<TSMarshalDataException> (() => Open (folder + "-missing", OpenOptions.None, "ANNA"));
		}

		[Fact]
		public void ListsAndChecksTableNames ()
		{
			DataBridge bridge = Open (CopyData (), OpenOptions.None, "ANNA");
			// ZZ_SECURITY, the table that holds record-level grants, is listed like any other
			// table; the assertion expects alphabetical order.
			Assert.Equal (new[] { "CUSTOMERS", "ORDERS", "ZZ_SECURITY" }, bridge.GetTableNames ());
			Assert.True (bridge.ValidTableName ("CUSTOMERS"));
			Assert.False (bridge.ValidTableName ("SUPPLIERS"));
		}

		[Fact]
		public void DescribesFields ()
		{
			DataBridge bridge = Open (CopyData (), OpenOptions.None, "ANNA");
			StringCollection tables = new StringCollection { "ORDERS", "CUSTOMERS" };
			// Fields come back in the table's column order.
			Assert.Equal (new[] { "ID", "CUST_ID", "ITEM", "AMOUNT", "PAID" }, bridge.GetFields ("ORDERS").Select (field => field.Name));
			ITSFieldInfo[] both = bridge.GetFields (tables);
			// 8 = the five ORDERS fields + the three CUSTOMERS fields, each qualified as
			// TABLE.FIELD.
			Assert.Equal (8, both.Length);
			Assert.Contains (both, field => field.Name == "CUSTOMERS.REGION");
			ITSFieldInfo amount = bridge.GetFieldObject ("ORDERS", "AMOUNT");
			// AMOUNT is the fourth column of ORDERS and has number 4, so field numbers count from
			// 1.
			Assert.Equal (new object[] { typeof (decimal), "Amount due", 4 }, new object[] { amount.DataType, amount.Description, amount.FieldNumber });
			Assert.Equal ("Sales region", bridge.GetFieldObject (tables, "CUSTOMERS.REGION").Description);
			// An unknown field gives null rather than an error, with either overload.
			Assert.Null (bridge.GetFieldObject ("ORDERS", "PRICE"));
			Assert.Null (bridge.GetFieldObject (tables, "ORDERS.PRICE"));
		}

		[Fact]
		public void CountsRecords ()
		{
			DataBridge bridge = Open (CopyData (), OpenOptions.None, "ANNA");
			Assert.Equal (4, Count (bridge, "CUSTOMERS"));
			// An unknown table gives a result with no rows rather than an error.
			Assert.Empty (bridge.GetRecordCount ("SUPPLIERS").Rows);
		}

		[Fact]
		public void ScansOneTable ()
		{
			DataBridge bridge = Open (CopyData (), OpenOptions.None, "ANNA");
			Hashtable parameters = new Hashtable { { "@CUSTOMER", 1 } };
			// CUST_ID = 1 fits the index on CUST_ID, which keeps the records of one key in file
			// order; a range test keeps the first index, on ID.
			Assert.Equal (new[] { 3, 1 }, Ids (Scan (bridge, "ORDERS", "CUST_ID = @CUSTOMER", parameters)));
			// Orders 1 and 3 both belong to customer 1; this filter differs from the one above
			// only by its range test on ID.
			Assert.Equal (new[] { 1, 3 }, Ids (Scan (bridge, "ORDERS", "CUST_ID = 1 AND ID > 0")));
			// Connectors match case-insensitively, so the lowercase or still joins two conditions:
			// customer 3's order 4, and order 5.
			Assert.Equal (new[] { 4, 5 }, Ids (Scan (bridge, "ORDERS", "CUST_ID = 3 or ITEM = 'Nuts'")));
			// As in SQL, % in a LIKE value stands for any run of characters.
			Assert.Equal (new[] { 1, 5 }, Ids (Scan (bridge, "ORDERS", "ITEM LIKE 'N%'")));
			// A condition can compare one field of a record with another field of the same record.
			Assert.Equal (new[] { 1, 4, 5 }, Ids (Scan (bridge, "ORDERS", "PAID < AMOUNT")));
			// ParenRemover keeps this pair of parentheses, because the connector inside it (OR)
			// differs from the one beside it (AND). Customer 1 or 3 gives orders 1, 3 and 4, and
			// of those only 1 and 4 are unpaid.
			Assert.Equal (new[] { 1, 4 }, Ids (Scan (bridge, "ORDERS", "(CUST_ID = @CUSTOMER OR CUST_ID = 3) AND PAID < AMOUNT", parameters)));
			DataTable chosen = bridge.ExecuteScan ("ORDERS", "ID >= 4", null, new StringCollection { "ITEM", "ID" }, LockAction.NoLock);
			// For one table, selected fields come back in the requested order (ITEM before ID),
			// not in the table's order.
			Assert.Equal (new[] { "ITEM", "ID" }, chosen.Columns.Cast<DataColumn> ().Select (column => column.ColumnName));
			Assert.Equal (new object[] { "Washers", 4 }, chosen.Rows[0].ItemArray);
			// Selecting a field the table lacks throws DataBridgeBaseException itself, not a
			// subclass, since xUnit's Assert.Throws requires the exact type.
			Assert.Throws<DataBridgeBaseException> (
				() => bridge.ExecuteScan ("ORDERS", "", null, new StringCollection { "PRICE" }, LockAction.NoLock));
		}

		[Fact]
		public void ScansARowRange ()
		{
			DataBridge bridge = Open (CopyData (), OpenOptions.None, "ANNA");
			// __ROWRANGE__ applies to the filtered rows: the unpaid orders are 1, 4 and 5, and
			// '1,2' leaves out order 1 and returns 4 and 5.
			Assert.Equal (new[] { 4, 5 }, Ids (Scan (bridge, "ORDERS", "PAID < AMOUNT AND __ROWRANGE__ = '1,2'")));
		}

		[Fact]
		public void ReadsARecordOfDefaults ()
		{
			DataBridge bridge = Open (CopyData (), OpenOptions.None, "ANNA");
			// Selecting __DEFAULT_RECORD_VALUES__ gives a single row of the table's defaults
			// instead of records.
			DataTable defaults = bridge.ExecuteScan (
				"ORDERS", "", null, new StringCollection { "__DEFAULT_RECORD_VALUES__" }, LockAction.NoLock);
			// The defaults are zero for the numeric fields and an empty string for ITEM.
			Assert.Equal (new object[] { 0, 0, "", 0m, 0m }, Assert.Single (defaults.Rows.Cast<DataRow> ()).ItemArray);
		}

		[Fact]
		public void JoinsTwoTables ()
		{
			DataBridge bridge = Open (CopyData (), OpenOptions.None, "ANNA");
			// The comma-separated table list joins the tables, and the filter names each field as
			// TABLE.FIELD.
			DataTable joined = bridge.ExecuteScan (
				"CUSTOMERS,ORDERS",
				"CUSTOMERS.ID = ORDERS.CUST_ID AND CUSTOMERS.REGION = 'EAST'",
				new Hashtable (),
				new StringCollection { "ORDERS.ID", "CUSTOMERS.NAME" },
				LockAction.NoLock);
			// Joined columns come back grouped by table, in the order of the table list (CUSTOMERS
			// first), even though the select list names ORDERS.ID first.
			Assert.Equal (new[] { "CUSTOMERS.NAME", "ORDERS.ID" }, joined.Columns.Cast<DataColumn> ().Select (column => column.ColumnName));
			Assert.Equal (
				new[] { "Acme Ltd 1", "Acme Ltd 3", "Smith AND Sons 4" },
				joined.Rows.Cast<DataRow> ().Select (row => row[0] + " " + row[1]));
			// A quoted LIKE value stays quoted when the filter is split by table.
			joined = bridge.ExecuteScan (
				"CUSTOMERS,ORDERS", "CUSTOMERS.ID = ORDERS.CUST_ID AND CUSTOMERS.NAME LIKE '% AND %'",
				new Hashtable (), new StringCollection { "ORDERS.ID" }, LockAction.NoLock);
			// Only the customer named Smith AND Sons matches, and order 4 is its only order.
			Assert.Equal (4, Assert.Single (joined.Rows.Cast<DataRow> ())[0]);
			// With the link between the tables under OR rather than AND, the join is refused with
			// DataBridgeBaseException.
			Assert.Throws<DataBridgeBaseException> (() => bridge.ExecuteScan (
				"ORDERS,CUSTOMERS", "ORDERS.CUST_ID = CUSTOMERS.ID OR CUSTOMERS.ID = 2", new Hashtable (), new StringCollection (), LockAction.NoLock));
		}

		[Fact]
		public void LocksTheRecordsAScanReads ()
		{
			string folder = CopyData ();
			DataBridge reader = Open (folder, OpenOptions.None, "ANNA");
			// BOB's bridge gets AllowWrite. Without that option, ExecuteNonQuery throws
			// InvalidOperationException, as InsertsUpdatesAndDeletes shows.
			DataBridge writer = Open (folder, OpenOptions.AllowWrite, "BOB");
			Hashtable paid = new Hashtable { { "PAID", 10m } };
			int count;
			// Reads and locks customer 1's orders, 1 and 3.
			Assert.Equal (2, reader.ExecuteScan ("ORDERS", "CUST_ID = 1", null, null, LockAction.LockRecord).Rows.Count);
			// Order 1 is locked by the reader's connection, so the writer's update of it fails.
			Assert.Throws<TSMarshalDataException> (() => writer.ExecuteNonQuery ("ORDERS", "ID = 1", null, paid, QueryType.UPDATE, out count));
			// The locking scan did not read order 2, so the update of order 2 goes through.
			writer.ExecuteNonQuery ("ORDERS", "ID = 2", null, paid, QueryType.UPDATE, out count);
			// UnlockAll releases every lock the reader's connection holds; the empty filter
			// matches every row.
			reader.ExecuteScan ("ORDERS", "", null, null, LockAction.UnlockAll);
			writer.ExecuteNonQuery ("ORDERS", "ID = 1", null, paid, QueryType.UPDATE, out count);
			// count reports the number of records the change affected.
			Assert.Equal (1, count);
		}

		[Fact]
		public void InsertsUpdatesAndDeletes ()
		{
			string folder = CopyData ();
			DataBridge bridge = Open (folder, OpenOptions.AllowWrite, "ANNA");
			int count;
			// ITEM and PAID are not given here, so they take their defaults, an empty string and
			// 0.
			bridge.ExecuteNonQuery ("ORDERS", "", null, new Hashtable { { "ID", 6 }, { "CUST_ID", 4 }, { "AMOUNT", 5m } }, QueryType.INSERT, out count);
			// A value that is ___ITSFieldInfo___ followed by a field's XML stands for that field,
			// so the update below copies the record's own AMOUNT, 5, into PAID.
			string copyAmount = "___ITSFieldInfo___" + bridge.GetFieldObject ("ORDERS", "AMOUNT").GetXml ();
			bridge.ExecuteNonQuery ("ORDERS", "ID = @ID", new Hashtable { { "@ID", 6 } }, new Hashtable { { "PAID", copyAmount } }, QueryType.UPDATE, out count);
			Assert.Equal (new object[] { 6, 4, "", 5m, 5m }, Scan (bridge, "ORDERS", "ID = 6").Rows[0].ItemArray);
			// Order 6 is now paid, which leaves 1, 4 and 5 unpaid; all three are deleted.
			bridge.ExecuteNonQuery ("ORDERS", "PAID < AMOUNT", null, null, QueryType.DELETE, out count);
			Assert.Equal (3, count);
			Assert.Throws<InvalidOperationException> (() => bridge.ExecuteNonQuery ("ORDERS", "", null, null, QueryType.SELECT, out count));
			// BOB's bridge is opened without AllowWrite. It sees the changes above but cannot
			// delete.
			DataBridge reader = Open (folder, OpenOptions.None, "BOB");
			Assert.Equal (new[] { 2, 3, 6 }, Ids (Scan (reader, "ORDERS", "")));
			Assert.Throws<InvalidOperationException> (() => reader.ExecuteNonQuery ("ORDERS", "ID = 2", null, null, QueryType.DELETE, out count));
		}

		[Fact]
		public void CommitsAndRollsBackTransactions ()
		{
			string folder = CopyData ();
			DataBridge bridge = Open (folder, OpenOptions.AllowWrite, "ANNA");
			DataBridge other = Open (folder, OpenOptions.None, "BOB");
			// The transaction belongs to bridge only; other reads the files on its own connection.
			ITSTransaction transaction = bridge.GetTransaction ();
			int count;
			Assert.True (transaction.BeginTransaction ());
			// A second Begin while a transaction is open returns false.
			Assert.False (transaction.BeginTransaction ());
			bridge.ExecuteNonQuery ("ORDERS", "ID = 1", null, null, QueryType.DELETE, out count);
			// Inside the transaction, bridge already misses the deleted order while other still
			// sees 5, because nothing reaches the file before commit.
			Assert.Equal (new[] { 4, 5 }, new[] { Count (bridge, "ORDERS"), Count (other, "ORDERS") });
			Assert.True (transaction.RollbackTransaction ());
			// With no transaction open, both rollback and commit return false.
			Assert.False (transaction.RollbackTransaction ());
			Assert.False (transaction.CommitTransaction ());
			Assert.Equal (5, Count (bridge, "ORDERS"));
			transaction.BeginTransaction ();
			bridge.ExecuteNonQuery ("ORDERS", "ID = 1", null, null, QueryType.DELETE, out count);
			Assert.True (transaction.CommitTransaction ());
			// After the commit the deletion is in the file, so other counts 4.
			Assert.Equal (4, Count (other, "ORDERS"));
		}

		[Fact]
		public void CreatesATableFileFromAnotherTablesDefinition ()
		{
			DataBridge bridge = Open (CopyData (), OpenOptions.None, "ANNA");
			// Creates ORDERS_2026 with the fields of ORDERS and no records.
			bridge.CreateFile ("ORDERS_2026", "ORDERS");
			Assert.True (bridge.ValidTableName ("ORDERS_2026"));
			// Equal field XML shows that names, types, descriptions and numbers all carry over.
			Assert.Equal (
				bridge.GetFields ("ORDERS").Select (field => field.GetXml ()),
				bridge.GetFields ("ORDERS_2026").Select (field => field.GetXml ()));
			// A SELECT on an empty table gives its columns before its filters are read.
			DataTable empty = Scan (bridge, "ORDERS_2026", "PRICE = 1");
			Assert.Equal (5, empty.Columns.Count);
			Assert.Empty (empty.Rows);
			// Creating a table that already exists throws.
			Assert.Throws<TSMarshalDataException> (() => bridge.CreateFile ("ORDERS_2026", "ORDERS"));
		}

		[Fact]
		public void AppliesRecordLevelSecurity ()
		{
			string folder = CopyData ();
			// With ApplySecurity, all of ANNA's grants on CUSTOMERS apply, and she sees customers
			// 1 and 2.
			Assert.Equal (new[] { 1, 2 }, Ids (Scan (Open (folder, OpenOptions.ApplySecurity, "ANNA"), "CUSTOMERS", "")));
			// Without the option, __RLS__ applies only ANNA's grants on REGION, which also let
			// customer 3 through.
			Assert.Equal (new[] { 1, 2, 3 }, Ids (Scan (Open (folder, OpenOptions.None, "ANNA"), "CUSTOMERS", "ID > 0 AND __RLS__ = 'REGION'")));
			// CARL holds no grants on CUSTOMERS while other users do, so the scan fails with
			// SecurityException.
			Assert.Throws<SecurityException> (() => Scan (Open (folder, OpenOptions.ApplySecurity, "CARL"), "CUSTOMERS", ""));
		}

		[Fact]
		public void WritesAndReadsAFieldInfosXml ()
		{
			DataBridge bridge = Open (CopyData (), OpenOptions.None, "ANNA");
			ITSFieldInfo plain = bridge.GetFieldObject ("ORDERS", "CUST_ID");
			// A field taken through a table list keeps its qualified name in its XML, which
			// tsFieldInfo reads back.
			ITSFieldInfo qualified = bridge.GetFieldObject (new StringCollection { "ORDERS", "CUSTOMERS" }, "ORDERS.CUST_ID");
			Assert.Equal ("CUST_ID", plain.Name);
			tsFieldInfo copy = new tsFieldInfo (qualified.GetXml ());
			Assert.Equal (
				new object[] { "ORDERS.CUST_ID", typeof (int), "Customer number", 2 },
				new object[] { copy.Name, copy.DataType, copy.Description, copy.FieldNumber });
		}

		[Fact]
		public void HelpsCallersWithFilterLists ()
		{
			IDataFieldSchema schema = FilterRuleTests.Cursor ("ORDERS").RecordBuffer.FieldSchema;
			Hashtable parameters = new Hashtable { { "@CUSTOMER", "1" } };
			ArrayList filters = FilterRuleTests.Build ("CUST_ID = @CUSTOMER AND ITEM = 'Nails'", schema, parameters);
			// The parameter's string "1" comes back as the int 1, the type of CUST_ID.
			Hashtable values = FilterBuilder.GetNameValueHashFromFilterList (filters, schema);
			Assert.Equal (new object[] { 1, "Nails" }, new[] { values["CUST_ID"], values["ITEM"] });
			// The name-to-filter map holds the very ValueFilter objects of the list.
			Assert.Same (filters[1], FilterBuilder.GetNameFilterHashFromFilterList (filters, schema)["ITEM"]);
			// A filter joined by OR cannot be mapped to one condition per name, so this throws.
			Assert.Throws<FilterBuilderException> (
				() => FilterBuilder.GetNameFilterHashFromFilterList (FilterRuleTests.Build ("ID = 1 OR ID = 2", schema, null), schema));
			// GetValue replaces a known parameter with its value and returns any other text
			// unchanged, even when there is no parameter table.
			Assert.Equal ("1", FilterBuilder.GetValue ("@CUSTOMER", parameters));
			Assert.Equal ("@ORDER", FilterBuilder.GetValue ("@ORDER", parameters));
			Assert.Equal ("@ORDER", FilterBuilder.GetValue ("@ORDER", null));
		}
	}
}
