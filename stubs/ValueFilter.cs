// Stand-in for the database engine and its driver, which can't be had here: one condition of a
// cursor's filter, and the driver's enumerations.
namespace Sage.Data.Pervasive.Transactional {
	public class ValueFilter {
		public FilterConnector _connector = FilterConnector.NONE;
		public FilterCompareOperator _compareOperator = FilterCompareOperator.EQUAL;
		public bool _valueIsFieldNumber = false;
		public int _fieldNumber = 0;
		public object _value = null;
	}

	public enum FilterConnector {
		NONE, AND, OR
	}

	public enum FilterCompareOperator {
		EQUAL, NOTEQUAL, LESSTHAN, GREATERTHAN, LESSTHANEQ, GREATERTHANEQ, LIKE, NOTLIKE
	}

	public enum CursorMode {
		Indexed, Indexed_NoBuffer
	}
}
