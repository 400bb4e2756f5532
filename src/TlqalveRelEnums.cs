/*
 * Defines the enums shared by the document generation code, each member carrying an explicit
 * numeric code. LanvovoDocumentTemplateOutputType is cast directly from the OTYP column read from
 * the database, so its numbers must match the stored ones.
 */
namespace DocumentGeneration
{
    internal enum TsqObjectTypePropertyTypeType
    {
        otptUndefined = -1,
        otptShortText = 0,
        otptNumber = 1,
        otptDateTime = 2,
        otptChoice = 3,
        otptObjectLinks = 4,
        otptPhysicalFile = 5,
        otptObjectTypeLinks = 6,
        otptObjectTypePropertyLinks = 7,
        otptEvent = 8,
        otptMultiChoice = 9,
        otptReverseObjectLinks = 10,
        otptLongText = 11,
        otptCounter = 12
    }

    internal enum TsqLongTextFormat
    {
        ltfUndefined = -1,
        ltfPlainText = 0,
        ltfRichText = 1,
        ltfHTML = 2,
        ltfOpenXml = 3,
        ltfDoc = 4
    }

    /// <summary>
    /// GetOutputType casts a database integer to this enum, and the settings class picks
    /// square-bracket tags only for dtotXML. Any other value, including numbers not listed here,
    /// gets angle brackets.
    /// </summary>
    public enum LanvovoDocumentTemplateOutputType
    {
        dtotUndefined = -1,
        dtotMicrosoftWord = 0,
        dtotMicrosoftWordX = 1,
        dtotMicrosoftExcel = 2,
        dtotMicrosoftExcelX = 3,
        dtotPlainText = 4,
        dtotRitchText = 5,
        dtotPDF = 6,
        dtotXML = 7
    }

    public enum LanvovoQTagSymbolPosition
    {
        qtspUndefined = -1,
        qtspBegin = 0,
        qtspEnd = 1,
    }

    public enum LanvovoBlockType
    {
        btNone = 0,
        btRepeat = 1,
        btCondition = 2,
    }

    public enum LanvovoBlockConditionType
    {
        bctNone = 0,
        bctExists = 1,
        bctNotExists = 2,
    }

    public enum LanvovoBlockValueType
    {
        bvtNone = 0,
        bvtText = 1,
        bvtBlob = 2,
    }

    /// <summary>
    /// Numbering jumps from 4 to 14, so the values are not contiguous and cannot be checked as a
    /// simple range. The template reader's Read returns only nbrcOK or nbrcError.
    /// </summary>
    public enum LanvovoAlverelReturnCode
    {
        nbrcError = 0,
        nbrcOK = 1,
        nbrcReadQueueError = 2,
        nbrcConnection_Error = 3,
        nbrcClaimJobStatusError = 4,
        nbrcConnection_AlverelVersionError = 14,
        nbrcConnection_AlverelVersionCheckError = 15,
    }

    public enum LanvovoDocumentGenerationJobStatus
    {
        dgjsUndefined = -1,
        dgjsPicked = 0,
        dgjsSuccess = 1,
        dgjsFailed = 2,
        dgjsAborted = 3,
    }


    public enum TqsServiceUpdateStatus
    {
        susUpdateNotRequired = 0,
        susUpdateRequired = 1,
        susUpdateDone = 2,
    }

    public enum LanvovoLogMessageType
    {
        Undefined = -1,
        Info = 0,
        Error = 1,
        Warning = 2,
    }

}
