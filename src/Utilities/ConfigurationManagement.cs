/*
 * Reads and writes string settings by key. GetValue queries the Configuration set through a new
 * RenmeTo context on each call, and SetValue runs the UpdateConfiguration procedure.
 */
using ZentaRel.RenmeTo.Data;
using ZentaRel.RenmeTo.Model;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Linq;

namespace ZentaRel.RenmeTo.Utilities
{
    public class ConfigurationManagement
    {
        public static int GetValueInt(string key)
        {
            // A missing key yields "", which int.Parse rejects with FormatException, as it does
            // any non-numeric value.
            return int.Parse(GetValue(key));
        }

        public static string GetValue(string key)
        {
            using (Model.RenmeTo dbContext = new Model.RenmeTo())
            {
                var result = from config in dbContext.Configuration
                             where config.SettingKey == key
                             select config.SettingValue;
                var resultArray = result.ToArray();

                if (resultArray.Length > 0)
                {
                    // With duplicate keys the first returned row wins; no ordering is applied.
                    return resultArray[0];
                }
                else
                {
                    return "";
                }
            }
        }

        public static void SetValue(string key, string value)
        {
            using (Model.RenmeTo dbContext = new Model.RenmeTo())
            {
                // The key and value are handed to the procedure through the @K and @V
                // placeholders.
                dynamic[] dbParams = { new {
                    K = key,
                    V = value
                } };
                var result = dbContext.Database.ExecuteSqlCommand("UpdateConfiguration @K, @V", dbParams);
            }
        }
    }
}
