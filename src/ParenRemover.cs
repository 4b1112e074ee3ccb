using System;
using System.Collections;
using System.Text.RegularExpressions;
using Sage.Data.BusinessObject;
using Sage.Data.Exceptions;

namespace Sage.Data.Pervasive {
	public class ParenRemover {
		// Quoted values, parentheses and the whole words AND and OR split a filter text.
		private static readonly Regex Separators = new Regex (@"(?i)('[^']*'|""[^""]*""|[()]|\bAND\b|\bOR\b)");

		public ArrayList Process (string filters)
		{
			ArrayList tokens = new ArrayList ();
			string condition = string.Empty;
			foreach (string piece in Separators.Split (filters)) {
				IToken token = null;
				switch (piece.ToUpper ()) {
					case "(":
						token = new OpenParenToken ();
						break;
					case ")":
						token = new CloseParenToken ();
						break;
					case "AND":
						token = new AndToken ();
						break;
					case "OR":
						token = new OrToken ();
						break;
					default:
						condition += piece;
						break;
				}
				if (token != null) {
					AddCondition (tokens, condition);
					condition = string.Empty;
					tokens.Add (token);
				}
			}
			AddCondition (tokens, condition);
			CheckForm (tokens, filters);
			RemoveParens (tokens);
			return tokens;
		}

		private void AddCondition (ArrayList tokens, string condition)
		{
			if (condition.Trim ().Length != 0) {
				ElementToken element = new ElementToken ();
				element.Text = condition.Trim ();
				tokens.Add (element);
			}
		}

		// A condition or an opening parenthesis must stand at the start, after a connector and
		// after an opening parenthesis; a connector or a closing parenthesis everywhere else.
		private void CheckForm (ArrayList tokens, string filters)
		{
			bool wantOperand = true;
			bool wellFormed = true;
			int depth = 0;
			foreach (IToken token in tokens) {
				bool isOperand = token is ElementToken || token is OpenParenToken;
				depth += token is OpenParenToken ? 1 : token is CloseParenToken ? -1 : 0;
				wellFormed = wellFormed && wantOperand == isOperand && depth >= 0;
				if (!(token is OpenParenToken || token is CloseParenToken)) {
					wantOperand = !isOperand;
				}
			}
			if (!wellFormed || depth != 0 || (wantOperand && tokens.Count != 0)) {
				throw new FilterBuilderException (string.Format ("Filter \"{0}\" is not well formed.", filters));
			}
		}

		// A pair of parentheses changes nothing when no connector stands directly inside it, or
		// when those connectors are all of one kind and so is each connector beside the pair.
		private void RemoveParens (ArrayList tokens)
		{
			for (int open = 0; open < tokens.Count; open++) {
				if (!(tokens[open] is OpenParenToken)) {
					continue;
				}
				ArrayList kinds = new ArrayList ();
				int depth = 0;
				int close = open;
				do {
					IToken token = (IToken) tokens[close];
					depth += token is OpenParenToken ? 1 : token is CloseParenToken ? -1 : 0;
					if (depth == 1 && (token is AndToken || token is OrToken) && !kinds.Contains (token.GetType ())) {
						kinds.Add (token.GetType ());
					}
					close++;
				} while (depth > 0);
				close--;
				if (kinds.Count == 0 ||
					(kinds.Count == 1 && Fits (tokens, open - 1, (Type) kinds[0]) && Fits (tokens, close + 1, (Type) kinds[0]))) {
					tokens.RemoveAt (close);
					tokens.RemoveAt (open);
					open = -1;
				}
			}
		}

		// Beside a pair there is a connector, a parenthesis or the end of the text.
		private bool Fits (ArrayList tokens, int index, Type kind)
		{
			return index < 0 || index >= tokens.Count ||
				tokens[index] is OpenParenToken || tokens[index] is CloseParenToken ||
				tokens[index].GetType () == kind;
		}
	}
}
