using System;
using System.Collections;
using System.Data;
using Sage.Data.Pervasive;

namespace Example {
	public class Program {
		// Opens a data folder (stubs/data unless one is given), prints its tables, the fields of
		// ORDERS and the unpaid orders of one customer.
		public static void Main (string[] args)
		{
			DataBridge bridge = new DataBridge ();
			bridge.OpenConnection (args.Length > 0 ? args[0] : "stubs/data", "Transactional", "ANNA", "", OpenOptions.None);
			Console.WriteLine ("Tables: " + string.Join (", ", bridge.GetTableNames ()));
			foreach (ITSFieldInfo field in bridge.GetFields ("ORDERS")) {
				Console.WriteLine ("ORDERS field {0}: {1} ({2}, {3})", field.FieldNumber, field.Name, field.DataType.Name, field.Description);
			}
			Hashtable parameters = new Hashtable ();
			parameters["@CUSTOMER"] = 2;
			DataTable orders = bridge.ExecuteScan ("ORDERS", "CUST_ID = @CUSTOMER AND PAID < AMOUNT", parameters, null, LockAction.NoLock);
			Console.WriteLine ("Unpaid orders of customer 2:");
			foreach (DataRow row in orders.Rows) {
				Console.WriteLine ("  " + string.Join (" | ", row.ItemArray));
			}
			bridge.CloseConnection ();
		}
	}
}
