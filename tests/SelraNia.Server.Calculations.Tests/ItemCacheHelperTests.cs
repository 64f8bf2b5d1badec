/*
 * Runs ItemCacheHelper and the database side of CalculatedFieldsLogic against the SQL server that
 * SqlServerStandIn starts, whose rows come from Data/items.json. The expected subjects, values,
 * users and links below are the contents of that data. Items already in the dictionary passed by
 * ref come back as they are, and items loaded from the database are added to it.
 */
using SelraNia.Server.Calculations.Logic;
using SelraNia.Server.Calculations.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SelraNia.Server.Calculations.Tests
{
    /// <summary>
    /// Loading items and finding linked items, and the recalculation relations that read the database, against the SQL Server stand-in.
    /// </summary>
    public class ItemCacheHelperTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test calls this, and the Lazy inside
        /// starts the server only once.
        /// </summary>
        public ItemCacheHelperTests()
        {
            SqlServerStandIn.EnsureStarted();
        }

        [Fact]
        public void GetItems_KeepsItemsInHandAndLoadsTheRestWithAllTheirData()
        {
            Item held = Build.Item(1100, 20);
            var itemsDic = new Dictionary<long, Item> { { 1100, held } };

            // 1100 is in hand and 1000 is not. The results follow the requested order: the held
            // instance comes back as is, and the loaded one is also stored in the dictionary.
            List<Item> items = ItemCacheHelper.GetItems(new List<long> { 1100, 1000 }, ref itemsDic);

            Assert.Same(held, items[0]);
            Item bridge = items[1];
            Assert.Same(bridge, itemsDic[1000]);
            Assert.Equal(("Bridge", "<p>Bridge</p>", 1), (bridge.Subject, bridge.Description, bridge.Status));
            Assert.Equal(new System.DateTime(2026, 12, 31, 17, 0, 0), bridge.DueDate);
            Assert.Equal(("1250.50", "Open", "7"), (Build.ValueOf(bridge, 101), Build.ValueOf(bridge, 102), Build.KeyOf(bridge, 102)));
            Assert.Equal(("2026-11-20T10:30:00", "Omer,Lior", "6,7"), (Build.ValueOf(bridge, 104), Build.ValueOf(bridge, 105), Build.KeyOf(bridge, 105)));
            Assert.Equal("<b>Rich</b>", Build.KeyOf(bridge, 106));

            // Loading also fills sub and parent items, the sub item IDs property as "ID|subject",
            // rights, recipients, delegates, creator, sender, template and the split setting.
            Item sub = Assert.Single(bridge.SubItems);
            Assert.Equal(("Foundations", "300.00"), (sub.Subject, Build.ValueOf(sub, 101)));
            Assert.Equal("1001|Foundations", bridge.GetProperty(ItemPropertiesEnum.SubItemIDs, ""));
            ParentItem parent = Assert.Single(bridge.ParentItems);
            Assert.Equal((900L, 3), (parent.DocID, parent.Status));

            Assert.Equal(new[] { 5L, 6L, 7L }, bridge.Rights.Select(r => r.ID));
            Assert.Equal((6L, "Omer", 8), (bridge.TO.Single().ID, bridge.TO.Single().Name, bridge.TO.Single().Status));
            Assert.Equal("Lior", bridge.CC.Single().Name);
            Assert.Equal((6L, "Lior"), (bridge.PerformingDelegate.Single().ID, bridge.PerformingDelegate.Single().Inner.Name));
            Assert.Equal(("Dana", "Omer", "Dana", "Project"), (bridge.CreatedBy.Name, bridge.CreatedByDelegate.Name, bridge.From.Name, bridge.Template.Name));
            Assert.Equal("Split", bridge.GetProperty(ItemPropertiesEnum.SplitToRecipients, ""));
        }

        [Fact]
        public void GetItem_OfAnUnknownDoc_IsNullAndLeavesTheDictionaryAlone()
        {
            var itemsDic = new Dictionary<long, Item>();

            // A doc the database lacks gives null and adds no dictionary entry.
            Assert.Null(ItemCacheHelper.GetItem(4242, ref itemsDic));
            Assert.Empty(itemsDic);
        }

        [Fact]
        public void GetLinkedDocIDsByItem_FindsTheDocsWhoseLinkFieldPointsAtTheDoc()
        {
            // With template 20, link field 103 and doc 1000, doc 1002 is found. Changing the
            // template to 10 or null, or the doc to 100, finds none.
            Assert.Equal(new List<long> { 1002 }, ItemCacheHelper.GetLinkedDocIDsByItem(20, 103, 1000));
            Assert.Empty(ItemCacheHelper.GetLinkedDocIDsByItem(10, 103, 1000));
            Assert.Empty(ItemCacheHelper.GetLinkedDocIDsByItem(20, 103, 100));
            Assert.Empty(ItemCacheHelper.GetLinkedDocIDsByItem(null, 103, 1000));
        }

        [Fact]
        public void GetDocAndFieldsToReCalc_FindsLinkingItemsAndMissingParentTemplatesInTheDatabase()
        {
            // Field 201 of template 20 depends on 101 and 104 through relation "ABR_103"; field
            // 202 of template 10 depends on 101 under "ABC".
            var relations = new List<ABCalculatedFieldsRelation>
            {
                new ABCalculatedFieldsRelation { TemplateID = 20, AffectedField = 201, AffectingField = 101, Relation = "ABR_103" },
                new ABCalculatedFieldsRelation { TemplateID = 20, AffectedField = 201, AffectingField = 104, Relation = "ABR_103" },
                new ABCalculatedFieldsRelation { TemplateID = 10, AffectedField = 202, AffectingField = 101, Relation = "ABC" }
            };
            // Only the calculated relations are needed here, and the HTML helper returns its
            // input.
            var logic = new CalculatedFieldsLogic(new TemplatesFields(null, null, null, relations, null), null, null, false, html => html);

            // Changing 101 and 104 on doc 1000 finds doc 1002 in the database, with 201 as its
            // field to recalculate.
            var linking = logic.GetDocAndFieldsToReCalc(Build.Item(1000, 10), new HashSet<long> { 101, 104 });
            Assert.Equal(new[] { 1002L }, linking.Keys);
            Assert.Equal(new[] { 201L }, linking[1002].Keys);

            Item sub = Build.Item(1001, 20);
            sub.ParentItems.Add(new ParentItem { DocID = 1000 });
            // For a sub item whose parent 1000 has no template set, the call reports 1000 and
            // fills in the parent's template ID, 10, from the database.
            var parents = logic.GetDocAndFieldsToReCalc(sub, new HashSet<long> { 101 });
            Assert.Equal(new[] { 1000L }, parents.Keys);
            Assert.Equal(10, sub.ParentItems[0].Template.ID);
        }
    }
}
