/*
 * Copies "global" field values from an item to its parent items and its sub-items. CalculateItems
 * first calls GetGlobalFieldsData, which uses GetGlobalFieldData to read each updated field's
 * GlobalData JSON. It builds a map from field ID to the item's own value plus flags for upward and
 * downward copying. UpdateGlobalFieldValues then loads the related items through ItemCacheHelper
 * and the shared itemsDic. UpdateHierarchyGlobalFieldValues writes the value into each related
 * item that is not locked. It adjusts TO/CC recipients through UpdateRecipients when the target is
 * a username field with a copy-user rule. Each related item whose value actually changes is added
 * to the returned calculation dictionary.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Calculations.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelraNia.Server.Calculations.Logic
{
    public class GlobalFieldsLogic : ICalculatorLogic
    {
        private TemplatesFields TemplatesFields { get; set; }
        public GlobalFieldsLogic(TemplatesFields templatesFields)
        {
            TemplatesFields = templatesFields;
        }

        public Dictionary<long, CalculationObject> CalculateItems(Item item, List<long> fieldIDs, ref Dictionary<long, Item> itemsDic, ref HashSet<string> recurssiveSetByDocIDAndFieldID)
        {
            Dictionary<long, CalculationObject> calculationObjects = new Dictionary<long, CalculationObject>();

            Dictionary<long, UpdateHierarchyGlobalFieldValues_Data> globalFieldsTemplate;
            HashSet<long> fieldIDsSet = fieldIDs.GetLongSetFromList();
            // A negative DocID marks a new item, which switches GetGlobalFieldData from the
            // "Update" rules to the upward-only "Creation" rule.
            GetGlobalFieldsData(item, out globalFieldsTemplate, (item.DocID < 0), fieldIDsSet);

            //using affected item, update global fields
            UpdateGlobalFieldValues(item, globalFieldsTemplate, ref itemsDic, ref calculationObjects);

            return calculationObjects;
        }

        /// <summary>
        /// Parents come from item.ParentItems, and a null list means no parents. Sub-items come
        /// from item.SubItems, or from the SubsCreateIDs property when SubItems is null or empty.
        /// The related items are fetched again for each field in the map. Any exception is logged
        /// with the DocID and thrown again.
        /// </summary>
        private void UpdateGlobalFieldValues(Item item, Dictionary<long, UpdateHierarchyGlobalFieldValues_Data> globalFieldsTemplate, ref Dictionary<long, Item> itemsDic, ref Dictionary<long, CalculationObject> calculationObjects)
        {
            Log.GetLog().DebugFormat("Entering UpdateGlobalFieldValues DocID: {0}, globalFieldsTemplates: {1} ", item.DocID, globalFieldsTemplate != null ? globalFieldsTemplate.Count : 0);
            try
            {
                if (globalFieldsTemplate != null && globalFieldsTemplate.Count > 0)
                {
                    foreach(var fieldId in globalFieldsTemplate.Keys)
                    {
                        var hierarchyObj = globalFieldsTemplate[fieldId];
                        if (hierarchyObj != null && hierarchyObj.IsUpdateUp)
                        {
                            List<long> parentIDs = item.ParentItems != null ? item.ParentItems.Select(p => p.DocID).ToList() : new List<long>();
                            List<Item> parentItems = ItemCacheHelper.GetItems(parentIDs, ref itemsDic);
                            foreach (var parentItem in parentItems)
                            {
                                UpdateHierarchyGlobalFieldValues(parentItem, hierarchyObj, ref calculationObjects);
                            }
                        }

                        if (hierarchyObj != null && hierarchyObj.IsUpdateDown)
                        {
                            List<long> subsIDs = new List<long>();

                            if (item.SubItems != null && item.SubItems.Count > 0)
                            {
                                subsIDs = item.SubItems.Select(s => s.DocID).ToList();
                            }
                            else
                            {
                                // SubsCreateIDs holds entries separated by "||", each in the form
                                // "subID|principalID". Only the part before the first "|" is
                                // parsed. For example, "12|5||34|7" yields 12 and 34. Entries
                                // without a "|" or with a non-numeric ID are skipped.
                                string subs = item.GetProperty(ItemPropertiesEnum.SubsCreateIDs, "");
                                if (!string.IsNullOrEmpty(subs))
                                {
                                    string[] subsIDsStr = subs.Split(new string[] { "||" }, StringSplitOptions.None);
                                    foreach (string subsIDStr in subsIDsStr)
                                    {
                                        string[] subIdAndPrincipalId = subsIDStr.Split(new char[] { '|' });
                                        if (subIdAndPrincipalId.Length > 1)
                                        {
                                            string subIDStr = subIdAndPrincipalId[0];
                                            long subID;
                                            if (long.TryParse(subIDStr, out subID))
                                            {
                                                subsIDs.Add(subID);
                                            }
                                        }
                                    }
                                }
                            }

                            List<Item> subItems = ItemCacheHelper.GetItems(subsIDs, ref itemsDic);
                            foreach (var subItem in subItems)
                            {
                                UpdateHierarchyGlobalFieldValues(subItem, hierarchyObj, ref calculationObjects);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("UpdateGlobalFieldValues failed! DocID: " + item.DocID, ex);
                throw ex;
            }
            Log.GetLog().Debug("Exiting UpdateGlobalFieldValues DocID: " + item.DocID);
        }

        /// <summary>
        /// An item counts as locked when its status, as text, appears in the template's
        /// comma-separated LockItemAtStatus list. For example, "3,5" with status 5 is locked, and
        /// the item is left untouched. The field must also be related to the affected item's own
        /// template, looked up by the key "templateID_fieldID". Otherwise the item is skipped
        /// silently.
        /// </summary>
        private void UpdateHierarchyGlobalFieldValues(Item affectedItem, UpdateHierarchyGlobalFieldValues_Data hierarchyObj, ref Dictionary<long, CalculationObject> calculationObjects)
        {
            var template = TemplatesFields.Templates.FirstOrDefault(t => t.TemplateID == affectedItem.Template.ID);
            bool isLocked = template != null && !string.IsNullOrEmpty(template.LockItemAtStatus) && template.LockItemAtStatus.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Contains(affectedItem.Status.ToString());
            if (isLocked)
            {
                Log.GetLog().DebugFormat("Exiting UpdateHierarchyGlobalFieldValues without updating DocID: {0}, the item is locked.", affectedItem.DocID);
                return;
            }

            var fieldRelation = TemplatesFields.FieldsRelationsDic.ContainsKey(affectedItem.Template.ID + "_" + hierarchyObj.CF_Field.FieldID) ? TemplatesFields.FieldsRelationsDic[affectedItem.Template.ID + "_" + hierarchyObj.CF_Field.FieldID] : null;
            if (fieldRelation != null)
            {
                var fieldValue = affectedItem.FieldsValues.Find(fv => fv.FieldID == hierarchyObj.CF_Field.FieldID);
                if (fieldValue == null)
                {
                    fieldValue = new FieldValue()
                    {
                        DocID = affectedItem.DocID,
                        FieldID = hierarchyObj.CF_Field.FieldID,
                        IsManualCalc = false,
                        PrincipalID = 0,
                    };
                    affectedItem.FieldsValues.Add(fieldValue);
                }

                // Only a real difference in Key or Value triggers a write. This keeps unchanged
                // related items out of the calculation dictionary.
                if (fieldValue.Key != hierarchyObj.CF_Field.Key
                    || fieldValue.Value != hierarchyObj.CF_Field.Value)
                {
                    // Because the affected field is a copy field, we must change the recipient user inside the username field also (both username and copy user are single user)
                    var affectetField = TemplatesFields.FieldsDic.ContainsKey(fieldRelation.FieldID) ? TemplatesFields.FieldsDic[fieldRelation.FieldID] : null;
                    if (affectetField != null && affectetField.DataType == (int)FieldDataTypes.Username && !string.IsNullOrEmpty(affectetField.CopyUser))
                    {
                        // Update username user principals
                        UpdateRecipients(affectedItem, affectetField, hierarchyObj.CF_Field.Key, fieldValue.Key);
                    }

                    fieldValue.Key = hierarchyObj.CF_Field.Key;
                    fieldValue.Value = hierarchyObj.CF_Field.Value;
                    Helpers.AddFieldToCalculationObjectsDic(ref calculationObjects, affectedItem, hierarchyObj.CF_Field.FieldID);
                }
            }
        }

        /// <summary>
        /// The item's values are indexed by field ID, with a later duplicate replacing an earlier
        /// one. Only template relations whose field is in fieldIDsSet are examined. A template ID
        /// of 0 or less leaves the map empty. Exceptions are logged and thrown again.
        /// </summary>
        private void GetGlobalFieldsData(Item item, out Dictionary<long, UpdateHierarchyGlobalFieldValues_Data> globalFieldsTemplate, bool isNew, HashSet<long> fieldIDsSet)
        {
            Log.GetLog().DebugFormat("Entering GetGlobalFieldsValueFromOldItem DocID: {0}", item.DocID);
            try
            {
                globalFieldsTemplate = new Dictionary<long, UpdateHierarchyGlobalFieldValues_Data>();

                if (item.Template.ID > 0)
                {
                    Dictionary<long, FieldValue> fieldValuesDic = new Dictionary<long, FieldValue>();
                    if (item.FieldsValues != null)
                    {
                        foreach (FieldValue fieldValue in item.FieldsValues)
                        {
                            fieldValuesDic[fieldValue.FieldID] = fieldValue;
                        }
                    }

                    var fieldsRelations = TemplatesFields.FieldRelations.Where(tu => tu.TemplateID == item.Template.ID).ToList();
                    foreach (var fieldRelation in fieldsRelations)
                    {
                        if (fieldIDsSet.Contains(fieldRelation.FieldID))
                        {
                            Field field = TemplatesFields.FieldsDic.ContainsKey(fieldRelation.FieldID) ? TemplatesFields.FieldsDic[fieldRelation.FieldID] : null;
                            FieldValue fieldValue = fieldValuesDic.ContainsKey(fieldRelation.FieldID) ? fieldValuesDic[fieldRelation.FieldID] : null;
                            GetGlobalFieldData(ref globalFieldsTemplate, isNew, fieldRelation, field, fieldValue);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("GetGlobalFieldsValueFromOldItem failed! DocID: " + item.DocID, ex);
                throw ex;
            }

            Log.GetLog().DebugFormat("Exiting GetGlobalFieldsValueFromOldItem DocID: {0}", item.DocID);
        }

        /// <summary>
        /// Relations used for conversion are ignored, as are missing or private fields. A null
        /// GlobalData is treated as an empty GlobalDataField. For an existing item, "Update" in
        /// Down or Up sets the matching direction flags. For a new item, only "Creation" in Up
        /// counts, and it always gives an upward-only entry. Read-only fields are logged and
        /// skipped, and so are formula fields in the creation branch. An entry is made only when
        /// the item holds a value for the field, and the first entry for a field ID is kept.
        /// </summary>
        private void GetGlobalFieldData(ref Dictionary<long, UpdateHierarchyGlobalFieldValues_Data> globalFieldsTemplate, bool isNew, FieldsRelation fieldRelation, Field field, FieldValue fieldValue)
        {
            if (fieldRelation != null && fieldRelation.Usage != (int)FieldUsages.ForConvert)
            {
                if (field != null && !field.IsPrivate)
                {
                    GlobalDataField globalData = field.GlobalData == null ? new GlobalDataField() : JSONHelper.ToObject<GlobalDataField>(field.GlobalData);
                    if (!isNew)
                    {
                        bool hasUpdateInUp = false,
                                hasUpdateInDown = false;

                        if (globalData.Down != null && globalData.Down.Length > 0 && globalData.Down.Contains("Update"))
                        {
                            hasUpdateInDown = true;
                        }

                        if (globalData.Up != null && globalData.Up.Length > 0 && globalData.Up.Contains("Update"))
                        {
                            hasUpdateInUp = true;
                        }

                        if (hasUpdateInDown || hasUpdateInUp)
                        {
                            if (field.IsReadOnly)
                            {
                                Log.GetLog().Debug("ERROR in GetGlobalFieldsData: FieldID: " + fieldRelation.FieldID + " is read only and is not private, It can not be manually updated");
                            }
                            else
                            {
                                if (!globalFieldsTemplate.ContainsKey(field.FieldID) && fieldValue != null)
                                {
                                    globalFieldsTemplate[field.FieldID] = new UpdateHierarchyGlobalFieldValues_Data()
                                    {
                                        CF_Field = fieldValue,
                                        IsUpdateUp = hasUpdateInUp,
                                        IsUpdateDown = hasUpdateInDown
                                    };
                                }
                            }
                        }
                    }
                    else
                    {
                        if (globalData.Up != null && globalData.Up.Length > 0 && globalData.Up.Contains("Creation"))
                        {
                            if (field.IsReadOnly)
                            {
                                Log.GetLog().Debug("ERROR in GetGlobalFieldsData: FieldID: " + fieldRelation.FieldID + " is read only and is not private, It can not be manually updated");
                            }
                            else if (!string.IsNullOrEmpty(fieldRelation.Formula))
                            {
                                Log.GetLog().Debug("ERROR in GetGlobalFieldsData: FieldID: " + fieldRelation.FieldID + " is calculated and is not private, It can not be manually updated");
                            }
                            else
                            {
                                if (!globalFieldsTemplate.ContainsKey(field.FieldID) && fieldValue != null)
                                {
                                    globalFieldsTemplate[field.FieldID] = new UpdateHierarchyGlobalFieldValues_Data()
                                    {
                                        CF_Field = fieldValue,
                                        IsUpdateUp = true,
                                        IsUpdateDown = false
                                    };
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A CopyUser of "CC" or "TO" is shorthand for a rule on that list that applies on both
        /// creation and update. Any other value is parsed as a CopyUser JSON object. The rule runs
        /// for a new item only when When includes Creation, and for an existing item only when it
        /// includes Updating. The user IDs are comma-separated strings.
        /// </summary>
        private void UpdateRecipients(Item item, Field field, string newUserIDs, string oldUserIDs)
        {
            CopyUser copyUser;
            if (field.CopyUser == "CC")
            {
                copyUser = new CopyUser() { Field = "CC", When = new List<int>() { (int)CopyUserWhen.Creation, (int)CopyUserWhen.Updating } };
            }
            else if (field.CopyUser == "TO")
            {
                copyUser = new CopyUser() { Field = "TO", When = new List<int>() { (int)CopyUserWhen.Creation, (int)CopyUserWhen.Updating } };
            }
            else
            {
                copyUser = JSONHelper.ToObject<CopyUser>(field.CopyUser);
            }

            if ((item.DocID < 0 && copyUser.When.Contains((int)CopyUserWhen.Creation))
                || (item.DocID > 0 && copyUser.When.Contains((int)CopyUserWhen.Updating))
                )
            {
                var newIDs = string.IsNullOrEmpty(newUserIDs) ? new List<string>() : newUserIDs.Split(new char[] { ',' }).ToList();
                var oldIDs = string.IsNullOrEmpty(oldUserIDs) ? new List<string>() : oldUserIDs.Split(new char[] { ',' }).ToList();

                // Removal applies only to existing items whose rule sets RemoveUsers. Users in the
                // old key but not the new one are dropped from the list named by copyUser.Field.
                // For example, old "1,2" and new "2,3" remove 1 here, and the loop below adds 3.
                if (item.DocID > 0 && (copyUser.RemoveUsers ?? false))
                {
                    List<string> removedUsers = oldIDs.Where(oid => !newIDs.Contains(oid)).ToList();
                    if (removedUsers.Count > 0)
                    {
                        if (copyUser.Field == "CC")
                        {
                            item.CC = item.CC.Where(cc => !removedUsers.Contains(cc.ID.ToString())).ToList();
                        }
                        else if (copyUser.Field == "TO")
                        {
                            item.TO = item.TO.Where(to => !removedUsers.Contains(to.ID.ToString())).ToList();
                        }
                    }
                }

                // A user is added only if the ID is new compared with the old key, parses as a
                // number, and is not already in the target list. The ID string also serves as the
                // recipient's Name.
                foreach (string userIDStr in newIDs)
                {
                    if (!oldIDs.Contains(userIDStr))
                    {
                        long principalID = 0;
                        if (long.TryParse(userIDStr, out principalID))
                        {
                            if (copyUser.Field == "TO")
                            {
                                var recipient = item.TO.Find(t => t.ID == principalID);
                                if (recipient == null)
                                {
                                    item.TO.Add(new IDNameItemWithStatus()
                                    {
                                        ID = principalID,
                                        Name = userIDStr,
                                    });
                                }
                            }
                            else if (copyUser.Field == "CC")
                            {
                                var recipient = item.CC.Find(t => t.ID == principalID);
                                if (recipient == null)
                                {
                                    item.CC.Add(new IDNameItem()
                                    {
                                        ID = principalID,
                                        Name = userIDStr,
                                    });
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Pairs the source item's value for a global field with the directions, up to parents or down
    /// to sub-items, in which it is copied.
    /// </summary>
    class UpdateHierarchyGlobalFieldValues_Data
    {
        public FieldValue CF_Field { get; set; }
        public bool IsUpdateUp { get; set; }
        public bool IsUpdateDown { get; set; }
    }
}
