namespace KeepAliveService
{
    /// <summary>
    /// A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal class Resource1
    {
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// Returns the cached ResourceManager instance used by this class.
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("KeepAliveService.Resource1", typeof(Resource1).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Looks up the FetchXML of every view: its fetchxml, returnedtypecode and querytype.
        /// </summary>
        internal static string AllQueries
        {
            get
            {
                return ResourceManager.GetString("AllQueries");
            }
        }
    }
}
