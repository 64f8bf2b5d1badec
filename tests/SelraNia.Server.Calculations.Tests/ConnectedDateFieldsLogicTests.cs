/*
 * Tests that changing lookup 160 stamps its connected date field 161 with the current date, or
 * time when the template counts in hours, and returns 161 for the item.
 */
using SelraNia.Server.Calculations.Logic;
using SelraNia.Server.Calculations.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

namespace SelraNia.Server.Calculations.Tests
{
    /// <summary>
    /// Connected date fields: date field 161 is connected to lookup 160; template 10 counts in days, template 30 in hours.
    /// </summary>
    public class ConnectedDateFieldsLogicTests
    {
        /// <summary>
        /// Field 161 names 160 in Extra as its lookup; each call builds fresh metadata and an empty
        /// item dictionary.
        /// </summary>
        private static Dictionary<long, CalculationObject> Run(Item item, params long[] fieldIDs)
        {
            var fields = new List<Field> { new Field { FieldID = 160, DataType = (int)CustomFieldDataType.Lookup }, new Field { FieldID = 161, DataType = (int)FieldDataTypes.LookupGallery, Extra = "160" } };
            var templates = new List<Template> { new Template { TemplateID = 10 }, new Template { TemplateID = 30, Duration = (int)TemplateDurations.Hours } };
            var relations = templates.SelectMany(t => fields.Select(f => new FieldsRelation { TemplateID = t.TemplateID, FieldID = f.FieldID })).ToList();
            var logic = new ConnectedDateFieldsLogic(new TemplatesFields(templates, fields, relations, null, null), true);
            return Build.Calculate(logic, item, new Dictionary<long, Item>(), fieldIDs);
        }

        [Fact]
        public void ChangedLookupOfASavedItem_StampsTodayAndReturnsTheDateField()
        {
            Item item = Build.Item(100, 10, (160, "7", "Open"));

            var changed = Run(item, 160);

            // On template 10 the stamp is today at midnight, and the result lists 161 under DocID
            // 100.
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-ddTHH:mm:ss"), Build.ValueOf(item, 161));
            Assert.Equal(new List<long> { 161 }, changed[100].FieldIDs);
        }

        [Fact]
        public void Stamps_OnlyChangedLookupsOfSavedItems_LookupsWithAValueOnNewItems_NowWhenCountingHours()
        {
            // A saved item stamps nothing when another field changed; a new item (negative DocID)
            // needs no changed field IDs, only a non-empty lookup.
            Assert.Empty(Run(Build.Item(100, 10, (160, "7", "Open")), 101));
            Assert.Empty(Run(Build.Item(-1, 10, (160, "", ""))));
            Assert.Single(Run(Build.Item(-1, 10, (160, "7", "Open"))));

            Item hours = Build.Item(100, 30, (160, "7", "Open"));
            Run(hours, 160);
            // Template 30 counts in hours, so the key holds the current time rather than midnight.
            DateTime stamped = DateTime.ParseExact(Build.KeyOf(hours, 161), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            Assert.InRange(stamped, DateTime.Now.AddMinutes(-1), DateTime.Now);
        }
    }
}
