/*
 * Checks that WorkFlowLogic creates sub items when an item's workflow field moves to a step. The
 * step value is the key of field 150, and each step lists the templates to create. Run builds the
 * logic with a template loader that counts its calls and a save callback that records the user and
 * hands out doc IDs 5001, 5002 and on. It returns the item's sub items, both those already there
 * and the new ones.
 */
using SelraNia.Server.Calculations.Logic;
using SelraNia.Shared.Web.Common.CustomTypes;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SelraNia.Server.Calculations.Tests
{
    /// <summary>
    /// Workflow sub items: template 10's workflow field 150; step 1 creates templates 20 and 21 once, step 2 creates 20 each time.
    /// </summary>
    public class WorkFlowLogicTests
    {
        /// <summary>
        /// Template 20 gives a subject and field 101; template 21 has no subject.
        /// </summary>
        private readonly Dictionary<long, FullTemplate> fullTemplates = new Dictionary<long, FullTemplate>
        {
            { 20, new FullTemplate { TemplateID = 20, Name = "Review", Subject = "Review the design", FieldsValues = new List<FieldValue> { new FieldValue { FieldID = 101, Key = "5", Value = "5" } } } },
            { 21, new FullTemplate { TemplateID = 21, Name = "Approve" } }
        };
        /// <summary>
        /// With SubItemsFrom at -1, the sub items take the parent's sender.
        /// </summary>
        private readonly Template workflowTemplate = new Template
        {
            TemplateID = 10,
            Workflow = new TemplateWorkflow
            {
                WfField = 150,
                SubItemsFrom = -1,
                Steps = new List<WorkFlowStep>
                {
                    new WorkFlowStep { ValueId = 1, templateIds = new List<long> { 20, 21 } },
                    new WorkFlowStep { ValueId = 2, templateIds = new List<long> { 20 }, isMulti = true }
                }
            }
        };
        /// <summary>
        /// User IDs passed to each save, in order; the count also forms the new doc IDs.
        /// </summary>
        private readonly List<long> savedBy = new List<long>();
        private int fullTemplateCalls;
        private readonly Dictionary<long, Item> itemsDic = new Dictionary<long, Item>();

        private List<Item> Run(Item item, params long[] fieldIDs)
        {
            var logic = new WorkFlowLogic(new TemplatesFields(new List<Template> { workflowTemplate }, null, null, null, null),
                (delegateID, templateID) => { fullTemplateCalls++; return fullTemplates.GetValueOrDefault(templateID); },
                new PrincipalItem { PrincipalID = 5 },
                (userID, newItem) => { savedBy.Add(userID); newItem.DocID = 5000 + savedBy.Count; return newItem; });
            // Workflow changes no fields, so Calculate is expected to return nothing.
            Assert.Empty(Build.Calculate(logic, item, itemsDic, fieldIDs));
            return item.SubItems ?? new List<Item>();
        }

        /// <summary>
        /// A parent of template 10 at the given step, with user 7 in field 151 and user 6 as
        /// sender.
        /// </summary>
        private static Item Parent(long docID, string step)
        {
            Item parent = Build.Item(docID, 10, (150, step, "Step " + step), (151, "7", "Lior"));
            parent.From = new IDNameItem(6, "Omer");
            return parent;
        }

        [Fact]
        public void StepOfASavedItem_CreatesItsSubItemsFromTheFullTemplates_SavedAsAdmin()
        {
            Item parent = Parent(100, "1");

            // Step 1 creates 20 and 21, saved under sender 6 as 5001 and 5002, though the
            // principal is 5. The first takes template 20's subject and field, and the second,
            // lacking a template subject, takes the parent's. Both point back to doc 100 and are
            // added to itemsDic.
            List<Item> subs = Run(parent, 150);

            Assert.Equal(new[] { 20L, 21L }, subs.Select(s => s.Template.ID));
            Assert.Equal(new[] { 5001L, 5002L }, subs.Select(s => s.DocID));
            Assert.Equal(new[] { 6L, 6L }, savedBy);
            Assert.Equal(new[] { "Review the design", "Item 100" }, subs.Select(s => s.Subject));
            Assert.Equal("5", Build.ValueOf(subs[0], 101));
            Assert.All(subs, s => Assert.Equal((100L, 6L), (s.ParentItems.Single().DocID, s.From.ID)));
            Assert.Same(subs[1], itemsDic[5002]);
        }

        [Fact]
        public void NewItem_GetsUnsavedSubItemsWithNewNegativeDocIDs()
        {
            itemsDic[-1] = Build.Item(-1, 20);

            // With -1 in itemsDic and the parent at -2, the new items get -3 and -4, and none is
            // saved.
            List<Item> subs = Run(Parent(-2, "1"), 150);

            Assert.Equal(new[] { -3L, -4L }, subs.Select(s => s.DocID));
            Assert.Empty(savedBy);
        }

        [Fact]
        public void NonMultiStep_SkipsTemplatesTheItemHas_InHandOrNamedByItsProperty_MultiStepDoesNot()
        {
            Item inHand = Parent(100, "1");
            Build.Child(inHand, Build.Item(90, 20));
            // The first 20 is the child already in hand, so only 21 is new.
            Assert.Equal(new[] { 20L, 21L }, Run(inHand, 150).Select(s => s.Template.ID));

            Item named = Parent(101, "1");
            itemsDic[91] = Build.Item(91, 21);
            named.SetProperty(ItemPropertiesEnum.SubItemIDs, "91|Approve");
            // 91 in the SubItemIDs property has template 21 in itemsDic, so only 20 is created,
            // and 91 is not added to the sub items.
            Assert.Equal(new[] { 20L }, Run(named, 150).Select(s => s.Template.ID));

            Item multi = Parent(102, "2");
            Build.Child(multi, Build.Item(92, 20));
            // Multi step 2 creates another 20 beside the one in hand.
            Assert.Equal(new[] { 20L, 20L }, Run(multi, 150).Select(s => s.Template.ID));
        }

        [Fact]
        public void FromFieldStepsAndTemplateCache()
        {
            workflowTemplate.Workflow.SubItemsFrom = 151;
            // With SubItemsFrom at 151, the sender is user 7 from that field.
            Assert.Equal(7, Run(Parent(100, "2"), 150).Single().From.ID);
            Assert.Equal(1, fullTemplateCalls);
            // The loader's result is not put into EntityBaseCache.
            Assert.Null(EntityBaseCache<FullTemplate>.GetItem(20));

            // A cached template is used instead of the loader, which is not called again. The
            // static cache entry is removed afterwards so other tests don't see it.
            EntityBaseCache<FullTemplate>.SaveItem(20, new FullTemplate { Name = "Cached", Subject = "From the cache" });
            try
            {
                Assert.Equal("From the cache", Run(Parent(101, "2"), 150).Single().Subject);
                Assert.Equal(1, fullTemplateCalls);
            }
            finally
            {
                EntityBaseCache<FullTemplate>.RemoveItem(20);
            }

            // Changing 151, or moving to step 9, which no step has, creates nothing.
            Assert.Empty(Run(Parent(102, "2"), 151));
            Assert.Empty(Run(Parent(103, "9"), 150));

            workflowTemplate.Workflow.Steps.Add(new WorkFlowStep { ValueId = 3, templateIds = new List<long> { 22, 21 } });
            // The loader does not know template 22, so step 3 creates only 21.
            Assert.Equal(new[] { 21L }, Run(Parent(104, "3"), 150).Select(s => s.Template.ID));
        }
    }
}
