/*
 * Runs one calculation end to end. It sends log4net errors to the console and builds in-memory
 * templates and numeric fields, where field 201 of template 10 sums field 101 over sub items. It
 * then loads item 1000, recalculates field 201 and prints the value with the follow-up work
 * CalculateItems returns. The items dictionary and the recursion set are passed by ref, so loading
 * and calculation see the same items. If item 1000 is not loaded, the program prints a message and
 * stops.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using SelraNia.Common.Logging;
using SelraNia.Server.Calculations.Logic;
using SelraNia.Server.Calculations.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelraNia.Server.Calculations.Example
{
    /// <summary>
    /// The server's part: loads item 1000 of stubs/SqlServer/example-data.json, calculates its field 201, the sum of field 101 of its sub items,
    /// and prints it with the items and fields that the server must recalculate next. The library's logged errors go to the console.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var layout = new PatternLayout("%level %message%newline%exception");
            // A log4net layout applies its pattern only after ActivateOptions is called, so this
            // must run before the appender uses it.
            layout.ActivateOptions();
            // The Error threshold lets only Error and Fatal events through. The repository is the
            // one of the assembly holding Log, the logger the library uses.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Log).Assembly), new ConsoleAppender { Layout = layout, Threshold = Level.Error });

            // Templates 10 and 20 both carry field 101, but only template 10 has field 201 with a
            // formula. The "ABC" relation marks that 201 reads 101 of the item's sub items.
            var templatesFields = new TemplatesFields(
                new List<Template> { new Template { TemplateID = 10 }, new Template { TemplateID = 20 } },
                new List<Field> { new Field { FieldID = 101, DataType = (int)CustomFieldDataType.Numeric }, new Field { FieldID = 201, DataType = (int)CustomFieldDataType.Numeric } },
                new List<FieldsRelation>
                {
                    new FieldsRelation { TemplateID = 10, FieldID = 101 },
                    new FieldsRelation { TemplateID = 20, FieldID = 101 },
                    new FieldsRelation { TemplateID = 10, FieldID = 201, Formula = "sum([abc_101])" }
                },
                new List<ABCalculatedFieldsRelation> { new ABCalculatedFieldsRelation { TemplateID = 10, AffectedField = 201, AffectingField = 101, Relation = "ABC" } },
                new List<FieldDefaults>());
            var principal = new PrincipalItem { PrincipalID = 5, DateFormat = "dd/MM/yyyy HH:mm" };
            var logic = new CalculatedFieldsLogic(templatesFields, (delegateID, fieldID, item, formula) => "0", principal, false, html => html);

            var itemsDic = new Dictionary<long, Item>();
            // The same dictionary later goes to CalculateItems by ref.
            Item project = ItemCacheHelper.GetItem(1000, ref itemsDic);
            if (project == null)
            {
                Console.WriteLine("Item 1000 was not loaded: start the stand-in and set SELRANIA_CONNECTION_STRING (README).");
                return;
            }

            var recursiveSet = new HashSet<string>();
            // The recursion set starts empty for this top-level call.
            var recalculate = logic.CalculateItems(project, new List<long> { 201 }, ref itemsDic, ref recursiveSet);
            Console.WriteLine("{0} ({1} sub items): field 201 = {2}", project.Subject, project.SubItems.Count, project.FieldsValues.Find(fv => fv.FieldID == 201).Value);
            // Each entry prints as, for example, "item 1000 fields 201", and entries are joined by
            // "; ".
            Console.WriteLine("Recalculate next: {0}", recalculate.Count == 0 ? "none" : string.Join("; ", recalculate.Select(r => "item " + r.Key + " fields " + string.Join(",", r.Value.FieldIDs))));
        }
    }
}
