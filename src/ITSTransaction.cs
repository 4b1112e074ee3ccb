/*
 * Each call returns false when no transaction is in the matching state.
 */
namespace Sage.Data.Pervasive {
	public interface ITSTransaction {
		bool BeginTransaction ();
		bool CommitTransaction ();
		bool RollbackTransaction ();
	}
}
