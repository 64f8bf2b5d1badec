using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
    public class Field
    {
        #region Consts

        public static class FieldDataType
        {
            public const int Static_Link = (int)CustomFieldDataType.Memo;
        }

        #endregion

        #region Properties

        public long FieldID { get; set; }

        /// <summary>
        /// CustomFieldDataType
        /// </summary>
        public int DataType { get; set; }

        public string Extra { get; set; }

        /// <summary>
        /// JSON; for link fields a LinkFieldFormatField.
        /// </summary>
        public string Format { get; set; }

        public List<LookupValue> LookupValues { get; set; } = new List<LookupValue>();

        public bool IsPrivate { get; set; }

        public bool IsReadOnly { get; set; }

        /// <summary>
        /// JSON of a GlobalDataField.
        /// </summary>
        public string GlobalData { get; set; }

        /// <summary>
        /// "TO", "CC" or the JSON of a CopyUser.
        /// </summary>
        public string CopyUser { get; set; }

        #endregion
    }

    public class LookupValue
    {
        public long ID { get; set; }

        public string Key { get; set; }

        public string Value { get; set; }

        public bool Enabled { get; set; }
    }

    public class LinkFieldFormatField
    {
        /// <summary>
        /// 1 - leading, 2 - led.
        /// </summary>
        public int LinkFieldType { get; set; }

        public string LinkFieldFormat { get; set; }

        /// <summary>
        /// Comma separated IDs of the led fields.
        /// </summary>
        public string LinkFieldsLed { get; set; }
    }

    public class GlobalDataField
    {
        /// <summary>
        /// "Update" and/or "Creation".
        /// </summary>
        public string[] Up { get; set; }

        /// <summary>
        /// "Update" and/or "Creation".
        /// </summary>
        public string[] Down { get; set; }
    }

    public class CopyUser
    {
        /// <summary>
        /// "TO" or "CC".
        /// </summary>
        public string Field { get; set; }

        /// <summary>
        /// CopyUserWhen values.
        /// </summary>
        public List<int> When { get; set; } = new List<int>();

        public bool? RemoveUsers { get; set; }
    }

    /// <summary>
    /// Field data types, as the database keeps them.
    /// </summary>
    public enum CustomFieldDataType
    {
        Numeric = 3,
        Date = 2,
        String = 4,
        Lookup = 5,
        Multi = 6,
        User = 7,
        Memo = 10
    }

    public enum TemplateDuration
    {
        DateTime = 1
    }
}
