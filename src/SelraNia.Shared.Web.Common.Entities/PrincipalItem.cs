namespace SelraNia.Shared.Web.Common.Entities
{
    public class PrincipalItem
    {
        /// <summary>
        /// Passed to GetFullTemplate when workflow sub items need a template.
        /// </summary>
        public long PrincipalID { get; set; }

        /// <summary>
        /// .NET date format of the principal, date part and time part separated by a space (e.g. "dd/MM/yyyy HH:mm").
        /// </summary>
        public string DateFormat { get; set; }
    }
}
