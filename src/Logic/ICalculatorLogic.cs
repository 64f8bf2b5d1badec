/*
 * Defines the single calculation contract that LinkedFieldsLogic and WorkFlowLogic implement,
 * sharing the item dictionary and recursion set by reference.
 */
using SelraNia.Server.Calculations.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using System.Collections.Generic;

namespace SelraNia.Server.Calculations.Logic
{
    public interface ICalculatorLogic
    {
        Dictionary<long, CalculationObject> CalculateItems(Item item, List<long> fieldIDs, ref Dictionary<long, Item> itemsDic, ref HashSet<string> recurssiveSetByDocIDAndFieldID);
    }
}
