/*
 * Shared strings: OLE DB connection string templates for reading Excel workbooks, where {0} takes
 * the file path, and two field names.
 */
namespace EvriRen.Modules.LanraVexNews
{
    public static class Constants
    {
        public const string CONNSTRING_ACEOLEDB = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source={0};Extended Properties=\"Excel 12.0;IMEX=1;\"";
        public const string CONNSTRING_JET_OLEDB = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0};Extended Properties=\"Excel 8.0;IMEX=1;\"";
        public const string SHORT_NAME_TEXT = "Text";
        public const string SHORT_VALUE_TEXT = "Value";
    }
}
