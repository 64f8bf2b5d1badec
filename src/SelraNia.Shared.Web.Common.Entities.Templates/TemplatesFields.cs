using SelraNia.Shared.Web.Common.Entities.TopSql;
using System.Collections.Generic;
using System.Linq;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
    /// <summary>
    /// The templates and fields the calculators work with. The dictionaries are built from the lists.
    /// </summary>
    public class TemplatesFields
    {
        #region Properties

        public List<Template> Templates { get; private set; }

        public List<Field> Fields { get; private set; }

        public List<FieldsRelation> FieldRelations { get; private set; }

        public List<ABCalculatedFieldsRelation> CalculatedFieldsRelations { get; private set; }

        public List<FieldDefaults> FieldDefaults { get; private set; }

        public Dictionary<long, Template> TemplatesDic { get; private set; }

        public Dictionary<long, Field> FieldsDic { get; private set; }

        /// <summary>
        /// Key: "{templateID}_{fieldID}"
        /// </summary>
        public Dictionary<string, FieldsRelation> FieldsRelationsDic { get; private set; }

        #endregion

        #region Constructors

        public TemplatesFields(List<Template> templates, List<Field> fields, List<FieldsRelation> fieldRelations,
            List<ABCalculatedFieldsRelation> calculatedFieldsRelations, List<FieldDefaults> fieldDefaults)
        {
            Templates = templates ?? new List<Template>();
            Fields = fields ?? new List<Field>();
            FieldRelations = fieldRelations ?? new List<FieldsRelation>();
            CalculatedFieldsRelations = calculatedFieldsRelations ?? new List<ABCalculatedFieldsRelation>();
            FieldDefaults = fieldDefaults ?? new List<FieldDefaults>();

            TemplatesDic = Templates.GroupBy(t => t.TemplateID).ToDictionary(g => g.Key, g => g.First());
            FieldsDic = Fields.GroupBy(f => f.FieldID).ToDictionary(g => g.Key, g => g.First());
            FieldsRelationsDic = FieldRelations.GroupBy(fr => fr.TemplateID + "_" + fr.FieldID).ToDictionary(g => g.Key, g => g.First());
        }

        #endregion
    }
}
