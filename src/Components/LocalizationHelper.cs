namespace EvriRen.Modules.LanraVexNews
{
    public static class LocalizationHelper
    {
        /// <summary>
        /// The resource file of a control: from the portal's custom resource folder when one is set, else the module's own.
        /// </summary>
        public static string GetResxFile(string relativeResx, string customFolder)
        {
            if (string.IsNullOrEmpty(customFolder))
                return "/DesktopModules/LanraVexnews/Controls/" + relativeResx;
            return "/" + customFolder.Trim('/') + "/" + relativeResx;
        }
    }
}
