/*
 * Runs the converter from the command line: the first argument picks one of its calls, and the
 * remaining arguments become that call's paths. It prints the verb with the call's result, and for
 * xml it also prints the returned document. After a successful convert or unicode run, it walks
 * both language lookups by index. The exit code is 0 on success, 1 on failure and 2 for an unknown
 * verb.
 */
using System;
using ExcelConverter;

namespace Example
{
    // Does the COM host's part: creates the component and calls it as the resource tool does.
    class Program
    {
        static int Main(string[] args)
        {
            IExcelConverter converter = new ResExcelConverter();
            // With no arguments the verb is empty, which falls to the usage branch and exits with
            // 2.
            string strVerb = args.Length > 0 ? args[0] : "";
            bool ret;
            switch (strVerb)
            {
                case "convert":
                    ret = converter.Convert(args[1], args[2], args[3]);
                    break;
                case "unicode":
                    ret = converter.ConvertToUnicode(args[1], args[2], args[3]);
                    break;
                case "xml":
                    string strOutputXML = "";
                    ret = converter.ConvertToUnicodeXML(args[1], args[2], ref strOutputXML);
                    Console.WriteLine(strOutputXML);
                    break;
                case "export":
                    ret = converter.ExportString(args[1], args[2]);
                    break;
                case "hello":
                    ret = converter.Export("", "");
                    break;
                default:
                    Console.WriteLine("usage: Example convert|unicode INI XLS OUT | xml INI XLS | export XLS XML | hello");
                    return 2;
            }
            Console.WriteLine("{0}: {1}", strVerb, ret);
            // The language listing runs only after a conversion succeeds, because the tests show
            // the listing calls return false until a conversion has run.
            if (ret && (strVerb == "convert" || strVerb == "unicode"))
            {
                ListLanguages(converter);
            }
            return ret ? 0 : 1;
        }

        // what the host asks after a conversion
        static void ListLanguages(IExcelConverter converter)
        {
            string strLanguageName = "";
            int nCodePage = 0;
            bool ret = true;
            // nIndex is passed by ref, so the increment applies to whatever value the converter
            // leaves in it. The loop stops after the first false call, and that call's line is
            // still printed.
            for (int nIndex = 0; ret; nIndex++)
            {
                ret = converter.GetLanguageAndCodePage(ref strLanguageName, ref nCodePage, ref nIndex);
                Console.WriteLine("GetLanguageAndCodePage {0}: {1} {2} {3}", nIndex, ret, strLanguageName, nCodePage);
            }
            // Reset so the second walk runs at all, since the first loop always ends with ret
            // false.
            ret = true;
            for (int nIndex = 0; ret; nIndex++)
            {
                ret = converter.GetLanuageName(ref strLanguageName, ref nIndex);
                Console.WriteLine("GetLanuageName {0}: {1} {2}", nIndex, ret, strLanguageName);
            }
        }
    }
}
