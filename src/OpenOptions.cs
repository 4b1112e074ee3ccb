/*
 * Flags, so options combine with bitwise OR; None sets none.
 */
using System;

namespace Sage.Data.Pervasive {
	[Flags]
	public enum OpenOptions {
		None = 0,
		ApplySecurity = 1,
		SQLCompatible = 2,
		AllowWrite = 4
	}
}
