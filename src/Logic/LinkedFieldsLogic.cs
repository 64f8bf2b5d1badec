/*
 * Mirrors link captions between linked items, so that a link stored on one item also shows up on
 * each item it points to. CalculateItems asks GetLinkDictionariesFromItem to read the item's
 * public-view static link fields into two maps, split by the link type in each field's JSON
 * format. It then calls UpdateLinkFieldsWithItem for every linked DocID with the opposite type.
 * That method loads the linked item through the shared itemsDic, appends this item's caption to
 * the matching link fields, and records each changed field in the returned calculation objects.
 * The TemplatesFields lookups and the bookmark delegate are injected once and only read
 * afterwards.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Calculations.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelraNia.Server.Calculations.Logic
{
    /// <summary>
    /// Implements ICalculatorLogic for link fields; its properties are set only in the constructor,
    /// so all working data travels through the method arguments.
    /// </summary>
    public class LinkedFieldsLogic : ICalculatorLogic
    {
        #region Properties

        /// <summary>
        /// Fills bookmarks in a link caption format from the source item; it is always called with
        /// a null parent item and replaceDocID set to true.
        /// </summary>
        private ReplaceBookmarkValues ReplaceBookmarkValues { get; set; }

        /// <summary>
        /// Template, field and field-relation lookups; FieldsDic is keyed by field ID and
        /// FieldRelations ties field IDs to template IDs.
        /// </summary>
        private TemplatesFields TemplatesFields { get; set; }

        #endregion

        #region Constructors

        public LinkedFieldsLogic(TemplatesFields templatesFields, ReplaceBookmarkValues replaceBookmarkValues)
        {
            TemplatesFields = templatesFields;
            ReplaceBookmarkValues = replaceBookmarkValues;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the calculation objects for every linked item whose link field was changed;
        /// itemsDic is passed on to ItemCacheHelper.GetItem whenever a linked item is loaded.
        /// </summary>
        public Dictionary<long, CalculationObject> CalculateItems(Item item, List<long> fieldIDs,
            ref Dictionary<long, Item> itemsDic, ref HashSet<string> recurssiveSetByDocIDAndFieldID)
        {
            var calculationObjects = new Dictionary<long, CalculationObject>();

            // An item with a negative DocID yields an empty result, and no linked item is touched.
            if (item.DocID < 0) return calculationObjects;

            // A null fieldIDs list leaves the set null, which GetLinkDictionariesFromItem treats
            // as no filter, so every link field of the template is read.
            var fieldIDsSet = fieldIDs == null ? null : Helpers.GetLongSetFromList(fieldIDs);
            //Get link fields and values
            Dictionary<long, Dictionary<long, string>> linksFieldLeading, linksFieldLed;
            // Both maps are keyed by the item's link field ID and map each linked DocID to its
            // caption; type 1 fields fill linksFieldLeading and every other type fills
            // linksFieldLed.
            GetLinkDictionariesFromItem(item, out linksFieldLeading, out linksFieldLed, fieldIDsSet);

            //Update link fields items
            if ((linksFieldLed.Keys.Count > 0) || (linksFieldLeading.Keys.Count > 0))
            {
                //Get templates of linked fields into a dictionary of all items sent from server.
                var templatesLinkFieldsDic = new Dictionary<long, List<Field>>();

                // Update the field in all the items in the linksFieldLeading that were sent from server.
                foreach (long fieldToUpdate in linksFieldLeading.Keys)
                {
                    // Led field IDs for this leading field; if the list stays empty,
                    // UpdateLinkFieldsWithItem applies no filter, and every type 2 link field on
                    // the linked template is updated.
                    List<long> fieldsToUpdate = new List<long>();
                    if (TemplatesFields.FieldsDic.ContainsKey(fieldToUpdate))
                    {
                        Field fieldToUpdateTemplate = TemplatesFields.FieldsDic[fieldToUpdate];
                        if (fieldToUpdateTemplate.Format != null)
                        {
                            // The leading field's format lists its led field IDs as one
                            // comma-separated string; for example "41, 42,x" gives 41 and 42,
                            // because each entry is trimmed and entries that fail to parse are
                            // dropped.
                            LinkFieldFormatField linkFieldFormatFiels = JSONHelper.ToObject<LinkFieldFormatField>(fieldToUpdateTemplate.Format);
                            if (linkFieldFormatFiels.LinkFieldsLed != null)
                            {
                                // the field that should change in the led
                                string[] fieldLedArr = linkFieldFormatFiels.LinkFieldsLed.Split(',');
                                foreach (string fieldLedIDStr in fieldLedArr)
                                {
                                    long fieldLedID = 0;
                                    if (long.TryParse(fieldLedIDStr.Trim(), out fieldLedID))
                                    {
                                        fieldsToUpdate.Add(fieldLedID);
                                    }
                                }
                            }
                        }
                    }

                    // The link fields of each template, filtered by this leading field's led fields.
                    var leadingTemplatesLinkFieldsDic = new Dictionary<long, List<Field>>();
                    // A fresh template cache is needed for each leading field because
                    // UpdateLinkFieldsWithItem caches the filtered field list by template ID only;
                    // sharing one dictionary would reuse an earlier leading field's led-field
                    // filter for the same template.
                    foreach (var itemToUpdate in linksFieldLeading[fieldToUpdate])
                    {
                        // Find all the fieldLeading on the items in the leading link field and update the leadding fieldvalue.
                        try
                        {
                            // Type 2 selects the link fields on the linked item that face this
                            // item's type 1 field; a failure on one linked DocID is logged, and
                            // the remaining ones are still processed.
                            UpdateLinkFieldsWithItem(item, ref calculationObjects, ref itemsDic,
                            itemToUpdate.Key, 2, ref leadingTemplatesLinkFieldsDic, fieldsToUpdate); // 2 - means to find the item that is in the linked field leading 
                        }
                        catch (Exception ex)
                        {
                            Log.GetLog().Error("Error in UpdateLinkFieldsItems for linksFieldLeading! " + fieldToUpdate, ex);
                        }
                    }
                }

                // Update the field in all the items in the linksFieldLed that were sent from server.
                foreach (long fieldToUpdate in linksFieldLed.Keys)
                {
                    // Led links need no field filter, so one template cache is shared across all
                    // led fields and all their linked items.
                    foreach (var itemToUpdate in linksFieldLed[fieldToUpdate])
                    {
                        // Find all the fieldLed on the items in the led link field and update the leadding fieldvalue.
                        try
                        {
                            // Type 1 selects the opposite side on the linked item: fields whose
                            // format has link type 1, or that have no usable format.
                            UpdateLinkFieldsWithItem(item, ref calculationObjects, ref itemsDic,
                        itemToUpdate.Key, 1, ref templatesLinkFieldsDic); // 1 - means to find the item that is in the linked field led
                        }
                        catch (Exception ex)
                        {
                            Log.GetLog().Error("Error in UpdateLinkFieldsItems for linksFieldLed! " + fieldToUpdate, ex);
                        }
                    }
                }
            }

            return calculationObjects;
        }

        /// <summary>
        /// Appends this item's caption to the link fields of type linkFieldType on the item
        /// linkDocID, and records them in calculationObjects. templatesLinkFieldsDic caches, per
        /// template ID, that template's public-view static link fields, filtered by fieldsToUpdates
        /// when that list is non-empty. The filter is applied only when a template is first cached,
        /// so one dictionary must not be shared across different filters.
        /// </summary>
        private void UpdateLinkFieldsWithItem(Item item, ref Dictionary<long, CalculationObject> calculationObjects, ref Dictionary<long, Item> itemsDic, long linkDocID, int linkFieldType, ref Dictionary<long, List<Field>> templatesLinkFieldsDic, List<long> fieldsToUpdates = null)
        {
            Log.GetLog().Debug("Entering UpdateLinkFieldsItem DocID: " + linkDocID);

            //Update link field
            Item linkItem = ItemCacheHelper.GetItem(linkDocID, ref itemsDic);

            //Update link link field and values
            if (linkItem.Template.ID > 0)
            {
                // The list is built only on the first use of a template; later calls reuse it as
                // it is, whatever fieldsToUpdates they pass.
                if (!templatesLinkFieldsDic.ContainsKey(linkItem.Template.ID))
                {
                    templatesLinkFieldsDic[linkItem.Template.ID] = new List<Field>();
                    var fieldRelations = TemplatesFields.FieldRelations.Where(fr => fr.TemplateID == linkItem.Template.ID).ToList();
                    //Get Link Fields Dictionary
                    foreach (FieldsRelation fieldRelation in fieldRelations)
                    {
                        // Relations whose field is missing from FieldsDic are skipped here instead
                        // of throwing.
                        Field field = TemplatesFields.FieldsDic.ContainsKey(fieldRelation.FieldID) ? TemplatesFields.FieldsDic[fieldRelation.FieldID] : null;

                        // Only static link fields whose Extra contains "publicView: " take part;
                        // GetLinkDictionariesFromItem uses the same test.
                        if (field != null && field.DataType == Field.FieldDataType.Static_Link && field.Extra.IndexOf("publicView: ") > -1)
                        {
                            if (fieldsToUpdates != null && fieldsToUpdates.Count > 0)
                            {
                                // only add the fields that should be changed (some of the links will not always be changed from the item in our function)
                                if (fieldsToUpdates.Contains(field.FieldID))
                                {
                                    templatesLinkFieldsDic[linkItem.Template.ID].Add(field);
                                }
                            }
                            else
                            {
                                templatesLinkFieldsDic[linkItem.Template.ID].Add(field);
                            }
                        }
                    }
                }

                foreach (Field linkFieldTemplate in templatesLinkFieldsDic[linkItem.Template.ID])
                {
                    //Compare the link field direction to the direction in the linked item.
                    var linkFieldTemplateFormat = linkFieldTemplate.Format.Length > 2 ? JSONHelper.ToObject<LinkFieldFormatField>(linkFieldTemplate.Format) : null;
                    // Without a parsed format, which happens when Format has two characters or
                    // fewer, such as "{}", the link type defaults to 1 and the caption format
                    // defaults below.
                    int linkFieldLinkType = linkFieldTemplateFormat != null ? linkFieldTemplateFormat.LinkFieldType : 1;
                    // Only fields facing the requested direction are touched; for example, a call
                    // with type 2 skips a linked field whose format says type 1.
                    if (linkFieldLinkType == linkFieldType)
                    {
                        FieldValue linkFieldValue = linkItem.FieldsValues.Find(x => x.FieldID == linkFieldTemplate.FieldID);
                        // The linked item may have no value yet for this field; a new value is
                        // added to its FieldsValues so that the caption can be stored.
                        if (linkFieldValue == null)
                        {
                            linkFieldValue = new FieldValue()
                            {
                                DocID = linkItem.DocID,
                                FieldID = linkFieldTemplate.FieldID,
                                IsManualCalc = false,
                                PrincipalID = 0
                            };
                            linkItem.FieldsValues.Add(linkFieldValue);
                        }

                        // Without a format, the caption falls back to the document ID and subject
                        // bookmarks.
                        var linkFieldFormat = linkFieldTemplateFormat != null ? linkFieldTemplateFormat.LinkFieldFormat : "[AB_DocID] - [AB_Subject]";
                        // Each caption entry is the filled bookmark text, a single bar and this
                        // item's DocID, which is the shape GetLinkDictionariesFromItem splits on.
                        string linkCaption = ReplaceBookmarkValues(linkFieldFormat, item, null, true) + "|" + item.DocID;
                        // Entries are joined with a double bar, and a caption already present is
                        // not added again. For example, an existing value "12 - Budget|12" and the
                        // caption "15 - Plan|15" give "12 - Budget|12||15 - Plan|15"; a second run
                        // finds the caption by substring and leaves the value unchanged.
                        string newLinkCaptions = string.IsNullOrEmpty(linkFieldValue.Value) ? linkCaption : (linkFieldValue.Value.IndexOf(linkCaption) > -1 ? linkFieldValue.Value : linkFieldValue.Value + "||" + linkCaption);
                        // Key and Value are kept equal for link fields.
                        linkFieldValue.Key = newLinkCaptions;
                        linkFieldValue.Value = newLinkCaptions;

                        // Add the field and the item to the calculationObjects
                        Helpers.AddFieldToCalculationObjectsDic(ref calculationObjects, linkItem, linkFieldTemplate.FieldID);
                    }
                }
            }

            Log.GetLog().Debug("Exiting UpdateLinkFieldsItem DocID: " + linkDocID);
        }

        /// <summary>
        /// Reads the item's public-view static link fields, limited to fieldIDsSet unless it is
        /// null, and fills the two out maps. Each stored value holds entries joined by "||", and
        /// each entry is a caption and a DocID joined by "|". The field's JSON LinkFieldType
        /// decides which map an entry goes to. Any exception is logged and rethrown.
        /// </summary>
        private void GetLinkDictionariesFromItem(Item item, out Dictionary<long, Dictionary<long, string>> linksFieldLeading,
            out Dictionary<long, Dictionary<long, string>> linksFieldLed, HashSet<long> fieldIDsSet)
        {
            Log.GetLog().DebugFormat("Entering GetLinkDictionariesFromItem DocID: {0}", item.DocID);

            try
            {
                // Both maps are created before any reading, so the caller gets empty maps when the
                // template ID is not positive or no field qualifies.
                linksFieldLeading = new Dictionary<long, Dictionary<long, string>>();
                linksFieldLed = new Dictionary<long, Dictionary<long, string>>();

                List<Field> linkFieldsFromTemplateFields = new List<Field>();

                if (item.Template.ID > 0)
                {
                    var fieldRelations = TemplatesFields.FieldRelations.Where(fr => fr.TemplateID == item.Template.ID);

                    foreach (FieldsRelation fieldRelation in fieldRelations)
                    {
                        if (fieldIDsSet == null || fieldIDsSet.Contains(fieldRelation.FieldID))
                        {
                            Field field = TemplatesFields.FieldsDic[fieldRelation.FieldID];
                            if (field != null && field.DataType == Field.FieldDataType.Static_Link && field.Extra.IndexOf("publicView: ") > -1)
                            {
                                linkFieldsFromTemplateFields.Add(field);
                            }
                        }
                    }
                }

                //Get Link Fields Dictionary
                if (linkFieldsFromTemplateFields.Count > 0)
                {
                    // The ContainsKey check keeps only the first value for each FieldID, so
                    // duplicates in FieldsValues do not make Add throw.
                    Dictionary<long, FieldValue> newfieldsDic = new Dictionary<long, FieldValue>();
                    item.FieldsValues.ForEach(i =>
                    {
                        if (!newfieldsDic.ContainsKey(i.FieldID))
                        {
                            newfieldsDic.Add(i.FieldID, i);
                        }
                    });

                    foreach (Field field in linkFieldsFromTemplateFields)
                    {
                        // Here every qualifying field's format must parse as LinkFieldFormatField;
                        // LinkFieldType 1 sends its links to linksFieldLeading, and any other
                        // value sends them to linksFieldLed.
                        int linkFieldType = JSONHelper.ToObject<LinkFieldFormatField>(field.Format).LinkFieldType;
                        string linkFieldValue = newfieldsDic.ContainsKey(field.FieldID) ? newfieldsDic[field.FieldID].Value : null;
                        if (!string.IsNullOrEmpty(linkFieldValue))
                        {
                            Log.GetLog().DebugFormat("GetLinkDictionariesFromItem DocID: {0}, links: {1}", item.DocID, linkFieldValue);

                            // For example, "12 - Budget|12||15 - Plan|15" splits into two links,
                            // and each link splits into a caption at index 0 and a DocID at index
                            // 1, giving 12 mapped to "12 - Budget" and 15 mapped to "15 - Plan".
                            string[] links = linkFieldValue.Split(new string[] { "||" }, StringSplitOptions.None);
                            foreach (string linkStr in links)
                            {
                                var link = linkStr.Split('|');
                                FieldValue fieldValue = newfieldsDic[field.FieldID];
                                if (linkFieldType == 1)
                                {
                                    if (!linksFieldLeading.ContainsKey(fieldValue.FieldID))
                                    {
                                        linksFieldLeading.Add(fieldValue.FieldID, new Dictionary<long, string>());
                                    }

                                    // Every link needs a bar followed by a numeric DocID, or
                                    // Convert.ToInt64 or the index throws into the catch below; a
                                    // DocID repeated within one field keeps its first caption.
                                    if (!linksFieldLeading[fieldValue.FieldID].ContainsKey(Convert.ToInt64(link[1])))
                                    {
                                        linksFieldLeading[fieldValue.FieldID].Add(Convert.ToInt64(link[1]), link[0]);
                                    }
                                }
                                else
                                {
                                    if (!linksFieldLed.ContainsKey(fieldValue.FieldID))
                                    {
                                        linksFieldLed.Add(fieldValue.FieldID, new Dictionary<long, string>());
                                    }

                                    if (!linksFieldLed[fieldValue.FieldID].ContainsKey(Convert.ToInt64(link[1])))
                                    {
                                        linksFieldLed[fieldValue.FieldID].Add(Convert.ToInt64(link[1]), link[0]);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("GetLinkDictionariesFromItem failed! DocID: " + item.DocID, ex);
                // CalculateItems has no handler around this call, so a rethrown exception ends the
                // whole calculation for the item.
                throw ex;
            }

            Log.GetLog().Debug("Exiting GetLinkDictionariesFromItem DocID: " + item.DocID);
        }

        #endregion
    }
}
