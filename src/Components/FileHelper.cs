using System.IO;

namespace EvriRen.Modules.LanraVexNews
{
    /// <summary>
    /// Deletes a file only when it exists, so a missing file is no error.
    /// </summary>
    public static class FileHelper
    {
        public static void DeleteFile(string path)
        {
            if (File.Exists(path))
                File.Delete(path);
        }
    }
}
