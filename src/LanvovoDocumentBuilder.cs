/*
 * Fills a loaded template document with data. A section builder first builds the main body over
 * the whole document range. Each section's headers and footers are then built the same way, each
 * through its own subdocument, and finally all fields are updated. Every builder shares the same
 * template data set, data handler, settings and log. The first non-OK return code stops the run
 * and is returned unchanged.
 */
using System;
using System.Data;
using DevExpress.XtraRichEdit.API.Native;

namespace DocumentGeneration
{
    class LanvovoDocumentBuilder
    {
        LanvovoDocument FOutputDocument;
        DataSet FTemplateDataSet;
        LanvovoDocumentIRDataHandler FIRDataHandler;
        LanvovoTemplateSettings FSettings;
        LanvovoDocumentLog FDocumentLog;

        public LanvovoDocumentBuilder(LanvovoDocument AOutputDocument, DataSet ATemplateDataSet, LanvovoDocumentIRDataHandler AIRDataHandler, LanvovoTemplateSettings ASettings, LanvovoDocumentLog ADocumentLog)
        {
            FOutputDocument = AOutputDocument;
            FTemplateDataSet = ATemplateDataSet;
            FIRDataHandler = AIRDataHandler;
            FSettings = ASettings;
            FDocumentLog = ADocumentLog;
        }

        /// <summary>
        /// Opens the header or footer of the given type for editing and runs a section builder
        /// limited to that subdocument's range. It then closes the subdocument with the matching
        /// End call, even when the build returned an error code.
        /// </summary>
        LanvovoAlverelReturnCode GenerateHeaderOrFooter(Section section, HeaderFooterType hfType, bool isHeader)
        {
            SubDocument hfDoc = isHeader ? section.BeginUpdateHeader(hfType) : section.BeginUpdateFooter(hfType);
            LanvovoDocumentSectionBuilder sectionBuilder = new LanvovoDocumentSectionBuilder(FOutputDocument.InternalDocument(), hfDoc, FTemplateDataSet, FIRDataHandler, hfDoc.Range, FSettings, FDocumentLog);

            LanvovoAlverelReturnCode returnCode = sectionBuilder.Build();

            if (isHeader) section.EndUpdateHeader(hfDoc);
            else section.EndUpdateFooter(hfDoc);

            return returnCode;
        }

        public LanvovoAlverelReturnCode Build()
        {
            LanvovoDocumentSectionBuilder sectionBuilder = new LanvovoDocumentSectionBuilder(FOutputDocument.InternalDocument(), FOutputDocument.FDocumentServer.Document, FTemplateDataSet, FIRDataHandler, FOutputDocument.InternalDocument().Range, FSettings, FDocumentLog);

            LanvovoAlverelReturnCode returnCode = sectionBuilder.Build();
            // Headers and footers are not built when the body fails.
            if (returnCode != LanvovoAlverelReturnCode.nbrcOK) return returnCode;

            foreach (Section section in FOutputDocument.InternalDocument().Sections) 
            {
                // Every HeaderFooterType value is checked for each section, so each existing
                // variant is built, with the header before the footer.
                foreach (HeaderFooterType hfType in Enum.GetValues(typeof(HeaderFooterType))) 
                {

                    if (section.HasHeader(hfType))
                    {
                        returnCode = GenerateHeaderOrFooter(section, hfType, true);
                        if (returnCode != LanvovoAlverelReturnCode.nbrcOK) return returnCode;
                    }

                    if (section.HasFooter(hfType))
                    {
                        returnCode = GenerateHeaderOrFooter(section, hfType, false);
                        if (returnCode != LanvovoAlverelReturnCode.nbrcOK) return returnCode;
                    }
                }
            }
            // Field results are recomputed once, after the body, headers and footers all hold
            // their final content.
            FOutputDocument.InternalDocument().Fields.Update();
            return LanvovoAlverelReturnCode.nbrcOK;
        }
    }
}
