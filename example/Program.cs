using SelraNia.Server.Calculations.Logic;
using SelraNia.Server.Calculations.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using System;
using System.Collections.Generic;

namespace SelraNia.Server.Calculations.Example
{
    /// <summary>
    /// The server's part: loads item 1000 of stubs/SqlServer/example-data.json and calculates its field 201, the sum of field 101 of its sub items.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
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
            Item project = ItemCacheHelper.GetItem(1000, ref itemsDic);
            if (project == null)
            {
                Console.WriteLine("Item 1000 was not loaded: start the stand-in and set SELRANIA_CONNECTION_STRING (README).");
                return;
            }

            var recursiveSet = new HashSet<string>();
            logic.CalculateItems(project, new List<long> { 201 }, ref itemsDic, ref recursiveSet);
            Console.WriteLine("{0} ({1} sub items): field 201 = {2}", project.Subject, project.SubItems.Count, project.FieldsValues.Find(fv => fv.FieldID == 201).Value);
        }
    }
}
