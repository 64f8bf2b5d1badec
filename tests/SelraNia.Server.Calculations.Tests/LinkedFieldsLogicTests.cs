/*
 * Checks that LinkedFieldsLogic writes an item's own link caption back into fields of the items
 * its link fields point to. Link values are "caption|docID" pairs joined by "||", and the logic
 * finds the linked items in itemsDic, which Linked fills. A leading field writes into the fields
 * it leads, while a led field writes into the leading fields of the linked item.
 */
using SelraNia.Server.Calculations.Logic;
using SelraNia.Server.Calculations.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SelraNia.Server.Calculations.Tests
{
    /// <summary>
    /// Link fields 190 (leading, leads 191), 191 and 192 (led) and 193 (leading, default format).
    /// </summary>
    public class LinkedFieldsLogicTests
    {
        /// <summary>
        /// Type 2 marks a led field, and the caption format joins doc ID and subject.
        /// </summary>
        private const string LedFormat = "{\"LinkFieldType\":2,\"LinkFieldFormat\":\"[AB_DocID] - [AB_Subject]\"}";

        /// <summary>
        /// Linked items for one test; xUnit makes a new instance for each test, so nothing carries
        /// over.
        /// </summary>
        private readonly Dictionary<long, Item> itemsDic = new Dictionary<long, Item>();

        private Dictionary<long, CalculationObject> Run(Item item, params long[] fieldIDs)
        {
            var fields = new List<Field>
            {
                new Field { FieldID = 190, DataType = Field.FieldDataType.Static_Link, Extra = "publicView: 1", Format = "{\"LinkFieldType\":1,\"LinkFieldFormat\":\"[AB_DocID] - [AB_Subject]\",\"LinkFieldsLed\":\"191\"}" },
                new Field { FieldID = 191, DataType = Field.FieldDataType.Static_Link, Extra = "publicView: 1", Format = LedFormat },
                new Field { FieldID = 192, DataType = Field.FieldDataType.Static_Link, Extra = "publicView: 1", Format = LedFormat },
                new Field { FieldID = 193, DataType = Field.FieldDataType.Static_Link, Extra = "publicView: 1", Format = "{}" }
            };
            // All four link fields are on both templates 10 and 20.
            var relations = new[] { 10L, 20L }.SelectMany(t => fields.Select(f => new FieldsRelation { TemplateID = t, FieldID = f.FieldID })).ToList();
            // The resolver leaves [AB_DocID] empty when replaceDocID is false.
            var logic = new LinkedFieldsLogic(new TemplatesFields(null, fields, relations, null, null),
                (expression, bookmarkItem, parentItem, replaceDocID) => expression.Replace("[AB_DocID]", replaceDocID ? bookmarkItem.DocID.ToString() : "").Replace("[AB_Subject]", bookmarkItem.Subject));
            return Build.Calculate(logic, item, itemsDic, fieldIDs);
        }

        /// <summary>
        /// Creates an item of template 20 and registers it so the logic can find it by doc ID.
        /// </summary>
        private Item Linked(long docID, params (long, string, string)[] values)
        {
            Item item = Build.Item(docID, 20, values);
            itemsDic[docID] = item;
            return item;
        }

        [Fact]
        public void LeadingLinkField_WritesTheCaptionIntoTheLedFieldsOfTheLinkedItems()
        {
            Item deck = Linked(200, (192, "", ""));
            Item pier = Linked(300, (191, "100 - Item 100|100", "100 - Item 100|100"));

            // Doc 404 is not in itemsDic and is skipped. Deck's led field 191 gets the caption,
            // while 192, which 190 does not lead, stays empty. Pier already holds the same value
            // but is still listed as changed.
            var changed = Run(Build.Item(100, 10, (190, "", "404 - Gone|404||200 - Deck|200||300 - Pier|300")), 190);

            Assert.Equal("100 - Item 100|100", Build.ValueOf(deck, 191));
            Assert.Equal("", Build.ValueOf(deck, 192));
            Assert.Equal("100 - Item 100|100", Build.ValueOf(pier, 191));
            Assert.Equal(new[] { 200L, 300L }, changed.Keys);
            Assert.Equal(new List<long> { 191 }, changed[200].FieldIDs);
        }

        [Fact]
        public void LedLinkField_WritesIntoTheLeadingFieldsOfTheLinkedItem_AppendingToTheirLinks()
        {
            Item spec = Linked(500, (193, "9 - Other|9", "9 - Other|9"));

            // Spec has no 191, so the led field writes into its leading field 193 and appends the
            // caption after the existing link.
            Run(Build.Item(100, 10, (191, "", "500 - Spec|500")), 191);

            Assert.Equal("9 - Other|9||100 - Item 100|100", Build.ValueOf(spec, 193));
            Assert.Null(Build.ValueOf(spec, 191));
        }

        [Fact]
        public void LeadingAndLedLinksToOneTemplate_EachUpdateItsOwnFields()
        {
            Item deck = Linked(200);

            // Both kinds at once: 190 fills deck's 191, and 191 fills deck's leading fields 190
            // and 193.
            Run(Build.Item(100, 10, (190, "", "200 - Deck|200"), (191, "", "200 - Deck|200")), 190, 191);

            Assert.Equal(("100 - Item 100|100", "100 - Item 100|100", "100 - Item 100|100"), (Build.ValueOf(deck, 191), Build.ValueOf(deck, 190), Build.ValueOf(deck, 193)));
        }

        [Fact]
        public void NewItemsAndUnchangedFieldsAreLeftAlone()
        {
            Item deck = Linked(200);

            // Doc ID -1 is an unsaved item and changes nothing. The second run names 191, which
            // the item lacks.
            Assert.Empty(Run(Build.Item(-1, 10, (190, "", "200 - Deck|200")), 190));
            Assert.Empty(Run(Build.Item(100, 10, (190, "", "200 - Deck|200")), 191));
            Assert.Empty(deck.FieldsValues);
        }
    }
}
