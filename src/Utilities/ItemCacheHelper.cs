/*
 * Loads documents from SQL Server into Item objects, with a caller-owned dictionary serving as the
 * cache. GetItem and GetItems return IDs already in that dictionary and send the rest to
 * GetItemsFromDB. GetItemsFromDB runs the single batched script from GetItemsSQL and reads its
 * five result sets in a fixed order. SetItemsInfo then links those sets by DocID: requested
 * documents become the returned items, their loaded children become sub-items, and field values,
 * rights, recipients and creator data are attached. GetDB with its mapper serves NPoco queries
 * such as the linked-document lookup, while GetConn feeds the Dapper path.
 */
using SelraNia.Common.Config;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using Dapper;
using NPoco;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Server.Calculations.Utilities
{
    public static class ItemCacheHelper
    {
        /// <summary>
        /// Returns a new connection that is not yet open; Dapper's QueryMultiple in GetItemsFromDB
        /// opens a closed connection itself.
        /// </summary>
        public static SqlConnection GetConn()
        {
            Databases DBS = new Databases();
            SqlConnection conn = new SqlConnection(DBS.SelraNia);
            return conn;
        }

        /// <summary>
        /// Builds a new NPoco Database on every call, set up for SQL Server and with Map
        /// registered, so byte array members are written as Map describes.
        /// </summary>
        public static Database GetDB()
        {
            Database db = new Database(GlobalSettings.DBS.SelraNia, new NPoco.DatabaseTypes.SqlServerDatabaseType(), SqlClientFactory.Instance);
            db.Mappers.Add(new Map());
            return db;
        }

        /// <summary>
        /// Changes only how byte array members are sent to the database; every other member type
        /// falls through to NPoco's default conversion.
        /// </summary>
        private class Map : DefaultMapper
        {
            public override Func<object, object> GetToDbConverter(Type destType, System.Reflection.MemberInfo sourceMemberInfo)
            {
                var memberInfoType = ReflectionUtils.GetMemberInfoType(sourceMemberInfo);
                // A null byte array is replaced by a SqlParameter typed VarBinary with size -1,
                // which SqlClient treats as varbinary(max), holding DBNull, so SQL Server receives
                // a typed NULL; non-null arrays pass through unchanged.
                if (memberInfoType == typeof(byte[]))
                    return x =>
                    {
                        var o = x;
                        if (x == null)
                        {
                            o = new SqlParameter("_bytes", SqlDbType.VarBinary, -1);
                            (o as SqlParameter).Value = DBNull.Value;
                        }
                        return o;
                    };

                return base.GetToDbConverter(destType, sourceMemberInfo);

            }
        }


        public static List<long> GetLinkedDocIDsByItem(long? templateID, long linkedFieldID, long docID)
        {
            Log.GetLog().DebugFormat("Entering GetLinkedDocIDsByItem, templateID: {0}, linkedFieldID: {1}, docID: {2}", templateID, linkedFieldID, docID);
            var sqlLinkedDocs = @"SELECT D.DocID AS [EntityID] FROM ABDocs D INNER JOIN ABCustomFields CF ON CF.DocID = D.DocID AND CF.FieldID = @0 WHERE CustomTemplateID = @1 AND (CF.StringValue LIKE @2 OR CF.StringValue LIKE @3)";
            Log.GetLog().Debug("GetLinkedDocIDsByItem - SQL:" + sqlLinkedDocs);

            Database db = GetDB();
            // For docID 42 the patterns are "%|42" and "%|42||%": "7|x||3|42" and "3|42||9|y" both
            // match, while "3|142" does not, because the character before 42 is a digit rather
            // than a pipe.
            List<long> results = db.Fetch<long>(sqlLinkedDocs, linkedFieldID, templateID, "%|" + docID, "%|" + docID + "||%");
            Log.GetLog().Debug("Exiting GetLinkedDocIDsByItem");
            return results;
        }


        /// <summary>
        /// The dictionary is changed in place. When the database does not return the ID, the method
        /// returns null and caches nothing, so a later request for the same ID queries the database
        /// again.
        /// </summary>
        public static Item GetItem(long docID, ref Dictionary<long, Item> itemsDic)
        {
            Item item = null;

            if (itemsDic.ContainsKey(docID))
            {
                item = itemsDic[docID];
            }
            else
            {
                var items = GetItemsFromDB(new List<long> { docID });
                if (items.Count > 0)
                {
                    item = items[0];
                    itemsDic[docID] = item;
                }
            }

            return item;
        }

        /// <summary>
        /// Cached hits come first in input order, then loaded items in the order the query returns
        /// them. For docIDs [5,6,7] with only 6 cached, the result is 6 followed by 5 and 7. IDs
        /// that are not found are simply absent, and a cached ID that appears twice in the input is
        /// added twice.
        /// </summary>
        public static List<Item> GetItems(List<long> docIDs, ref Dictionary<long, Item> itemsDic)
        {
            var res = new List<Item>();
            List<long> getItemsFromDB = new List<long>();
            foreach (var docID in docIDs)
            {
                if (itemsDic.ContainsKey(docID))
                {
                    res.Add(itemsDic[docID]);
                }
                else
                    getItemsFromDB.Add(docID);
            }

            if (getItemsFromDB.Count > 0)
            {
                var items = GetItemsFromDB(getItemsFromDB);
                foreach (var i in items)
                {

                    itemsDic[i.DocID] = i;
                    res.Add(i);
                }
            }
            return res;
        }


        /// <summary>
        /// Null or empty input returns an empty list without opening a connection. On any exception
        /// the IDs and the SQL are logged and the empty list is returned, so a failed query looks
        /// to the caller like a batch with no documents.
        /// </summary>
        private static List<Item> GetItemsFromDB(List<long> docIDs)
        {
            List<Item> res = new List<Item>();

            if (docIDs != null && docIDs.Count > 0)
            {
                SqlConnection conn = GetConn();
                DynamicParameters parameters = new DynamicParameters();
                // All IDs travel as one comma-separated string, for example "5,7,9", which the
                // script splits with GetLongArrayEx, so there is one parameter whatever the batch
                // size.
                var docIDsJoined = string.Join(",", docIDs);
                parameters.Add("@DocIDs", docIDsJoined, DbType.String, ParameterDirection.Input);
                var sql = GetItemsSQL();

                try
                {
                    // These reads must match, in order, the row-returning SELECT statements of
                    // GetItemsSQL: items, field values, parent links, rights, item data. The
                    // SELECT INTO statements return no rows and do not count; reordering either
                    // side maps rows onto the wrong type.
                    using (var multi = conn.QueryMultiple(sql, parameters, commandType: CommandType.Text))
                    {
                        var items = multi.Read<Item>().ToList();
                        var customFieldsValues = multi.Read<FieldValue>().ToList();
                        var parentItems = multi.Read<ParentItem>().ToList();
                        // Rights rows whose principal has no ABPrincipals row get a null Name from
                        // the LEFT JOIN and are dropped here, so they add no rights, recipients or
                        // delegates.
                        var itemUserInfo = multi.Read<ItemUserInfo>().Where(x => x.Name != null).ToList();
                        var itemsData = multi.Read<ItemData>().ToList();


                        res = SetItemsInfo(docIDs, items, customFieldsValues, parentItems, itemUserInfo, itemsData);
                    }

                    // SetItemsInfo returns null when none of the requested IDs came back; this
                    // turns that result into an empty list.
                    if (res == null)
                        res = new List<Item>();
                }
                catch (Exception ex)
                {
                    Log.GetLog().Error("GetItemsFromDB failed for items " + string.Join(",", docIDs) + " and timeout " + conn.ConnectionTimeout + "!!!", ex);
                    Log.GetLog().Error("GetItemsFromDB SQL: " + sql);
                }
            }

            return res;
        }

        /// <summary>
        /// The items list holds the requested documents plus their children. Only requested
        /// documents (mainDocIDsSet) are returned, each with a new SubItems list. Every later pass
        /// attaches data through the local dictionary over all loaded items, so children also
        /// receive field values, rights and creator data. The method returns null when no requested
        /// document is among the items.
        /// </summary>
        private static List<Item> SetItemsInfo(List<long> docIDs, List<Item> items, List<FieldValue> fieldValues, List<ParentItem> parentItems, List<ItemUserInfo> itemUserInfo, List<ItemData> itemsData)
        {
            List<Item> res = null;

            var itemChildren = new List<Item>();
            var mainDocIDsSet = new HashSet<long>();
            foreach (var docID in docIDs)
                mainDocIDsSet.Add(docID);

            if (items.Count > 0)
            {
                var itemsDic = new Dictionary<long, Item>();
                items.ForEach(i =>
                {
                    // The same child can arrive twice when two requested parents list it under
                    // different ordinals, because the script's duplicate check sees only rows
                    // inserted before that statement; the first row is kept.
                    if (!itemsDic.ContainsKey(i.DocID))
                        itemsDic.Add(i.DocID, i);
                    if (mainDocIDsSet.Contains(i.DocID))
                    {
                        i.SubItems = new List<Item>();
                        if (res == null)
                            res = new List<Item>();
                        res.Add(i);
                    }
                });

                parentItems.ForEach(p =>
                {
                    p.Status = p.UserStatus ?? p.Status;

                    // A sub-item is added only when the parent is a requested document and both
                    // ends were loaded. SubItems follow the order of the link rows, which the
                    // script returns with no ORDER BY.
                    if (mainDocIDsSet.Contains(p.DocID) && itemsDic.ContainsKey(p.ChildID) && itemsDic.ContainsKey(p.DocID))
                        itemsDic[p.DocID].SubItems.Add(itemsDic[p.ChildID]);

                    // When the child is a requested document, the link row itself is stored as one
                    // of its parents, whether or not the parent was loaded as an item.
                    if (mainDocIDsSet.Contains(p.ChildID) && itemsDic.ContainsKey(p.ChildID))
                    {
                        if (itemsDic[p.ChildID].ParentItems == null)
                            itemsDic[p.ChildID].ParentItems = new List<ParentItem>();

                        itemsDic[p.ChildID].ParentItems.Add(p);
                    }
                });

                // The remaining passes run only when at least one requested document was found.
                if (res != null)
                {
                    foreach (var item in res)
                    {
                        if (item.SubItems != null && item.SubItems.Count > 0)
                        {
                            // Sub-items become DocID|Subject pairs joined by double pipes:
                            // sub-items 10 "Plan" and 11 "Review" give "10|Plan||11|Review".
                            var subsSerialized = string.Join("||", item.SubItems.Select(s => string.Format("{0}|{1}", s.DocID, s.Subject)));
                            if (!string.IsNullOrEmpty(subsSerialized))
                                item.SetProperty(ItemPropertiesEnum.SubItemIDs, subsSerialized);
                        }
                    }

                    fieldValues.ForEach(f =>
                    {
                        f.ParsePropertiesJSON();
                        if (itemsDic.ContainsKey(f.DocID))
                        {
                            var item = itemsDic[f.DocID];
                            item.FieldsValues.Add(f);
                        }
                    });



                    itemUserInfo.ForEach(u =>
                    {
                        if (itemsDic.ContainsKey(u.DocID))
                        {
                            var item = itemsDic[u.DocID];
                            if (item.ItemUserInfo == null)
                                item.ItemUserInfo = new List<ItemUserInfo>();
                            item.ItemUserInfo.Add(u);
                            // A Rights entry is kept per distinct principal and access right pair.
                            // The same principal with rights 2 and 3 gets two entries, while
                            // repeated rows for one pair are skipped.
                            if (item.Rights.Find(r => r.ID == u.PrincipalID && r.AccessRight == u.AccessRight) == null)
                                item.Rights.Add(new IDNameItemWithAccessRight(u.PrincipalID, u.Name, u.AccessRight));
                            // Access right 2 adds the principal to TO with its user status and 3
                            // adds it to CC, each at most once per principal; other values add to
                            // neither list.
                            switch (u.AccessRight)
                            {
                                case 2: if (item.TO.Find(r => r.ID == u.PrincipalID) == null) item.TO.Add(new IDNameItemWithStatus { ID = u.PrincipalID, Name = u.Name, Status = u.UserStatus }); break;
                                case 3: if (item.CC.Find(r => r.ID == u.PrincipalID) == null) item.CC.Add(new IDNameItem { ID = u.PrincipalID, Name = u.Name }); break;
                            }

                            // For user statuses 8 and 19 the principal is listed once in
                            // PerformingDelegate. Inner names the delegate only when the ID is
                            // positive; the script returns -1 when there is none.
                            if (u.UserStatus == 8 || u.UserStatus == 19)
                            {
                                if (item.PerformingDelegate == null)
                                    item.PerformingDelegate = new List<IDNameItemNested>();

                                var pd = new IDNameItemNested { ID = u.PrincipalID, Name = u.Name, Inner = null };

                                if (u.PerformingDelegateID > 0)
                                    pd.Inner = new IDNameItem(u.PerformingDelegateID, u.PerformingDelegateName);

                                if (item.PerformingDelegate.Find(r => r.ID == u.PrincipalID) == null)
                                    item.PerformingDelegate.Add(pd);
                            }
                        }
                    });

                    itemsData.ForEach(d =>
                    {
                        if (itemsDic.ContainsKey(d.DocID))
                        {
                            Item i = itemsDic[d.DocID];
                            i.CreatedBy = new IDNameItem(d.CreatedByID, d.CreatedBy);
                            i.CreatedByDelegate = new IDNameItem(d.CreatedByDelegateID, d.CreatedByDelegate);
                            i.From = new IDNameItem(d.FromID, d.From);
                            // A template ID that is not positive yields ID 0 with an empty name,
                            // so Template is never null for an item that has a data row.
                            i.Template = d.TemplateID > 0 ? new IDNameItem(d.TemplateID, d.TemplateName) : new IDNameItem(0, "");
                            // Each flag property is set only when its value differs from the
                            // default, so a missing property means the flag was off or did not
                            // apply to that document type.
                            if (d.FlowType != FlowType.None)
                                i.SetProperty(ItemPropertiesEnum.Subtaskflow, d.FlowType.ToString());
                            if (d.IsQuickDoc)
                                i.SetProperty(ItemPropertiesEnum.IsQuickDoc, d.IsQuickDoc.ToString());
                            if (d.SplitToRecipients != SplitItem.None)
                                i.SetProperty(ItemPropertiesEnum.SplitToRecipients, d.SplitToRecipients.ToString());
                        }
                    });
                }
            }
            return res;
        }

        private static string GetItemsSQL()
        {
            // Runs under READ UNCOMMITTED and NOLOCK, so rows can reflect uncommitted changes.
            // #DocIDs holds the requested IDs with SortOrder -1 plus their direct children with
            // their ordinals, so the items set lists requested documents first and then children
            // by ordinal. DueDate comes from tasks for DocType 1 and from meetings for DocType 2.
            // #AllDocIDs adds the parents of every loaded document for the link and rights sets.
            // The last set inner-joins principals for creator, delegate and sender, so a document
            // lacking any of these gets no data row.
            var sql = @"SET NOCOUNT ON
SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED
	
SELECT Value AS DocID
INTO #MainDocIDs
FROM GetLongArrayEx(@DocIDs, ',')

SELECT DocID, -1 AS SortOrder
INTO #DocIDs	
FROM #MainDocIDs

SELECT I.DocID, D.Status
INTO #ItemStatus
FROM #MainDocIDs I
INNER JOIN ABDocs D ON D.DocID = I.DocID

INSERT INTO #DocIDs
SELECT DC.ChildID, DC.Ordinal
FROM ABDocChildren(NOLOCK) DC
INNER JOIN #MainDocIDs I ON I.DocID = DC.ParentID
LEFT JOIN #DocIDs OD ON DC.ChildID = OD.DocID
WHERE OD.DocID is null
ORDER BY DC.ParentID, DC.Ordinal ASC
	
SELECT
	DISTINCT
	D.DocID
	,D.Subject
    ,D.TStamp
	,CAST(D.DescriptionHtml AS NVARCHAR(MAX)) AS [Description]
	,D.CreatedOn
	,D.StartDate
	,CASE 
		WHEN D.DocType = 1 THEN T.DueDate
		WHEN D.DocType = 2 THEN M.DueDate
	END AS DueDate
	,D.[Priority]
	,D.Status AS [Status]
    ,D.Status AS [ItemStatus]
	,D.Flags
	,D.DocType
	,D.Reference
    ,DI.SortOrder 
FROM dbo.ABDocs (NOLOCK) D
LEFT JOIN dbo.ABTemplates (NOLOCK) TP ON TP.TemplateID = D.CustomTemplateID
LEFT JOIN dbo.ABTasks (NOLOCK) T ON T.DocID = D.DocID
LEFT JOIN dbo.ABMeetings (NOLOCK) M ON M.DocID = D.DocID
INNER JOIN #DocIDs DI ON DI.DocID = D.DocID
ORDER BY DI.SortOrder
	
SELECT DISTINCT
	CF.DocID
	,CF.FieldID
	,CF.PrincipalID
	,CASE
		WHEN CF.PrincipalID > 1 THEN P.PrincipalName
		ELSE 'No User'
	END AS PrincipalName
	,CASE
		WHEN F.DataType = 1 THEN LTRIM(STR(CF.IntValue)) COLLATE DATABASE_DEFAULT --int
		WHEN F.DataType = 2 THEN REPLACE(CONVERT(VARCHAR(19), CF.DateValue, 120), ' ', 'T') COLLATE DATABASE_DEFAULT --date
		WHEN F.DataType = 3 THEN CAST(CAST(CF.FloatValue AS DECIMAL(38, 2)) AS NVARCHAR(MAX)) COLLATE DATABASE_DEFAULT --long
		WHEN F.DataType = 4 OR F.DataType = 10 THEN CAST(CF.StringValue AS NVARCHAR(MAX)) COLLATE DATABASE_DEFAULT --string & attachments
		WHEN F.DataType = 5 THEN CASE 
			WHEN FL.ListID IS NULL THEN (SELECT P.LookupValue FROM dbo.ABLookupValues P WHERE P.LookupID = CF.IntValue AND P.FieldID = CF.FieldID) 
			ELSE (SELECT P.LookupValue FROM dbo.ABListValues P WHERE P.LookupID = CF.IntValue AND P.ListID = FL.ListID) 
		END COLLATE DATABASE_DEFAULT --Lookup
		WHEN F.DataType = 6 THEN CASE 
			WHEN FL.ListID IS NULL THEN dbo.GetLookupValuesCustomField(CF.StringValue) 
			ELSE dbo.GetLookupValuesCustomFieldFromList(CF.StringValue) 
		END COLLATE DATABASE_DEFAULT --MultiLookup
		WHEN F.DataType = 7 THEN dbo.GetUserNamesCustomField(CF.StringValue) COLLATE DATABASE_DEFAULT --MultiUser
	END AS Value
	,CASE
		WHEN F.DataType = 5 THEN LTRIM(STR(CF.IntValue)) COLLATE DATABASE_DEFAULT
		WHEN F.DataType IN(6,7) THEN CAST(CF.StringValue AS NVARCHAR(MAX)) COLLATE DATABASE_DEFAULT
        WHEN F.DataType = 4 AND F.Extra = '1' THEN CAST(CF.Extra AS NVARCHAR(MAX)) COLLATE DATABASE_DEFAULT --Rich text
	END AS [Key]
    ,CF.IsManualCalc
    ,CF.PropertiesJSON
    --,F.DataType
	--,CF.*
	--,CF.FloatValue
	--,F.Name
FROM dbo.ABCustomFields (NOLOCK) CF
INNER JOIN dbo.ABFields (NOLOCK) F ON F.FieldID = CF.FieldID
INNER JOIN dbo.ABPrincipals (NOLOCK) P ON P.PrincipalID = CF.PrincipalID
LEFT JOIN dbo.ABFieldList FL ON FL.FieldID = CF.FieldID
INNER JOIN #DocIDs I ON I.DocID = CF.DocID

	
SELECT DISTINCT DC.ParentID AS DocID 
INTO #ParentIDs
FROM dbo.ABDocChildren (NOLOCK) DC  
INNER JOIN #DocIDs I ON I.DocID = DC.ChildID
	
SELECT DISTINCT DocID INTO #AllDocIDs
FROM #DocIDs
       
INSERT INTO #AllDocIDs
SELECT DISTINCT P.DocID FROM #ParentIDs P WHERE NOT EXISTS (SELECT TOP (1)1 FROM #DocIDs D  WHERE D.DocID = P.DocID)

SELECT DISTINCT
	DC.ParentID AS DocID
	,DC.ParentSubject AS [Subject]
    ,DC.ChildID
    ,D.Status AS [Status]
    ,CASE WHEN D.Properties like '%<Setting Name=""flowtype"">1%' then 1 ELSE 0 END AS FlowType
    ,D.Reference
FROM ABDocChildren (NOLOCK) DC
LEFT JOIN dbo.ABDocs (NOLOCK) D ON D.DocID = DC.ParentID
INNER JOIN #ParentIDs PDI ON PDI.DocID = DC.ParentID

SELECT 
	DR.DocID,
	DR.PrincipalID,
	P.PrincipalName AS Name,
	ISNULL(DP.UserStatus ,D.Status) AS UserStatus,
	DP.StatusDate,
	DR.AccessRight,
	DP.ActualWorkDuration,
	DP.FolderID,
	F.Name AS FolderName,
	DP.IsRead,
    ISNULL(DP.PerformingDelegate, -1) AS [PerformingDelegateID],
	ISNULL(PD.PrincipalName, N'') AS [PerformingDelegateName]
FROM ABDocRights DR (NOLOCK)
INNER JOIN #AllDocIDs I ON I.DocID = DR.DocID
INNER JOIN ABDocs D on D.DocID = DR.DocID
LEFT JOIN dbo.ABDocPrincipals DP (NOLOCK) ON DR.DocID = DP.DocID AND DR.PrincipalID = DP.PrincipalID
LEFT JOIN dbo.ABFolders F (NOLOCK) ON F.FolderID = DP.FolderID
LEFT JOIN ABPrincipals P (NOLOCK) ON P.PrincipalID = DR.PrincipalID
LEFT JOIN ABPrincipals PD (NOLOCK) ON PD.PrincipalID = DP.PerformingDelegate
ORDER BY DR.SortIndex

SELECT DISTINCT
    D.DocID, 
    D.CreatedBy AS CreatedByID, 
    PCB.PrincipalName AS CreatedBy, 
    D.CreatedByDelegate AS CreatedByDelegateID, 
    PCBD.PrincipalName AS CreatedByDelegate, 
    D.FromUser AS FromID,
    PF.PrincipalName AS [From], 
    T.TemplateID, 
    T.Name AS TemplateName,
	CASE WHEN D.DocType = 2 THEN
        CASE WHEN CHARINDEX(N'<Setting Name=""flowtype"">1</Setting>', (ISNULL(D.properties,N''))) != 0 THEN 1 
        ELSE 0 
    END ELSE 0 END AS FlowType,
    CASE WHEN D.DocType = 2 THEN
        CASE WHEN CHARINDEX(N'<Setting Name=""isquickdoc"">True</Setting>', (ISNULL(D.properties,N''))) != 0 THEN 1
        ELSE 0
    END ELSE 0 END AS IsQuickDoc,
    CASE WHEN D.DocType = 1 THEN
        CASE WHEN CHARINDEX(N'<Setting Name=""SplitItem"">1</Setting>', (ISNULL(D.properties,N''))) != 0 THEN 1
        ELSE 0
    END ELSE 0 END AS SplitToRecipients
FROM ABDocs D
INNER JOIN ABPrincipals PCB ON PCB.PrincipalID = D.CreatedBy
INNER JOIN ABPrincipals PCBD ON PCBD.PrincipalID = D.CreatedByDelegate
INNER JOIN ABPrincipals PF ON PF.PrincipalID = D.FromUser
LEFT JOIN ABTemplates T ON T.TemplateID = D.CustomTemplateID
INNER JOIN #AllDocIDs I ON I.DocID = D.DocID

DROP TABLE #DocIDs
DROP TABLE #ParentIDs
DROP TABLE #AllDocIDs
DROP TABLE #MainDocIDs
DROP TABLE #ItemStatus";
            return sql;
        }
    }

    /// <summary>
    /// Maps one row of the script's last result set; Dapper matches columns by name, so the
    /// property names must equal the column aliases there. FlowType, SplitToRecipients and
    /// IsQuickDoc arrive as the integers 0 or 1.
    /// </summary>
    public class ItemData
    {
        [System.Runtime.Serialization.DataMember]
        public long DocID { get; set; }

        [System.Runtime.Serialization.DataMember]
        public long CreatedByID { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string CreatedBy { get; set; }

        [System.Runtime.Serialization.DataMember]
        public long CreatedByDelegateID { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string CreatedByDelegate { get; set; }

        [System.Runtime.Serialization.DataMember]
        public long FromID { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string From { get; set; }

        [System.Runtime.Serialization.DataMember]
        public long TemplateID { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string TemplateName { get; set; }

        [System.Runtime.Serialization.DataMember]
        public FlowType FlowType { get; set; }

        [System.Runtime.Serialization.DataMember]
        public SplitItem SplitToRecipients { get; set; }

        [System.Runtime.Serialization.DataMember]
        public bool IsQuickDoc { get; set; }
    }

}
