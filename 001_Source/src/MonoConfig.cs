namespace CALRIBEX
{
    using System.Collections;
    using System.Reflection;
    using System.Web.Configuration;

    /// <summary>
    /// Mono goes on serving the web.config it read first after a save through WebConfigurationManager
    /// (IIS restarts the application instead): forget the cached configuration so the saved settings apply.
    /// </summary>
    public static class MonoConfig
    {
        public static void Reload()
        {
            // The field is looked up by name through reflection; if the runtime has no such field,
            // Reload does nothing.
            FieldInfo cache = typeof(WebConfigurationManager).GetField("configurations", BindingFlags.NonPublic | BindingFlags.Static);
            if (cache != null)
            {
                ((Hashtable)cache.GetValue(null)).Clear();
            }
        }
    }
}
