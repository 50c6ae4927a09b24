namespace Welletec.Pilot.Bim.SDK.RengaModuleSample.Properties
{
    /// <summary>
    /// Strongly typed access to the strings in Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("Welletec.Pilot.Bim.SDK.RengaModuleSample.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture { get; set; }

        internal static string ShowObjectInRengaCommand => ResourceManager.GetString("ShowObjectInRengaCommand", Culture);

        internal static string CopyLinkToObjectInRengaCommand => ResourceManager.GetString("CopyLinkToObjectInRengaCommand", Culture);

        internal static string ShowObjectInRengaTitle => ResourceManager.GetString("ShowObjectInRengaTitle", Culture);

        internal static string RengaInstanceWithSourceProjectNotFoundMessage => ResourceManager.GetString("RengaInstanceWithSourceProjectNotFoundMessage", Culture);
    }
}
