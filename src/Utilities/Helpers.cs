/*
 * Small helpers for calculation bookkeeping: a possibly null ID list becomes a set, each DocID
 * maps to one CalculationObject whose field IDs are added without duplicates, and a new item gets
 * a negative DocID below every DocID in hand.
 */
using SelraNia.Shared.Web.Common.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelraNia.Server.Calculations.Utilities
{
    public static class Helpers
    {
        #region Methods

        public static HashSet<long> GetLongSetFromList(this List<long> list)
        {
            return list == null ? new HashSet<long>() : new HashSet<long>(list);
        }

        public static void AddFieldToCalculationObjectsDic(ref Dictionary<long, CalculationObject> calculationObjectsDic, Item item, long fieldID)
        {
            CalculationObject calculationObject;
            // The first call for a DocID stores the given item; later calls for that DocID keep
            // the first object and only add field IDs.
            if (!calculationObjectsDic.TryGetValue(item.DocID, out calculationObject))
            {
                calculationObject = new CalculationObject { Item = item };
                calculationObjectsDic[item.DocID] = calculationObject;
            }

            if (!calculationObject.FieldIDs.Contains(fieldID))
            {
                calculationObject.FieldIDs.Add(fieldID);
            }
        }

        /// <summary>
        /// A negative DocID that neither the item, its sub items nor the items in hand use.
        /// </summary>
        public static long GetNewNegativeDocID(Item item, Dictionary<long, Item> itemsDic)
        {
            IEnumerable<long> docIDs = itemsDic.Keys.Append(item.DocID);
            if (item.SubItems != null)
            {
                docIDs = docIDs.Concat(item.SubItems.Select(s => s.DocID));
            }

            // Math.Min with 0 keeps the result negative: IDs {5, -3} give -4, and IDs {5, 7} give
            // -1.
            return Math.Min(0, docIDs.Min()) - 1;
        }

        #endregion
    }
}
