// Part of the stand-in for Microsoft SQL Server (see Program.cs): the tables of the data file and the two statements of ItemCacheHelper.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SqlServerStub
{
    /// <summary>
    /// A row of a table: column name to value (long, double, bool, string or null).
    /// </summary>
    public class Row : Dictionary<string, object>
    {
        public Row() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public object Get(string column)
        {
            object value;
            return TryGetValue(column, out value) ? value : null;
        }

        public long? Long(string column)
        {
            object value = Get(column);
            return value == null ? (long?)null : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        public string Text(string column)
        {
            object value = Get(column);
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The tables of the data file: { "ABDocs": [ { "DocID": 1, ... } ], ... }. A table that the file lacks is empty.
    /// </summary>
    public class Tables
    {
        private readonly Dictionary<string, List<Row>> tables = new Dictionary<string, List<Row>>(StringComparer.OrdinalIgnoreCase);

        public static Tables Load(string path)
        {
            Tables res = new Tables();
            using (JsonDocument document = JsonDocument.Parse(System.IO.File.ReadAllText(path)))
            {
                foreach (JsonProperty table in document.RootElement.EnumerateObject())
                {
                    res.tables[table.Name] = table.Value.EnumerateArray().Select(ToRow).ToList();
                }
            }
            return res;
        }

        private static Row ToRow(JsonElement element)
        {
            Row row = new Row();
            foreach (JsonProperty column in element.EnumerateObject())
            {
                JsonElement v = column.Value;
                long l;
                row[column.Name] = v.ValueKind == JsonValueKind.Number ? (v.TryGetInt64(out l) ? l : (object)v.GetDouble())
                    : v.ValueKind == JsonValueKind.String ? v.GetString()
                    : v.ValueKind == JsonValueKind.True ? true
                    : v.ValueKind == JsonValueKind.False ? (object)false
                    : null;
            }
            return row;
        }

        public List<Row> this[string table]
        {
            get
            {
                List<Row> rows;
                // A table the data file lacks reads as empty, whereas SQL Server fails the
                // statement with an invalid object name error.
                return tables.TryGetValue(table, out rows) ? rows : new List<Row>();
            }
        }

        /// <summary>
        /// The rows of the table whose column equals the value (a join).
        /// </summary>
        public List<Row> Where(string table, string column, object value)
        {
            string key = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            // Values are compared as invariant text with ordinal, case-sensitive equality, whereas
            // SQL Server compares under the column's collation, which may ignore case.
            return this[table].Where(r => key != null && r.Text(column) == key).ToList();
        }

        public Row First(string table, string column, object value)
        {
            return Where(table, column, value).FirstOrDefault();
        }
    }

    /// <summary>
    /// The statements of ItemCacheHelper, each evaluated on the tables as its SQL selects and joins.
    /// </summary>
    public static class Statements
    {
        private static readonly Regex LinkedDocsSql = new Regex(@"^SELECT D\.DocID AS \[EntityID\] FROM ABDocs D INNER JOIN ABCustomFields CF ON CF\.DocID = D\.DocID AND CF\.FieldID = (@\w+) WHERE CustomTemplateID = (@\w+) AND \((CF\.StringValue LIKE @\w+(?: OR CF\.StringValue LIKE @\w+)*)\)$");
        private static readonly Regex LikePattern = new Regex(@"LIKE (@\w+)");

        public static List<ResultSet> Execute(string sql, Dictionary<string, string> parameters, Tables t)
        {
            string statement = sql.Trim();
            if (statement.Contains("FROM GetLongArrayEx(@DocIDs, ',')") && parameters != null && parameters.ContainsKey("@DocIDs"))
            {
                List<long> docIDs = parameters["@DocIDs"].Split(',').Where(s => s.Trim().Length > 0).Select(s => long.Parse(s.Trim(), CultureInfo.InvariantCulture)).Distinct().ToList();
                return GetItems(t, docIDs);
            }

            Match linked = LinkedDocsSql.Match(statement);
            if (linked.Success && parameters != null)
            {
                // A parameter the request did not send reads as null here, whereas SQL Server
                // fails a statement that uses an undeclared variable.
                return new List<ResultSet> { GetLinkedDocIDs(t, parameters.GetValueOrDefault(linked.Groups[1].Value), parameters.GetValueOrDefault(linked.Groups[2].Value),
                    LikePattern.Matches(linked.Groups[3].Value).Select(m => parameters.GetValueOrDefault(m.Groups[1].Value)).ToList()) };
            }

            throw new StatementException("The SQL Server stand-in does not know this statement: " + (statement.Length > 200 ? statement.Substring(0, 200) + "..." : statement));
        }

        #region GetLinkedDocIDsByItem

        /// <summary>
        /// The parameters come as text, null for NULL; a comparison with NULL is never true.
        /// </summary>
        private static ResultSet GetLinkedDocIDs(Tables t, string fieldID, string templateID, List<string> likes)
        {
            ResultSet res = new ResultSet(new Column("EntityID", SqlType.BigInt));
            List<Regex> patterns = likes.Where(l => l != null).Select(Like).ToList();
            foreach (Row d in t["ABDocs"].Where(d => templateID != null && d.Text("CustomTemplateID") == templateID))
            {
                foreach (Row cf in t.Where("ABCustomFields", "DocID", d.Get("DocID")).Where(cf => fieldID != null && cf.Text("FieldID") == fieldID))
                {
                    string value = cf.Text("StringValue");
                    if (value != null && patterns.Any(p => p.IsMatch(value)))
                    {
                        res.Rows.Add(new object[] { d.Get("DocID") });
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// A LIKE pattern (case insensitive, as the database's collation) as a regular expression.
        /// </summary>
        private static Regex Like(string pattern)
        {
            // Brackets are matched literally here, whereas SQL Server LIKE reads [abc] and [^abc]
            // as character sets.
            return new Regex("^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        #endregion

        #region GetItemsSQL

        private static List<ResultSet> GetItems(Tables t, List<long> mainDocIDs)
        {
            // #DocIDs: the main docs (SortOrder -1), then the children of the main docs that are not main docs, by parent and ordinal
            List<KeyValuePair<long, long>> docIDs = mainDocIDs.Select(id => new KeyValuePair<long, long>(id, -1)).ToList();
            HashSet<long> mainSet = new HashSet<long>(mainDocIDs);
            docIDs.AddRange(t["ABDocChildren"]
                .Where(dc => mainSet.Contains(dc.Long("ParentID") ?? 0) && !mainSet.Contains(dc.Long("ChildID") ?? 0))
                .OrderBy(dc => dc.Long("ParentID")).ThenBy(dc => dc.Long("Ordinal"))
                .Select(dc => new KeyValuePair<long, long>(dc.Long("ChildID").Value, dc.Long("Ordinal") ?? 0)));
            HashSet<long> docSet = new HashSet<long>(docIDs.Select(d => d.Key));

            // #ParentIDs and #AllDocIDs
            HashSet<long> parentIDs = new HashSet<long>(t["ABDocChildren"].Where(dc => docSet.Contains(dc.Long("ChildID") ?? 0)).Select(dc => dc.Long("ParentID").Value));
            HashSet<long> allDocIDs = new HashSet<long>(docSet.Concat(parentIDs));

            return new List<ResultSet>
            {
                Docs(t, docIDs),
                CustomFields(t, docSet),
                ParentRows(t, parentIDs),
                Rights(t, allDocIDs),
                DocsData(t, allDocIDs)
            };
        }

        private static ResultSet Docs(Tables t, List<KeyValuePair<long, long>> docIDs)
        {
            ResultSet res = new ResultSet(new Column("DocID", SqlType.BigInt), new Column("Subject", SqlType.NVarChar), new Column("TStamp", SqlType.Binary8),
                new Column("Description", SqlType.NVarCharMax), new Column("CreatedOn", SqlType.DateTime), new Column("StartDate", SqlType.DateTime),
                new Column("DueDate", SqlType.DateTime), new Column("Priority", SqlType.Int), new Column("Status", SqlType.Int), new Column("ItemStatus", SqlType.Int),
                new Column("Flags", SqlType.Int), new Column("DocType", SqlType.Int), new Column("Reference", SqlType.NVarChar), new Column("SortOrder", SqlType.Int));

            foreach (KeyValuePair<long, long> docID in docIDs.OrderBy(d => d.Value))
            {
                foreach (Row d in t.Where("ABDocs", "DocID", docID.Key))
                {
                    long? docType = d.Long("DocType");
                    Row dueDate = docType == 1 ? t.First("ABTasks", "DocID", docID.Key) : docType == 2 ? t.First("ABMeetings", "DocID", docID.Key) : null;
                    res.Rows.Add(new object[] { d.Get("DocID"), d.Get("Subject"), d.Get("TStamp") ?? 0L, d.Get("DescriptionHtml"), d.Get("CreatedOn"), d.Get("StartDate"),
                        dueDate == null ? null : dueDate.Get("DueDate"), d.Get("Priority"), d.Get("Status"), d.Get("Status"), d.Get("Flags"), docType, d.Get("Reference"), docID.Value });
                }
            }
            return Distinct(res);
        }

        private static ResultSet CustomFields(Tables t, HashSet<long> docSet)
        {
            ResultSet res = new ResultSet(new Column("DocID", SqlType.BigInt), new Column("FieldID", SqlType.BigInt), new Column("PrincipalID", SqlType.BigInt),
                new Column("PrincipalName", SqlType.NVarChar), new Column("Value", SqlType.NVarCharMax), new Column("Key", SqlType.NVarCharMax),
                new Column("IsManualCalc", SqlType.Bit), new Column("PropertiesJSON", SqlType.NVarCharMax));

            foreach (Row cf in t["ABCustomFields"].Where(cf => docSet.Contains(cf.Long("DocID") ?? 0)))
            {
                Row f = t.First("ABFields", "FieldID", cf.Get("FieldID"));
                Row p = t.First("ABPrincipals", "PrincipalID", cf.Get("PrincipalID"));
                if (f == null || p == null)
                {
                    continue;
                }

                long dataType = f.Long("DataType") ?? 0;
                string key = dataType == 5 ? Str(cf.Long("IntValue"))
                    : dataType == 6 || dataType == 7 ? cf.Text("StringValue")
                    : dataType == 4 && f.Text("Extra") == "1" ? cf.Text("Extra")
                    : null;
                res.Rows.Add(new object[] { cf.Get("DocID"), cf.Get("FieldID"), cf.Get("PrincipalID"), cf.Long("PrincipalID") > 1 ? p.Text("PrincipalName") : "No User",
                    FieldValue(t, cf, dataType), key, cf.Get("IsManualCalc"), cf.Get("PropertiesJSON") });
            }
            return Distinct(res);
        }

        private static string FieldValue(Tables t, Row cf, long dataType)
        {
            switch (dataType)
            {
                case 1:
                    return Str(cf.Long("IntValue"));
                case 2:
                    object date = cf.Get("DateValue");
                    return date == null ? null : DateTime.Parse(date.ToString(), CultureInfo.InvariantCulture).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                case 3:
                    object number = cf.Get("FloatValue");
                    return number == null ? null : Math.Round(Convert.ToDecimal(number, CultureInfo.InvariantCulture), 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
                case 4:
                case 10:
                    return cf.Text("StringValue");
                case 5:
                    Row lookup = t.Where("ABLookupValues", "LookupID", cf.Get("IntValue")).FirstOrDefault(lv => lv.Long("FieldID") == cf.Long("FieldID"));
                    return lookup == null ? null : lookup.Text("LookupValue");
                case 6:
                    return Names(t, cf.Text("StringValue"), "ABLookupValues", "LookupID", "LookupValue");
                case 7:
                    return Names(t, cf.Text("StringValue"), "ABPrincipals", "PrincipalID", "PrincipalName");
            }
            return null;
        }

        /// <summary>
        /// The names of a comma separated list of IDs (GetLookupValuesCustomField, GetUserNamesCustomField).
        /// </summary>
        private static string Names(Tables t, string ids, string table, string idColumn, string nameColumn)
        {
            if (ids == null)
            {
                return null;
            }
            return string.Join(",", ids.Split(',').Select(id => t.First(table, idColumn, id.Trim())).Where(r => r != null).Select(r => r.Text(nameColumn)));
        }

        /// <summary>
        /// LTRIM(STR(value)): the value rounded to a whole number.
        /// </summary>
        private static string Str(long? value)
        {
            // A value of more than ten digits is written in full here, whereas STR with its
            // default length of 10 returns asterisks for it.
            return value == null ? null : value.Value.ToString(CultureInfo.InvariantCulture);
        }

        private static ResultSet ParentRows(Tables t, HashSet<long> parentIDs)
        {
            ResultSet res = new ResultSet(new Column("DocID", SqlType.BigInt), new Column("Subject", SqlType.NVarChar), new Column("ChildID", SqlType.BigInt),
                new Column("Status", SqlType.Int), new Column("FlowType", SqlType.Int), new Column("Reference", SqlType.NVarChar));

            foreach (Row dc in t["ABDocChildren"].Where(dc => parentIDs.Contains(dc.Long("ParentID") ?? 0)))
            {
                Row d = t.First("ABDocs", "DocID", dc.Get("ParentID"));
                bool flow = d != null && Has(d.Text("Properties") ?? "", "<Setting Name=\"flowtype\">1");
                res.Rows.Add(new object[] { dc.Get("ParentID"), dc.Get("ParentSubject"), dc.Get("ChildID"), d == null ? null : d.Get("Status"), flow ? 1 : 0, d == null ? null : d.Get("Reference") });
            }
            return Distinct(res);
        }

        private static ResultSet Rights(Tables t, HashSet<long> allDocIDs)
        {
            ResultSet res = new ResultSet(new Column("DocID", SqlType.BigInt), new Column("PrincipalID", SqlType.BigInt), new Column("Name", SqlType.NVarChar),
                new Column("UserStatus", SqlType.Int), new Column("StatusDate", SqlType.DateTime), new Column("AccessRight", SqlType.Int),
                new Column("ActualWorkDuration", SqlType.Float), new Column("FolderID", SqlType.BigInt), new Column("FolderName", SqlType.NVarChar),
                new Column("IsRead", SqlType.Bit), new Column("PerformingDelegateID", SqlType.BigInt), new Column("PerformingDelegateName", SqlType.NVarChar));

            foreach (Row dr in t["ABDocRights"].Where(dr => allDocIDs.Contains(dr.Long("DocID") ?? 0)).OrderBy(dr => dr.Long("SortIndex")))
            {
                Row d = t.First("ABDocs", "DocID", dr.Get("DocID"));
                if (d == null)
                {
                    continue;
                }
                List<Row> docPrincipals = t.Where("ABDocPrincipals", "DocID", dr.Get("DocID")).Where(dp => dp.Long("PrincipalID") == dr.Long("PrincipalID")).ToList();
                foreach (Row dp in docPrincipals.Count > 0 ? docPrincipals : new List<Row> { new Row() })
                {
                    Row folder = t.First("ABFolders", "FolderID", dp.Get("FolderID"));
                    Row p = t.First("ABPrincipals", "PrincipalID", dr.Get("PrincipalID"));
                    Row pd = t.First("ABPrincipals", "PrincipalID", dp.Get("PerformingDelegate"));
                    res.Rows.Add(new object[] { dr.Get("DocID"), dr.Get("PrincipalID"), p == null ? null : p.Get("PrincipalName"), dp.Get("UserStatus") ?? d.Get("Status"),
                        dp.Get("StatusDate"), dr.Get("AccessRight"), dp.Get("ActualWorkDuration"), dp.Get("FolderID"), folder == null ? null : folder.Get("Name"),
                        dp.Get("IsRead"), dp.Get("PerformingDelegate") ?? -1L, pd == null ? "" : pd.Get("PrincipalName") });
                }
            }
            return res;
        }

        private static ResultSet DocsData(Tables t, HashSet<long> allDocIDs)
        {
            ResultSet res = new ResultSet(new Column("DocID", SqlType.BigInt), new Column("CreatedByID", SqlType.BigInt), new Column("CreatedBy", SqlType.NVarChar),
                new Column("CreatedByDelegateID", SqlType.BigInt), new Column("CreatedByDelegate", SqlType.NVarChar), new Column("FromID", SqlType.BigInt),
                new Column("From", SqlType.NVarChar), new Column("TemplateID", SqlType.BigInt), new Column("TemplateName", SqlType.NVarChar),
                new Column("FlowType", SqlType.Int), new Column("IsQuickDoc", SqlType.Int), new Column("SplitToRecipients", SqlType.Int));

            foreach (Row d in t["ABDocs"].Where(d => allDocIDs.Contains(d.Long("DocID") ?? 0)))
            {
                Row createdBy = t.First("ABPrincipals", "PrincipalID", d.Get("CreatedBy"));
                Row createdByDelegate = t.First("ABPrincipals", "PrincipalID", d.Get("CreatedByDelegate"));
                Row from = t.First("ABPrincipals", "PrincipalID", d.Get("FromUser"));
                if (createdBy == null || createdByDelegate == null || from == null)
                {
                    continue;
                }
                Row template = t.First("ABTemplates", "TemplateID", d.Get("CustomTemplateID"));
                string properties = d.Text("Properties") ?? "";
                long? docType = d.Long("DocType");
                res.Rows.Add(new object[] { d.Get("DocID"), d.Get("CreatedBy"), createdBy.Get("PrincipalName"), d.Get("CreatedByDelegate"), createdByDelegate.Get("PrincipalName"),
                    d.Get("FromUser"), from.Get("PrincipalName"), template == null ? null : template.Get("TemplateID"), template == null ? null : template.Get("Name"),
                    docType == 2 && Has(properties, "<Setting Name=\"flowtype\">1</Setting>") ? 1 : 0,
                    docType == 2 && Has(properties, "<Setting Name=\"isquickdoc\">True</Setting>") ? 1 : 0,
                    docType == 1 && Has(properties, "<Setting Name=\"SplitItem\">1</Setting>") ? 1 : 0 });
            }
            return Distinct(res);
        }

        private static bool Has(string text, string value)
        {
            return text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// SELECT DISTINCT
        /// </summary>
        private static ResultSet Distinct(ResultSet resultSet)
        {
            // Rows are compared as their joined invariant text, case-sensitively, so two rows that
            // differ only in letter case both stay, whereas DISTINCT under a case-insensitive
            // collation keeps only one of them.
            HashSet<string> seen = new HashSet<string>();
            resultSet.Rows = resultSet.Rows.Where(r => seen.Add(string.Join("\u0001", r.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "\u0002")))).ToList();
            return resultSet;
        }

        #endregion
    }
}
