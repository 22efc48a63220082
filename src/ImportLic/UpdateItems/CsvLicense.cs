namespace ImportLic.UpdateItems
{
	/// <summary>
	/// A licence as read from the CSV, with the database record it resolved to.
	/// </summary>
	class CsvLicense
	{
		/// <summary>
		/// ID prvku v CSV souboru
		/// </summary>
		public string UId { get; set; }
		/// <summary>
		/// Pocet licenci
		/// </summary>
		public int? Count { get; set; }
		/// <summary>
		/// ID zaznamu v databazi
		/// </summary>
		public int DatabaseId { get; set; }
		/// <summary>
		/// Jsou data v poradku 
		/// </summary>
		public bool Valid { get; set; }

		/// <summary>
		/// Valid defaults to true, so callers pass it only to mark a row as invalid.
		/// </summary>
		public CsvLicense(string uId, int? count, int databaseId, bool valid = true)
		{
			UId = uId;
			Count = count;
			DatabaseId = databaseId;
			Valid = valid;
		}
	}
}
