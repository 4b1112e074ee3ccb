/*
 * Exercises the filter path a query string takes: ParenRemover turns the text into tokens and
 * drops parentheses that don't change grouping, then FilterBuilder reads those tokens into a list
 * of ValueFilter entries. While reading, FilterBuilder also pulls row-range, push-down and RLS
 * settings out of special pseudo-fields. Further checks cover whether a built list can be pushed
 * down or fits an index, and how a two-table join filter splits per table. The last test runs a
 * parameterised scan end to end through DataBridge.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using Sage.Data.BusinessObject;
using Sage.Data.Exceptions;
using Sage.Data.Pervasive;
using Sage.Data.Pervasive.Transactional;
using Xunit;

namespace BackEnd.Tests {
	// The filter rules and branches that DataBridge rests on.
	public class FilterRuleTests {
		// A cursor as DataBridge gets it, on a fresh copy of stubs/data.
		internal static IDataCursor Cursor (string table)
		{
			IDataConnection connection = ConnectionFactory.CreateConnection ("Transactional");
			// The qualifier is set before Open so that the connection opens on the copied data.
			connection.DatabaseQualifier = DataBridgeTests.CopyData ();
			connection.Open ();
			return connection.CreateCursor (table, CursorMode.Indexed, true);
		}

		/// <summary>
		/// Only the filter list is returned; the RLS, row-range and push-down outputs start empty
		/// or NOOVERRIDE and are thrown away.
		/// </summary>
		internal static ArrayList Build (string filters, IDataFieldSchema schema, Hashtable parameters)
		{
			ArrayList rlsSettings = null;
			DictionaryEntry rnfSettings = new DictionaryEntry ();
			FilterBuilder.PushDownOverride pushOverride = FilterBuilder.PushDownOverride.NOOVERRIDE;
			return FilterBuilder.BuildFilters (
				new ParenRemover ().Process (filters), schema, parameters, ref rlsSettings, ref rnfSettings, ref pushOverride);
		}

		private static string Texts (string filters)
		{
			// Token texts are joined with '|' so the expected strings show token boundaries; AND
			// and OR come back as " && " and " || " with their spaces.
			return string.Join ("|", new ParenRemover ().Process (filters).Cast<IToken> ().Select (token => token.Text));
		}

		[Fact]
		public void PushesDownAndChoosesIndexesOnlyForPlainConditions ()
		{
			IDataCursor cursor = Cursor ("ORDERS");
			IDataFieldSchema schema = cursor.RecordBuffer.FieldSchema;
			Assert.True (FilterBuilder.CanPushDown (Build ("ID = 1 AND CUST_ID = 2", schema, null)));
			Assert.True (FilterBuilder.CanPushDown (Build ("ID = 1 OR ID <> 2", schema, null)));
			// AND and OR mixed in one chain are refused, as are LIKE and a field compared with a
			// field.
			Assert.False (FilterBuilder.CanPushDown (Build ("ID = 1 AND CUST_ID = 2 OR ID = 3", schema, null)));
			Assert.False (FilterBuilder.CanPushDown (Build ("ITEM LIKE 'N%'", schema, null)));
			Assert.False (FilterBuilder.CanPushDown (Build ("PAID = AMOUNT", schema, null)));
			int index = 0;
			// A lone equality on CUST_ID fits an index and sets index to 1.
			Assert.True (FilterBuilder.DetermineIndexEligability (Build ("CUST_ID = 1", schema, null), cursor.IndexSchema, 0, ref index));
			Assert.Equal (1, index);
			foreach (string filters in new[] { "CUST_ID = 1 AND ID = 2", "ITEM = 'Nuts'", "ID = 1 AND ID = 2", "ID = 1 OR ID = 2" }) {
				// Two conditions, a string comparison, a repeated field and an OR each make the
				// list unfit for an index.
				Assert.False (FilterBuilder.DetermineIndexEligability (Build (filters, schema, null), cursor.IndexSchema, 0, ref index));
			}
		}

		[Fact]
		public void SplitsJoinFiltersByTable ()
		{
			ArrayList tables = new ArrayList { "ORDERS", "CUSTOMERS" };
			string filters = "ORDERS.CUST_ID = CUSTOMERS.ID AND CUSTOMERS.REGION = 'EAST' AND ORDERS.PAID < ORDERS.AMOUNT";
			StringCollection fields = new StringCollection ();
			// Only the condition on ORDERS' own fields is kept, but fields still gains CUST_ID
			// from the join.
			Assert.Equal ("PAID < AMOUNT", FilterBuilder.ModifyFiltersForTable ("ORDERS", tables, new ParenRemover ().Process (filters), ref fields));
			Assert.Equal (new[] { "CUST_ID", "AMOUNT", "PAID" }, fields.Cast<string> ());
			fields.Clear ();
			Assert.Equal ("REGION = 'EAST' ", FilterBuilder.ModifyFiltersForTable ("CUSTOMERS", tables, new ParenRemover ().Process (filters), ref fields));
			Assert.Equal (new[] { "ID", "REGION" }, fields.Cast<string> ());
			fields.Clear ();
			// The join condition keeps its table prefixes, while fields gets only the ORDERS side
			// of it.
			Assert.Equal ("ORDERS.CUST_ID = CUSTOMERS.ID", FilterBuilder.ExtractJoinCriteria ("ORDERS", tables, new ParenRemover ().Process (filters), ref fields));
			Assert.Equal (new[] { "CUST_ID" }, fields.Cast<string> ());
			// An OR group can't be split by table and throws.
			Assert.Throws<DataBridgeBaseException> (() => FilterBuilder.ModifyFiltersForTable (
				"ORDERS", tables, new ParenRemover ().Process ("(ORDERS.ID = 1 OR ORDERS.ID = 2)"), ref fields));
		}

		[Fact]
		public void RemovesOnlyParenthesesThatChangeNothing ()
		{
			Assert.Equal ("A = 1| && |B = 2", Texts ("((A = 1)) AND (B = 2)"));
			Assert.Equal ("A = 1| || |B = 2| || |C = 3", Texts ("(A = 1 OR (B = 2 OR C = 3))"));
			// These parentheses stay because they hold OR ahead of AND.
			Assert.Equal ("(|A = 1| || |B = 2|)| && |C = 3", Texts ("(A = 1 OR B = 2) AND C = 3"));
			// Text inside quotes, including AND and parentheses, is left whole, and a lower-case
			// "or" is still read as a connector.
			Assert.Equal ("NAME = 'SMITH AND SONS (UK)'| || |ORDER_ID <> 2", Texts ("NAME = 'SMITH AND SONS (UK)' or ORDER_ID <> 2"));
			Assert.Empty (new ParenRemover ().Process (" "));
			// Unbalanced parentheses, a dangling connector and an empty group all throw.
			foreach (string filters in new[] { "(A = 1 AND B = 2", "A = 1)", "A = 1 AND", "OR A = 1", "A = 1 AND () " }) {
				Assert.Throws<FilterBuilderException> (() => new ParenRemover ().Process (filters));
			}
		}

		[Fact]
		public void BuildsFiltersAndSettings ()
		{
			IDataFieldSchema schema = Cursor ("ORDERS").RecordBuffer.FieldSchema;
			ArrayList rlsSettings = null;
			// The start values (-100, 0) make sure the asserts see the values written by
			// __ROWRANGE__.
			DictionaryEntry rnfSettings = new DictionaryEntry (-100, 0);
			FilterBuilder.PushDownOverride pushOverride = FilterBuilder.PushDownOverride.NOOVERRIDE;
			ArrayList filters = FilterBuilder.BuildFilters (
				new ParenRemover ().Process ("__ROWRANGE__ = '2,4' AND ID >= 2 AND __PUSHDOWN__ = 'OFF' AND PAID < AMOUNT AND __RLS__ = 'REGION, ID'"),
				schema, null, ref rlsSettings, ref rnfSettings, ref pushOverride);
			Assert.Equal (new object[] { 2, 4 }, new[] { rnfSettings.Key, rnfSettings.Value });
			Assert.Equal (FilterBuilder.PushDownOverride.PUSHDOWN_OFF, pushOverride);
			Assert.Equal (new object[] { "REGION", "ID" }, rlsSettings.ToArray ());
			ValueFilter first = (ValueFilter) filters[0];
			ValueFilter last = (ValueFilter) filters[1];
			Assert.Equal (2, filters.Count);
			// The pseudo-fields are dropped, leaving two filters; ID is field 1, and the first
			// filter carries AND to the next.
			Assert.Equal (new object[] { FilterConnector.AND, FilterCompareOperator.GREATERTHANEQ, 1, false, 2 },
				new object[] { first._connector, first._compareOperator, first._fieldNumber, first._valueIsFieldNumber, first._value });
			// _valueIsFieldNumber is true here, so 4 is AMOUNT's field number and not a literal.
			Assert.Equal (new object[] { FilterConnector.NONE, FilterCompareOperator.LESSTHAN, 5, true, 4 },
				new object[] { last._connector, last._compareOperator, last._fieldNumber, last._valueIsFieldNumber, last._value });
			// An OR group joined by AND gives an empty list instead of throwing.
			Assert.Empty (Build ("(ID = 1 OR ID = 2) AND CUST_ID = 1", schema, null));
			Assert.Throws<FilterBuilderException> (() => Build ("PRICE = 1", schema, null));
			// An unknown field and a value of the wrong type both throw.
			Assert.Throws<FilterBuilderException> (() => Build ("ID = 'one'", schema, null));
		}

		[Fact]
		public void QuotesAStringParameterWhenPostFiltering ()
		{
			DataBridge bridge = DataBridgeTests.Open (DataBridgeTests.CopyData (), OpenOptions.None, "ANNA");
			Hashtable parameters = new Hashtable { { "@NAME", "O'Neil" } };
			// ID 2 can match only through NAME, so it shows that the apostrophe survived quoting
			// of the parameter.
			Assert.Equal (new[] { 2, 4 }, DataBridgeTests.Ids (DataBridgeTests.Scan (bridge, "CUSTOMERS", "(NAME = @NAME OR ID = 4) AND ID > 1", parameters)));
		}
	}
}
