/*
 * Holds one constant message text for use across the calculations.
 */
namespace SelraNia.Server.Calculations.Resources
{
    public static class Strings
    {
        public const string IllegalFormula = "Illegal formula";
    }
}
