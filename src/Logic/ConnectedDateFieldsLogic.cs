/*
 * When an item's lookup field is changed, or is already filled on a new item, this code writes the
 * current date or date-time into each LookupGallery field of the item's template whose Extra holds
 * that lookup field's ID. CalculateItems walks the template's field relations, checks each
 * qualifying field's lookup, and calls SetValueToDateField to write the value. Each field it
 * writes is registered in the returned calculation dictionary. The constructor's date-time flag is
 * only a default, which the item's template overrides through its duration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.Logging;
using SelraNia.Server.Calculations.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Server.Calculations.Logic
{
    public class ConnectedDateFieldsLogic : ICalculatorLogic
    {
        private TemplatesFields TemplatesFields { get; set; }
        private bool UseDateTime { get; set; }

        public ConnectedDateFieldsLogic(TemplatesFields templatesFields, bool useDateTime)
        {
            TemplatesFields = templatesFields;
            UseDateTime = useDateTime;
        }

        /// <summary>
        /// An existing item (DocID &gt; 0) counts only if the lookup ID is among fieldIDs, the
        /// fields updated in this pass. A new item (DocID &lt; 0) counts if it already carries a
        /// non-empty key for the lookup. DocID 0 matches neither branch, so nothing is written.
        /// itemsDic and the recursion set are not read here.
        /// </summary>
        public Dictionary<long, CalculationObject> CalculateItems(Item item, List<long> fieldIDs, ref Dictionary<long, Item> itemsDic, ref HashSet<string> recurssiveSetByDocIDAndFieldID)
        {
            Dictionary<long, CalculationObject> calculationObjectsDic = new Dictionary<long, CalculationObject>();
            var fieldsRelations = TemplatesFields.FieldRelations.Where(fr => fr.TemplateID == item.Template.ID).ToList();
            HashSet<long> fieldIdsSet = fieldIDs.GetLongSetFromList();

            foreach (var fieldRelation in fieldsRelations)
            {
                var field = TemplatesFields.FieldsDic.ContainsKey(fieldRelation.FieldID) ? TemplatesFields.FieldsDic[fieldRelation.FieldID] : null;
                if (field != null && field.DataType == (int)FieldDataTypes.LookupGallery && !string.IsNullOrEmpty(field.Extra))
                {
                    long lookupFieldID;
                    if (long.TryParse(field.Extra, out lookupFieldID))
                    {
                        if ((item.DocID > 0 && fieldIdsSet.Contains(lookupFieldID)) || //must check if the lookup field actual has a value (no need to check if it wasn't updated)
                            (item.DocID < 0 && item.FieldsValues.Find(fv => fv.FieldID == lookupFieldID && !string.IsNullOrEmpty(fv.Key)) != null))//in case of item creation
                        {
                            Log.GetLog().DebugFormat("ConnectedDateFieldsLogic - Updating date fields due to lookup change: DocID: {0}, FieldID: {1}, DateFieldsIDs: {2}", item.DocID, lookupFieldID, field.FieldID);
                            // A template with ID > 0 that is found in TemplatesDic decides the
                            // format. Duration Hours gives true, so DateTime.Now keeps the time.
                            // Any other duration gives DateTime.Today at midnight. Otherwise the
                            // constructor's flag is kept.
                            bool useDateTime = UseDateTime;
                            if (item.Template.ID > 0)
                            {
                                var itemTemplate = TemplatesFields.TemplatesDic.ContainsKey(item.Template.ID) ? TemplatesFields.TemplatesDic[item.Template.ID] : null;
                                if (itemTemplate != null)
                                {
                                    useDateTime = itemTemplate.Duration == (int)TemplateDurations.Hours;
                                }
                            }

                            SetValueToDateField(ref item, field.FieldID, useDateTime);
                            Helpers.AddFieldToCalculationObjectsDic(ref calculationObjectsDic, item, field.FieldID);
                        }
                    }
                }
            }

            return calculationObjectsDic;
        }

        /// <summary>
        /// The item's existing value for the field is reused, or a new one with PrincipalID 0 is
        /// appended. Key and Value both receive the same string in Config.JSONDate format,
        /// overwriting whatever was there.
        /// </summary>
        private void SetValueToDateField(ref Item item, long fieldID, bool useDateTime)
        {
            var fieldValue = item.FieldsValues.Find(fv => fv.FieldID == fieldID);
            if (fieldValue == null) 
            {
                fieldValue = new FieldValue()
                {
                    DocID = item.DocID,
                    FieldID = fieldID,
                    IsManualCalc = false,
                    PrincipalID = 0,
                };
                item.FieldsValues.Add(fieldValue);
            }
            
            DateTime date = useDateTime ? DateTime.Now : DateTime.Today;
            fieldValue.Key = fieldValue.Value = date.ToString(Config.JSONDate);
        }
    }
}
