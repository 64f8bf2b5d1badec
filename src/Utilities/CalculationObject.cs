using SelraNia.Shared.Web.Common.Entities;
using System.Collections.Generic;

namespace SelraNia.Server.Calculations.Utilities
{
    /// <summary>
    /// An item that a calculator changed and the fields of it that changed or must be recalculated.
    /// </summary>
    public class CalculationObject
    {
        public Item Item { get; set; }

        /// <summary>
        /// Starts empty, so fields can be added with no null check. The add helper keeps the IDs
        /// unique.
        /// </summary>
        public List<long> FieldIDs { get; set; } = new List<long>();
    }
}
