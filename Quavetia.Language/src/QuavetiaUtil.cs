/*
 * Treats a path as a Quavetia file only when its extension is exactly ".xom"; the comparison is
 * case-sensitive, so ".XOM" fails.
 */
using System.IO;

namespace Quavetia.Language
{
    public class QuavetiaUtil
    {
        public static bool IsQuavetiaFile(string file)
        {
            string ext = Path.GetExtension(file);
            return ext == ".xom";
        }
    }
}
