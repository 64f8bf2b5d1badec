using SelraNia.Common.Logging;
using SelraNia.Server.Calculations.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SelraNia.Server.Calculations.Logic
{
    /// <summary>
    /// Applies field defaults: when an influencing field's value matches a default's lookup ID or
    /// range, the default's value is written into another custom field or a system property of the
    /// item.
    /// </summary>
    public class InfluencingFieldsLogic: ICalculatorLogic
    {
        private ReplaceBookmarkValues ReplaceBookmarkValues { get; set; }
        private GetToUsers GetToUsers { get; set; }
        private GetCcUsers GetCcUsers { get; set; }
        private StripHtml StripHtml { get; set; }
        private TemplatesFields TemplatesFields { get; set; }

        private bool UseDateTime { get; set; }
        public InfluencingFieldsLogic(TemplatesFields templatesFields, bool useDateTime, ReplaceBookmarkValues replaceBookmarkValues,
            GetToUsers getToUsers, GetCcUsers getCcUsers, StripHtml stripHtml)
        {
            this.TemplatesFields = templatesFields;
            this.UseDateTime = useDateTime;
            this.ReplaceBookmarkValues = replaceBookmarkValues;
            this.GetToUsers = getToUsers;
            this.GetCcUsers = getCcUsers;
            this.StripHtml = stripHtml;
        }

        /// <summary>
        /// Only influencing relations of the item's template whose field is in fieldIDs are
        /// processed. The item is modified in place, and the returned dictionary lists the custom
        /// fields that were set.
        /// </summary>
        public Dictionary<long, CalculationObject> CalculateItems(Item item, List<long> fieldIDs, 
            ref Dictionary<long, Item> itemsDic, ref HashSet<string> recurssiveSetByDocIDAndFieldID)
        {
            Dictionary<long, CalculationObject> calculatedObjectsDic = new Dictionary<long, CalculationObject>();
            HashSet<long> fieldsIDsHS = Helpers.GetLongSetFromList(fieldIDs);
            List<FieldsRelation> influencingFields = TemplatesFields.FieldRelations.Where(fr => fr.TemplateID == item.Template.ID 
                && fr.IsInfluencing == true).ToList();

            foreach (FieldsRelation influencingField in influencingFields)
            {
                if (fieldsIDsHS.Contains(influencingField.FieldID))
                {
                    FieldValue fieldValue =
                       item.FieldsValues.Find(fv => fv.FieldID == influencingField.FieldID);

                    if (fieldValue != null)
                    {
                        // A relation whose field is missing from the dictionary is skipped.
                        var field = TemplatesFields.FieldsDic.ContainsKey(influencingField.FieldID) ? TemplatesFields.FieldsDic[influencingField.FieldID] : null;
                        if (field != null)
                        {
                            var listOfDefaultsForField = TemplatesFields.FieldDefaults.Where(fd => fd.FieldID == influencingField.FieldID).ToList();
                            List<FieldDefaults> fieldDefaults = GetFieldDefaultsByFieldValue(field, 
                                fieldValue, listOfDefaultsForField);

                            foreach (FieldDefaults fieldDefault in fieldDefaults)
                            {
                                // A CustomFieldID of -1 or less marks a system field, which is
                                // addressed by its Name instead of an ID.
                                if (fieldDefault.CustomFieldID > -1)
                                {
                                    var fieldToSet = TemplatesFields.FieldsDic.ContainsKey(fieldDefault.CustomFieldID) ? TemplatesFields.FieldsDic[fieldDefault.CustomFieldID] : null;
                                    if (fieldToSet != null)
                                    {
                                        SetInfluencedCustomFieldValueToItem(ref item, fieldToSet, fieldDefault.Value);
                                        // Only custom fields are reported back to the caller.
                                        // System fields change the item but never appear in the
                                        // returned dictionary.
                                        Helpers.AddFieldToCalculationObjectsDic(ref calculatedObjectsDic, item, fieldToSet.FieldID); 
                                    }
                                    
                                }
                                else 
                                {
                                    SetInfluencedSystemFieldValueToItem( ref item, fieldDefault.Name, fieldDefault.Value);
                                }
                                
                            }
                        }
                    }
                }
            }

            return calculatedObjectsDic;
        }

        private void SetInfluencedCustomFieldValueToItem(ref Item item, Field field, string value)
        {
            FieldValue fieldValueToSet =
                    item.FieldsValues.Find(fv => fv.FieldID == field.FieldID);

            if (fieldValueToSet == null)
            {
                // A value that does not exist yet is created and attached to the item, so later
                // lookups in this run find it.
                fieldValueToSet = new FieldValue()
                {
                    DocID = item.DocID,
                    FieldID = field.FieldID,
                    IsManualCalc = false,
                    PrincipalID = 0
                };

                item.FieldsValues.Add(fieldValueToSet);
            }

            switch (field.DataType)
            {
                case (int)CustomFieldDataType.String:
                case (int)CustomFieldDataType.Date:
                case (int)CustomFieldDataType.Numeric:
                    // These types keep Value and Key identical.
                    fieldValueToSet.Value = fieldValueToSet.Key = value;
                    break;
                //memo
                case (int)CustomFieldDataType.Memo:
                    // Bookmarks are resolved against the current item before the text is stored.
                    value = this.ReplaceBookmarkValues(value, item, null, true);
                    fieldValueToSet.Value = fieldValueToSet.Key = value;
                    break;
                case (int)CustomFieldDataType.Lookup:
                case (int)CustomFieldDataType.User:
                    // Only Key is replaced. Any existing Value is left as it was.
                    fieldValueToSet.Key = value;
                    break;
                case (int)CustomFieldDataType.Multi:
                    List<string> newIds = new List<string>();
                    if (value != null)
                    {
                        var splitted = value.Split(',');
                        foreach (var splittedValue in splitted)
                        {
                            long valInLong;

                            // splittedIndex - Value (Name|ID => 0,1 | ID => 0)
                            var splittedIndex = splittedValue.Split('|');
                            if (splittedIndex.Length == 2)
                            {
                                // In a "Name|ID" token the ID part is kept as it stands. A bare
                                // token is kept only if it parses as a long. For example,
                                // "A|12,7,x" gives the key "12,7", and a null value gives an empty
                                // key.
                                newIds.Add(splittedIndex[1]);
                            }
                            else if (long.TryParse(splittedIndex[0], out valInLong))
                            {
                                newIds.Add(splittedIndex[0]);
                            }
                        }
                    }
                    var newVal = String.Join(",", newIds);
                    fieldValueToSet.Key = newVal;
                    break;
            }
        }

        private void SetInfluencedSystemFieldValueToItem(ref Item item, string fieldName, string value)
        {
            switch (fieldName)
            {
                case "Subject":
                    item.Subject = value;
                    break;
                case "TO":
                    List<long> ToIDs = new List<long>();
                    var toValues = value.Split(',');

                    for (int i = 0; i < toValues.Length; i++)
                    {
                        long valInLong;

                        // splittedIndex - Value (Name|ID => 0,1 | ID => 0)
                        var splittedIndex = toValues[i].Split('|');
                        // Non-numeric tokens are dropped, so "A|5,9,B" yields IDs 5 and 9.
                        if (splittedIndex.Length == 2 && long.TryParse(splittedIndex[1], out valInLong))
                        {
                            ToIDs.Add(valInLong);
                        }
                        else if (long.TryParse(splittedIndex[0], out valInLong))
                        {
                            ToIDs.Add(valInLong);
                        }
                    }
                    var ToUsers = GetToUsers(ToIDs);
                    item.TO = ToUsers;
                    break;
                case "CC":
                    List<long> CCIDs = new List<long>();
                    var ccValues = value.Split(',');

                    for (int i = 0; i < ccValues.Length; i++)
                    {
                        long valInLong;

                        // splittedIndex - Value (Name|ID => 0,1 | ID => 0)
                        var splittedIndex = ccValues[i].Split('|');
                        if (splittedIndex.Length == 2 && long.TryParse(splittedIndex[1], out valInLong))
                        {
                            CCIDs.Add(valInLong);
                        }
                        else if (long.TryParse(splittedIndex[0], out valInLong))
                        {
                            CCIDs.Add(valInLong);
                        }
                    }
                    var CCUsers = GetCcUsers(CCIDs);
                    item.CC = CCUsers;
                    break;
                case "Duration":
                    var useDateTime = UseDateTime;
                    if (item.Template.ID > 0)
                    {
                        Template template = TemplatesFields.TemplatesDic.ContainsKey(item.Template.ID) ? TemplatesFields.TemplatesDic[item.Template.ID] : null;
                        if (template != null)
                        {
                            // The template's own duration setting overrides the flag passed to the
                            // constructor. The flag applies only when the template ID is not
                            // positive or the template is not in the dictionary.
                            useDateTime = template.Duration == (int)TemplateDuration.DateTime;
                        }
                    }

                    if (!useDateTime)
                    {
                        if (int.TryParse(value, out int d))
                        {
                            // Without date-time mode the value is read as hours and turned into
                            // whole days by integer division, so 36 becomes 1 and 23 becomes 0.
                            int durationInDays = d / 24;
                            value = durationInDays.ToString();
                        }
                    }

                    if (item.DueDate != null && item.StartDate != null)
                    {
                        int days = 0;
                        if (int.TryParse(value, out days))
                        {
                            // DueDate is rebuilt from the StartDate the item holds at this moment.
                            // If a StartDate default comes later in the same list, the due date is
                            // not recomputed. A non-integer value, or a missing start or due date,
                            // leaves DueDate unchanged.
                            item.DueDate = useDateTime ? item.StartDate.Value.AddHours(days) : item.StartDate.Value.AddDays(days);
                        }
                    }
                    break;
                case "Description":
                    item.Description = value;
                    // The plain-text copy is kept in step with the HTML description.
                    item.DescriptionText = StripHtml(value);
                    break;
                case "StartDate":
                    DateTime startDate;
                    // StartDate changes only when the value matches the JSON date format exactly.
                    // Anything else leaves it untouched.
                    if (DateTime.TryParseExact(value, Config.JSONDate, null, DateTimeStyles.None,
                         out startDate))
                    {
                        item.StartDate = startDate;
                    }
                    break;
                default:
                    break;
            }
        }

        private static List<FieldDefaults> GetFieldDefaultsByFieldValue(Field field, FieldValue fieldValue, List<FieldDefaults> fieldDefaults)
        {
            List<FieldDefaults> fields = new List<FieldDefaults>();

            if (field.DataType == (int)CustomFieldDataType.Numeric)
            {
                float floatVal;
                bool valueIsNumber = float.TryParse(fieldValue.Value, out floatVal);
                if (valueIsNumber)
                {
                    fields = fieldDefaults.Where(f =>
                    {
                        if (f.FieldID == field.FieldID && !String.IsNullOrEmpty(f.Range))
                        {
                            try
                            {
                                FieldDefaultRange range = f.Range.ToObject<FieldDefaultRange>();
                                // Both bounds are inclusive. A range whose JSON cannot be read is
                                // logged and counts as no match, so its default is never applied.
                                return floatVal >= range.Lower && floatVal <= range.Upper;
                            }
                            catch (Exception ex)
                            {
                                Log.GetLog().Error("HandleInfluenceCalculatedField failed to parse FieldDefaultRange json!!", ex);
                            }
                        }
                        return false;
                    }).ToList();
                }
            }
            else if (field.DataType == (int)CustomFieldDataType.Date)
            {
                fields = GetDateFieldDefaults(field, fieldValue, fieldDefaults, fields);
            }
            else
            {
                // Non-numeric, non-date fields match a default only when its LookupID, as a
                // string, equals the value's Key.
                fields = fieldDefaults.Where(f => f.FieldID == field.FieldID && f.LookupID.ToString() == fieldValue.Key).ToList();
            }

            return fields;
        }

        private static List<FieldDefaults> GetDateFieldDefaults(Field field, FieldValue fieldValue, List<FieldDefaults> fieldDefaults, List<FieldDefaults> fields)
        {
            DateTime dateVal;

            string dateFormat = "dd/MM/yyyy";
            string dateTimeFormat = "dd/MM/yyyy HH:mm:ss";
            string dateTimeFormat2 = Config.JSONDate;

            bool valueIsDate = false;
            // An empty value returns the list passed in unchanged.
            if (!String.IsNullOrEmpty(fieldValue.Value))
            {
                // The formats are tried in order, and the first match fixes dateVal. Because the
                // provider is null, the current culture is used, and "/" matches that culture's
                // date separator.
                if (DateTime.TryParseExact(fieldValue.Value, dateTimeFormat2, null, DateTimeStyles.None,
                         out dateVal))
                {
                    valueIsDate = true;
                }
                else if (DateTime.TryParseExact(fieldValue.Value, dateFormat, null, DateTimeStyles.None,
                         out dateVal))
                {
                    valueIsDate = true;
                }
                else if (DateTime.TryParseExact(fieldValue.Value, dateTimeFormat, null, DateTimeStyles.None,
                         out dateVal))
                {
                    valueIsDate = true;
                }

                if (valueIsDate)
                {
                    fields = fieldDefaults.Where(f =>
                    {
                        if (f.FieldID == field.FieldID && !String.IsNullOrEmpty(f.Range))
                        {
                            try
                            {
                                DateFieldDefaultRange range = f.Range.ToObject<DateFieldDefaultRange>();
                                // Both bounds are inclusive. Range JSON that cannot be read is
                                // logged and treated as no match.
                                return dateVal >= range.Lower && dateVal <= range.Upper;
                            }
                            catch (Exception ex)
                            {
                                Log.GetLog().Error("HandleInfluenceCalculatedField failed to parse DateFieldDefaultRange json!!", ex);
                            }
                        }
                        return false;
                    }).ToList();
                }
            }

            return fields;
        }
    }
}
