namespace SelraNia.Shared.Web.Common.Entities
{
    /// <summary>
    /// A rights row of an item: the principal, its access right (2 - TO, 3 - CC) and its status on the item.
    /// </summary>
    public class ItemUserInfo
    {
        public long DocID { get; set; }

        public long PrincipalID { get; set; }

        /// <summary>
        /// Rows whose Name is null are dropped when the items are read.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// A status of 8 or 19 lists the principal in the item's PerformingDelegate.
        /// </summary>
        public int UserStatus { get; set; }

        public int AccessRight { get; set; }

        /// <summary>
        /// Comes as -1 when there is no delegate. Only values above 0 fill the inner delegate.
        /// </summary>
        public long PerformingDelegateID { get; set; }

        public string PerformingDelegateName { get; set; }
    }
}
