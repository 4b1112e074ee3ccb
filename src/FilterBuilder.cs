using System ;
using System.Collections ;
using System.Collections.Specialized ;
using System.Text.RegularExpressions ;

using Sage.Data.BusinessObject;
using Sage.Data.Exceptions;
using Sage.Data.Pervasive.Transactional;


namespace Sage.Data.Pervasive   {
	/// <summary>
	/// Helpers to analyse filter conditions, split them per table and choose indexes.
	/// </summary>
	public class FilterBuilder   {
		/// <summary>
		/// Flags to override whether we're going to push down or not.
		/// </summary>
		public enum PushDownOverride   {
			NOOVERRIDE = 0,
			PUSHDOWN_OFF = 1,
			PUSHDOWN_ON = 2
		}	
		/// <summary>
		/// Returns true if this condition doesn't require parenthesis.
		/// </summary>
		/// <param name="filters"></param>
		/// <returns></returns>
		public static bool CanPushDown(ArrayList filters)	{
			// An empty list never qualifies for push-down.
			if (filters.Count == 0) 
				return false ;
			bool retVal = true ; 
			int orCount = 0;
			int andCount = 0 ;
			for (int x = 0 ; x < filters.Count ; x++)  {
				ValueFilter filter = (ValueFilter)filters[x] ;
				if (filter._connector == FilterConnector.OR)
					orCount++ ;
				else if (filter._connector == FilterConnector.AND)
					andCount++ ;
				// Only equality-style comparisons can be pushed down. A single LIKE or range
				// operator disqualifies the whole list.
				if (filter._compareOperator == FilterCompareOperator.LIKE
					|| filter._compareOperator == FilterCompareOperator.NOTLIKE
					|| filter._compareOperator == FilterCompareOperator.LESSTHAN
					|| filter._compareOperator == FilterCompareOperator.GREATERTHAN
					|| filter._compareOperator == FilterCompareOperator.LESSTHANEQ 
					|| filter._compareOperator == FilterCompareOperator.GREATERTHANEQ)   {
					retVal = false ;
					break ;
				}
				// A comparison against another field, rather than a constant, also blocks
				// push-down.
				if (filter._valueIsFieldNumber)  {
					retVal = false ;
					break ;
				}
			}
			if (retVal)  {
				// Connectors must not mix. All AND, all OR, or neither qualifies, but any AND
				// together with any OR does not.
				if (!((orCount > 0 && andCount == 0) || (andCount > 0 && orCount == 0) || (andCount == 0 && orCount == 0)))   {
					retVal = false ;
				}
			}
			return retVal ;
		}

