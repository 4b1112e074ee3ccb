/*
 * Exception that carries only a message; FilterBuilderException derives from it.
 */
using System;

namespace Sage.Data.Pervasive {
	public class DataBridgeBaseException : Exception {
		public DataBridgeBaseException (string message) : base (message)
		{
		}
	}
}
