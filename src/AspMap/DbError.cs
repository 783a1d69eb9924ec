/*
 * Holds one process-wide error message in a static field that code in the assembly can set, read
 * or clear.
 */
using System.Reflection;

namespace AspMap
{
    [DefaultMember("Error")]
    internal class DbError
    {
        static internal string error;
        static internal void Clear()
        {
            error = null;
        }
        static internal string Error
        {
            get { return error; }
            set { error = value; }
        }
    }
}
