using System;
using System.IO;

namespace AspMap
{
    /// <summary>
    /// Helpers for the files the map writes.
    /// </summary>
    public class Tools
    {
        private static readonly string[] s_exts = { ".png", ".jpg", ".jpeg", ".gif", ".bmp" };

        /// <summary>
        /// Deletes the image files (.png, .jpg, .jpeg, .gif, .bmp) in folder that are older than
        /// minutes. Returns an empty string, or
        /// the error message when the folder can't be read.
        /// </summary>
        public string RemoveTempFiles(string folder, int minutes)
        {
            try
            {
                if (!Directory.Exists(folder))
                    return string.Empty;
                DateTime limit = DateTime.Now.AddMinutes(-minutes);
                foreach (string f in Directory.GetFiles(folder))
                {
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    if (Array.IndexOf(s_exts, ext) < 0)
                        continue;
                    try
                    {
                        if (File.GetLastWriteTime(f) < limit)
                            File.Delete(f);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
