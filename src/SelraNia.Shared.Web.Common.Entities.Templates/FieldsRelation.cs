using System;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
    /// <summary>
    /// A field of a template.
    /// </summary>
    public class FieldsRelation
    {
        public long TemplateID { get; set; }

        public long FieldID { get; set; }

        public string Formula { get; set; }

        public bool IsInfluencing { get; set; }

        /// <summary>
        /// FieldUsages
        /// </summary>
        public int Usage { get; set; }
    }

    public class FieldDefaults
    {
        /// <summary>
        /// The influencing field.
        /// </summary>
        public long FieldID { get; set; }

        public long LookupID { get; set; }

        /// <summary>
        /// JSON of a FieldDefaultRange or DateFieldDefaultRange.
        /// </summary>
        public string Range { get; set; }

        /// <summary>
        /// The custom field to set; -1: the system field named by Name.
        /// </summary>
        public long CustomFieldID { get; set; } = -1;

        public string Name { get; set; }

        public string Value { get; set; }
    }

    public class FieldDefaultRange
    {
        public float Lower { get; set; }

        public float Upper { get; set; }
    }

    public class DateFieldDefaultRange
    {
        public DateTime Lower { get; set; }

        public DateTime Upper { get; set; }
    }
}
