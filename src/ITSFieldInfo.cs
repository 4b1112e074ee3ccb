/*
 * Describes one field; FieldNumber counts from 1, and GetXml's text can rebuild it.
 */
using System;

namespace Sage.Data.Pervasive {
	public interface ITSFieldInfo {
		Type DataType { get; set; }
		int Length { get; set; }
		string Name { get; set; }
		string Description { get; set; }
		int FieldNumber { get; set; }
		string GetXml ();
		void SetXml (string xml);
	}
}
