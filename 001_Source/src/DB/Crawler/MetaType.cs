namespace CALRIBEX.DB.Crawler
{
    /// <summary>
    /// How the crawler reads a share's files; Setup stores it as the first share's priority
    /// </summary>
    public enum MetaType
    {
        /// <summary>
        /// The value is fixed at 10. Anything that holds it as a number depends on it not changing.
        /// </summary>
        TagLib = 10
    }
}
