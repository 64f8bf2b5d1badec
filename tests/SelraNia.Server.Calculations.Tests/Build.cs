/*
 * Builds test items from a DocID, a template ID and (field, key, value) triples, links a child to
 * its parent in both directions, runs a calculator as the server does, and reads a field's key or
 * value back from an item.
 */
using SelraNia.Server.Calculations.Logic;
using SelraNia.Server.Calculations.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using System.Collections.Generic;
using System.Linq;

namespace SelraNia.Server.Calculations.Tests
{
    /// <summary>
    /// Short builders for the server's entities.
    /// </summary>
    public static class Build
    {
        public static Item Item(long docID, long templateID, params (long FieldID, string Key, string Value)[] values)
        {
            // Subject, reference and template name come from the IDs, so DocID 2 with template 20
            // gives Item 2, R-2 and T20.
            return new Item
            {
                DocID = docID,
                Subject = "Item " + docID,
                Reference = "R-" + docID,
                Template = new IDNameItem(templateID, "T" + templateID),
                FieldsValues = values.Select(v => new FieldValue { DocID = docID, FieldID = v.FieldID, Key = v.Key, Value = v.Value }).ToList()
            };
        }

        /// <summary>
        /// The server's call: the item in hand, a new recursive set.
        /// </summary>
        public static Dictionary<long, CalculationObject> Calculate(ICalculatorLogic logic, Item item, Dictionary<long, Item> itemsDic, params long[] fieldIDs)
        {
            // The item replaces any entry under its DocID, and each call starts with an empty
            // recursive set; both go by ref, so the logic may change or replace them.
            itemsDic[item.DocID] = item;
            var recursiveSet = new HashSet<string>();
            return logic.CalculateItems(item, fieldIDs.ToList(), ref itemsDic, ref recursiveSet);
        }

        public static void Child(Item parent, Item child)
        {
            // SubItems is created with the first child, while ParentItems is added to as it
            // stands.
            parent.SubItems = parent.SubItems ?? new List<Item>();
            parent.SubItems.Add(child);
            child.ParentItems.Add(new ParentItem(parent));
        }

        public static string ValueOf(Item item, long fieldID)
        {
            // The first value with that field ID counts; without one, null comes back.
            FieldValue fieldValue = item.FieldsValues.Find(fv => fv.FieldID == fieldID);
            return fieldValue == null ? null : fieldValue.Value;
        }

        public static string KeyOf(Item item, long fieldID)
        {
            FieldValue fieldValue = item.FieldsValues.Find(fv => fv.FieldID == fieldID);
            return fieldValue == null ? null : fieldValue.Key;
        }
    }
}
