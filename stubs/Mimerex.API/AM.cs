// Stand-in for the maker's Mimerex.API library (objects, properties, licences): a small working replacement.
using System;
using System.Collections.Generic;
using System.Data;
using Mimerex.API.AM.Exceptions;
using Mimerex.API.Common.Model.Database;

namespace Mimerex.API.AM
{
    public static class ObjectProperty
    {
        /// <summary>
        /// Whether the object template of the class holds the property kind.
        /// </summary>
        public static bool TemplateContains(AmObject.ClassCode classCode, tblKind.KindCode kindCode)
        {
            return Sql.Scalar(@"select count(*) from tblClassTemplate t
join tblKind k on k.intKindId=t.lintKindId
where t.lintClassId=@classId and k.intKindCode=@kindCode", "@classId", (int)classCode, "@kindCode", (int)kindCode) > 0;
        }

        /// <summary>
        /// Sets the node's property of that kind, adding it when the node has none and
        /// insertIfMissing is set. Throws InvalidPropertyException where the template of the
        /// node's class lacks the kind.
        /// </summary>
        public static void Update(int nodeId, tblKind.KindCode kindCode, string value, bool insertIfMissing)
        {
            int? kindId = Sql.Scalar(@"select min(k.intKindId) from tblNode n
join tblClassTemplate t on t.lintClassId=n.lintClassId
join tblKind k on k.intKindId=t.lintKindId
where n.intNodeId=@nodeId and k.intKindCode=@kindCode", "@nodeId", nodeId, "@kindCode", (int)kindCode);
            if (kindId == null)
                throw new InvalidPropertyException(string.Format("The template of node {0} has no property of kind {1}.", nodeId, kindCode));

            int updated = Sql.NonQuery("update tblProperty set txtValue=@value where lintNodeId=@nodeId and lintKindId=@kindId",
                "@value", value, "@nodeId", nodeId, "@kindId", kindId);
            if (updated == 0 && insertIfMissing)
                Sql.NonQuery("insert into tblProperty (lintNodeId, lintKindId, txtValue) values (@nodeId, @kindId, @value)",
                    "@nodeId", nodeId, "@kindId", kindId, "@value", value);
        }
    }

    public static class Object
    {
        public const int FolderClassId = 1;
        public const string ImportedObjectsFolderName = "Imported objects";

        /// <summary>
        /// The id of the folder for imported objects, created on first use.
        /// </summary>
        public static int FindOrCreateImportedObjectsFolder()
        {
            int? id = Sql.Scalar("select min(intNodeId) from tblNode where lintClassId=@classId and txtName=@name",
                "@classId", FolderClassId, "@name", ImportedObjectsFolderName);
            return id ?? Create(FolderClassId, ImportedObjectsFolderName, null);
        }

        /// <summary>
        /// A new active node of the class in the folder; the replacement keeps no record of its creator.
        /// </summary>
        public static int CreateByClass(AmObject.ClassCode classCode, string name, int folderId, int personId)
        {
            return Create((int)classCode, name, folderId);
        }

        private static int Create(int classId, string name, int? parentId)
        {
            return Sql.Scalar(@"insert into tblNode (lintClassId, IsActive, txtName, lintParentId) values (@classId, 1, @name, @parentId);
select scope_identity();", "@classId", classId, "@name", name, "@parentId", parentId).Value;
        }
    }

    public static class License
    {
        public static void UpdateCount(int licHistId, int count)
        {
            Sql.NonQuery("update tblLicHist set LicenseCount=@count where intLicHistId=@licHistId", "@count", count, "@licHistId", licHistId);
        }

        /// <summary>
        /// The licence's items that are not released.
        /// </summary>
        public static IEnumerable<tblLicHistItem> GetValidItems(int licHistId)
        {
            List<tblLicHistItem> items = new List<tblLicHistItem>();
            using IDbCommand cmd = Sql.Command("select intLicHistItemId, lintLicHistId, NodeId from tblLicHistItem where lintLicHistId=@licHistId and dteReleased is null",
                "@licHistId", licHistId);
            using IDataReader rd = cmd.ExecuteReader();
            while (rd.Read())
                items.Add(new tblLicHistItem
                {
                    intLicHistItemId = Convert.ToInt32(rd["intLicHistItemId"]),
                    lintLicHistId = Convert.ToInt32(rd["lintLicHistId"]),
                    NodeId = rd["NodeId"] == DBNull.Value ? null : Convert.ToInt32(rd["NodeId"]),
                });
            return items;
        }

        /// <summary>
        /// Adds the item to its licence. Throws LicenseAlreadyAssignedException where the node
        /// already holds a valid item of the licence.
        /// </summary>
        public static void Assign(tblLicHistItem item)
        {
            if (Sql.Scalar("select count(*) from tblLicHistItem where lintLicHistId=@licHistId and NodeId=@nodeId and dteReleased is null",
                    "@licHistId", item.lintLicHistId, "@nodeId", item.NodeId) > 0)
                throw new LicenseAlreadyAssignedException(string.Format("Node {0} already holds licence {1}.", item.NodeId, item.lintLicHistId));

            item.intLicHistItemId = Sql.Scalar(@"insert into tblLicHistItem (lintLicHistId, NodeId) values (@licHistId, @nodeId);
select scope_identity();", "@licHistId", item.lintLicHistId, "@nodeId", item.NodeId).Value;
            Sql.NonQuery("exec spRefreshLicProductCoverage @licHistId", "@licHistId", item.lintLicHistId);
        }

        /// <summary>
        /// Releases the item at the date given, or now, so that it is no longer valid.
        /// </summary>
        public static void Release(int licHistItemId, DateTime? releaseDate)
        {
            Sql.NonQuery(@"update tblLicHistItem set dteReleased=@released where intLicHistItemId=@itemId;
declare @licHistId int;
select @licHistId=lintLicHistId from tblLicHistItem where intLicHistItemId=@itemId;
exec spRefreshLicProductCoverage @licHistId", "@released", releaseDate ?? DateTime.Now, "@itemId", licHistItemId);
        }
    }
}

namespace Mimerex.API.AM.Exceptions
{
    public class InvalidPropertyException : Exception
    {
        public InvalidPropertyException(string message) : base(message) { }
    }

    public class LicenseAlreadyAssignedException : Exception
    {
        public LicenseAlreadyAssignedException(string message) : base(message) { }
    }
}
