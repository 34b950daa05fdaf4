// Stand-in for the OLE DB Excel client: reads and writes workbooks through NPOI, in place of Excel's Windows-only OLE DB driver.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace N_MicrosoftExcelClient
{
    public class MicrosoftExcelClient
    {
        private string m_strPathName;
        private FileStream m_Stream = null;

        public MicrosoftExcelClient(string strPathName)
        {
            m_strPathName = strPathName;
        }

        public void openConnection()
        {
            // a path with no file yet is written later (ExportString)
            if (File.Exists(m_strPathName))
            {
                m_Stream = new FileStream(m_strPathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
        }

        public void closeConnection()
        {
            if (m_Stream != null)
            {
                m_Stream.Close();
                m_Stream = null;
            }
        }

        // "select * from [sheet1$]": that sheet, first row as column names, each cell's text as Excel shows it
        public DataTable readForSpecificQuery(string strSQL)
        {
            if (m_Stream == null)
            {
                throw new FileNotFoundException("No workbook", m_strPathName);
            }
            string strSheetName = Regex.Match(strSQL, @"\[(.*)\$\]").Groups[1].Value;
            IWorkbook workbook = WorkbookFactory.Create(m_Stream);
            ISheet sheet = workbook.GetSheet(strSheetName); // name matched ignoring case
            if (sheet == null)
            {
                throw new ArgumentException("No sheet " + strSheetName + " in " + m_strPathName);
            }

            DataFormatter formatter = new DataFormatter();
            IFormulaEvaluator evaluator = workbook.GetCreationHelper().CreateFormulaEvaluator();
            DataTable dt = new DataTable(strSheetName);
            IRow header = sheet.GetRow(sheet.FirstRowNum);
            int nColumns = header == null ? 0 : header.LastCellNum;
            for (int i = 0; i < nColumns; i++)
            {
                // a repeated name gets a number appended, as the driver does: Unicode, Unicode1, Unicode2 ...
                string strHeader = formatter.FormatCellValue(header.GetCell(i), evaluator);
                string strName = strHeader;
                for (int n = 1; dt.Columns.Contains(strName); n++)
                {
                    strName = strHeader + n;
                }
                dt.Columns.Add(strName, typeof(string));
            }
            for (int r = sheet.FirstRowNum + 1; r <= sheet.LastRowNum; r++)
            {
                IRow row = sheet.GetRow(r);
                DataRow dr = dt.NewRow();
                for (int i = 0; row != null && i < nColumns; i++)
                {
                    string strText = formatter.FormatCellValue(row.GetCell(i), evaluator);
                    if (strText.Length != 0)
                    {
                        dr[i] = strText;
                    }
                }
                dt.Rows.Add(dr);
            }
            return dt;
        }

        // the reverse of ConvertToUnicodeXML: each ResEntry of the XML a row, each attribute a column
        public bool SaveFP2toExcel(string strPathName, string strXMLPathname)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(File.ReadAllText(strXMLPathname));

            IWorkbook workbook;
            if (strPathName.EndsWith(".xls", StringComparison.OrdinalIgnoreCase))
            {
                workbook = new HSSFWorkbook();
            }
            else
            {
                workbook = new XSSFWorkbook();
            }
            ISheet sheet = workbook.CreateSheet("Sheet1");
            IRow header = sheet.CreateRow(0);
            List<string> columnNames = new List<string>();
            foreach (XmlElement ResEntry in xmlDoc.GetElementsByTagName("ResEntry"))
            {
                IRow row = sheet.CreateRow(sheet.LastRowNum + 1);
                foreach (XmlAttribute attribute in ResEntry.Attributes)
                {
                    int nCol = columnNames.IndexOf(attribute.Name);
                    if (nCol < 0)
                    {
                        nCol = columnNames.Count;
                        columnNames.Add(attribute.Name);
                        header.CreateCell(nCol).SetCellValue(attribute.Name);
                    }
                    row.CreateCell(nCol).SetCellValue(attribute.Value);
                }
            }
            using (FileStream fs = new FileStream(strPathName, FileMode.Create))
            {
                workbook.Write(fs);
            }
            return true;
        }
    }
}
