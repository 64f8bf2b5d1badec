/*
 * Describes one item with its field values, parents, sub items, recipients and rights, plus a
 * private in-memory map of extra properties keyed by ItemPropertiesEnum. The parameterless
 * constructor leaves everything at the defaults below. The second constructor fills the template,
 * subject, description and default field values from the FullTemplate kept in EntityBaseCache, so
 * that template must be saved there first for the item to get more than a template ID.
 */
using SelraNia.Shared.Web.Common.CustomTypes;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelraNia.Shared.Web.Common.Entities
{
    /// <summary>
    /// A document or task. Filled by Dapper from the first result set of ItemCacheHelper's SQL, or handed in by the server.
    /// </summary>
    public class Item
    {
        #region Members

        /// <summary>
        /// Reached only through GetProperty and SetProperty.
        /// </summary>
        private readonly Dictionary<ItemPropertiesEnum, string> properties = new Dictionary<ItemPropertiesEnum, string>();

        #endregion

        #region Properties

        public long DocID { get; set; }

        public string Subject { get; set; }

        public string Description { get; set; }

        public string DescriptionText { get; set; }

        public DateTime? CreatedOn { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? DueDate { get; set; }

        public int Status { get; set; }

        public string Reference { get; set; }

        /// <summary>
        /// Defaults to ID 0 with an empty name, so Template.ID and Template.Name can be read on a
        /// new item without a null check.
        /// </summary>
        public IDNameItem Template { get; set; } = new IDNameItem(0, "");

        /// <summary>
        /// Defaults to ID 0 with a null name.
        /// </summary>
        public IDNameItem From { get; set; } = new IDNameItem();

        public IDNameItem CreatedBy { get; set; }

        public IDNameItem CreatedByDelegate { get; set; }

        public List<FieldValue> FieldsValues { get; set; } = new List<FieldValue>();

        public List<ParentItem> ParentItems { get; set; } = new List<ParentItem>();

        /// <summary>
        /// Has no default and stays null until set, unlike the other lists.
        /// </summary>
        public List<Item> SubItems { get; set; }

        public List<IDNameItemWithStatus> TO { get; set; } = new List<IDNameItemWithStatus>();

        public List<IDNameItem> CC { get; set; } = new List<IDNameItem>();

        public List<IDNameItemWithAccessRight> Rights { get; set; } = new List<IDNameItemWithAccessRight>();

        public List<ItemUserInfo> ItemUserInfo { get; set; }

        public List<IDNameItemNested> PerformingDelegate { get; set; }

        #endregion

        #region Constructors

        public Item()
        {
        }

        /// <summary>
        /// A new sub item of the template, as far as the full template in EntityBaseCache knows it.
        /// </summary>
        public Item(long templateID, Item parentItem)
        {
            // The cache gives null if the template was never saved. The item then gets the
            // template ID with an empty name and no subject, description or field values.
            FullTemplate fullTemplate = EntityBaseCache<FullTemplate>.GetItem(templateID);
            Template = new IDNameItem(templateID, fullTemplate != null ? fullTemplate.Name : "");
            if (fullTemplate != null)
            {
                Subject = fullTemplate.Subject;
                Description = fullTemplate.Description;
                if (fullTemplate.FieldsValues != null)
                {
                    // Each default becomes a new FieldValue with only FieldID, Key and Value, so
                    // editing the item's values leaves the cached defaults unchanged.
                    FieldsValues = fullTemplate.FieldsValues.Select(fv => new FieldValue { FieldID = fv.FieldID, Key = fv.Key, Value = fv.Value }).ToList();
                }
            }
        }

        #endregion

        #region Methods

        public string GetProperty(ItemPropertiesEnum property, string defaultValue)
        {
            string value;
            // An unset property returns the caller's default: GetProperty(p, "0") gives "0" until
            // SetProperty(p, ...) has run.
            return properties.TryGetValue(property, out value) ? value : defaultValue;
        }

        public void SetProperty(ItemPropertiesEnum property, string value)
        {
            // Overwrites any earlier value for the same property.
            properties[property] = value;
        }

        #endregion
    }
}
