/*
 * Turns the first sheet of a spreadsheet of translated strings into a sectioned text string file,
 * or into an XML string, and is exposed to COM through IExcelConverter. Convert, ConvertToUnicode
 * and ConvertToUnicodeXML each open a MicrosoftExcelClient, read "sheet1$" into a DataTable, and
 * load the SpecialChars section of an INI file; the two file converters also load its CodePage
 * section before walking every row and column. A column whose language maps to code page 0 holds
 * section names and yields "name=" lines, and other mapped columns yield "string=" lines.
 * GetLanuageName and GetLanguageAndCodePage read back the language tables that a conversion leaves
 * in fields. In ConvertToUnicode, a column named "Arabic" goes through UnicodeTOArabic, which
 * swaps letters for contextual presentation forms using _aKeyInfo and the shared
 * PrevAffectsNextJoining state.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Xml;
using aejw;
using N_MicrosoftExcelClient;

namespace ExcelConverter
{
    /// <summary>
    /// ClassInterfaceType.None gives COM clients no generated class interface, so they reach this
    /// object only through IExcelConverter; registration and late-bound creation use the ProgId and
    /// Guid, and changing either breaks existing registrations.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("ExcelConverter.ResExcelConverter")]
    [Guid("72426D2C-ADEE-4367-8E61-D41F77E1B513")]
    public class ResExcelConverter : IExcelConverter
    {
        /// <summary>
        /// Every conversion or export call replaces this with a new client, opens its connection
        /// and closes it again before a normal return.
        /// </summary>
        MicrosoftExcelClient m_ExcelClient = null;
        /// <summary>
        /// Maps a language name to a code page. Convert and ConvertToUnicode load it from the INI
        /// "CodePage" section, and ConvertToUnicode also adds names it resolves through
        /// Encoding.GetEncoding. It stays null until one of those runs.
        /// </summary>
        Hashtable m_LanguageName2CodePage = null;
        /// <summary>
        /// Keyed by DataTable column index (a boxed int) and valued by the trimmed language name. A
        /// column gets an entry only if it resolved to a code page, so the keys can have gaps.
        /// </summary>
        Hashtable m_LanguageArray = null;
        // mark the previous char is treat as Joining or not
        int PrevAffectsNextJoining = 0;
        /// <summary>
        /// Holds the four presentation-form code points of one letter, and a 0 in any slot means
        /// the letter lacks that form, so GUI__GetPresentationForm falls back to Isolated.
        /// _GetTableIndex picks the row of _aKeyInfo. A nonzero Medial is also what lets a letter
        /// join to the letter after it.
        /// </summary>
        public struct KEY_INFO
        {
            public ushort Isolated;
            public ushort Final;
            public ushort Initial;
            public ushort Medial;

            public KEY_INFO(ushort isolated, ushort final, ushort initial, ushort medial)
            {
                Isolated = isolated;
                Final = final;
                Initial = initial;
                Medial = medial;
            }
        }
        // BASIC arabic presentation form, 42 char
        KEY_INFO[] _aKeyInfo = new KEY_INFO[42]{
           new KEY_INFO(0xFE80,                0,                0, 0), //  0x0621
           new KEY_INFO(0xFE81, 0xFE82,                0,         0), //  0x0622
           new KEY_INFO(0xFE83, 0xFE84,                0,         0), //  0x0623
           new KEY_INFO(0xFE85, 0xFE86,                0,         0), //  0x0624
           new KEY_INFO(0xFE87, 0xFE88,                0,         0), //  0x0625
           new KEY_INFO(0xFE89, 0xFE8A, 0xFE8B, 0xFE8C), //  0x0626
           new KEY_INFO(0xFE8D, 0xFE8E,                0,         0), //  0x0627
           new KEY_INFO(0xFE8F, 0xFE90, 0xFE91, 0xFE92), //  0x0628
           new KEY_INFO(0xFE93, 0xFE94,                0,         0), //  0x0629
           new KEY_INFO(0xFE95, 0xFE96, 0xFE97, 0xFE98), //  0x062A
           new KEY_INFO(0xFE99, 0xFE9A, 0xFE9B, 0xFE9C), //  0x062B
           new KEY_INFO(0xFE9D, 0xFE9E, 0xFE9F, 0xFEA0), //  0x062C
           new KEY_INFO(0xFEA1, 0xFEA2, 0xFEA3, 0xFEA4), //  0x062D
           new KEY_INFO(0xFEA5, 0xFEA6, 0xFEA7, 0xFEA8), //  0x062E
           new KEY_INFO(0xFEA9, 0xFEAA,                0,         0), //  0x062F
           new KEY_INFO(0xFEAB, 0xFEAC,                0,         0), //  0x0630
           new KEY_INFO(0xFEAD, 0xFEAE,                0,         0), //  0x0631
           new KEY_INFO(0xFEAF, 0xFEB0,                0,         0), //  0x0632
           new KEY_INFO(0xFEB1, 0xFEB2, 0xFEB3, 0xFEB4), //  0x0633
           new KEY_INFO(0xFEB5, 0xFEB6, 0xFEB7, 0xFEB8), //  0x0634
           new KEY_INFO(0xFEB9, 0xFEBA, 0xFEBB, 0xFEBC), //  0x0635
           new KEY_INFO(0xFEBD, 0xFEBE, 0xFEBF, 0xFEC0), //  0x0636
           new KEY_INFO(0xFEC1, 0xFEC2, 0xFEC3, 0xFEC4), //  0x0637
           new KEY_INFO(0xFEC5, 0xFEC6, 0xFEC7, 0xFEC8), //  0x0638
           new KEY_INFO(0xFEC9, 0xFECA, 0xFECB, 0xFECC), //  0x0639
           new KEY_INFO(0xFECD, 0xFECE, 0xFECF, 0xFED0), //  0x063A
           new KEY_INFO(0xFED1, 0xFED2, 0xFED3, 0xFED4), //  0x0641
           new KEY_INFO(0xFED5, 0xFED6, 0xFED7, 0xFED8), //  0x0642
           new KEY_INFO(0xFED9, 0xFEDA, 0xFEDB, 0xFEDC), //  0x0643
           new KEY_INFO(0xFEDD, 0xFEDE, 0xFEDF, 0xFEE0), //  0x0644
           new KEY_INFO(0xFEE1, 0xFEE2, 0xFEE3, 0xFEE4), //  0x0645
           new KEY_INFO(0xFEE5, 0xFEE6, 0xFEE7, 0xFEE8), //  0x0646
           new KEY_INFO(0xFEE9, 0xFEEA, 0xFEEB, 0xFEEC), //  0x0647
           new KEY_INFO(0xFEED, 0xFEEE,                0,         0), //  0x0648
           new KEY_INFO(0xFEEF, 0xFEF0,                0,         0), //  0x0649
           new KEY_INFO(0xFEF1, 0xFEF2, 0xFEF3, 0xFEF4), //  0x064A
           new KEY_INFO(0xFB56, 0xFB57, 0xFB58, 0xFB59), //  0x067E
           new KEY_INFO(0xFB7A, 0xFB7B, 0xFB7C, 0xFB7D), //  0x0686
           new KEY_INFO(0xFB8A, 0xFB8B,                0,         0), //  0x0698
           new KEY_INFO(0xFB8E, 0xFB8F, 0xFB90, 0xFB91), //  0x06A9
           new KEY_INFO(0xFB92, 0xFB93, 0xFB94, 0xFB95), //  0x06AF
           new KEY_INFO(0xFBFC, 0xFBFD, 0xFBFE, 0xFBFF), //  0x06CC
        };

        public bool Export(string strPathName, string str)
        {
            MessageBox.Show("Hello!");
            XmlDocument xmlDoc = new XmlDocument();

            return true;
        }

        /// <summary>
        /// Opens a client on strPathName, hands both paths to SaveFP2toExcel and returns its
        /// result; the connection is closed once that call returns.
        /// </summary>
        public bool ExportString(string strPathName, string strXMLPathname)
        {
            m_ExcelClient = new MicrosoftExcelClient(strPathName);
            m_ExcelClient.openConnection();
            bool ret = m_ExcelClient.SaveFP2toExcel(strPathName, strXMLPathname);
            m_ExcelClient.closeConnection();
            return ret;
        }

        /// <summary>
        /// Looks up the language name that the last Convert or ConvertToUnicode stored for column
        /// index nIndex. It returns false before any conversion, or when nIndex is not below the
        /// number of stored entries. Keys are column indexes that can have gaps, so an index below
        /// the count can still find no entry; the cast then yields a null name while the method
        /// returns true.
        /// </summary>
        public bool GetLanuageName(ref string strLanguageName, ref int nIndex)
        {
            if (m_LanguageArray == null)
            {
                return false;
            }
            if (m_LanguageArray.Keys.Count <= nIndex)
            {
                return false;
            }
            strLanguageName = (string)m_LanguageArray[nIndex];
            return true;
        }
        /// <summary>
        /// Returns the nIndex-th key of m_LanguageName2CodePage together with its code page.
        /// Positions follow the Hashtable's own enumeration order, not the order of the INI
        /// section, so a caller visits every entry by counting nIndex up from 0 until false. A
        /// prior Convert or ConvertToUnicode must have run, because the table is read without a
        /// null test.
        /// </summary>
        public bool GetLanguageAndCodePage(ref string strLanguageName, ref int nCodePage, ref int nIndex)
        {
            if (m_LanguageName2CodePage.Keys.Count <= nIndex)
            {
                return false;
            }
            // Copies the keys into an array on every call so that a position can be indexed; a
            // full walk over n entries therefore copies all n keys n times.
            object[] languageNames = new object[m_LanguageName2CodePage.Keys.Count];
            m_LanguageName2CodePage.Keys.CopyTo(languageNames, 0);
            strLanguageName = languageNames[nIndex].ToString();
            // Unboxes the stored value, so every value in the table must be a boxed int or this
            // cast throws.
            nCodePage = (int)m_LanguageName2CodePage[strLanguageName];
            return true;
        }
        /// <summary>
        /// Writes a sectioned string file to strOutPath from sheet1 of strExcel, using strResIni
        /// for code pages and replacements. Each column's language is looked up in the CodePage
        /// section. String cells are encoded with their own column's code page, while the header,
        /// name lines and row breaks use one file-wide code page: 1200 if some column is named
        /// "Unicode", otherwise 0. Returns false on an unreadable sheet, or when a Unicode file has
        /// a column with a different nonzero code page.
        /// </summary>
        public bool Convert(string strResIni, string strExcel, string strOutPath)
        {
            m_ExcelClient = new MicrosoftExcelClient(strExcel);
            m_ExcelClient.openConnection();

            DataTable dt = null;
            try
            {
                // The sheet must be named sheet1. Any exception while reading it is reported and
                // turns into a false result before the output file is created.
                string strSQL = "select * from [sheet1$]";
                dt = m_ExcelClient.readForSpecificQuery(strSQL);
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("Error  file format:" + strExcel);
                return false;
            }
            // FileMode.Create truncates an existing file, so an earlier output is lost even if a
            // later check aborts the conversion.
            FileStream fs = new FileStream(strOutPath, FileMode.Create);

            /// Get target code page of every language
            cIni ini = new cIni(strResIni);
            // Both language tables are rebuilt here, which discards what an earlier conversion
            // left for the lookup methods.
            m_LanguageName2CodePage = new Hashtable(127);
            m_LanguageArray = new Hashtable(127);
            Hashtable SpecialChars = new Hashtable(17);

            ini.ReadTotalSection("CodePage", ref m_LanguageName2CodePage);
            ini.ReadTotalSectionSpecialChar("SpecialChars", ref SpecialChars);

            // Maps a column index to its code page, only for columns whose language was found; the
            // row loop writes nothing for any other column.
            Hashtable ColIdx2CodePage = new Hashtable(127);
            bool MetResLanSection = false;

            /// 1) Check if we build unicode string file ?
            ///       Found if there is any column named "Unicode"
            /// 2) Get the target code page of columns (languages), 
            ///     insert the colmn index and target code page into " ColIdx2CodePage"
            int UnicodeCodePage = 0;
            // First pass: a column whose trimmed name is exactly "Unicode" switches the whole file
            // to code page 1200 (UTF-16 little-endian). A name like "Unicode1" does not trigger it
            // in this pass.
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                DataColumn col = dt.Columns[i];
                string language = col.ColumnName;
                language = language.Trim();
                if ("Unicode" == language)
                {
                    UnicodeCodePage = 1200;
                    break;
                }
            }
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                DataColumn col = dt.Columns[i];
                // Columns with an empty caption are left out entirely and never reach the lookup
                // or the maps.
                if (col.Caption.Length == 0)
                {
                    continue;
                }
                string language = col.ColumnName;
                language = language.Trim();

            //If language is "Unicode1", change to "Unicode"
                if (IsPrefixn("Unicode", language))
                {
                    // Through IsPrefixn, "Unicode", "Unicode1" and "Unicode23" all look up the
                    // single "Unicode" entry, while "UnicodeX" does not.
                    language = "Unicode";
                }

                // An unknown language only warns. Its column stays out of ColIdx2CodePage and is
                // silently left out of every row.
                if (!m_LanguageName2CodePage.ContainsKey(language))
                {
                    MessageBox.Show("Warning : Can not find code page of " + col.ColumnName + ". ");
                }
                else
                {
                    m_LanguageArray[i] = language;
                    // Code page 0 marks the name column. In a Unicode file every other mapped
                    // column must map to 1200, so a column mapped to, say, 1252 aborts the run
                    // after closing the output, which is still empty at this point.
                    int cp = (int)m_LanguageName2CodePage[language];
                    ColIdx2CodePage[i] = cp;
                    /// stop when we build unicode, but met code page is not 0
                    if (cp != 0 && UnicodeCodePage == 1200 && cp != UnicodeCodePage)
                    {
                        MessageBox.Show("Unicode string file confused ! Maybe you have mixed ANSI and UNICODE string file");
                        fs.Close();
                        m_ExcelClient.closeConnection();
                        return false;
                    }
                }
            }

            if (UnicodeCodePage == 1200)
            {
                // unicode byte order mark (0xfeff)
                byte[] magic = { 0xff, 0xfe };
                // Encoding.GetBytes never emits a byte order mark, so for code page 1200 it is
                // written by hand before anything else.
                fs.Write(magic, 0, magic.Length);
            }

            // Every output starts with this header and a blank line, encoded in the file-wide code
            // page like the name lines.
            string strLine = string.Format("magic=actos 3.0 string file\r\n\r\n");
            // With no Unicode column, UnicodeCodePage stays 0, which Encoding.GetEncoding maps to
            // the system's default code page.
            byte[] line = Encoding.GetEncoding(UnicodeCodePage).GetBytes(strLine);
            fs.Write(line, 0, line.Length);

            /// write to file name at first line
            foreach (DataRow dr in dt.Rows)
            {
                // Columns are written in sheet order. Cells that come before the name column in a
                // row are written before that row's name line.
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    /// write string to file
                    if (ColIdx2CodePage.ContainsKey(i))
                    {
                        // The "as string" cast turns non-text cells, such as numbers or DBNull,
                        // into null; RelpalceSpecialChars ignores null, and string.Format writes
                        // it as an empty value.
                        string file_name = dr[i] as string;
                        RelpalceSpecialChars(ref file_name, SpecialChars);
                        int nCodePage = (int)ColIdx2CodePage[i];
                        if (nCodePage == 0)
                        {
                            // is reslan section
                            if (file_name == null || file_name.Length == 0)
                            {
                                // An empty name cell ends the rest of this row's columns, but the
                                // row's closing line break is still written. With the name column
                                // first, a row with no name leaves only a blank line.
                                break;
                            }
                            // A literal "[RESLAN]" name suppresses the default section that is
                            // otherwise appended after the rows.
                            if ("[RESLAN]" == file_name)
                            {
                                MetResLanSection = true;
                            }
                            // A name line begins with a line break that sets each section off from
                            // the one before; a cell "[MENU]" gives CR LF, "name=[MENU]", CR LF.
                            strLine = string.Format("\r\nname={0}\r\n", file_name);
                            // Name lines switch to the file-wide encoding, because their column's
                            // code page 0 would select the default code page even in a Unicode
                            // file.
                            nCodePage = UnicodeCodePage;
                        }
                        else
                        {
                            if (file_name != null)
                            {
                                char[] separator = { '\r', '\n' };

                                //delete all \r\n in the string
                                int nNuIdx = file_name.IndexOfAny(separator);
                                // Removes carriage returns and line feeds one character at a time
                                // so that a multi-line cell collapses into one "string=" line;
                                // "a\r\nb" becomes "ab".
                                while (nNuIdx >= 0)
                                {
                                    file_name = file_name.Remove(nNuIdx, 1);
                                    nNuIdx = file_name.IndexOfAny(separator);
                                }
                            }

                            strLine = string.Format("string={0}\r\n", file_name);
                        }
                        // Each string cell uses its own column's code page, so a non-Unicode file
                        // can hold lines in several encodings one after another.
                        line = Encoding.GetEncoding(nCodePage).GetBytes(strLine); //format the String
                        fs.Write(line, 0, line.Length);
                    }
                }
                /// change line
                strLine = string.Format("\r\n");
                // The blank line after each row uses the file-wide encoding, like the header.
                line = Encoding.GetEncoding(UnicodeCodePage).GetBytes(strLine);
                fs.Write(line, 0, line.Length);
            }

            /// add [RESLAN] section by default
            strLine = "";
            // Runs only when no row named a "[RESLAN]" section. It writes "name=[RESLAN]" once,
            // then a "string=" line with the untrimmed column name for each column whose trimmed
            // name maps to a nonzero code page. For columns Name (mapped to 0), English and
            // French, it writes "name=[RESLAN]", "string=English", "string=French".
            for (int i = 0; i < dt.Columns.Count && !MetResLanSection; i++)
            {
                DataColumn col = dt.Columns[i];
                string language = col.ColumnName;
                language = language.Trim();
                if (!m_LanguageName2CodePage.ContainsKey(language))
                {
                    MessageBox.Show("Can not find code page of " + col.ColumnName);
                    continue;
                }

                int cp = (int)m_LanguageName2CodePage[language];
                if (cp == 0)
                {
                    continue;
                }
                // An empty strLine marks that no entry has been written yet, so the section name
                // goes out only together with the first language.
                if (strLine == null || strLine.Length == 0)
                {
                    strLine = string.Format("name=[RESLAN]\r\nstring={0}\r\n", col.ColumnName);
                }
                else
                {
                    strLine = string.Format("string={0}\r\n", col.ColumnName);
                }
                line = Encoding.GetEncoding(UnicodeCodePage).GetBytes(strLine); //format the String
                fs.Write(line, 0, line.Length);
            }

            fs.Close();
            m_ExcelClient.closeConnection();
            
            return true;
        }

        /// <summary>
        /// Walks the rows and columns like Convert, but writes every line through one UTF-16
        /// StreamWriter, so code pages only tell the name column (0) apart from string columns.
        /// Column names missing from the CodePage section are tried as encoding names through
        /// Encoding.GetEncoding and cached. Cells in a column named exactly "Arabic" are reshaped
        /// into presentation forms. Unlike Convert, it has no "Unicode" column check and does not
        /// rename "Unicode1" style names.
        /// </summary>
        public bool ConvertToUnicode(string strResIni, string strExcel, string strOutPath)
        {
            m_ExcelClient = new MicrosoftExcelClient(strExcel);
            m_ExcelClient.openConnection();

            DataTable dt = null;
            try
            {
                string strSQL = "select * from [sheet1$]";
                dt = m_ExcelClient.readForSpecificQuery(strSQL);
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("Error file format:" + strExcel);
                return false;
            }
            FileStream fs = new FileStream(strOutPath, FileMode.Create);
            // Encoding.Unicode makes the writer emit the FF FE byte order mark on its first write,
            // so no mark is written by hand here.
            StreamWriter sw = new StreamWriter(fs, Encoding.Unicode);

            /// Get target code page of every language
            cIni ini = new cIni(strResIni);
            m_LanguageName2CodePage = new Hashtable(127);
            m_LanguageArray = new Hashtable(127);
            Hashtable SpecialChars = new Hashtable(17);

            ini.ReadTotalSection("CodePage", ref m_LanguageName2CodePage);
            ini.ReadTotalSectionSpecialChar("SpecialChars", ref SpecialChars);

            Hashtable ColIdx2CodePage = new Hashtable(127);
            bool MetResLanSection = false;

            // Unlike Convert, empty captions are not skipped up front; an empty trimmed name is
            // skipped only when the CodePage table lacks it.
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                DataColumn col = dt.Columns[i];
                string language = col.ColumnName;
                language = language.Trim();

                int nCodePage = 0;
                if (!m_LanguageName2CodePage.ContainsKey(language))
                {
                    //自动根据被调用电脑的本地代码页自动识别
                    if (language.Length == 0)
                    {
                        continue;
                    }
                    try
                    {
                        // A name such as "windows-1252" resolves to its Windows code page, 1252.
                        // The value is cached in the table, so later lookups, including the
                        // [RESLAN] pass, find it.
                        nCodePage = System.Text.Encoding.GetEncoding(language).WindowsCodePage;
                        m_LanguageName2CodePage[language] = nCodePage; //加入映射表以后不用每次都去识别
                    }
                    catch (Exception)
                    {
                        // A name that is neither in the INI file nor a known encoding is reported,
                        // and its column is left out of the output.
                        MessageBox.Show("Can not find language :" + col.ColumnName + " in " + strResIni);
                        continue;
                    }
                }
                nCodePage = (int)m_LanguageName2CodePage[language];
                m_LanguageArray[i] = language;
                ColIdx2CodePage[i] = nCodePage;
            }
            //Add File Header


            /**
            * 输出文件编码全部采用unicode
            * 而不使用每列语言标示的本地代码页进行输出，这样当文件中存在多种语言时，不会造成中文乱码
            */
            string strLine = string.Format("magic=actos 3.0 string file\r\n\r\n");
            sw.Write(strLine);

            /// write to file name at first line
            foreach (DataRow dr in dt.Rows)
            {
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    /// write string to file
                    if (ColIdx2CodePage.ContainsKey(i))
                    {
                        string file_name = dr[i] as string;
                        RelpalceSpecialChars(ref file_name, SpecialChars);

                        int nCodePage = (int)ColIdx2CodePage[i];
                        // Name lines need no change of encoding here, because the writer encodes
                        // all text the same way.
                        if (nCodePage == 0)
                        {
                            // is reslan section
                            if (file_name == null || file_name.Length == 0)
                            {
                                // As in Convert, an empty name cell stops the rest of the row and
                                // leaves only the row's blank line.
                                break;
                            }
                            if ("[RESLAN]" == file_name)
                            {
                                MetResLanSection = true;
                            }
                            strLine = string.Format("\r\nname={0}\r\n", file_name);
                        }
                        else
                        {
                            // remove "\r\n"
                            if (file_name != null)
                            {
                                char[] separator = { '\r', '\n' };

                                //delete all \r\n in the string
                                int nNuIdx = file_name.IndexOfAny(separator);
                                while (nNuIdx >= 0)
                                {
                                    file_name = file_name.Remove(nNuIdx, 1);
                                    nNuIdx = file_name.IndexOfAny(separator);
                                }
                                /// convert string to Arabic presentation form	
                                string colName = dt.Columns[i].ColumnName;
                                if ("Arabic" == colName)
                                {
                                    // The check above compares the untrimmed column name, so "
                                    // Arabic" is not shaped. UnicodeTOArabic works in place and
                                    // writes '\0' where a character was merged into a ligature,
                                    // and those zeros are stripped when the string is rebuilt.
                                    char[] sourceStr = file_name.ToCharArray();
                                    UnicodeTOArabic(sourceStr, sourceStr.Length);
                                    file_name = new string(sourceStr).Replace("\0", "");
                                }
                            }
                            strLine = string.Format("string={0}\r\n", file_name);
                        }
                        sw.Write(strLine); //format the String
                    }
                }
                /// change line
                strLine = string.Format("\r\n");
                sw.Write(strLine);
            }

            /// add [RESLAN] section by default
            strLine = "";
            // Writes the same default [RESLAN] section as Convert. Names that Encoding.GetEncoding
            // resolved earlier are now in the table, so they no longer warn here.
            for (int i = 0; i < dt.Columns.Count && !MetResLanSection; i++)
            {
                DataColumn col = dt.Columns[i];
                string language = col.ColumnName;
                language = language.Trim();
                if (!m_LanguageName2CodePage.ContainsKey(language))
                {
                    MessageBox.Show("Can not find code page of " + col.ColumnName);
                    continue;
                }

                int cp = (int)m_LanguageName2CodePage[language];
                if (cp == 0)
                {
                    continue;
                }
                if (strLine == null || strLine.Length == 0)
                {
                    strLine = string.Format("name=[RESLAN]\r\nstring={0}\r\n", col.ColumnName);
                }
                else
                {
                    strLine = string.Format("string={0}\r\n", col.ColumnName);
                }

                sw.Write(strLine);
            }
            // Closing the writer flushes its buffered text and also closes fs, so the later
            // fs.Close has nothing left to do.
            sw.Close();
            fs.Close();
            m_ExcelClient.closeConnection();

            return true;
        }

        /// <summary>
        /// Returns the sheet as XML text in strOutputXML instead of writing a file. The result has
        /// a ResDescriptor root with one ResEntry per row and one attribute per named column,
        /// holding the cell text after special-character replacement and removal of CR and LF. No
        /// code page table is read and no column is treated as a name column; the INI file supplies
        /// only the SpecialChars section.
        /// </summary>
        public bool ConvertToUnicodeXML(string strResIni, string strExcel, ref string strOutputXML)
        {
            m_ExcelClient = new MicrosoftExcelClient(strExcel);
            m_ExcelClient.openConnection();

            DataTable dt = null;
            try
            {
                string strSQL = "select * from [sheet1$]";
                dt = m_ExcelClient.readForSpecificQuery(strSQL); //excel -> DB.dt
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("Error file format:" + strExcel);
                return false;
            }

            // The declaration says utf-16, and InnerXml returns it as part of the string, so
            // whoever writes strOutputXML to disk must use UTF-16 for the file and the declaration
            // to agree.
            string strVerInfo = @"version='1.0' encoding='utf-16'";
            XmlDocument xmlDoc = new XmlDocument();
            XmlProcessingInstruction instruction = xmlDoc.CreateProcessingInstruction("xml", strVerInfo);
            xmlDoc.AppendChild(instruction);

            XmlElement ResDescriptor = xmlDoc.CreateElement("ResDescriptor");
            xmlDoc.AppendChild(ResDescriptor);

            cIni iniSpecChar = new cIni(strResIni);
            Hashtable SpecialChars = new Hashtable(17);
            iniSpecChar.ReadTotalSectionSpecialChar("SpecialChars", ref SpecialChars);

            // Counts rows from 1 for the trace text built for each cell.
            int nRowNum = 0; //only for tracing record of Error
            //每行
            foreach (DataRow dr in dt.Rows)
            {
                nRowNum++;

                XmlElement ResEntry = xmlDoc.CreateElement("ResEntry");
                //每列
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    if (dt.Columns[i].ColumnName.Length != 0)
                    {
                        string strTraceInfo = string.Format("Row:{0},ColName:{1}", nRowNum, dt.Columns[i].ColumnName.Trim());
                        // Attribute names come from trimmed column headers. Two columns with the
                        // same trimmed name set the same attribute, so the later column's value
                        // wins.
                        string strColName = dt.Columns[i].ColumnName.Trim();
                        string strCellValue = dr[i] as string;
                        
                        // Empty or non-text cells arrive as null and skip the replacement and
                        // line-break steps.
                        if (strCellValue == null)
                            ResEntry.SetAttribute(strColName, strCellValue);
                        else
                        {
                            RelpalceSpecialChars(ref strCellValue, SpecialChars);
                             //delete all \r\n in the string  
                            char[] separator = { '\r', '\n' };

                            int nNuIdx = strCellValue.IndexOfAny(separator);
                            while (nNuIdx >= 0)
                            {
                                strCellValue = strCellValue.Remove(nNuIdx, 1);
                                nNuIdx = strCellValue.IndexOfAny(separator);
                            }

                            // An exception from SetAttribute is shown in a message box; that cell
                            // is left out and the row goes on.
                            try
                            {
                                ResEntry.SetAttribute(strColName, strCellValue);
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(ex.Message);
                            }
                        }
                    }
                }
                // A row goes under the root only if it gained at least one attribute.
                if(ResEntry.HasAttributes)
                    ResDescriptor.AppendChild(ResEntry);
            }

            m_ExcelClient.closeConnection();

            // InnerXml includes the processing instruction, so the returned text starts with the
            // xml declaration.
            strOutputXML = xmlDoc.InnerXml;
            return true;
        }


        //-----Added for Excel <-> fp2 string-------
        //Check if IsPrefixn
        private bool IsPrefixn(string strPrefix, string strContent)
        {
            // The prefix goes into the pattern unescaped, so it is read as regex syntax. With
            // "Unicode" the pattern accepts "Unicode" and "Unicode12" but rejects "Unicode_1" and
            // "MyUnicode".
            string strRegex = String.Format(@"^{0}\d*$", strPrefix);
            Regex regex = new Regex(strRegex);
            return regex.IsMatch(strContent);
        }

        //replacing special characters
        private void RelpalceSpecialChars(ref string str, Hashtable SpecialChars)
        {
            // Null or empty input is left unchanged, so callers can pass cells that held no text.
            if (str == null || str.Length == 0)
            {
                return;
            }
            // Keys are applied one after another in Hashtable order, each to the result of the
            // previous replacement. Where one replacement produces another key's text, the outcome
            // therefore depends on that order.
            foreach (string SpecialChar in SpecialChars.Keys)
            {
                string escapedPatern = Regex.Escape(SpecialChar);
                // Each key is escaped and matched literally but without regard to case, so a key
                // "ab" also replaces "AB" and "Ab".
                Regex regex = new Regex(escapedPatern, RegexOptions.IgnoreCase);
                if (!regex.IsMatch(str))
                {
                    continue;
                }
                // A key whose value is not a string is skipped, and its matches stay in place.
                string replace = SpecialChars[SpecialChar] as string;
                if (replace != null)
                {
                    str = regex.Replace(str, replace);
                }
            }
        }

        /// <summary>
        /// Returns 1 for any char from 0x600 to 0x6FF inclusive and 0 otherwise; only chars that
        /// return 1 are sent to shaping.
        /// </summary>
        private int GUI__IsArabicCharacter(char c)
        {
            if ((c < 0x600) || (c > 0x6FF))
                return 0;
            return 1;
        }

        /// <summary>
        /// Returns 1 if c falls in one of the listed ranges or single values, and 0 otherwise. The
        /// tests run from low to high, so each "c &lt; X" line only sees values that earlier lines
        /// have not settled, and the first test that matches decides. GUI__GetPresentationForm uses
        /// the result so that a flagged char neither ends a joining run nor counts as the next
        /// letter.
        /// </summary>
        private int GUI_BIDI_IsNSM(char c)
        {
            // Everything below 0x0300, including all ASCII, returns 0 at once.
            if (c < 0x0300) return 0;
            if (c < 0x0370) return 1;
            if (c < 0x0483) return 0;
            if (c < 0x048A) return 1;
            if (c < 0x0591) return 0;
            if (c < 0x05BE) return 1;
            switch (c)
            {
                case '\x05BF': return 1;
                case '\x05C1': return 1;
                case '\x05C2': return 1;
                case '\x05C4': return 1;
                default: break;
            }
            if (c == '\x05C5' || c == '\x05C7') return 1;
            if (c < 0x0610) return 0;
            if (c < 0x061B) return 1;
            if (c < 0x064B) return 0;
            if (c < 0x0660 || c == '\x0670') return 1;
            if (c < 0x0670) return 0;
            if (c < 0x06D6 || c == '\x06DD' || c == '\x06E5' || c == '\x06E6' || c == '\x06E9') return 0;
            if (c < 0x06EE) return 1;
            if (c == '\x0711') return 1;
            if (c < 0x0730) return 0;
            if (c < 0x074D) return 1;
            if (c == '\x07B1') return 0;
            if (c < 0x07A6) return 0;
            if (c < 0x0903) return 1;
            if (c == '\x093C') return 1;
            if (c < 0x0941) return 0;
            if (c < 0x0949) return 1;
            switch (c)
            {
                case '\x094D': return 1;
                case '\x0951': return 1;
                default: break;
            }
            if (c == '\x0952' || c == '\x0953' || c == '\x0954' || c == '\x0962' || c == '\x0963' || c == '\x0981' || c == '\x09BC') return 1;
            if (c < 0x09C1) return 0;
            if (c < 0x09C5) return 1;
            switch (c)
            {
                case '\x09CD': return 1;
                case '\x09E2': return 1;
                case '\x09E3': return 1;
                case '\x0A01': return 1;
                default: break;
            }
            if (c == '\x0A02' || c == '\x0A3C') return 1;
            if (c < 0x0A41) return 0;
            if (c < 0x0A4E) return 1;
            if (c < 0x0A70) return 0;
            if (c < 0x0A72) return 1;
            if (c == '\x0A81' || c == '\x0A82' || c == '\x0ABC') return 1;
            if (c < 0x0AC1) return 0;
            if (c < 0x0AC9) return 1;
            switch (c)
            {
                case '\x0ACD': return 1;
                case '\x0AE2': return 1;
                case '\x0AE3': return 1;
                case '\x0B01': return 1;
                case '\x0B3C': return 1;
                default: break;
            }
            if (c == '\x0B3F') return 1;
            if (c < 0x0B41) return 0;
            if (c < 0x0B44) return 1;
            switch (c)
            {
                case '\x0B4D': return 1;
                case '\x0B56': return 1;
                case '\x0B82': return 1;
                case '\x0BC0': return 1;
                default: break;
            }
            if (c == '\x0BCD') return 1;
            if (c < 0x0C3E) return 0;
            if (c < 0x0C41) return 1;
            if (c < 0x0C46) return 0;
            if (c < 0x0C57) return 1;
            switch (c)
            {
                case '\x0CBC': return 1;
                case '\x0CCC': return 1;
                case '\x0CCD': return 1;
                case '\x0D41': return 1;
                default: break;
            }
            if (c == '\x0D42' || c == '\x0D43' || c == '\x0D4D' || c == '\x0DCA') return 1;
            if (c < 0x0DD2) return 0;
            if (c < 0x0DD5) return 1;
            if (c == '\x0DD6' || c == '\x0E31') return 1;
            if (c < 0x0E34) return 0;
            if (c < 0x0E3B) return 1;
            if (c < 0x0E47) return 0;
            if (c < 0x0E4F) return 1;
            if (c == '\x0EB1') return 1;
            if (c < 0x0EB4) return 0;
            if (c < 0x0EBD) return 1;
            if (c < 0x0EC8) return 0;
            if (c < 0x0ECF) return 1;
            if (c == '\x0F18' || c == '\x0F19' || c == '\x0F35' || c == '\x0F37' || c == '\x0F39') return 1;
            if (c < 0x0F71 || c == '\x0F7F' || c == '\x0F85') return 0;
            if (c < 0x0F88) return 0;
            if (c < 0x0F90) return 0;
            if (c < 0x0FBE) return 1;
            if (c == '\x0FC6') return 1;
            if (c < 0x102D || c == '\x1031' || c == '\x1038') return 0;
            if (c < 0x1040) return 1;
            if (c == '\x1058' || c == '\x1059' || c == '\x135F' || c == '\x1712' || c == '\x1713' || c == '\x1714') return 1;
            if (c < 0x1732) return 0;
            if (c < 0x1735) return 1;
            if (c == '\x1752' || c == '\x1753' || c == '\x1772' || c == '\x1773') return 1;
            if (c < 0x17B7) return 0;
            if (c < 0x17BE) return 1;
            if (c == '\x17C6') return 1;
            if (c < 0x17C9) return 0;
            if (c < 0x17D4) return 1;
            switch (c)
            {
                case '\x17DD': return 1;
                case '\x180B': return 1;
                default: break;
            }
            if (c == '\x180C' || c == '\x180D' || c == '\x18A9') return 1;
            if (c < 0x1920) return 0;
            if (c < 0x1923) return 1;
            if (c < 0x1927) return 0;
            if (c < 0x192C) return 1;
            switch (c)
            {
                case '\x1932': return 1;
                case '\x1939': return 1;
                default: break;
            }
            if (c == '\x193A' || c == '\x193B' || c == '\x1A17' || c == '\x1A18') return 1;
            if (c < 0x1DC0) return 0;
            if (c < 0x1DC4) return 1;
            if (c < 0x20D0) return 0;
            if (c < 0x20EC) return 1;
            if (c < 0x302A) return 0;
            if (c < 0x3030) return 1;
            if (c == '\x3099' || c == '\x309A' || c == '\xA802' || c == '\xA806' || c == '\xA80B' || c == '\xA825' || c == '\xA826' || c == '\xFB1E') return 1;
            if (c < 0xFE00) return 0;
            if (c < 0xFE10) return 1;
            if (c < 0xFE20) return 0;
            if (c < 0xFE30) return 1;
            // Values past the last listed range, from 0xFE30 upward, return 0.
            return 0;
        }

        /// <summary>
        /// Maps a letter to its row in _aKeyInfo: 0x0621 to 0x063A go to rows 0 to 25, 0x0641 to
        /// 0x064A to rows 26 to 35, and six single values to rows 36 to 41. Anything else returns
        /// 0, which callers read as "not in the table", so GUI__GetPresentationForm never reads row
        /// 0.
        /// </summary>
        private int _GetTableIndex(char c)
        {
            if (c < 0x621)
                return 0;
            if (c > 0x6CC)
                return 0;
            if (c >= 0x621 && c <= 0x63A)
                return c - 0x621;
            // For example, 0x0644 gives 0x644 - 0x641 + 0x1a = 3 + 26 = 29, the row holding 0xFEDD
            // to 0xFEE0.
            if (c >= 0x641 && c <= 0x64A)
                return c - 0x641 + 0x1a;
            if (c == 0x67E) return 0x24;
            if (c == 0x686) return 0x25;
            if (c == 0x698) return 0x26;
            if (c == 0x6A9) return 0x27;
            if (c == 0x6AF) return 0x28;
            if (c == 0x6CC) return 0x29;
            return 0;
        }
        /// <summary>
        /// Returns one ligature code point when Char is 0x644 and Next is 0x622, 0x623, 0x625 or
        /// 0x627, and 0 otherwise. A nonzero PrevAffectsJoining picks 0xFEF6, 0xFEF8, 0xFEFA or
        /// 0xFEFC; otherwise the result is 0xFEF5, 0xFEF7, 0xFEF9 or 0xFEFB. For example, Char
        /// 0x644 and Next 0x627 after a joining letter give 0xFEFC.
        /// </summary>
        private int _GetLigature(char Char, ushort Next, int PrevAffectsJoining)
        {
            if ((Next != 0x622 && Next != 0x623 && Next != 0x625 && Next != 0x627) || Char != 0x644)
                return 0;
            if (PrevAffectsJoining != 0)
                switch (Next)
                {
                    case 0x622: return 0xFEF6;
                    case 0x623: return 0xFEF8;
                    case 0x625: return 0xFEFA;
                    case 0x627: return 0xFEFC;
                    default: return 0;
                }

            switch (Next)
            {
                case 0x622: return 0xFEF5;
                case 0x623: return 0xFEF7;
                case 0x625: return 0xFEF9;
                case 0x627: return 0xFEFB;
                default: break;
            }
            return 0;
        }

        /// <summary>
        /// Picks one output char for Char from its neighbours and from PrevAffectsNextJoining,
        /// which holds 1 when the last letter handled joins forward. A char with no table row is
        /// returned unchanged and resets that state unless GUI_BIDI_IsNSM flags it. For other chars
        /// a ligature is tried first; if there is none, whether the previous letter joins (cur) and
        /// whether this letter joins the next (next) choose Isolated, Initial, Medial or Final,
        /// falling back to Isolated when that form is 0. The state is then updated for the
        /// following call.
        /// </summary>
        char GUI__GetPresentationForm(char Char, char Next, char Prev, ref int pIgnoreNext, char NNext)
        {
            int i;
            int cur, form, next, ligature;
            int idx = _GetTableIndex(Char);
            if (idx == 0)
            {
                if (GUI_BIDI_IsNSM(Char) == 0)
                    PrevAffectsNextJoining = 0;
                return Char;
            }

            cur = PrevAffectsNextJoining;
            ligature = _GetLigature(Char, Next, cur);
            // This second call checks whether Prev and Char form the pair, with Char as the second
            // member.
            if (ligature == 0)
                ligature = _GetLigature(Prev, Char, cur);
            if (ligature != 0)
            {
                // A ligature stands for two chars, so pIgnoreNext tells UnicodeTOArabic to blank
                // the following one, and the joining state is set to 0.
                pIgnoreNext = 1;
                PrevAffectsNextJoining = 0;
                return (char)ligature;
            }

            pIgnoreNext = 0;
            // When GUI_BIDI_IsNSM flags the following char, the char after it decides joining, so
            // a flagged char between two letters keeps them connected.
            if (GUI_BIDI_IsNSM(Next) != 0 && Char != 0)
                Next = NNext;


            // next becomes 1 only when the following char has a table row and this letter has a
            // Medial form. A letter with Medial 0, such as row 6 (0xFE8D), never joins forward,
            // whatever follows it.
            i = _GetTableIndex(Next);
            if (i == 0)
                next = 0;
            else if (_aKeyInfo[idx].Medial != 0 )
	            next = 1;
            else
	            next = 0;


            // For example, 0x0628 (row 7) with a joining letter before it and a table letter after
            // it has cur = 1 and next = 1 and gets Medial 0xFE92; with nothing joining before it,
            // cur = 0 gives Initial 0xFE91.
            if (cur == 0 && next == 0)
            {
                Char = (char)_aKeyInfo[idx].Isolated;
                PrevAffectsNextJoining = 0;
            }
            else if (cur == 0 && next != 0)
            {
                form = _aKeyInfo[idx].Initial;
                PrevAffectsNextJoining = 1;
                if (form != 0)
                    Char = (char)form;
                else
                    Char = (char)_aKeyInfo[idx].Isolated;

            }
            else if (cur != 0 && next != 0)
            {
                form = _aKeyInfo[idx].Medial;
                PrevAffectsNextJoining = 1;
                if (form != 0)
                    Char = (char)form;
                else
                    Char = (char)_aKeyInfo[idx].Isolated;
            }
            else if (cur != 0 && next == 0)
            {
                // At the end of a run the Final form is used and the state is reset, so the next
                // letter starts a new run.
                form = _aKeyInfo[idx].Final;
                PrevAffectsNextJoining = 0;
                if (form != 0)
                    Char = (char)form;
                else
                    Char = (char)_aKeyInfo[idx].Isolated;
            }

            return Char;
        }

        /// <summary>
        /// Rewrites str in place, left to right, over the first length chars or up to the first
        /// '\0'. Chars outside 0x600 to 0x6FF are copied unchanged; the others go through
        /// GUI__GetPresentationForm with the raw previous, next and next-but-one chars. When a
        /// ligature forms, the char after it is overwritten with '\0' and skipped, so the array
        /// keeps its length and the caller strips the zeros. The joining state lives in the
        /// PrevAffectsNextJoining field, not in a local.
        /// </summary>
        private void UnicodeTOArabic(char[] str, int length)
        {
            int i = 0;

            int nIgnoreNext = 0;
            char sourceChar;
            char nextChar = '\0';
            char prevChar = '\0';
            char nextNextChar = '\0';
            char convertedChar;
            int isArabic;
            while (i < length)
            {
                //check if end of string
                if (str[i] == '\0')
                {
                    return;
                }

                sourceChar = str[i];
                // Neighbours beyond length read as '\0', which has no table row, so the last
                // letter of a run takes its Isolated or Final form.
                nextChar = ((i + 1) < length) ? str[i + 1] : '\0';
                nextNextChar = ((i + 2) < length) ? str[i + 2] : '\0';
                if (sourceChar == '\0')
                    return;

                //check if it is an Arabic character
                isArabic = GUI__IsArabicCharacter(sourceChar);
                //control character, keep them
                if (isArabic != 0)
                    convertedChar = GUI__GetPresentationForm(sourceChar, nextChar, prevChar, ref nIgnoreNext, nextNextChar);
                else
                {
                    convertedChar = sourceChar;
                    prevChar = '\0';
                }

                //write the converted character to string
                str[i] = convertedChar;
                i = i + 1;
                // prevChar keeps the original source char, not the shaped one, because
                // _GetLigature compares raw code points.
                prevChar = sourceChar;
                // the next char is in the ligature: mark it to be left out
                if (nIgnoreNext != 0)
                {
                    // The skipped char becomes prevChar, so the letter after a ligature sees it as
                    // its neighbour; the caller later removes the zero written here.
                    prevChar = str[i];
                    str[i] = '\0';
                    i = i + 1;
                    nIgnoreNext = 0;
                }

            }

        }
    }
}
