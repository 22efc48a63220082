/*
 * Pairs a license with a user, built either from full records or from two database ids alone.
 */
namespace ImportLic.UpdateItems
{
	internal class CsvLicenseItem
	{
		public CsvLicense License { get; set; }
		public CsvUser User { get; set; }

		public CsvLicenseItem(CsvLicense license, CsvUser user)
		{
			License = license;
			User = user;
		}

		/// <summary>
		/// Both halves get null text and the given ids; the license stays valid by default.
		/// </summary>
		public CsvLicenseItem(int licenseId, int userId)
		{
			License = new CsvLicense(null, null, licenseId);
			User = new CsvUser(null, null, userId);
		}
	}
}
