/*
 * Enumerations for administrative policy part kinds and machine or user classes.
 */
namespace Wave.Configuration.Admin
{
	using System.Xml.Serialization;
	using Wave.Configuration;

	public enum PARTTYPE
	{
		CHECKBOX,
		DROPDOWNLIST,
		EDITTEXT,
		NUMERIC
	}

	[XmlRootAttribute(Namespace="", IsNullable=false)]
	public enum CLASS
	{
		MACHINE,
		USER,
	}
}
