using System;

namespace SelraNia.Common.Config
{
    public class Databases
    {
        /// <summary>
        /// The setting that holds the connection string of the SelraNia database.
        /// </summary>
        public const string SelraNiaSetting = "SELRANIA_CONNECTION_STRING";

        public string SelraNia
        {
            get { return Environment.GetEnvironmentVariable(SelraNiaSetting); }
        }
    }

    public static class GlobalSettings
    {
        public static readonly Databases DBS = new Databases();
    }
}
