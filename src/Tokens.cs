/*
 * Tokens that ParenRemover.Process emits: ElementToken holds one trimmed condition, while the
 * connectors default to the text && and || and the parentheses to themselves.
 */
namespace Sage.Data.BusinessObject {
	// The tokens of a filter text, as ParenRemover gives them.
	public interface IToken {
		string Text { get; set; }
	}

	public class ElementToken : IToken {
		public string Text { get; set; }
	}

	public class AndToken : IToken {
		public string Text { get; set; } = " && ";
	}

	public class OrToken : IToken {
		public string Text { get; set; } = " || ";
	}

	public class OpenParenToken : IToken {
		public string Text { get; set; } = "(";
	}

	public class CloseParenToken : IToken {
		public string Text { get; set; } = ")";
	}
}
