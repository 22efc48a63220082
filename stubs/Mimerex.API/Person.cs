// Stand-in for the maker's Mimerex.API library (persons): a small working replacement.
using Mimerex.API.Common.Model.Database;

namespace Mimerex.API.Common
{
    public static class Person
    {
        /// <summary>
        /// The system person, or null when the database has none.
        /// </summary>
        public static tPerson GetSystem()
        {
            int? id = Sql.Scalar("select min(iPersonId) from tPerson where bPersonSystem=1");
            return id == null ? null : new tPerson { iPersonId = id.Value };
        }
    }
}
