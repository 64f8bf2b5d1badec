using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
    public class Template
    {
        public long TemplateID { get; set; }

        /// <summary>
        /// TemplateDuration: whether the template counts in hours.
        /// </summary>
        public int Duration { get; set; }

        /// <summary>
        /// Comma separated statuses at which the template's items are locked.
        /// </summary>
        public string LockItemAtStatus { get; set; }

        public TemplateWorkflow Workflow { get; set; }
    }

    /// <summary>
    /// What the server knows of a template to create its items.
    /// </summary>
    public class FullTemplate : Template
    {
        public string Name { get; set; }

        public string Subject { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Default values of the template's fields.
        /// </summary>
        public List<FieldValue> FieldsValues { get; set; }
    }

    public class TemplateWorkflow
    {
        /// <summary>
        /// The lookup field whose values are the workflow steps.
        /// </summary>
        public long WfField { get; set; }

        /// <summary>
        /// The user field that gives the From of the sub items; -1: the From of the parent.
        /// </summary>
        public long SubItemsFrom { get; set; }

        public List<WorkFlowStep> Steps { get; set; } = new List<WorkFlowStep>();
    }

    public class WorkFlowStep
    {
        /// <summary>
        /// The lookup value of the workflow field.
        /// </summary>
        public long ValueId { get; set; }

        public List<long> templateIds { get; set; } = new List<long>();

        public bool isMulti { get; set; }
    }
}
