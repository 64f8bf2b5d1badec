/*
 * Creates workflow sub items for an item when its workflow field is among the fields being
 * calculated. CalculateItems uses the workflow field's key to pick the current step from the
 * template's workflow and works out the sender for new sub items. For each template ID of that
 * step, it builds a sub item, unless the step is not multi and such a sub item already exists. A
 * sub item is saved through CreateItemAsAdmin when the parent has a positive DocID, then attached
 * to the parent's SubItems and stored in the shared itemsDic. The returned dictionary stays empty,
 * so the effect is only on the item graph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.Logging;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.CustomTypes;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.Calculations.Utilities;

namespace SelraNia.Server.Calculations.Logic
{
    /// <summary>
    /// Holds only constructor-injected collaborators; Principal supplies the ID passed to
    /// GetFullTemplate.
    /// </summary>
    public class WorkFlowLogic : ICalculatorLogic
    {
        #region Properties

        private TemplatesFields TemplatesFields { get; set; }
        private GetFullTemplate GetFullTemplate { get; set; }
        private PrincipalItem Principal { get; set; }
        private CreateItemAsAdmin CreateItemAsAdmin;

        #endregion

        #region Constructors

        public WorkFlowLogic(TemplatesFields templatesFields, GetFullTemplate getFullTemplate, PrincipalItem principal, CreateItemAsAdmin createItemAsAdmin)
        {
            TemplatesFields = templatesFields;
            GetFullTemplate = getFullTemplate;
            Principal = principal;
            CreateItemAsAdmin = createItemAsAdmin;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Does anything only when the item's template is in TemplatesDic and has a workflow with a
        /// non-zero WfField, and that field ID is in fieldIDs.
        /// </summary>
        public Dictionary<long, CalculationObject> CalculateItems(Item item, List<long> fieldIDs,
            ref Dictionary<long, Item> itemsDic, ref HashSet<string> recurssiveSetByDocIDAndFieldID)
        {
            var calculationObjects = new Dictionary<long, CalculationObject>();
            HashSet<long> fieldIDsSet = Helpers.GetLongSetFromList(fieldIDs);

            //Workflow item. Create sub items.
            Template template = TemplatesFields.TemplatesDic.ContainsKey(item.Template.ID)
                ? TemplatesFields.TemplatesDic[item.Template.ID]
                : null;
            if (template != null && template.Workflow != null && template.Workflow.WfField != 0 &&
                fieldIDsSet.Contains(template.Workflow.WfField))
            {
                Log.GetLog().DebugFormat("CreateWorkflowItems called for item {0}", item.DocID);
                FieldValue workflowFieldValue = item.FieldsValues.Find(fv => fv.FieldID == template.Workflow.WfField);

                if (workflowFieldValue != null)
                {
                    //Workflow step
                    WorkFlowStep currentWorflowStep = template.Workflow.Steps.FirstOrDefault(x => x.ValueId.ToString() == workflowFieldValue.Key);

                    // A step matches when its ValueId as text equals the field value's Key; for
                    // example, ValueId 7 matches Key "7". With no match, nothing is created.
                    if (currentWorflowStep != null)
                    {
                        // Sender ID for new sub items: a SubItemsFrom of -1 takes the parent's
                        // sender, and any other value names a field whose Key holds the ID; a
                        // missing field, or a Key that does not parse, leaves it 0.
                        long from = 0;
                        if (template.Workflow.SubItemsFrom == -1)
                        {
                            from = item.From.ID;
                        }
                        else
                        {
                            FieldValue workflowFromFieldValue =
                                item.FieldsValues.Find(fv => fv.FieldID == template.Workflow.SubItemsFrom);
                            if (workflowFromFieldValue != null)
                            {
                                Int64.TryParse(workflowFromFieldValue.Key, out from);
                            }
                        }

                        foreach (long templateId in currentWorflowStep.templateIds)
                        {
                            bool subItemExists = false;
                            // The duplicate check applies only to non-multi steps. It looks first
                            // among the loaded SubItems by template ID, then, if none matched,
                            // among the items listed in the SubItemIDs property, which are fetched
                            // through the shared itemsDic.
                            if (!currentWorflowStep.isMulti && currentWorflowStep.templateIds.Count > 0)
                            {
                                if (item.SubItems != null && item.SubItems.Count > 0)
                                {
                                    subItemExists = item.SubItems.Any(x => x.Template.ID == templateId);
                                }
                                if (!subItemExists)
                                {
                                    var sub = item.GetProperty(ItemPropertiesEnum.SubItemIDs, "");
                                    if (!string.IsNullOrEmpty(sub))
                                    {
                                        // SubItemIDs holds entries joined by "||", each with an ID
                                        // before a "|"; for example, "301|A||302|B" gives 301 and
                                        // 302, and entries without a bar or with a non-numeric ID
                                        // are skipped.
                                        var subItemsStr = sub.Split(new string[] { "||" }, StringSplitOptions.None);
                                        var subItemIds = new List<long>();
                                        foreach (var subItemsStrStr in subItemsStr)
                                        {
                                            var subItemsIDs = subItemsStrStr.Split('|');
                                            if (subItemsIDs.Length > 1)
                                            {
                                                var subItemIdStr = subItemsIDs[0];
                                                long subItemId;
                                                if (long.TryParse(subItemIdStr, out subItemId))
                                                {
                                                    subItemIds.Add(subItemId);
                                                }
                                            }
                                        }
                                        if (subItemIds.Count > 0)
                                        {
                                            var subs = ItemCacheHelper.GetItems(subItemIds, ref itemsDic);
                                            subItemExists = subs.Any(s => s.Template.ID == templateId);
                                        }
                                    }
                                }
                            }

                            // A multi step creates a new sub item for each of its template IDs
                            // every time this runs, whatever sub items already exist.
                            if (!subItemExists || currentWorflowStep.isMulti)
                            {
                                bool isAddedToTemplateCache = false;

                                //Get from full item cache - if not there - get template from constructor
                                FullTemplate fullTemplate = EntityBaseCache<FullTemplate>.GetItem(templateId);
                                // A template not yet in the cache is fetched with the principal's
                                // ID and cached only while the sub item is built; it is removed
                                // again below, so the shared cache keeps only templates it already
                                // held.
                                if (fullTemplate == null)
                                {
                                    fullTemplate = GetFullTemplate(Principal.PrincipalID, templateId);
                                    if (fullTemplate != null)
                                    {
                                        EntityBaseCache<FullTemplate>.SaveItem(templateId, fullTemplate);
                                        isAddedToTemplateCache = true;
                                    }
                                }
                                // When the template cannot be found at all, no sub item is made
                                // for that template ID.
                                if (fullTemplate != null)
                                {
                                    //Create the sub item
                                    Item newItem = new Item(templateId, item);
                                    newItem.From.ID = from;
                                    // The new item's DocID comes from Helpers.GetNewNegativeDocID,
                                    // which is given itemsDic as well as the parent.
                                    newItem.DocID = Helpers.GetNewNegativeDocID(item, itemsDic);
                                    newItem.ParentItems.Add(new ParentItem(item));
                                    if (string.IsNullOrEmpty(newItem.Subject))
                                    {
                                        newItem.Subject = item.Subject;
                                    }

                                    // Only a parent with a positive DocID has its sub item saved,
                                    // with the parent's sender as the user; the returned item
                                    // replaces the local one, so itemsDic is keyed by the DocID
                                    // the saved item comes back with.
                                    if (item.DocID > 0)
                                    {
                                        //Save the item by admin
                                        newItem = CreateItemAsAdmin(item.From.ID, newItem);
                                    }
                                    if (item.SubItems != null)
                                    {
                                        item.SubItems.Add(newItem);
                                    }
                                    else
                                    {
                                        item.SubItems = new List<Item> { newItem };
                                    }
                                    // Storing the sub item here makes it visible to later code
                                    // that shares the same itemsDic.
                                    itemsDic[newItem.DocID] = newItem;
                                    if (isAddedToTemplateCache)
                                        EntityBaseCache<FullTemplate>.RemoveItem(templateId);
                                }
                            }
                        }
                    }
                }
            }
            return calculationObjects;
        }

        #endregion
    }
}
