/*
 * Tests ResExcelConverter through IExcelConverter against real files. Each test gets its own temp
 * folder holding an INI of code pages and special characters, builds a one-sheet .xlsx with NPOI,
 * runs one call and compares the exact output bytes or XML. Expected string files are built from
 * segments encoded in separate code pages, because the converter writes each language column in
 * its own encoding. ExportString is checked by reading its workbook back through
 * ConvertToUnicodeXML. The language lookups are checked after a conversion, since they are empty
 * before one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using ExcelConverter;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace ExcelConverter.Tests
{
    // Every column's language is in this INI: a missing one would open a message box.
    public class ResExcelConverterTests : IDisposable
    {
        /// <summary>
        /// Column headers are looked up in [CodePage]: Name maps to 0 and Unicode to 1200, which is
        /// UTF-16LE. [SpecialChars] maps the text (R) to the registered sign, and the converter
        /// replaces it inside cell values.
        /// </summary>
        const string strIni = "[CodePage]\r\nName=0\r\nEnglish=1252\r\nChinese=936\r\nArabic=1256\r\nUnicode=1200\r\n"
            + "[SpecialChars]\r\n(R)=\u00AE\r\n";
        const string strMagic = "magic=actos 3.0 string file\r\n\r\n";

        private string m_strDir;
        private string m_strIniPath;
        private string m_strOutPath;
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets a fresh converter
        /// whose language lists start empty.
        /// </summary>
        private IExcelConverter m_Converter = new ResExcelConverter();

        public ResExcelConverterTests()
        {
            // Each test uses its own random folder, so tests share no files; Dispose deletes the
            // folder with everything written into it.
            m_strDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(m_strDir);
            m_strIniPath = Path.Combine(m_strDir, "res.ini");
            File.WriteAllText(m_strIniPath, strIni);
            m_strOutPath = Path.Combine(m_strDir, "out.str");
        }

        public void Dispose()
        {
            Directory.Delete(m_strDir, true);
        }

        // Sheet1 of a new workbook, one row an array, null for an empty cell
        private string WriteSheet(params string[][] rows)
        {
            IWorkbook workbook = new XSSFWorkbook();
            ISheet sheet = workbook.CreateSheet("Sheet1");
            for (int r = 0; r < rows.Length; r++)
            {
                IRow row = sheet.CreateRow(r);
                for (int c = 0; c < rows[r].Length; c++)
                {
                    if (rows[r][c] != null)
                    {
                        row.CreateCell(c).SetCellValue(rows[r][c]);
                    }
                }
            }
            // The file name is fixed, so a second call within one test overwrites the first
            // workbook.
            string strPathName = Path.Combine(m_strDir, "strings.xlsx");
            using (FileStream fs = File.Create(strPathName))
            {
                workbook.Write(fs);
            }
            return strPathName;
        }

        private static byte[] Bytes(int nCodePage, string str)
        {
            // Encodes text in one Windows code page, so each expected segment matches the bytes
            // the converter should write for that column.
            return Encoding.GetEncoding(nCodePage).GetBytes(str);
        }

        private static byte[] Concat(params byte[][] parts)
        {
            List<byte> all = new List<byte>();
            foreach (byte[] part in parts)
            {
                all.AddRange(part);
            }
            return all.ToArray();
        }

        [Fact]
        public void Convert_WritesEachLanguageInItsCodePage()
        {
            string strExcel = WriteSheet(
                new[] { "Name", "English", "Chinese" },
                new[] { "hello", "Caf\u00E9", "\u4F60\u597D" },
                new[] { "bye", "Bye", "\u518D\u89C1" });

            Assert.True(m_Converter.Convert(m_strIniPath, strExcel, m_strOutPath));

            // Café takes one byte per letter in 1252, and each Chinese character takes two bytes
            // in 936. Names and separators are ASCII, so they encode the same in either code page.
            // The sheet has no [RESLAN] row, so a trailer row listing the column languages is
            // appended.
            byte[] expected = Concat(
                Bytes(1252, strMagic + "\r\nname=hello\r\nstring=Caf\u00E9\r\n"),
                Bytes(936, "string=\u4F60\u597D\r\n"),
                Bytes(1252, "\r\n\r\nname=bye\r\nstring=Bye\r\n"),
                Bytes(936, "string=\u518D\u89C1\r\n"),
                Bytes(1252, "\r\nname=[RESLAN]\r\nstring=English\r\nstring=Chinese\r\n"));
            Assert.Equal(expected, File.ReadAllBytes(m_strOutPath));
        }

        [Fact]
        public void Convert_UnicodeColumns_ResLanRow_EmptyName()
        {
            // the second "Unicode" header is read as "Unicode1", and counts as Unicode;
            // an empty name cell ends its row; a [RESLAN] row stops the default section
            string strExcel = WriteSheet(
                new[] { "Name", "Unicode", "Unicode" },
                new[] { "hello", "A", "B" },
                new[] { null, "lost", "lost" },
                new[] { "[RESLAN]", "Unicode", "Unicode" });

            Assert.True(m_Converter.Convert(m_strIniPath, strExcel, m_strOutPath));

            // A Unicode column makes the whole file UTF-16LE with the FF FE byte order mark. Each
            // row here ends with an extra blank line, and the empty-name row leaves only a line
            // break.
            byte[] expected = Concat(new byte[] { 0xFF, 0xFE }, Bytes(1200, strMagic
                + "\r\nname=hello\r\nstring=A\r\nstring=B\r\n\r\n"
                + "\r\n"
                + "\r\nname=[RESLAN]\r\nstring=Unicode\r\nstring=Unicode\r\n\r\n"));
            Assert.Equal(expected, File.ReadAllBytes(m_strOutPath));
        }

        [Fact]
        public void ConvertToUnicode_ShapesArabic_TakesEncodingNamedColumn()
        {
            string strExcel = WriteSheet(
                new[] { "Name", "Arabic", "windows-1251" },
                new[] { "book", "\u0643\u062A\u0628", "\u041A" },
                new[] { "no", "\u0644\u0627", null },
                new[] { "peace", "\u0633\u0644\u0627\u0645", null });

            Assert.True(m_Converter.ConvertToUnicode(m_strIniPath, strExcel, m_strOutPath));

            // Arabic is shaped into presentation forms: kaf, teh and beh become the initial,
            // medial and final forms FEDB FE98 FE90, and lam plus alef becomes the single ligature
            // FEFB. In the third word the lam-alef joins as the final FEFC. Empty cells still give
            // a string= line, and here the trailer has no leading blank line.
            byte[] expected = Concat(new byte[] { 0xFF, 0xFE }, Bytes(1200, strMagic
                + "\r\nname=book\r\nstring=\uFEDB\uFE98\uFE90\r\nstring=\u041A\r\n\r\n"
                + "\r\nname=no\r\nstring=\uFEFB\r\nstring=\r\n\r\n"
                + "\r\nname=peace\r\nstring=\uFEB3\uFEFC\uFEE1\r\nstring=\r\n\r\n"
                + "name=[RESLAN]\r\nstring=Arabic\r\nstring=windows-1251\r\n"));
            Assert.Equal(expected, File.ReadAllBytes(m_strOutPath));

            string strLanguageName = "";
            int nCodePage = 0;
            Dictionary<string, int> codePages = new Dictionary<string, int>();
            // The windows-1251 header is not in the INI; it is taken as an encoding name and
            // listed with code page 1251.
            for (int nIndex = 0; m_Converter.GetLanguageAndCodePage(ref strLanguageName, ref nCodePage, ref nIndex); nIndex++)
            {
                codePages[strLanguageName] = nCodePage;
            }
            Assert.Equal(1251, codePages["windows-1251"]);
        }

        [Fact]
        public void ConvertToUnicodeXML_GivesEntryPerRow_ReplacesSpecialChars()
        {
            // The cell holds a lower-case (r) and a line break. The expected value shows the INI's
            // (R) entry matched regardless of case, and the break removed.
            string strExcel = WriteSheet(
                new[] { "Name", "English" },
                new[] { "about", "Actos(r)\r\n3.0" },
                new[] { "open", "Open" });
            string strOutputXML = null;

            Assert.True(m_Converter.ConvertToUnicodeXML(m_strIniPath, strExcel, ref strOutputXML));

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(strOutputXML);
            // One ResEntry is written per data row, with one attribute per column named after its
            // header.
            Assert.Equal("<ResDescriptor><ResEntry Name=\"about\" English=\"Actos\u00AE3.0\" />"
                + "<ResEntry Name=\"open\" English=\"Open\" /></ResDescriptor>", xmlDoc.DocumentElement.OuterXml);
        }

        [Fact]
        public void ExportString_WritesXmlIntoNewWorkbook()
        {
            // saved as UTF-8, though it declares utf-16 as ConvertToUnicodeXML's output does
            string strEntries = "<ResDescriptor><ResEntry Name=\"hello\" English=\"Hello\" Chinese=\"\u4F60\u597D\" />"
                + "<ResEntry Name=\"bye\" English=\"Bye\" Chinese=\"\u518D\u89C1\" /></ResDescriptor>";
            string strXMLPathname = Path.Combine(m_strDir, "strings.xml");
            File.WriteAllText(strXMLPathname, "<?xml version='1.0' encoding='utf-16'?>" + strEntries, Encoding.UTF8);
            string strExcel = Path.Combine(m_strDir, "new.xls");

            Assert.True(m_Converter.ExportString(strExcel, strXMLPathname));

            string strOutputXML = null;
            // Reading back gives identical entries, so the columns keep the order in which
            // attributes first appear and no value is altered.
            Assert.True(m_Converter.ConvertToUnicodeXML(m_strIniPath, strExcel, ref strOutputXML));
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(strOutputXML);
            Assert.Equal(strEntries, xmlDoc.DocumentElement.OuterXml);
        }

        [Fact]
        public void LanguageListing_AfterConvert()
        {
            string strLanguageName = "";
            int nCodePage = 0;
            int nIndex = 0;
            // Before any conversion the language list is empty, so index 0 already returns false.
            Assert.False(m_Converter.GetLanuageName(ref strLanguageName, ref nIndex));

            string strExcel = WriteSheet(
                new[] { "Name", "English", "Chinese" },
                new[] { "hello", "Hello", "\u4F60\u597D" });
            Assert.True(m_Converter.Convert(m_strIniPath, strExcel, m_strOutPath));

            Dictionary<string, int> codePages = new Dictionary<string, int>();
            for (nIndex = 0; m_Converter.GetLanguageAndCodePage(ref strLanguageName, ref nCodePage, ref nIndex); nIndex++)
            {
                codePages[strLanguageName] = nCodePage;
            }
            // GetLanguageAndCodePage lists every INI [CodePage] entry, including Arabic and
            // Unicode, which the sheet lacks.
            Assert.Equal(new Dictionary<string, int> { { "Name", 0 }, { "English", 1252 }, { "Chinese", 936 },
                { "Arabic", 1256 }, { "Unicode", 1200 } }, codePages);

            List<string> columnLanguages = new List<string>();
            for (nIndex = 0; m_Converter.GetLanuageName(ref strLanguageName, ref nIndex); nIndex++)
            {
                columnLanguages.Add(strLanguageName);
            }
            // GetLanuageName gives only the sheet's header columns, Name included, in sheet order.
            Assert.Equal(new[] { "Name", "English", "Chinese" }, columnLanguages);
        }
    }
}
