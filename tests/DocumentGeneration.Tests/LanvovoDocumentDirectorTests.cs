/*
 * Drives LanvovoDocumentDirector.BuildDocument against the database shared through the class
 * fixture, and checks the single OUTCOMES row that each job stores. AddRequest inserts a REQUESTS
 * row and its REQUESTDATA rows under a fresh id. Build runs the director on that id and returns
 * the outcome row. TextOf turns the stored file back into text with the reader that suits its
 * output type. The tests cover every output type, language choice with fallback, failures that
 * must still leave an error row, and the version comparison; since the database is shared, each
 * test takes new request ids and puts back any row it changes.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DevExpress.XtraRichEdit;
using DocumentFormat.OpenXml.Packaging;
using Xunit;

namespace DocumentGeneration.Tests
{
    /// <summary>
    /// The Director's jobs through the SQL Server stand-in, called as QDGS_Service._ExecuteJob calls
    /// them; each test checks the outcome row that dbo.LQNB_WDGO stored.
    /// </summary>
    public class LanvovoDocumentDirectorTests : IClassFixture<SqlServerStandIn>, IDisposable
    {
        /// <summary>
        /// RTF body with one paragraph holding the Name tag and a one-cell table holding it again,
        /// so a build with Name = Ann reads back as "Name: Ann", "Ann" and "end" on three lines.
        /// </summary>
        private const string __TEMPLATE = TemplateRun.RtfStart + @"Name: <Name>\par\trowd\cellx2000\pard\intbl <Name>\cell\row\pard end\par}";
        /// <summary>
        /// Static, so ids keep rising across the instances the class creates; starting from 100,
        /// the first request gets 101, and Interlocked keeps two increments from taking the same
        /// id.
        /// </summary>
        private static int FNextRequestId = 100;
        private SqlServerStandIn FServer;
        /// <summary>
        /// Read when the instance is created, before any job runs, so Dispose can return the thread
        /// to the culture it had.
        /// </summary>
        private CultureInfo FCulture = Thread.CurrentThread.CurrentCulture;

        public LanvovoDocumentDirectorTests(SqlServerStandIn AServer)
        {
            FServer = AServer;
        }

        public void Dispose()
        {
            // Both cultures are restored here so that any culture a job leaves on the thread does
            // not carry into later tests.
            Thread.CurrentThread.CurrentCulture = FCulture;
            Thread.CurrentThread.CurrentUICulture = FCulture;
        }

        private int AddRequest(byte[] ATemplate, LanvovoDocumentTemplateOutputType AType, int ALanguage, params object[][] AData)
        {
            int vId = Interlocked.Increment(ref FNextRequestId);
            // Every request gets fallback language 1033, which is where the fallback test finds
            // its Farewell text.
            FServer.Execute("INSERT INTO REQUESTS (IID, FIL, OTYP, LANG, FBLANG) VALUES (@p0, @p1, @p2, @p3, 1033)", vId, ATemplate, (int)AType, ALanguage);
            // Each data array is {ID, FLD, LANG, VTXT}; for example { 2, "Name", 1033, "Ann" }
            // stores the text Ann for field Name in language 1033, and every row shares PID 1,
            // type 0 and the same path.
            foreach (object[] vRow in AData)
            {
                FServer.Execute("INSERT INTO REQUESTDATA (IID, ID, PID, FLD, PPTH, IRPTH, TYP, LANG, VTXT) VALUES (@p0, @p1, 1, @p2, '1;1;-1', '', 0, @p3, @p4)", vId, vRow[0], vRow[1], vRow[2], vRow[3]);
            }
            return vId;
        }

        private DataRow Build(int ARequestId, LanvovoAlverelReturnCode AExpected)
        {
            LanvovoDocumentLog vLog = new LanvovoDocumentLog();
            // The return code is asserted before the row is read, so a wrong code fails here even
            // when an outcome was stored.
            Assert.Equal(AExpected, new LanvovoDocumentDirector(vLog).BuildDocument(ARequestId, FServer.ConnectionString));
            // Single throws unless exactly one outcome row exists for the id, so each job, failed
            // or not, must write one row and only one.
            return FServer.Execute("SELECT ERRCOD, ERRMSG, FIL FROM OUTCOMES WHERE IID = @p0", ARequestId).Rows.Cast<DataRow>().Single();
        }

        /// <summary>
        /// The text of a stored file, read by the reader of its type.
        /// </summary>
        private static string TextOf(LanvovoDocumentTemplateOutputType AType, byte[] AFile)
        {
            // Word and rich text go through the rich-edit engine to plain text. WordX joins every
            // paragraph with CRLF, including paragraphs inside table cells. Plain text and XML are
            // decoded as UTF-8. Every other type, both Excel types among them, is written to a
            // temporary file and read by pdftotext, keeping only trimmed, non-empty lines.
            switch (AType)
            {
                case LanvovoDocumentTemplateOutputType.dtotMicrosoftWord:
                case LanvovoDocumentTemplateOutputType.dtotRitchText:
                    RichEditDocumentServer vServer = new RichEditDocumentServer();
                    vServer.Document.LoadDocument(new MemoryStream(AFile));
                    MemoryStream vText = new MemoryStream();
                    vServer.SaveDocument(vText, DevExpress.XtraRichEdit.DocumentFormat.PlainText);
                    return Encoding.Default.GetString(vText.ToArray());
                case LanvovoDocumentTemplateOutputType.dtotMicrosoftWordX:
                    using (WordprocessingDocument vDocx = WordprocessingDocument.Open(new MemoryStream(AFile), false))
                    {
                        return string.Join("\r\n", vDocx.MainDocumentPart.Document.Body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText));
                    }
                case LanvovoDocumentTemplateOutputType.dtotPlainText:
                case LanvovoDocumentTemplateOutputType.dtotXML:
                    return Encoding.UTF8.GetString(AFile);
                default:
                    string vFile = Path.GetTempFileName();
                    File.WriteAllBytes(vFile, AFile);
                    string vPdfText = TemplateRun.Run("pdftotext", "\"" + vFile + "\" -");
                    File.Delete(vFile);
                    return string.Join("\r\n", vPdfText.Split('\n').Select(l => l.Trim()).Where(l => l != ""));
            }
        }

        [Theory]
        [InlineData(LanvovoDocumentTemplateOutputType.dtotMicrosoftWord)]
        [InlineData(LanvovoDocumentTemplateOutputType.dtotMicrosoftWordX)]
        [InlineData(LanvovoDocumentTemplateOutputType.dtotMicrosoftExcel)]
        [InlineData(LanvovoDocumentTemplateOutputType.dtotMicrosoftExcelX)]
        [InlineData(LanvovoDocumentTemplateOutputType.dtotPlainText)]
        [InlineData(LanvovoDocumentTemplateOutputType.dtotRitchText)]
        [InlineData(LanvovoDocumentTemplateOutputType.dtotPDF)]
        [InlineData(LanvovoDocumentTemplateOutputType.dtotXML)]
        public void RequestIsWrittenAsItsOutputType(LanvovoDocumentTemplateOutputType AType)
        {
            // XML output is tagged with square brackets, so it gets its own template written as
            // plain lines, while every other type uses the RTF template.
            string vTemplate = AType == LanvovoDocumentTemplateOutputType.dtotXML ? "Name: [Name]\nAnn\nend" : __TEMPLATE;
            int vId = AddRequest(Encoding.UTF8.GetBytes(vTemplate), AType, 1033, new object[] { 2, "Name", 1033, "Ann" });

            DataRow vOutcome = Build(vId, LanvovoAlverelReturnCode.nbrcOK);

            // ERRCOD is 1 for a successful job and 0 for a failed one, as the failure test checks.
            Assert.Equal(1, vOutcome["ERRCOD"]);
            // ERRMSG holds the log lines joined by '\n', and each line begins with a bracketed
            // timestamp, so only the line ends are compared.
            string[] vMessages = ((string)vOutcome["ERRMSG"]).Split('\n');
            Assert.EndsWith("INFO: Document generation started. Request ID: " + vId, vMessages.First());
            Assert.EndsWith("INFO: Document generated successfully.", vMessages.Last());
            Assert.Equal("Name: Ann\r\nAnn\r\nend", TextOf(AType, (byte[])vOutcome["FIL"]));
        }

        [Fact]
        public void RequestInAnotherLanguageTakesItsCultureAndFallsBack()
        {
            // The request asks for 1031; Greeting has text in 1031 and 1033, Farewell only in
            // 1033, and the DATE field formats today as a full weekday name.
            int vId = AddRequest(Encoding.UTF8.GetBytes(TemplateRun.RtfStart + @"<Greeting> <Farewell> {\field{\*\fldinst DATE \\@ ""dddd""}{\fldrslt day}}\par}"), LanvovoDocumentTemplateOutputType.dtotPlainText, 1031,
                new object[] { 2, "Greeting", 1031, "Hallo" }, new object[] { 2, "Greeting", 1033, "Hello" }, new object[] { 3, "Farewell", 1033, "Bye" });

            DataRow vOutcome = Build(vId, LanvovoAlverelReturnCode.nbrcOK);

            Assert.Contains("INFO: Culture set to: de-DE", (string)vOutcome["ERRMSG"]);
            // Greeting takes the 1031 text Hallo, Farewell falls back to the 1033 text Bye, and
            // the weekday comes out in German, which shows the field was formatted in the
            // request's culture.
            Assert.Equal("Hallo Bye " + DateTime.Today.ToString("dddd", new CultureInfo("de-DE")), Encoding.UTF8.GetString((byte[])vOutcome["FIL"]));
        }

        [Fact]
        public void FailedRequestsStillStoreTheirErrorAndLog()
        {
            int vUnknownLanguage = AddRequest(Encoding.UTF8.GetBytes(__TEMPLATE), LanvovoDocumentTemplateOutputType.dtotPlainText, 9999999);
            int vUnreadableTemplate = AddRequest(null, LanvovoDocumentTemplateOutputType.dtotPlainText, 1033);
            // Taken from the counter but never inserted, so no request exists under this id.
            int vUnknownRequest = Interlocked.Increment(ref FNextRequestId);
            // A file property that holds no picture: the engine refuses it, and generation throws.
            int vFileNotAPicture = AddRequest(Encoding.UTF8.GetBytes(TemplateRun.RtfStart + @"<Photo>\par}"), LanvovoDocumentTemplateOutputType.dtotPlainText, 1033);
            FServer.Execute("INSERT INTO REQUESTDATA (IID, ID, PID, FLD, PPTH, IRPTH, TYP, LANG, VFIL) VALUES (@p0, 2, 1, 'Photo', '1;1;-1', '', 5, 1033, @p1)", vFileNotAPicture, Encoding.ASCII.GetBytes("%PDF-1.4"));
            var vCases = new[]
            {
                Tuple.Create(0, "ERROR: Invalid request ID provided. Request ID: 0"),
                Tuple.Create(vUnknownRequest, "ERROR: Template table is empty."),
                Tuple.Create(vUnknownLanguage, "ERROR: Culture not found for language ID 9999999"),
                Tuple.Create(vUnreadableTemplate, "ERROR: 'FIL' column is missing or has no data."),
                Tuple.Create(vFileNotAPicture, "ERROR: Unexpected error: System.ArgumentException: The file is not a PNG or JPEG picture."),
            };

            foreach (var vCase in vCases)
            {
                // Every case must return nbrcError and still leave an outcome row behind.
                DataRow vOutcome = Build(vCase.Item1, LanvovoAlverelReturnCode.nbrcError);

                Assert.Equal(0, vOutcome["ERRCOD"]);
                Assert.Contains(vCase.Item2, (string)vOutcome["ERRMSG"]);
                // The cast needs a byte array, so a failed job must store an empty file rather
                // than NULL.
                Assert.Empty((byte[])vOutcome["FIL"]);
            }
        }

        [Fact]
        public void VersionCheckComparesTheDatabasePairWithTheBuild()
        {
            TqsVersionCheck vCheck = new TqsVersionCheck();
            Assert.Equal(LanvovoAlverelReturnCode.nbrcOK, vCheck.Compare(FServer.ConnectionString));

            // A different SPV in the database must make Compare report a version error.
            FServer.Execute("UPDATE VERSION SET SPV = '2.7.0.1'");
            try
            {
                Assert.Equal(LanvovoAlverelReturnCode.nbrcConnection_AlverelVersionError, vCheck.Compare(FServer.ConnectionString));
            }
            finally
            {
                // Done in finally so the shared database gets its SPV back even when the assertion
                // fails, keeping later Compare calls at nbrcOK.
                FServer.Execute("UPDATE VERSION SET SPV = '2.7.0.55905'");
            }
        }
    }
}
