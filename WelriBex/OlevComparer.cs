using System.Collections.Generic;

namespace WelriBex
{
	//This class compares two bools , sorting false before true
	public class OlevComparer : IComparer<bool>
	{
		/// <summary>
		/// As a key comparer in a sort, items with false come first.
		/// </summary>
		public int Compare(bool b1, bool b2)
		{
			if( b1==b2 ) return 0;      //they are the same boolean value
			else if( b1 ) return 1;   //1 means b1 greater than b2
			else return -1;              //-1 means b2 greater than b1
		}
	}
}
