/*
 * Thrown by ParenRemover when a filter text's tokens are out of order or its parentheses are
 * unbalanced.
 */
using Sage.Data.Pervasive;

namespace Sage.Data.Exceptions {
	public class FilterBuilderException : DataBridgeBaseException {
		public FilterBuilderException (string message) : base (message)
		{
		}
	}
}
