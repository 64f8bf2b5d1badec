/*
 * Checks that InfluencingFieldsLogic copies the defaults of an influencing field's value into
 * other custom fields and into the item's system fields. Each test builds an item and runs the
 * logic through Run, with the given field IDs treated as changed, then reads the item back. Run
 * wires the logic to one fixed table of field types, template relations and defaults. The
 * bookmark, user and HTML helpers it passes in are in-memory lambdas.
 */
using SelraNia.Server.Calculations.Logic;
using SelraNia.Server.Calculations.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SelraNia.Server.Calculations.Tests
{
    /// <summary>
    /// Influencing fields 170 (lookup), 171 (number) and 172 (date) set fields 180-186 and the system fields.
    /// </summary>
    public class InfluencingFieldsLogicTests
    {
        /// <summary>
        /// User IDs the lookups below can resolve; any other ID makes the dictionary indexer throw
        /// KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<long, string> users = new Dictionary<long, string> { { 5, "Dana" }, { 6, "Omer" }, { 7, "Lior" } };

        private static Dictionary<long, CalculationObject> Run(Item item, params long[] fieldIDs)
        {
            // Fields 170-172 are the influencing lookup, number and date fields, and 180-186 give
            // one target of each data type that the defaults write to.
            var types = new Dictionary<long, CustomFieldDataType>
            {
                { 170, CustomFieldDataType.Lookup }, { 171, CustomFieldDataType.Numeric }, { 172, CustomFieldDataType.Date },
                { 180, CustomFieldDataType.String }, { 181, CustomFieldDataType.Memo }, { 182, CustomFieldDataType.Lookup }, { 183, CustomFieldDataType.User },
                { 184, CustomFieldDataType.Multi }, { 185, CustomFieldDataType.Date }, { 186, CustomFieldDataType.Numeric }
            };
            var fields = types.Select(t => new Field { FieldID = t.Key, DataType = (int)t.Value }).ToList();
            var templates = new List<Template> { new Template { TemplateID = 10 }, new Template { TemplateID = 30, Duration = (int)TemplateDuration.DateTime } };
            // Every field is related to both templates, and only IDs below 180 are marked
            // influencing, so only 170-172 can trigger defaults.
            var relations = templates.SelectMany(t => fields.Select(f => new FieldsRelation { TemplateID = t.TemplateID, FieldID = f.FieldID, IsInfluencing = f.FieldID < 180 })).ToList();
            // Rows with a CustomFieldID target a custom field, and rows with a Name target a
            // system field. Lookup 7 fills every target and lookup 8 only 180, while rows for 171
            // and 172 are picked by the JSON range that holds the value. For the multi value, the
            // test expects the key list to come out as "3,4", without the "x".
            var defaults = new List<FieldDefaults>
            {
                new FieldDefaults { FieldID = 170, LookupID = 7, CustomFieldID = 180, Value = "Urgent" },
                new FieldDefaults { FieldID = 170, LookupID = 7, CustomFieldID = 181, Value = "Review [AB_Subject]" },
                new FieldDefaults { FieldID = 170, LookupID = 7, CustomFieldID = 182, Value = "9" },
                new FieldDefaults { FieldID = 170, LookupID = 7, CustomFieldID = 183, Value = "6" },
                new FieldDefaults { FieldID = 170, LookupID = 7, CustomFieldID = 184, Value = "High|3,4,x" },
                new FieldDefaults { FieldID = 170, LookupID = 7, CustomFieldID = 185, Value = "2026-02-01T00:00:00" },
                new FieldDefaults { FieldID = 170, LookupID = 7, CustomFieldID = 186, Value = "12.5" },
                new FieldDefaults { FieldID = 170, LookupID = 7, Name = "Subject", Value = "Escalated" },
                new FieldDefaults { FieldID = 170, LookupID = 7, Name = "TO", Value = "Omer|6,7" },
                new FieldDefaults { FieldID = 170, LookupID = 7, Name = "CC", Value = "5" },
                new FieldDefaults { FieldID = 170, LookupID = 7, Name = "StartDate", Value = "2026-03-01T08:00:00" },
                new FieldDefaults { FieldID = 170, LookupID = 7, Name = "Duration", Value = "36" },
                new FieldDefaults { FieldID = 170, LookupID = 7, Name = "Description", Value = "<p>Call the client</p>" },
                new FieldDefaults { FieldID = 170, LookupID = 8, CustomFieldID = 180, Value = "Calm" },
                new FieldDefaults { FieldID = 171, Range = "{\"Lower\":0,\"Upper\":100}", CustomFieldID = 180, Value = "Small" },
                new FieldDefaults { FieldID = 171, Range = "{\"Lower\":100.01,\"Upper\":1000}", CustomFieldID = 180, Value = "Big" },
                new FieldDefaults { FieldID = 172, Range = "{\"Lower\":\"2026-01-01T00:00:00\",\"Upper\":\"2026-06-30T00:00:00\"}", CustomFieldID = 180, Value = "First half" }
            };
            // The lambdas resolve the two bookmarks from the bookmark item and turn user IDs into
            // named items from users. The HTML lambda strips tags with a regex, which gives the
            // plain description text.
            var logic = new InfluencingFieldsLogic(new TemplatesFields(templates, fields, relations, null, defaults), false,
                (expression, bookmarkItem, parentItem, replaceDocID) => expression.Replace("[AB_Subject]", bookmarkItem.Subject).Replace("[AB_DocID]", bookmarkItem.DocID.ToString()),
                ids => ids.Select(id => new IDNameItemWithStatus { ID = id, Name = users[id] }).ToList(),
                ids => ids.Select(id => new IDNameItem(id, users[id])).ToList(),
                html => Regex.Replace(html, "<[^>]+>", ""));
            // An empty items dictionary is passed, so only the given item can change; the result
            // maps doc IDs to what changed.
            return Build.Calculate(logic, item, new Dictionary<long, Item>(), fieldIDs);
        }

        /// <summary>
        /// Builds doc 100 with one field value and a fixed 08:00 start; due equals start, so any
        /// later due date shows the duration that was applied.
        /// </summary>
        private static Item Item(long templateID, long fieldID, string key, string value)
        {
            Item item = Build.Item(100, templateID, (fieldID, key, value));
            item.StartDate = new DateTime(2026, 1, 5, 8, 0, 0);
            item.DueDate = item.StartDate;
            return item;
        }

        /// <summary>
        /// Lookup 7 writes every target. The memo bookmark becomes the item's subject, and the
        /// user, lookup and multi keys come from the defaults. The TO value's IDs 6 and 7 resolve
        /// to two named users, and the plain description is the HTML with its tags removed. On
        /// template 10 the duration of 36 moves the due date to one day after the new start.
        /// </summary>
        [Fact]
        public void LookupValue_AppliesItsDefaultsToCustomAndSystemFields()
        {
            Item item = Item(10, 170, "7", "Hot");

            var changed = Run(item, 170);

            Assert.Equal(new List<long> { 180, 181, 182, 183, 184, 185, 186 }, changed[100].FieldIDs);
            Assert.Equal(("Urgent", "Review Item 100"), (Build.ValueOf(item, 180), Build.ValueOf(item, 181)));
            Assert.Equal(("9", "6", "3,4"), (Build.KeyOf(item, 182), Build.KeyOf(item, 183), Build.KeyOf(item, 184)));
            Assert.Equal(("2026-02-01T00:00:00", "12.5"), (Build.ValueOf(item, 185), Build.ValueOf(item, 186)));
            Assert.Equal("Escalated", item.Subject);
            Assert.Equal(new[] { "Omer", "Lior" }, item.TO.Select(u => u.Name));
            Assert.Equal("Dana", item.CC.Single().Name);
            Assert.Equal(("<p>Call the client</p>", "Call the client"), (item.Description, item.DescriptionText));
            Assert.Equal((new DateTime(2026, 3, 1, 8, 0, 0), new DateTime(2026, 3, 2, 8, 0, 0)), (item.StartDate.Value, item.DueDate.Value));
        }

        /// <summary>
        /// 50 falls in the 0-100 range and 500 in 100.01-1000, while "many" is not a number and
        /// matches no range. The four date strings lie inside the one date range whichever way day
        /// and month are read, and the 2027 date does not. Lookup 5 has no defaults, so 180 stays
        /// unset.
        /// </summary>
        [Theory]
        [InlineData(171, "50", "Small")]
        [InlineData(171, "500", "Big")]
        [InlineData(171, "many", null)]
        [InlineData(172, "2026-03-01T00:00:00", "First half")]
        [InlineData(172, "01/03/2026", "First half")]
        [InlineData(172, "01/03/2026 10:00:00", "First half")]
        [InlineData(172, "01/03/2026 15:00:00", "First half")]
        [InlineData(172, "2027-01-01T00:00:00", null)]
        [InlineData(170, "5", null)]
        public void Defaults_MatchRangesOfNumbersAndDatesAndLookupIDs(long fieldID, string value, string expected)
        {
            Item item = Item(10, fieldID, value, value);

            Run(item, fieldID);

            Assert.Equal(expected, Build.ValueOf(item, 180));
        }

        /// <summary>
        /// With only 180 named as changed, no influencing field fires, so nothing is returned.
        /// Template 30 counts the duration in date-time units: 36 hours from the default's 08:00
        /// start ends at 20:00 the next day.
        /// </summary>
        [Fact]
        public void Defaults_AreLeftAloneWhenTheFieldDidNotChange_DurationCountsHoursByTemplate()
        {
            Assert.Empty(Run(Item(10, 170, "7", "Hot"), 180));

            Item hours = Item(30, 170, "7", "Hot");
            Run(hours, 170);
            Assert.Equal(new DateTime(2026, 3, 2, 20, 0, 0), hours.DueDate);
        }
    }
}
