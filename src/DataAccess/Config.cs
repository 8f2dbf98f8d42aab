/*
 * Reads the two named connection strings from the application configuration on every access; a
 * missing name makes the indexer return null and the read throw.
 */
using System.Configuration;

namespace Md5LuckyDice.Server.DataAccess
{
    /// <summary>
    /// Connection strings from Web.config.
    /// </summary>
    public static class Config
    {
        public static string Md5LuckyDiceConn
        {
            get { return ConfigurationManager.ConnectionStrings["Md5LuckyDiceConn"].ConnectionString; }
        }

        public static string EmulatorConn
        {
            get { return ConfigurationManager.ConnectionStrings["EmulatorConn"].ConnectionString; }
        }
    }
}
