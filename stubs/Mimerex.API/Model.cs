// Stand-in for the maker's Mimerex.API library (database model): a small working replacement.
namespace Mimerex.API.Common.Model.Database
{
    public class tPerson
    {
        public int iPersonId { get; set; }
    }

    public class tblLicHistItem
    {
        public int intLicHistItemId { get; set; }
        public int lintLicHistId { get; set; }
        public int? NodeId { get; set; }
    }

    public class AmObject
    {
        /// <summary>
        /// Object classes by their tblClass.intClassId.
        /// </summary>
        public enum ClassCode
        {
            User = 7,
        }
    }

    public class tblKind
    {
        /// <summary>
        /// Property kinds by their tblKind.intKindCode.
        /// </summary>
        public enum KindCode
        {
            EMail = 46,
            PersonName = 47,
        }
    }
}
