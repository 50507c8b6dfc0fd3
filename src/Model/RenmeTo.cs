using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using ZentaRel.RenmeTo.Utilities;

namespace ZentaRel.RenmeTo.Model
{
    /// <summary>
    /// Entity Framework context over the RenmeTo configuration database.
    /// </summary>
    public class RenmeTo : DbContext
    {
        public RenmeTo() : base(WebAppManager.GetRenmeToDatabaseConnectionString())
        {
        }

        /// <summary>
        /// The Configuration table; it hides DbContext.Configuration, the context's own options.
        /// </summary>
        public new DbSet<Configuration> Configuration { get; set; }
    }

    [System.ComponentModel.DataAnnotations.Schema.Table("Configuration")]
    public class Configuration
    {
        [Key]
        public string SettingKey { get; set; }

        public string SettingValue { get; set; }
    }
}
