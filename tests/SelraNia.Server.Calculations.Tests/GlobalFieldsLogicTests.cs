using SelraNia.Server.Calculations.Logic;
using SelraNia.Server.Calculations.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SelraNia.Server.Calculations.Tests
{
    /// <summary>
    /// Global fields: task 100 (template 20) under project 1 (template 10), with sub items 2 (template 20), 3 (template 40, locked at status 3)
    /// and 4 (template 50, without the global fields).
    /// </summary>
    public class GlobalFieldsLogicTests
    {
        /// <summary>
        /// Up copies to parent items and Down to sub items. "Creation" lets a new item copy up;
        /// Down lists only updates.
        /// </summary>
        private const string Up = "{\"Up\":[\"Update\",\"Creation\"]}", Down = "{\"Down\":[\"Update\"]}";

        private readonly Dictionary<long, Item> itemsDic = new Dictionary<long, Item>();
        private readonly Item project, task, sub, locked;

        public GlobalFieldsLogicTests()
        {
            project = Build.Item(1, 10);
            // The task holds a value for every global field, so each test picks which of them
            // changed.
            task = Build.Item(100, 20, (120, "A", "Alpha"), (121, "B", "Beta"), (122, "P", "P"), (123, "R", "R"), (124, "C", "C"), (125, "6,7", "Omer,Lior"), (126, "6", "Omer"), (127, "V", "V"));
            sub = Build.Item(2, 20, (125, "5", "Dana"), (126, "5", "Dana"));
            // Sub already holds user 5 in TO and CC, so the copy-user test can show 5 kept in one
            // list and removed from the other.
            sub.TO.Add(new IDNameItemWithStatus { ID = 5, Name = "Dana" });
            sub.CC.Add(new IDNameItem(5, "Dana"));
            locked = Build.Item(3, 40);
            // Status 3 is listed in template 40's LockItemAtStatus "3,4", so this item is expected
            // to be skipped.
            locked.Status = 3;
            task.ParentItems.Add(new ParentItem(project));
            // Item 4's template 50 has no field relations, so it has none of the global fields.
            foreach (Item item in new[] { project, task, sub, locked, Build.Item(4, 50) })
            {
                itemsDic[item.DocID] = item;
            }
        }

        private Dictionary<long, CalculationObject> Run(Item item, params long[] fieldIDs)
        {
            var fields = new List<Field>
            {
                new Field { FieldID = 120, GlobalData = "{\"Up\":[\"Update\",\"Creation\"],\"Down\":[\"Update\"]}" },
                new Field { FieldID = 121, GlobalData = Down },
                new Field { FieldID = 122, GlobalData = Up, IsPrivate = true },
                new Field { FieldID = 123, GlobalData = Up, IsReadOnly = true },
                new Field { FieldID = 124, GlobalData = Up },
                new Field { FieldID = 125, DataType = (int)FieldDataTypes.Username, CopyUser = "TO", GlobalData = Down },
                new Field { FieldID = 126, DataType = (int)FieldDataTypes.Username, CopyUser = "{\"Field\":\"CC\",\"When\":[2],\"RemoveUsers\":true}", GlobalData = Down },
                new Field { FieldID = 127, GlobalData = Up }
            };
            var templates = new List<Template> { new Template { TemplateID = 10 }, new Template { TemplateID = 20 }, new Template { TemplateID = 40, LockItemAtStatus = "3,4" } };
            var relations = new[] { 10L, 20L, 40L }.SelectMany(t => fields.Select(f => new FieldsRelation
            {
                TemplateID = t,
                FieldID = f.FieldID,
                Formula = f.FieldID == 124 ? "1" : null,
                Usage = f.FieldID == 127 ? (int)FieldUsages.ForConvert : 0
            })).ToList();
            var logic = new GlobalFieldsLogic(new TemplatesFields(templates, fields, relations, null, null));
            return Build.Calculate(logic, item, itemsDic, fieldIDs);
        }

        [Fact]
        public void ChangedGlobalField_IsCopiedUpToParentsAndDownToSubItemsThatAreNotLocked()
        {
            Build.Child(task, sub);
            Build.Child(task, locked);
            Build.Child(task, itemsDic[4]);

            var changed = Run(task, 120);

            // The locked sub item and item 4 are absent, and only the items that actually received
            // a value are reported.
            Assert.Equal(new[] { 1L, 2L }, changed.Keys);
            Assert.Equal(new List<long> { 120 }, changed[2].FieldIDs);
            Assert.Equal(("A", "Alpha"), (Build.KeyOf(project, 120), Build.ValueOf(project, 120)));
            Assert.Equal("Alpha", Build.ValueOf(sub, 120));
            Assert.Empty(locked.FieldsValues);
            Assert.Empty(itemsDic[4].FieldsValues);
            // A second run with the same values reports nothing, because a copy that changes
            // nothing is not reported.
            Assert.Empty(Run(task, 120));
        }

        [Fact]
        public void OnlyUpdatableFieldsCopy_NewItemsOnlyUpOnCreation_SubItemsNamedByProperty()
        {
            Assert.Empty(Run(task, 122, 123, 127));

            // A negative DocID marks a new item: only Up fields listing "Creation" copy, so only
            // the project changes.
            task.DocID = -100;
            Assert.Empty(Run(task, 121, 124));
            Assert.Equal(new[] { 1L }, Run(task, 120).Keys);

            task.DocID = 100;
            // Entries are split by "||", each led by a sub item DocID; item 3 is locked, so only
            // item 2 is expected.
            task.SetProperty(ItemPropertiesEnum.SubsCreateIDs, "2|5||3|5");
            Assert.Equal(new[] { 2L }, Run(task, 121).Keys);
        }

        [Fact]
        public void UsernameFieldsWithACopyUser_AddTheNewUsersAndRemoveTheOldOnesWhenTheySaySo()
        {
            Build.Child(task, sub);

            Run(task, 125, 126);

            // TO gains 6 and 7 after the existing 5; CC loses 5 because of RemoveUsers and keeps
            // only 6.
            Assert.Equal(new[] { 5L, 6L, 7L }, sub.TO.Select(u => u.ID));
            Assert.Equal(new[] { 6L }, sub.CC.Select(u => u.ID));
            Assert.Equal(("6,7", "6"), (Build.KeyOf(sub, 125), Build.KeyOf(sub, 126)));
        }
    }
}