		/// <summary>
		/// Turns the filter tokens into filters for the cursor, and the reserved names into settings.
		/// </summary>
		/// <param name="tokens">A list of tokens that represents the filter</param>
		/// <param name="schema">The schema of the table that the filters are for.</param>
		/// <param name="parameterHash">The list of name/value pairs.</param>
		/// <param name="rlsSettings">Set to the security fields that __RLS__ names.</param>
		/// <param name="rnfSettings">Set to the first and last row that __ROWRANGE__ names.</param>
		/// <param name="pushOverride">Set by __PUSHDOWN__.</param>
		/// <returns>The filters, or an empty list when the tokens still hold parentheses.</returns>
		public static ArrayList BuildFilters(ArrayList tokens,
			IDataFieldSchema schema,
			Hashtable parameterHash,
			ref ArrayList rlsSettings,
			ref DictionaryEntry rnfSettings,
			ref PushDownOverride pushOverride)   {
			ArrayList retVal = new ArrayList() ;
			// Grouping that the cursor can't follow is left to post-filtering of the whole text.
			foreach (IToken tok in tokens)   {
				if (tok is OpenParenToken || tok is CloseParenToken)
					return retVal ;
			}
			Regex re = new Regex(@"(?is)^(?'fieldname'\S+?)(\s+(?'operation'NOT\s+LIKE|LIKE)\s+|\s*(?'operation'<>|<=|>=|=|<|>)\s*)(?'fieldvalue'.*)$") ;
			ValueFilter filter = null ;
			foreach (IToken tok in tokens)   {
				if (tok is AndToken || tok is OrToken)   {
					// A connector belongs to the condition before it; a reserved name gives none.
					if (filter != null)
						filter._connector = (tok is AndToken) ? FilterConnector.AND : FilterConnector.OR ;
					continue ;
				}
				filter = null ;
				Match matches = re.Match(tok.Text) ;
				if (!matches.Success)
					throw new FilterBuilderException(String.Format("Invalid condition: {0}", tok.Text)) ;
				string fieldname = matches.Groups["fieldname"].Value ;
				string operation = Regex.Replace(matches.Groups["operation"].Value.ToUpper(), @"\s+", " ") ;
				string fieldvalue = matches.Groups["fieldvalue"].Value ;
				bool quoted = fieldvalue.Length > 1 && (fieldvalue[0] == '\'' || fieldvalue[0] == '"')
					&& fieldvalue[fieldvalue.Length - 1] == fieldvalue[0] ;
				// GetValue hands back the text itself when it is no parameter.
				object value = quoted ? fieldvalue.Substring(1, fieldvalue.Length - 2) : GetValue(fieldvalue, parameterHash) ;
				switch (fieldname.ToUpper())   {
					case "__ROWRANGE__":
						string[] range = value.ToString().Split(',') ;
						rnfSettings = new DictionaryEntry(int.Parse(range[0]), int.Parse(range[1])) ;
						continue ;
					case "__PUSHDOWN__":
						pushOverride = (value.ToString().ToUpper() == "ON") ? PushDownOverride.PUSHDOWN_ON : PushDownOverride.PUSHDOWN_OFF ;
						continue ;
					case "__RLS__":
						rlsSettings = new ArrayList() ;
						foreach (string rlsField in value.ToString().Split(','))
							rlsSettings.Add(rlsField.Trim()) ;
						continue ;
				}
				filter = new ValueFilter() ;
				filter._fieldNumber = schema.GetFieldNum(fieldname) ;
				if (filter._fieldNumber == 0)
					throw new FilterBuilderException(String.Format("Field {0} does not exist.", fieldname)) ;
				switch (operation)   {
					case "=": filter._compareOperator = FilterCompareOperator.EQUAL ; break ;
					case "<>": filter._compareOperator = FilterCompareOperator.NOTEQUAL ; break ;
					case "<": filter._compareOperator = FilterCompareOperator.LESSTHAN ; break ;
					case ">": filter._compareOperator = FilterCompareOperator.GREATERTHAN ; break ;
					case "<=": filter._compareOperator = FilterCompareOperator.LESSTHANEQ ; break ;
					case ">=": filter._compareOperator = FilterCompareOperator.GREATERTHANEQ ; break ;
					case "LIKE": filter._compareOperator = FilterCompareOperator.LIKE ; break ;
					case "NOT LIKE": filter._compareOperator = FilterCompareOperator.NOTLIKE ; break ;
				}
				if (!quoted && value == (object)fieldvalue && schema.GetFieldNum(fieldvalue) != 0)   {
					// An unquoted name of another field compares the two fields of each record.
					filter._valueIsFieldNumber = true ;
					filter._value = schema.GetFieldNum(fieldvalue) ;
				} else if (filter._compareOperator == FilterCompareOperator.LIKE || filter._compareOperator == FilterCompareOperator.NOTLIKE)   {
					filter._value = value.ToString() ;
				} else   {
					try   {
						filter._value = Convert.ChangeType(value, schema.GetFieldType(filter._fieldNumber), System.Globalization.CultureInfo.InvariantCulture) ;
					} catch (Exception ex)   {
						throw new FilterBuilderException(String.Format("Value {0} does not suit field {1}: {2}", value, fieldname, ex.Message)) ;
					}
				}
				retVal.Add(filter) ;
			}
			if (retVal.Count > 0)
				((ValueFilter)retVal[retVal.Count - 1])._connector = FilterConnector.NONE ;
			return retVal ;
		}

