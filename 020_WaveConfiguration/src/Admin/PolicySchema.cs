namespace Wave.Configuration.Admin
{
	// The policy definition tree that DeserialConfigData fills from a policies\*.xml file.

	public class DomainRoot
	{
		public CLASS CLASS;
		public CATEGORY CATEGORY;
		public STRING[] STRINGS;
	}

	public class CATEGORY
	{
		public string NAME;
		public string KEYNAME;
		public string EXENAME;
		public CATEGORY CATEGORY1;
		public POLICY[] POLICY;
	}

	public class POLICY
	{
		public string NAME;
		public string WAVETYPE;
		public string EXPLAIN;
		public string DEFAULT;
		public CULTURE[] CULTURE;
		public PART[] PART;
		public VALUENAME VALUENAME;
		public VALUEON VALUEON;
		public VALUEOFF VALUEOFF;
	}

	public class PART
	{
		public string NAME;
		public PARTTYPE TYPE;
		public string REQUIRED;
		public string WAVETYPE;
		public string MIN;
		public string MAX;
		public string MAXLEN;
		public string EXPANDABLETEXT;
		public string DEFCHECKED;
		public string DEFAULT;
		public CULTURE[] CULTURE;
		public VALUENAME VALUENAME;
		public VALUEON VALUEON;
		public VALUEOFF VALUEOFF;
		public ITEM[] ITEMLIST;
	}

	public class CULTURE
	{
		public string TYPE;
		public string ITEMNAME;
		public string POLICYNAME;
		public string EXPLAIN;
		public string PARTNAME;
	}

	public class ITEM
	{
		public string NAME;
		public string VALUE;
		public string DEFAULT;
		public CULTURE[] CULTURE;
	}

	public class STRING
	{
		public string NAME;
		public string VALUE;
	}

	public class VALUENAME
	{
		public string TYPE;
	}

	public class VALUEON
	{
		public string TYPE;
		public string VALUE;
	}

	public class VALUEOFF
	{
		public string TYPE;
		public string VALUE;
	}
}
