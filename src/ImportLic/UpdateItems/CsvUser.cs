namespace ImportLic.UpdateItems
{
	class CsvUser
	{
		/// <summary>
		/// Login uzivatele nebo ID v CSV souboru
		/// </summary>
		public string Email { get; set; }
		public string Name { get; set; }
		/// <summary>
		/// ID zaznamu v MIMEREX
		/// </summary>
		public int DatabaseId { get; set; }

		/// <summary>
		/// Name may be null, as when a pair is built from database IDs only.
		/// </summary>
		public CsvUser(string email, string name, int databaseId)
		{
			Email = email;
			Name = name;
			DatabaseId = databaseId;
		}
	}
}
