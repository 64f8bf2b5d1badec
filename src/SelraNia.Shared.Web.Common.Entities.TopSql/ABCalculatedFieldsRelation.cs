using System;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
    /// <summary>
    /// A field of a template (AffectedField) whose formula reads AffectingField: of the same item (Relation "AB"),
    /// of its sub items ("ABC") or of the items linked through a link field ("ABR_{linkFieldID}").
    /// </summary>
    public class ABCalculatedFieldsRelation
    {
        public long TemplateID { get; set; }

        public long? AffectedField { get; set; }

        public long? AffectingField { get; set; }

        public string Relation { get; set; }

        public DateTime Date { get; set; }

        public long DelegateID { get; set; }

        public long PrincipalID { get; set; }
    }
}
