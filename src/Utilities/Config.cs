/*
 * Holds shared constants: a JSON date-time format string and the ID of the admin user.
 */
namespace SelraNia.Server.Calculations.Utilities
{
    public static class Config
    {
        #region Consts

        public const string JSONDate = "yyyy-MM-ddTHH:mm:ss";

        public const long ADMIN_USER = 1;

        #endregion
    }
}
