namespace SelraNia.Shared.Web.Common.Entities
{
    /// <summary>
    /// The parent entry of an item: a row of ABDocChildren with the parent's status and reference.
    /// </summary>
    public class ParentItem
    {
        #region Properties

        public long DocID { get; set; }

        public string Subject { get; set; }

        public long ChildID { get; set; }

        public int Status { get; set; }

        public int? UserStatus { get; set; }

        public string Reference { get; set; }

        /// <summary>
        /// The parent's template; null when not known (items loaded from the database).
        /// </summary>
        public IDNameItem Template { get; set; }

        #endregion

        #region Constructors

        public ParentItem()
        {
        }

        public ParentItem(Item item)
        {
            DocID = item.DocID;
            Subject = item.Subject;
            Status = item.Status;
            Reference = item.Reference;
            Template = item.Template;
        }

        #endregion
    }
}