		/// <summary>
		/// Rewrites the filter tokens that belong to the given table and returns them as a filter string.
		/// </summary>
		/// <param name="table"></param>
		/// <param name="allTables"></param>
		/// <param name="tokens">A list of tokens that represents the filter</param>
		/// <param name="fieldsForTable"></param>
		/// <returns></returns>
		public static string ModifyFiltersForTable(string table,
			ArrayList allTables,
			ArrayList tokens,
			ref StringCollection fieldsForTable)   {
			string retVal = "" ;

			Regex re;
			// Alternatives are tried left to right, so NOT LIKE is listed before LIKE. Otherwise
			// "a NOT LIKE 'x'" would match LIKE with the field name "a NOT".
			re = new Regex(@"(?i)[ ]*(?'fieldname'.+?)[ ]+(?'operation'NOT LIKE)[ ]+(?'leftquote'[""']?)(?'fieldvalue'.*?)(?'rightquote'[""']?)[ ]*\Z" 
				+ @"|[ ]*(?'fieldname'.+?)[ ]+(?'operation'LIKE)[ ]+(?'leftquote'[""']?)(?'fieldvalue'.*?)(?'rightquote'[""']?)[ ]*\Z"
				+ @"|[ ]*(?'fieldname'.+?)[ ]*(?'operation'[<>=]+)[ ]*(?'leftquote'[""']?)(?'fieldvalue'.*?)(?'rightquote'[""']?)[ ]*\Z") ;
			
			// Note: String comparison appears to require the TABLE prefix.  The
			// rest of the code isn't aware of that yet, so don't use this filtering 
			// with string comparisons until we build that in.

			ArrayList optimizedTokens = new ArrayList() ;
			for (int count = 0 ; count < tokens.Count ; count++)   {
				IToken tok = (IToken)tokens[count] ;
				if (tok is ElementToken)  {
					Match matches = re.Match(tok.Text) ;
					string fieldname = matches.Groups["fieldname"].Value ;
					string fieldvalue = matches.Groups["fieldvalue"].Value ;
					string operation = matches.Groups["operation"].Value.ToUpper() ;
					// The quotes around the value are put back so that string literals keep them
					// when the token is rewritten.
					fieldvalue = matches.Groups["leftquote"].Value + fieldvalue + matches.Groups["rightquote"].Value ;
					string valueTable, fieldTable ;
					string leftoverFieldName, leftoverFieldValue ;
					valueTable = "" ;
					fieldTable = "" ;
					leftoverFieldName = fieldname ;
					leftoverFieldValue = fieldvalue ;
					// The valueTable and leftover values are changed only when a prefix matches.
					// Otherwise they keep the unprefixed text set above.
					bool IsForeignField = FromForeignTable(fieldname, allTables,ref fieldTable, ref leftoverFieldName) ;
					bool IsForeignValue = FromForeignTable(fieldvalue, allTables, ref valueTable, ref leftoverFieldValue) ;
					// A field of this table that appears on the value side is still collected so
					// it gets fetched, even when the condition is dropped.
					if (IsForeignValue && valueTable == table && !fieldsForTable.Contains(leftoverFieldValue))
						fieldsForTable.Add(leftoverFieldValue) ;
					if (IsForeignField && fieldTable == table)   {
						if (!fieldsForTable.Contains(leftoverFieldName))
							fieldsForTable.Add(leftoverFieldName) ;
						// The condition is kept, with its table prefixes removed, only if the
						// value is a constant or is from this same table. For example "Orders.Qty
						// = 5" becomes "Qty = 5".
						if ((IsForeignValue && valueTable == table) || !IsForeignValue)
							tok.Text = leftoverFieldName + " " + operation + " " +  leftoverFieldValue  ;
						else
							optimizedTokens.Add(count) ;
					}  else
						optimizedTokens.Add(count) ;
				} else if (tok is OrToken)   {
					// A join filter is split table by table, which only works when all conditions
					// are ANDed.
					throw new DataBridgeBaseException("OR keyword invalid in this context.  The OR keyword is not allowed within a join operation.") ;	
				}
			}
			// Now build the string to push down
			ArrayList oList = new ArrayList() ;
			for (int y = 0 ; y < tokens.Count ; y++)   {
				if (optimizedTokens.Contains(y))  {
					// Skipping the next index also drops the connector token that follows a
					// dropped condition. This relies on each element token being followed directly
					// by its connector.
					y++ ;   // Since a filter token is 2 tokens (name and compareoperator)
					continue ;
				}
				// Parentheses are left out, which is consistent with the AND-only rule above.
				if (tokens[y] is OpenParenToken || tokens[y] is CloseParenToken)
					continue ;
				oList.Add(((IToken)tokens[y]).Text) ;
			}
			retVal = String.Join(" ", (string [])oList.ToArray(typeof(string))) ;
			// Each ElementToken's Text is appended as is and any "&&" becomes "AND". The trimming
			// below then removes a leading or trailing AND left behind by dropped conditions.
			retVal = retVal.Replace("&&", "AND") ;
			if (retVal.EndsWith(" AND "))
				retVal = retVal.Remove(retVal.Length - " AND ".Length, " AND ".Length) ;
			if (retVal.StartsWith(" AND "))
				retVal = retVal.Remove(0, " AND ".Length) ;
			return retVal ;
		}
		private static bool FromForeignTable(string fieldvalue, ArrayList foreignTables, ref string fromTable, ref string newValue)   {
			bool retVal = false ;
			foreach (string foreignTable in foreignTables)   {
				// The text before the first dot must equal a table name exactly (case-sensitive).
				// The first table in the list that matches wins.
				if (fieldvalue.Length > (foreignTable.Length) 
					&& (fieldvalue.IndexOf(".") != -1 && fieldvalue.Substring(0, fieldvalue.IndexOf(".")) == (foreignTable)))   {
					retVal = true ;
					// The rest after "Table." is returned, for example "Orders.Qty" gives "Qty".
					newValue = fieldvalue.Substring(foreignTable.Length + 1) ;
					fromTable = foreignTable ;
					break ;
				}
			}
			return retVal ;
		}
		/// <summary>
		/// Extracts the criteria for the join, and returns that.  It also builds a list of fields that need to
		/// be retrieved from the first table
		/// </summary>
		/// <param name="primarytable"></param>
		/// <param name="allTables"></param>
		/// <param name="tokens"></param>
		/// <param name="fieldsFromTable1"></param>
		/// <returns></returns>
		public static string ExtractJoinCriteria(string primarytable,
			ArrayList allTables,
			ArrayList tokens,
			ref StringCollection fieldsFromTable1)   {
			string retVal = "" ;

			Regex re;
			// Unlike ModifyFiltersForTable, the symbolic operator pattern is tried first here.
			re = new Regex(@"(?i)[ ]*(?'fieldname'.+?)[ ]*(?'operation'[<>=]+)[ ]*(?'leftquote'[""']?)(?'fieldvalue'.*?)(?'rightquote'[""']?)[ ]*\Z" 
				+ @"|[ ]*(?'fieldname'.+?)[ ]+(?'operation'NOT LIKE)[ ]+(?'leftquote'[""']?)(?'fieldvalue'.*?)(?'rightquote'[""']?)[ ]*\Z" 
				+ @"|[ ]*(?'fieldname'.+?)[ ]+(?'operation'LIKE)[ ]+(?'leftquote'[""']?)(?'fieldvalue'.*?)(?'rightquote'[""']?)[ ]*\Z");
			// Note: String comparison appears to require the TABLE prefix.  The 
			// rest of the code isn't aware of that yet, so don't use this filtering 
			// with string comparisons until we build that in.

			ArrayList joinCriteria = new ArrayList() ;
			for (int count = 0 ; count < tokens.Count ; count++)   {
				IToken tok = (IToken)tokens[count] ;
				if (tok is ElementToken)   {
					Match matches = re.Match(tok.Text) ;
					string fieldname = matches.Groups["fieldname"].Value ;
					string fieldvalue = matches.Groups["fieldvalue"].Value ;
					string operation = matches.Groups["operation"].Value.ToUpper() ;
					fieldvalue = matches.Groups["leftquote"].Value + fieldvalue + matches.Groups["rightquote"].Value ;

					string leftoverFieldName, leftoverFieldValue ;
					string fieldTable, valueTable ;
					leftoverFieldName = "" ;
					leftoverFieldValue = "" ;
					fieldTable = "" ;
					valueTable = "" ;
					bool IsForeignField = FromForeignTable(fieldname, allTables, ref fieldTable, ref leftoverFieldName) ;
					bool IsForeignValue = FromForeignTable(fieldvalue, allTables, ref valueTable, ref leftoverFieldValue) ;
					if (IsForeignField)   {
						if (IsForeignValue)  {
							// This is a join criteria
							if (fieldTable != valueTable)   {
								// Fields are added without a duplicate check, so a field used in
								// two join conditions is listed twice.
								if (fieldTable == primarytable)
									fieldsFromTable1.Add(leftoverFieldName) ;
								if (valueTable == primarytable)
									fieldsFromTable1.Add(leftoverFieldValue) ;
								joinCriteria.Add(tok.Text) ;
							}
						}  
					}
				} 
			}
			AndToken andTok = new AndToken() ;
			// The criteria are joined with the AND token's own text as the separator. An empty
			// list gives an empty string.
			retVal = String.Join(andTok.Text, (string [])joinCriteria.ToArray(typeof(string))) ;
			return retVal ;
		}		
		/// <summary>
		/// Determines whether a given index is eligable for use against a given condition
		/// </summary>
		/// <param name="filters">The list of filters that make up the condition.</param>
		/// <param name="schema">The source to retrieve the list of indexes from.</param>
		/// <param name="Index">The index to test</param>
		/// <param name="currentRecommendation">If return value is TRUE, this is set to the suggested index that should be used.</param>
		/// <returns>TRUE if "Index" is eligable for the condition; FALSE if it is not.</returns>
		public static bool DetermineIndexEligability(ArrayList filters, IDataIndexSchema schema, int Index, ref int currentRecommendation) {
			bool retVal = true;
			Hashtable FieldNumbers = new Hashtable();
			foreach (ValueFilter filterObject in filters)   {
				// An index lookup fits only an all-AND list of equality tests.
				if ((filterObject._connector != FilterConnector.AND 
					&& filterObject._connector != FilterConnector.NONE)
					|| filterObject._compareOperator != FilterCompareOperator.EQUAL)  {
					retVal = false ;
					break ;
				}
				try   {
					// A field tested twice makes Hashtable.Add throw, and that also rules out
					// index use.
					FieldNumbers.Add(filterObject._fieldNumber, filterObject._fieldNumber);
				} catch (ArgumentException)   {
					retVal = false;
				}
			}
			if (retVal)	{
				// The caller's Index is only a default for the out value. Every index in the
				// schema is searched in ordinal order and the first exact match wins.
				retVal = false ;
				currentRecommendation = Index ;
				for (int x = 0 ; x < schema.IndexCount ; x++) {
					int inum = schema.GetIndexNumByOrdinal(x) ;
					retVal = DetermineIndexEligability(FieldNumbers, schema, inum) ;
					if (!retVal)
						continue ;
					currentRecommendation = inum ;
					break ;
				}
			}
			return retVal;
		}
		
