/*
 * Holds a snapshot of templates, fields, field relations, calculated relations and defaults, taken
 * once in the constructor. It also builds lookup dictionaries by template ID, by field ID and by a
 * "template_field" string key. The lists and dictionaries are exposed read-only and have private
 * setters, so callers can only read them after construction.
 */
using SelraNia.Shared.Web.Common.Entities.TopSql;
using System.Collections.Generic;
using System.Linq;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
    /// <summary>
    /// The templates and fields the calculators work with. The dictionaries are built from the lists, which are copied and read only.
    /// </summary>
    public class TemplatesFields
    {
        #region Properties

        public IReadOnlyList<Template> Templates { get; private set; }

        public IReadOnlyList<Field> Fields { get; private set; }

        public IReadOnlyList<FieldsRelation> FieldRelations { get; private set; }

        public IReadOnlyList<ABCalculatedFieldsRelation> CalculatedFieldsRelations { get; private set; }

        public IReadOnlyList<FieldDefaults> FieldDefaults { get; private set; }

        public IReadOnlyDictionary<long, Template> TemplatesDic { get; private set; }

        public IReadOnlyDictionary<long, Field> FieldsDic { get; private set; }

        /// <summary>
        /// Key: "{templateID}_{fieldID}"
        /// </summary>
        public IReadOnlyDictionary<string, FieldsRelation> FieldsRelationsDic { get; private set; }

        #endregion

        #region Constructors

        public TemplatesFields(List<Template> templates, List<Field> fields, List<FieldsRelation> fieldRelations,
            List<ABCalculatedFieldsRelation> calculatedFieldsRelations, List<FieldDefaults> fieldDefaults)
        {
            // A null argument becomes an empty list. ToList copies the list, so later changes to
            // the caller's list do not show here, but the element objects are shared.
            Templates = (templates ?? new List<Template>()).ToList().AsReadOnly();
            Fields = (fields ?? new List<Field>()).ToList().AsReadOnly();
            FieldRelations = (fieldRelations ?? new List<FieldsRelation>()).ToList().AsReadOnly();
            CalculatedFieldsRelations = (calculatedFieldsRelations ?? new List<ABCalculatedFieldsRelation>()).ToList().AsReadOnly();
            FieldDefaults = (fieldDefaults ?? new List<FieldDefaults>()).ToList().AsReadOnly();

            // Grouping first keeps duplicate IDs from making ToDictionary throw. The first entry
            // in list order wins, so two templates with ID 10 leave only the earlier one.
            TemplatesDic = Templates.GroupBy(t => t.TemplateID).ToDictionary(g => g.Key, g => g.First());
            FieldsDic = Fields.GroupBy(f => f.FieldID).ToDictionary(g => g.Key, g => g.First());
            // Template 10 with field 201 gives the key "10_201". Duplicate pairs keep the first
            // relation, as above.
            FieldsRelationsDic = FieldRelations.GroupBy(fr => fr.TemplateID + "_" + fr.FieldID).ToDictionary(g => g.Key, g => g.First());
        }

        #endregion
    }
}
