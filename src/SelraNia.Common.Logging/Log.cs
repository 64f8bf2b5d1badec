/*
 * Gives out the log4net logger named after the Log type.
 */
using log4net;

namespace SelraNia.Common.Logging
{
    public static class Log
    {
        public static ILog GetLog()
        {
            return LogManager.GetLogger(typeof(Log));
        }
    }
}
