/*
 * Holds one browsed entry's interface index, name, type, domain, reference count and resolve data,
 * with equality and hashing based on Name alone.
 */
using System;

namespace UDTalk
{
	public class BrowseData
	{
		public uint InterfaceIndex;
		public String Name;
		public String Type;
		public String Domain;
		public int Refs;
		public ResolveData resolveData;

		public override String ToString()
		{
			return Name;
		}

		public override bool Equals(Object other)
		{
			bool retVal = false;
			if(other != null)
			{
				// Compares against the other object's ToString(), so a plain string equal to Name
				// also counts as equal.
				retVal = Name == other.ToString();
			}
			return retVal;
		}

		public override int GetHashCode()
		{
			return Name.GetHashCode();
		}
	}
}
