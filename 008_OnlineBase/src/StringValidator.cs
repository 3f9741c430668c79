/*
 * Returns true when the name contains no character that is invalid in a file name, so an empty
 * name passes.
 */
using System.IO;

namespace OnlineBase
{
    public class StringValidator
    {
        public static bool IsValidFileName(string name)
        {
            return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }
    }
}
