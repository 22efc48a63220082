/*
 * Compares license items only by their license and user database ids, ignoring CSV ids and names,
 * for hashed collections.
 */
using System.Collections.Generic;

namespace ImportLic.UpdateItems
{
	class LicenseItemEqualityComparer : IEqualityComparer<CsvLicenseItem>
	{
		public bool Equals(CsvLicenseItem li1, CsvLicenseItem li2)
		{
			if (li2 == null && li1 == null)
				return true;
			else if (li1 == null || li2 == null)
				return false;
			else if (li1.License.DatabaseId == li2.License.DatabaseId && li1.User.DatabaseId == li2.User.DatabaseId)
				return true;
			else
				return false;
		}

		public int GetHashCode(CsvLicenseItem li)
		{
			// XOR mixes both ids, so license 5 with user 3 and license 3 with user 5 both hash to
			// 6, which Equals still tells apart.
			return (li.License.DatabaseId ^ li.User.DatabaseId).GetHashCode();
		}

	}
}
