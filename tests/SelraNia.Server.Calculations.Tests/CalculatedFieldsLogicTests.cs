/*
 * Tests the calculated-field engine on fixed items: project 1 (template 10) with child tasks 2 and
 * 4 (template 20), and item 3, which is only in the dictionary and is reached through the
 * project's field 105. Each test builds a CalculatedFieldsLogic through Logic, runs it through
 * Build.Calculate and checks the values written back, mostly on field 900, or the items and fields
 * returned for recalculation.
 */
using SelraNia.Server.Calculations.Logic;
using SelraNia.Server.Calculations.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SelraNia.Server.Calculations.Tests
{
    /// <summary>
    /// Calculated fields and what to recalculate: a project (template 10) with two tasks (template 20) and a linked task; field 900 is calculated.
    /// </summary>
    public class CalculatedFieldsLogicTests
    {
        private const int Numeric = (int)CustomFieldDataType.Numeric, Date = (int)CustomFieldDataType.Date, Lookup = (int)CustomFieldDataType.Lookup, Text = (int)CustomFieldDataType.Memo;

        private readonly Dictionary<long, Item> itemsDic = new Dictionary<long, Item>();
        private readonly Item project, task1, task2;
        /// <summary>
        /// Counts calls of the exit point built in Logic; xUnit makes a new instance for each test,
        /// so it starts at 0 each time.
        /// </summary>
        private int exitPointCalls;

        public CalculatedFieldsLogicTests()
        {
            // The project's 101 is 1250.50, its dates 102 and 107 lie one year apart, 103 holds
            // key 8 shown as High and 104 holds HTML.
            project = Build.Item(1, 10, (101, "1250.50", "1250.50"), (102, "2026-01-10T00:00:00", "2026-01-10T00:00:00"), (107, "2025-01-10T00:00:00", "2025-01-10T00:00:00"),
                (103, "8", "High"), (104, "<b>Bridge</b>", "<b>Bridge</b>"), (105, "3 - Linked|3", "3 - Linked|3"));
            task1 = Build.Item(2, 20, (101, "300.00", "300.00"), (103, "7", "Low"));
            // The creation dates split the tasks for the time filters: only task1 is within the
            // last 30 days, only task2 within 2019 to 2021.
            task1.CreatedOn = DateTime.Now.AddDays(-1);
            task2 = Build.Item(4, 20, (101, "200.00", "200.00"));
            task2.CreatedOn = new DateTime(2020, 1, 1);
            Build.Child(project, task1);
            Build.Child(project, task2);
            foreach (Item item in new[] { project, task1, task2, Build.Item(3, 20, (101, "50.00", "50.00")) })
            {
                itemsDic[item.DocID] = item;
            }
        }

        /// <summary>
        /// Every field is put on each of templates 10, 20 and 30; the pairs a formula defines are
        /// then swapped for the formula relations, so each pair appears once. The exit point always
        /// answers 5, and the HTML delegate removes every tag.
        /// </summary>
        private CalculatedFieldsLogic Logic(int dataType, List<FieldsRelation> formulas, List<ABCalculatedFieldsRelation> relations = null)
        {
            var lookupValues = new List<LookupValue>
            {
                new LookupValue { ID = 7, Key = "1", Value = "Low", Enabled = true }, new LookupValue { ID = 8, Key = "2", Value = "High", Enabled = true },
                new LookupValue { ID = 9, Key = "3", Value = "Off", Enabled = false }
            };
            var fields = new List<Field>
            {
                new Field { FieldID = 101, DataType = Numeric }, new Field { FieldID = 102, DataType = Date }, new Field { FieldID = 107, DataType = Date },
                new Field { FieldID = 104, DataType = Text }, new Field { FieldID = 105, DataType = Text, Extra = "publicView: 1" },
                new Field { FieldID = 103, DataType = Lookup, LookupValues = lookupValues }
            };
            // Formula fields take the data type under test and the same lookup values, so a lookup
            // result can map onto them.
            fields.AddRange(formulas.Select(f => f.FieldID).Distinct().Select(id => new Field { FieldID = id, DataType = dataType, LookupValues = lookupValues }));
            var templates = new List<Template> { new Template { TemplateID = 10 }, new Template { TemplateID = 20 }, new Template { TemplateID = 30, Duration = 1 } };
            var fieldRelations = templates.SelectMany(t => fields.Select(f => new FieldsRelation { TemplateID = t.TemplateID, FieldID = f.FieldID })).ToList();
            fieldRelations.RemoveAll(fr => formulas.Any(f => f.TemplateID == fr.TemplateID && f.FieldID == fr.FieldID));
            fieldRelations.AddRange(formulas);

            return new CalculatedFieldsLogic(new TemplatesFields(templates, fields, fieldRelations, relations, null),
                (delegateID, fieldID, item, formula) => { exitPointCalls++; return "5"; },
                new PrincipalItem { PrincipalID = 5, DateFormat = "dd/MM/yyyy HH:mm" }, false, html => Regex.Replace(html, "<[^>]+>", ""));
        }

        private Dictionary<long, CalculationObject> Run(CalculatedFieldsLogic logic, Item item, params long[] fieldIDs)
        {
            return Build.Calculate(logic, item, itemsDic, fieldIDs);
        }

        /// <summary>
        /// Puts the formula on field 900 of the item's own template (the project by default),
        /// calculates that field and returns the value left on the item.
        /// </summary>
        private string Calc(string formula, int dataType = Numeric, Item item = null)
        {
            item = item ?? project;
            Run(Logic(dataType, new List<FieldsRelation> { new FieldsRelation { TemplateID = item.Template.ID, FieldID = 900, Formula = formula } }), item, 900);
            return Build.ValueOf(item, 900);
        }

        /// <summary>
        /// The new task (DocID -5) reaches the project only through ParentItems, not SubItems;
        /// changing its 101 asks for 900 on project 1, and the sum then gives 300 + 200 + 100 =
        /// 600.00.
        /// </summary>
        [Fact]
        public void CalculateItems_NewSubItemIsSummedIntoItsParent()
        {
            var logic = Logic(Numeric, new List<FieldsRelation> { new FieldsRelation { TemplateID = 10, FieldID = 900, Formula = "sum([abc_101])" } },
                new List<ABCalculatedFieldsRelation> { new ABCalculatedFieldsRelation { TemplateID = 10, AffectedField = 900, AffectingField = 101, Relation = "ABC" } });
            Item newTask = Build.Item(-5, 20, (101, "100.00", "100.00"));
            newTask.ParentItems.Add(new ParentItem(project));
            itemsDic[-5] = newTask;

            var toRecalc = Run(logic, newTask, 101);
            Assert.Equal(new[] { 1L }, toRecalc.Keys);
            Assert.Equal(new List<long> { 900 }, toRecalc[1].FieldIDs);

            Run(logic, toRecalc[1].Item, 900);
            Assert.Equal("600.00", Build.ValueOf(project, 900));
        }

        /// <summary>
        /// Results have two decimals: 1250.50 * 2 = 2501.00; the children give 300 + 200 = 500,
        /// average 250; with the project's own 1250.50, 1750.50; abr_105 reaches item 3's 50; a
        /// value in braces is left out, so {300} leaves 200 and {5, 1250.50}+1 gives 0 + 1; 12.505
        /// rounds up to 13, down to 12.
        /// </summary>
        [Theory]
        [InlineData("[ab_101]*2", "2501.00")]
        [InlineData("sum([abc_101])", "500.00")]
        [InlineData("sum([ab_101],[abc_101])", "1750.50")]
        [InlineData("avg([abc_101])", "250.00")]
        [InlineData("max([abc_101])", "300.00")]
        [InlineData("min([abc_101])", "200.00")]
        [InlineData("sum([abr_105_101])", "50.00")]
        [InlineData("sum([abc_101]{300})", "200.00")]
        [InlineData("sum(last_1([abc_101]))", "200.00")]
        [InlineData("sum(last_days_30([abc_101]))", "300.00")]
        [InlineData("sum(last_between_2019\\01\\01_2021\\01\\01_5([abc_101]))", "200.00")]
        [InlineData("round_up([ab_101]/100)", "13.00")]
        [InlineData("round_down([ab_101]/100)", "12.00")]
        [InlineData("if([ab_101]>1000,1,2)", "1.00")]
        [InlineData("[ab_101]+", "0")]
        [InlineData("[ab_101]{5, 1250.50}+1", "1.00")]
        public void Formulas_OnTheItemSubItemsAndLinkedItems(string formula, string expected)
        {
            // The dangling operator in [ab_101]+ gives 0, without decimals.
            Assert.Equal(expected, Calc(formula));
        }

        /// <summary>
        /// On the project, both children have 101, only task1 has 103, the project itself has 104
        /// and item 3 via 105 has 101; on task1, abp reaches its one parent; count(101) without a
        /// relation gives 0.
        /// </summary>
        [Theory]
        [InlineData("count(101,abc)", 1, "2.00")]
        [InlineData("countvalue(103,1,abc)", 1, "1.00")]
        [InlineData("count(104,ab)", 1, "1.00")]
        [InlineData("count(101,abr_105)", 1, "1.00")]
        [InlineData("count(101,abp)", 2, "1.00")]
        [InlineData("1+count(101)", 1, "0")]
        public void Counts(string formula, long docID, string expected)
        {
            Assert.Equal(expected, Calc(formula, Numeric, itemsDic[docID]));
        }

        /// <summary>
        /// 2026-01-10 and 2025-01-10 differ by 1 year, 12 months or 365 days. Dates are written in
        /// ISO form, text in the principal's format, with the time only once the template is 30.
        /// </summary>
        [Fact]
        public void Dates_AreComputedAndWrittenByFieldTypeTemplateAndPrincipal()
        {
            Assert.Equal("1.00", Calc("datediff([ab_102],[ab_107],y)"));
            Assert.Equal("12.00", Calc("datediff([ab_102],[ab_107],m)"));
            Assert.Equal("365.00", Calc("datediff([ab_102],[ab_107],d)"));
            Assert.Equal("2026-01-15T00:00:00", Calc("dateadd([ab_102],5,d)", Date));
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-ddTHH:mm:ss"), Calc("today()", Date));
            Assert.Equal("15/01/2026", Calc("dateadd([ab_102],5,d)", Text));

            project.Template.ID = 30;
            Assert.Equal("10/01/2027 00:00", Calc("dateadd([ab_102],1,y)", Text));
        }

        /// <summary>
        /// Result 2 matches lookup key 2, storing High with its ID 8 as key; 3 matches a disabled
        /// value, giving an empty value and key 0. A value marked manual stays as it was.
        /// </summary>
        [Fact]
        public void Results_MapToLookupValues_ConcatStripsHtml_ManualValuesStay()
        {
            Assert.Equal("High", Calc("1+1", Lookup));
            Assert.Equal("8", Build.KeyOf(project, 900));
            Assert.Equal("", Calc("3", Lookup));
            Assert.Equal("0", Build.KeyOf(project, 900));

            Assert.Equal(" Bridge 1250.50 ", Calc("concat([ab_104] [ab_101])", Text));

            project.FieldsValues.Find(fv => fv.FieldID == 900).IsManualCalc = true;
            Assert.Equal(" Bridge 1250.50 ", Calc("1+1", Lookup));
        }

        /// <summary>
        /// The exit point answers 902 with 5, kept without decimals, so 901 gets 10.00; one call
        /// shows 902 was calculated once, before 901.
        /// </summary>
        [Fact]
        public void ExitPoint_AnswersFuncFormulas_AndAFieldReadByAnotherIsCalculatedFirstOnce()
        {
            var logic = Logic(Numeric, new List<FieldsRelation>
            {
                new FieldsRelation { TemplateID = 10, FieldID = 901, Formula = "[ab_902]*2" },
                new FieldsRelation { TemplateID = 10, FieldID = 902, Formula = "[AB_Func_Rate]" }
            });

            Run(logic, project, 901, 902);

            Assert.Equal(("10.00", "5"), (Build.ValueOf(project, 901), Build.ValueOf(project, 902)));
            Assert.Equal(1, exitPointCalls);
        }

        /// <summary>
        /// On template 20, 211 follows 101 and 212 follows 211; the project's 900 sums its
        /// children's 101; the template 30 relation matches no item. Function field 213 comes
        /// first, then 211 and 212 in dependency order; with 104 changed only 213 remains, and
        /// without parents the project drops out.
        /// </summary>
        [Fact]
        public void RecalculationTargets_ItemInDependencyOrderWithFuncFields_AndParents()
        {
            var logic = Logic(Numeric, new List<FieldsRelation> { new FieldsRelation { TemplateID = 20, FieldID = 213, Formula = "[AB_Func_X]" } },
                new List<ABCalculatedFieldsRelation>
                {
                    new ABCalculatedFieldsRelation { TemplateID = 20, AffectedField = 212, AffectingField = 211, Relation = "AB" },
                    new ABCalculatedFieldsRelation { TemplateID = 20, AffectedField = 211, AffectingField = 101, Relation = "AB" },
                    new ABCalculatedFieldsRelation { TemplateID = 10, AffectedField = 900, AffectingField = 101, Relation = "ABC" },
                    new ABCalculatedFieldsRelation { TemplateID = 30, AffectedField = 901, AffectingField = 101, Relation = "AB" }
                });

            var toRecalc = Run(logic, task1, 101, 211);

            Assert.Equal(new[] { 2L, 1L }, toRecalc.Keys);
            Assert.Equal(new List<long> { 213, 211, 212 }, toRecalc[2].FieldIDs);
            Assert.Equal(new List<long> { 900 }, toRecalc[1].FieldIDs);
            Assert.Equal(new List<long> { 213 }, Run(logic, task1, 104)[2].FieldIDs);

            task1.ParentItems = null;
            Assert.Equal(new[] { 2L }, Run(logic, task1, 101).Keys);
        }
    }
}
