/*
 * Builds a document from a template string and a data map without a database, asserting that each
 * stage returns OK. Template and Map shape DataSets as the builder classes read them: one Input
 * row with FIL, OTYP, LANG and FBLANG, and InputDetails rows with IDs, paths and values. Build
 * runs the localizer, the loader and the builder in that order on one LanvovoDocument, then writes
 * it to FOutputStream. Text wraps an RTF body and decodes that stream.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Text;
using Xunit;

namespace DocumentGeneration.Tests
{
    /// <summary>
    /// Joins the project's classes as LanvovoDocumentDirector does, without the database: the
    /// template row and the request's data map are DataSets shaped like the procedures' results.
    /// </summary>
    internal static class TemplateRun
    {
        /// <summary>
        /// Opens an RTF document with one Arial font; callers append the body and the closing
        /// brace.
        /// </summary>
        public const string RtfStart = @"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}";

        public static DataSet Template(string ARtfOrText, LanvovoDocumentTemplateOutputType AType, int ALanguage = 1033)
        {
            DataSet vTemplate = new DataSet();
            DataTable vTable = vTemplate.Tables.Add("Input");
            vTable.Columns.Add("FIL", typeof(byte[]));
            vTable.Columns.Add("OTYP", typeof(int));
            vTable.Columns.Add("LANG", typeof(int));
            vTable.Columns.Add("FBLANG", typeof(int));
            // The template is stored as UTF-8, and the fallback language is always 1033.
            vTable.Rows.Add(Encoding.UTF8.GetBytes(ARtfOrText), (int)AType, ALanguage, 1033);
            return vTemplate;
        }

        /// <summary>
        /// Rows of FLD, ID, PID, VTXT, and optionally TYP (short text by default) and VFIL.
        /// </summary>
        public static DataSet Map(params object[][] ARows)
        {
            DataSet vMap = new DataSet();
            DataTable vTable = vMap.Tables.Add("InputDetails");
            vTable.Columns.Add("ID", typeof(long));
            vTable.Columns.Add("PID", typeof(long));
            vTable.Columns.Add("FLD", typeof(string));
            vTable.Columns.Add("PPTH", typeof(string));
            vTable.Columns.Add("IRPTH", typeof(string));
            vTable.Columns.Add("TYP", typeof(int));
            vTable.Columns.Add("VTXT", typeof(string));
            vTable.Columns.Add("VFIL", typeof(byte[]));
            foreach (object[] vRow in ARows)
            {
                long vId = Convert.ToInt64(vRow[1]);
                long vParentId = Convert.ToInt64(vRow[2]);
                // For { "Name", 20, 10, "A" } this gives ID 20, PID 10, FLD Name, PPTH "10;1;-1",
                // IRPTH "/Name/20", TYP 0 (no fifth item), VTXT "A" and VFIL null; a null text
                // becomes DBNull.
                vTable.Rows.Add(vId, vParentId, vRow[0], vParentId + ";1;-1", "/" + vRow[0] + "/" + vId, vRow.Length > 4 ? vRow[4] : 0, vRow[3] ?? (object)DBNull.Value, vRow.Length > 5 ? vRow[5] : DBNull.Value);
            }
            return vMap;
        }

        public static LanvovoDocument Build(string ATemplate, DataSet AMap, LanvovoDocumentTemplateOutputType AType = LanvovoDocumentTemplateOutputType.dtotPlainText, int ALanguage = 1033)
        {
            LanvovoDocumentLog vLog = new LanvovoDocumentLog();
            LanvovoTemplateSettings vSettings = new LanvovoTemplateSettings(AType);
            DataSet vTemplate = Template(ATemplate, AType, ALanguage);
            LanvovoDocument vDocument = new LanvovoDocument();
            vDocument.SetType(AType);
            vDocument.SetSettings(vSettings);
            LanvovoDocumentIRDataHandler vHandler = new LanvovoDocumentIRDataHandler();
            vHandler.SetOutputType(AType);
            vHandler.SetTemplateMapDataSet(AMap);
            vHandler.SetDocumentLog(vLog);
            vHandler.SetTemplateSettings(vSettings);

            // Each stage must return nbrcOK before the next one runs; the localizer works on the
            // document server before the template is loaded into the document.
            Assert.Equal(LanvovoAlverelReturnCode.nbrcOK, new LanvovoTemplateDocumentLocalizer(vTemplate, vDocument.FDocumentServer, vLog).Execute());
            Assert.Equal(LanvovoAlverelReturnCode.nbrcOK, new LanvovoTemplateDocumentLoader(vTemplate, vDocument.InternalDocument(), AType, vLog).Load());
            Assert.Equal(LanvovoAlverelReturnCode.nbrcOK, new LanvovoDocumentBuilder(vDocument, vTemplate, vHandler, vSettings, vLog).Build());
            Assert.Equal(LanvovoAlverelReturnCode.nbrcOK, vDocument.WriteToStream());
            return vDocument;
        }

        /// <summary>
        /// Fills an RTF template and returns the plain text output.
        /// </summary>
        public static string Text(string ARtfBody, params object[][] ARows)
        {
            LanvovoDocument vDocument = Build(RtfStart + ARtfBody + "}", Map(ARows));
            return Encoding.Default.GetString(vDocument.FOutputStream.ToArray());
        }

        /// <summary>
        /// A PNG header of the given pixel size: all the stand-in reads of an image.
        /// </summary>
        public static byte[] Png(int AWidth, int AHeight)
        {
            byte[] vPng = { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 0, 0, 0, 0, 0, 8, 2, 0, 0, 0 };
            // Width and height take four bytes each at offsets 16 and 20; reversing them stores
            // the most significant byte first when BitConverter is little-endian.
            BitConverter.GetBytes(AWidth).CopyTo(vPng, 16);
            BitConverter.GetBytes(AHeight).CopyTo(vPng, 20);
            Array.Reverse(vPng, 16, 4);
            Array.Reverse(vPng, 20, 4);
            return vPng;
        }

        public static string Run(string AProgram, string AArguments)
        {
            // Only standard output is redirected and returned.
            ProcessStartInfo vStart = new ProcessStartInfo(AProgram, AArguments) { RedirectStandardOutput = true, UseShellExecute = false };
            using (Process vProcess = Process.Start(vStart))
            {
                // Reading all output before WaitForExit keeps a full pipe from blocking the child.
                string vOutput = vProcess.StandardOutput.ReadToEnd();
                vProcess.WaitForExit();
                return vOutput;
            }
        }
    }
}
