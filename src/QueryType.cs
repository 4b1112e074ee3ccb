/*
 * The change ExecuteNonQuery makes; the tests expect SELECT to throw there.
 */
namespace Sage.Data.Pervasive {
	public enum QueryType {
		SELECT, INSERT, UPDATE, DELETE
	}
}
