using Sage.Data.Pervasive.Transactional;

namespace Sage.Data.Pervasive
{
	/// <summary>
    /// A convenience wrapper around exposing transactional methods of database connections.  It is intended 
    /// as a convenience method for users connecting to the engine for direct controlled access (ie: non+ODBC).  
    /// It also provides child objects a reference to the connection object for appropriate transaction begin & end.
	/// </summary>
	public class Transaction : ITSTransaction
	{
		IDataConnection _connection = null ;
		IDataTransaction _internalTransaction = null ;

		/// <summary>
		/// The constructor to use when creating this object.
		/// </summary>
		/// <param name="connection">An already existing connection object.</param>
		public Transaction(IDataConnection connection)
		{
			_connection = connection ;
		}
		#region ITSTransaction Members

		/// <summary>
		/// Begins the TS Transaction
		/// </summary>
		/// <returns>Returns true if this connection did the BEGIN.  False if this object does not support transaction isolation, or is nested deeper than 1 transaction level.</returns>
		public bool BeginTransaction() {
			// Only one transaction is open at a time. A second Begin does nothing and returns
			// false, and the existing transaction stays active.
			if(_internalTransaction != null)
				return false;

			// If the connection throws here, no transaction is recorded and a later Begin can try
			// again.
			_internalTransaction = _connection.BeginTransaction();

			return true;
		}

		/// <summary>
		/// Commits the transaction
		/// </summary>
		/// <returns>Returns true if a commit was done (ie: BeginTransaction was done prior to this flag).</returns>
		public bool CommitTransaction() {
			if(_internalTransaction != null) 
			{
				// If Commit throws, the reference is kept and the object still counts as in a
				// transaction, so Rollback can still be called.
				_internalTransaction.Commit();
				_internalTransaction = null ;
				return true ;
			}
			return false ;
		}
		
		/// <summary>
		/// Rolls back the transaction
		/// </summary>
		/// <returns>Returns true if a rollback was done (ie: BeginTransaction was done prior to this flag).</returns>
		public bool RollbackTransaction() {
			if(_internalTransaction != null) 
			{
				// As with commit, the reference is cleared only after the engine call returns
				// without error.
				_internalTransaction.Rollback();
				_internalTransaction = null ;
				return true ;
			}
			return false ;
		}
		#endregion
	}
}