		private static bool DetermineIndexEligability(Hashtable fieldNumbers, IDataIndexSchema schema, int Index) {
			bool retVal = true ;
			ArrayList indexFields = new ArrayList(schema.GetIndexFieldNumbers(Index));

			// An index matches only if it covers exactly the filtered fields, no more and no
			// fewer. Field order does not matter.
			if (fieldNumbers.Count != indexFields.Count)   {
				// If the indexes aren't the same size, it's not an eligable index to use
				return false ;
			}
			foreach (int field in indexFields)	{
				if (!fieldNumbers.Contains(field))   {
					retVal = false ;
					break ;
				}
			}
			// Because the counts are equal and field numbers are unique keys, this check only
			// fails if the index lists the same field twice.
			foreach (int field in fieldNumbers.Keys)   {
				if (!indexFields.Contains(field))   {
					retVal = false ;
					break;
				}
			}
			return retVal ;
		}
		/// <summary>
		/// Create a hashtable to replace constants (within comparison) before passing the filters 
		/// </summary>
		/// <param name="filterList">The list of filters that we're wanting to pass to the navigator</param>
		/// <param name="schema">The schema to test to make sure the fields exist.</param>
		/// <returns>The name/value pair list of variables acceptable for use in passing to the various navigator functions</returns>
		public static Hashtable GetNameValueHashFromFilterList(ArrayList filterList, IDataFieldSchema schema)   {
			if (filterList == null)
				return null ;
			Hashtable ht = new Hashtable() ;
			foreach (ValueFilter filter in filterList)   {
				// A field used twice in the list causes a duplicate key, so this hash only works
				// for simple equality lists, such as index filters.
				string keyName = schema.GetFieldName(filter._fieldNumber) ;
				try   {
					ht.Add(keyName, filter._value) ;
				} catch (ArgumentException exd)  {
					throw new FilterBuilderException(String.Format("Illegal use of function.  Function use restricted to INDEX FILTERING: {0}", exd.Message)) ;
				}
			}
			return ht ;
		}		
		/// <summary>
		/// Create a hashtable that maps each field name to its filter
		/// </summary>
		/// <param name="filterList"></param>
		/// <param name="schema"></param>
		/// <returns></returns>
		public static Hashtable GetNameFilterHashFromFilterList(ArrayList filterList, IDataFieldSchema schema)   {
			if (filterList == null)
				return null ;
			Hashtable ht = new Hashtable() ;
			foreach (ValueFilter filter in filterList)   {
				string keyName = schema.GetFieldName(filter._fieldNumber) ;
				try   {
					ht.Add(keyName, filter) ;
				} catch (ArgumentException exd)  {
					throw new FilterBuilderException(String.Format("Illegal use of function.  Function use restricted to INDEX FILTERING ONLY: {0}", exd.Message)) ;
				}
			}
			return ht ;
		}
		/// <summary>
		/// Retrieves a value based on parameter names, for use in GetValue and the various SetValue methods
		/// </summary>
		/// <param name="fieldvalue">The fieldname or value which is (possibly) going to be replaced by the value found in the parameter hash.</param>
		/// <param name="parameterHash">The list of name/value pairs.</param>
		/// <returns>The value found in the parameter hash, or the fieldvalue itself if no replacement was found.</returns>
		public static object GetValue(object fieldvalue, Hashtable parameterHash) {
			object retVal = null ;
			if (parameterHash != null)   {
				// A lookup that finds nothing, or finds a null value, falls back to the original
				// value, so a parameter cannot be replaced with null.
				retVal = parameterHash[fieldvalue];
			}
			if (retVal == null)  {
				retVal = fieldvalue;
			}
			return retVal;
		}
	}
}
