/*
 * Rewrites the mail merge fields of a sub-document as plain tag text, framed by the begin and end
 * symbols from the settings. Execute reads the code text of each field and replaces every field
 * whose code contains MERGEFIELD with its tag. Fields of any other kind are left as they are.
 * Execute returns nbrcOK both when the document has no fields and after converting them.
 */
using System;
using DevExpress.XtraRichEdit.API.Native;
using DevExpress.XtraRichEdit;

namespace DocumentGeneration
{
    internal class LanvovoTemplateBackwardAdapter
    {
        private SubDocument FSubDocument;
        
        private LanvovoTemplateSettings FSettings;
        private LanvovoDocumentLog FDocumentLog;
        public LanvovoTemplateBackwardAdapter(SubDocument ASubDocument, LanvovoTemplateSettings ASettings, LanvovoDocumentLog ADocumentLog)
        {
            FSubDocument = ASubDocument;
            FSettings = ASettings;
            FDocumentLog = ADocumentLog;
        }
    
        public LanvovoAlverelReturnCode Execute()
        {
            if ((FSubDocument.Fields == null) || (FSubDocument.Fields.Count == 0))
            {
                return LanvovoAlverelReturnCode.nbrcOK; 
            }

            FDocumentLog.LogMessage(LanvovoLogMessageType.Info, "Merge fields are present in the document. Proceeding to ensure backward compatibility.");
            
            // The loop runs from the last field to the first, so replacing a field does not shift
            // the indexes of fields still to be visited.
            for (int i = FSubDocument.Fields.Count - 1; i >= 0; i--)
            {
                Field field = FSubDocument.Fields[i];
                string fieldName = FSubDocument.GetText(field.CodeRange);

                if (IsMailMergeField(fieldName))
                {
                    string tagName = ConvertToTag(fieldName);
                    ReplaceFieldWithTag(field, tagName);
                }
            }
            return LanvovoAlverelReturnCode.nbrcOK;
        }
         
        private bool IsMailMergeField(string fieldName)
        {
            return fieldName.Contains("MERGEFIELD");
        }

        private string ConvertToTag(string fieldName)
        {
            // The tag name is the field code with the keyword and the MERGEFORMAT and Upper
            // switches removed and then trimmed; e.g. " MERGEFIELD Name \* MERGEFORMAT " gives
            // Name between the two symbols.
            return FSettings.BeginTagSymbol.ToString()
                   + fieldName.Replace("MERGEFIELD", string.Empty)
                       .Replace("\\* MERGEFORMAT", string.Empty)
                       .Replace("\\* Upper", string.Empty)
                       .Trim()
                   + FSettings.EndTagSymbol.ToString();
        }
        private void ReplaceFieldWithTag(Field field, string tagName)
        {
            try
            {
                FSubDocument.Replace(field.Range, tagName);
            }
            catch (Exception e)
            {
                FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "Error replacing field with tag " + tagName + ": " + e.Message);
                // After logging, the exception is rethrown, so Execute stops at the first field
                // that cannot be replaced.
                throw;
            }
        }
    }
}
