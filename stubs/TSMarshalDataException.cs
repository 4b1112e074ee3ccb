// Stand-in for the database engine and its driver, which can't be had here: the driver's error
// and its codes.
using System;

namespace Sage.Data.Pervasive.Transactional {
	public enum tsErrorCodes {
		Tx_ERROR_RLS_PERMISSIONS_FOR_FILE,
		Tx_HARD_WORKAREA_LIMIT_REACHED,
		Tx_ERROR_NO_DATA_FOLDER,
		Tx_ERROR_CREATE_FILE,
		Tx_ERROR_DUPLICATE_KEY,
		Tx_ERROR_RECORD_LOCKED
	}

	public class TSMarshalDataException : Exception {
		private tsErrorCodes _errorCode;

		public TSMarshalDataException (string message, tsErrorCodes errorCode) : base (message)
		{
			_errorCode = errorCode;
		}

		public tsErrorCodes GetErrorCode ()
		{
			return _errorCode;
		}
	}
}
