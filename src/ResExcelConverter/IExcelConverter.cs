/*
 * Declares the converter's calls: a workbook plus an INI into a string file or XML, XML back into
 * a workbook, and index-based language lookups filled by a conversion.
 */
namespace ExcelConverter
{
    public interface IExcelConverter
    {
        bool Export(string strPathName, string str);
        bool ExportString(string strPathName, string strXMLPathname);
        bool GetLanuageName(ref string strLanguageName, ref int nIndex);
        bool GetLanguageAndCodePage(ref string strLanguageName, ref int nCodePage, ref int nIndex);
        bool Convert(string strResIni, string strExcel, string strOutPath);
        bool ConvertToUnicode(string strResIni, string strExcel, string strOutPath);
        bool ConvertToUnicodeXML(string strResIni, string strExcel, ref string strOutputXML);
    }
}
