/*
 * How ExecuteScan treats locks: none, lock the records read, or release all.
 */
namespace Sage.Data.Pervasive {
	public enum LockAction {
		NoLock, LockRecord, UnlockAll
	}
}
