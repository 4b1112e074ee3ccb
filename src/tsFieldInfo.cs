using System;
using System.Xml;

using System.Reflection;
using Sage.Data.Pervasive.Transactional;

namespace Sage.Data.Pervasive
{
	/// <summary>
	/// The field info object contains all information about a field that is needed in a datasource.
	/// </summary>
	public class tsFieldInfo : ITSFieldInfo, IComparable
	{
		private string _tableName;
		private string _fieldName;
		private string _fieldDescription;
		private int _num;
		private Type _type;

		/// <summary>
		/// Constructor using the field name
		/// </summary>
		/// <param name="field">The Navigator FieldInfo object</param>
		/// <param name="tableName">The name of the table for the field</param>
		/// <param name="fieldName">The name of the field itself</param>
		public tsFieldInfo(IDataFieldSchema field, string tableName, string fieldName)
		{
			_tableName = tableName;
			_fieldName = fieldName;
			// The field number is looked up once and then used for the type and description
			// lookups.
			_num = field.GetFieldNum(fieldName);
			_type = field.GetFieldType(_num);
			_fieldDescription = field.GetFieldDescription(_num);
		}

		/// <summary>
		/// Constructor using field number instead of name
		/// </summary>
		/// <param name="fieldNum">The number (as specified in the file schema) for the field</param>
		/// <param name="tableName">The name of the table for the field</param>
		/// <param name="field">The Navigator FieldInfo object</param>
		public tsFieldInfo(IDataFieldSchema field, string tableName, int fieldNum)
		{
			_tableName = tableName;
			_num = fieldNum ;
			// Here the name comes from the schema, so it is the schema's spelling rather than the
			// caller's.
			_fieldName = field.GetFieldName(_num);
			_type = field.GetFieldType(_num);
			_fieldDescription = field.GetFieldDescription(_num);
		}

		/// <summary>
		/// Constructor that builds the field info from its xml
		/// </summary>
		/// <param name="xml"></param>
		public tsFieldInfo(string xml)
		{
			// Only attributes that match a public property are applied. Any property left out of
			// the xml keeps its default, so the type is null and the number is 0.
			SetXml(xml);
		}

		#region ITSFieldInfo members

		/// <summary>
		/// The type for the field
		/// </summary>
		public Type DataType
		{
			get
			{
				return _type;
			}
			set
			{
				_type = value;
			}
		}

		/// <summary>
		/// The length of the field ( Note: Currently UNIMPLEMENTED )
		/// </summary>
		public int Length
		{
			get
			{
				return 0;
			}
			set
			{
			}
		}

		/// <summary>
		/// The name of the field
		/// </summary>
		public string Name
		{
			get
			{
				// A null or empty table name gives the bare field name, so "Qty" stays "Qty" while
				// table "Orders" gives "Orders.Qty".
				if (_tableName == null || _tableName.Length <= 0)
					return _fieldName;
				return _tableName + "." + _fieldName;
			}
			set
			{
				// Only the text around the first dot is used, so "a.b.c" sets table "a" and field
				// "b" and drops "c". A name without a dot keeps the current table name.
				if (value.IndexOf(".") != -1) 
				{
					string[] parts = value.Split('.');
					_tableName = parts[0];
					_fieldName = parts[1];
				} 
				else 
				{
					_fieldName = value;
				}
			}
		}

		/// <summary>
		/// The description of the field
		/// </summary>
		public string Description
		{
			get
			{
				return _fieldDescription;
			}
			set
			{
				_fieldDescription = value;
			}
		}

		/// <summary>
		/// The number of the field
		/// </summary>
		public int FieldNumber
		{
			get
			{
				return _num;
			}
			set
			{
				_num = value;
			}
		}

		/// <summary>
		/// Retrieves the xml of all these properties
		/// </summary>
		/// <returns></returns>
		public string GetXml()
		{
			XmlDocument doc = new XmlDocument();

			doc.LoadXml("<FieldInfo/>");

			// Every public property except Length is written, including Name, which already
			// carries the table prefix. SetXml then reads Name back through the setter, which
			// splits it again.
			PropertyInfo[] properties = this.GetType().GetProperties();
			XmlAttribute att;
			object value;

			foreach (PropertyInfo p in properties) 
			{
				if (p.Name != "Length") // Length isn't implemented so we ignore it in the xml
				{
					att = doc.CreateAttribute(p.Name);
					value = p.GetValue(this,new object[0]);
					// A null value leaves the attribute empty. On reload an empty Name gives a
					// null table and an empty field name.
					if (value != null) 
						att.Value = value.ToString();
					doc.DocumentElement.Attributes.Append(att);
				}
			}

			return doc.OuterXml;
		}

		/// <summary>
		/// Sets the appropriate values of this object based on the xml passed in.
		/// </summary>
		/// <param name="xml"></param>
		public void SetXml(string xml)
		{
			XmlDocument doc = new XmlDocument();
			// With no resolver, external entities and DTDs referenced by the input are never
			// fetched while it is parsed.
			doc.XmlResolver = null;

			doc.LoadXml(xml);
			PropertyInfo p;

			foreach (XmlNode n in doc.DocumentElement.Attributes) 
			{
				p = this.GetType().GetProperty(n.Name);
				if (p != null) 
				{
					if (p.PropertyType == typeof(Type)) 
					{
						// Type.GetType returns null for a name it cannot resolve, so DataType can
						// come back null and no error is raised.
						p.SetValue(this,Type.GetType(n.Value),new object[0]);
					} 
					else 
					{
						// Convert.ChangeType throws FormatException when the text does not parse,
						// for example a non-numeric FieldNumber.
						p.SetValue(this,Convert.ChangeType(n.Value,p.PropertyType),new object[0]);
					}
				}
			}
		}

		/// <summary>
		/// Used to order the objects of this type
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public int CompareTo(object obj) 
		{
			// Objects that are not ITSFieldInfo, and null, compare as equal (0), so sorting is by
			// field number only.
			if(obj is ITSFieldInfo) 
			{
				ITSFieldInfo other = (ITSFieldInfo) obj;
				if(this.FieldNumber > other.FieldNumber)
					return 1 ;
				if(this.FieldNumber < other.FieldNumber)
					return -1 ;
			}
			return 0 ;
		}
		#endregion
	}
}
