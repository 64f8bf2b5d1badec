/*
 * Holds a field's value on one item, with extra settings kept as JSON text and parsed on demand
 * into Properties.
 */
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
    public class FieldValue
    {
        #region Properties

        public long DocID { get; set; }

        public long FieldID { get; set; }

        public long PrincipalID { get; set; }

        public string PrincipalName { get; set; }

        public string Key { get; set; }

        public string Value { get; set; }

        public bool IsManualCalc { get; set; }

        public string PropertiesJSON { get; set; }

        public Dictionary<string, object> Properties { get; set; }

        #endregion

        #region Methods

        public void ParsePropertiesJSON()
        {
            // Null or empty JSON gives an empty dictionary, not null. Otherwise Json.NET parses
            // it, so {"a":1} yields one entry "a" holding a boxed long 1.
            Properties = string.IsNullOrEmpty(PropertiesJSON) ? new Dictionary<string, object>() : PropertiesJSON.ToObject<Dictionary<string, object>>();
        }

        #endregion
    }
}
