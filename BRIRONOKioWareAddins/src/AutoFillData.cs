/*
 * Holds one autofill rule: a compiled URL pattern plus parallel arrays of field keys, lookup type
 * codes and the values to write.
 */
using System.Text.RegularExpressions;

namespace BRIRONO.KioWare.Addins
{
    class AutoFillData
    {
        public Regex url;
        public string[] ids;
        public int[] types;
        public string[] values;

        public AutoFillData(string url, string[] ids, int[] types, string[] values)
        {
            this.url = new Regex(url);
            this.ids = ids;
            this.types = types;
            this.values = values;
        }
    }
}
