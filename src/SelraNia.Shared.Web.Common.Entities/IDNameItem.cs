/*
 * Holds ID and name pairs used for an item's template, users and rights. The subclasses add a
 * status, an access right or a nested inner pair.
 */
namespace SelraNia.Shared.Web.Common.Entities
{
    public class IDNameItem
    {
        #region Properties

        public long ID { get; set; }

        public string Name { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Lets object initializers create an instance, with ID 0 and Name null.
        /// </summary>
        public IDNameItem()
        {
        }

        public IDNameItem(long id, string name)
        {
            ID = id;
            Name = name;
        }

        #endregion
    }

    public class IDNameItemWithStatus : IDNameItem
    {
        public int Status { get; set; }
    }

    public class IDNameItemWithAccessRight : IDNameItem
    {
        public int AccessRight { get; set; }

        /// <summary>
        /// The base constructor sets ID and name first, then the access right is added.
        /// </summary>
        public IDNameItemWithAccessRight(long id, string name, int accessRight) : base(id, name)
        {
            AccessRight = accessRight;
        }
    }

    public class IDNameItemNested : IDNameItem
    {
        public IDNameItem Inner { get; set; }
    }
}
