/*
 * Answers data lookups for template tags from the first table of the template map, which the code
 * reads through columns FLD, PID, PPTH, IRPTH, TYP, VTXT and VFIL. All setters must run before any
 * lookup, since the methods read the settings symbols and the map. Tags are classified by the
 * symbols they contain, reduced to field names and turned into DataView row filters. Those filters
 * fall back from the nearest parent block outward, then to a parent path, then to a context-free
 * match.
 */
using System;
using System.Data;
using System.Linq;

namespace DocumentGeneration
{
    class Q_DocumentIRDataHandler
    {

    }

    class LanvovoDocumentIRDataHandler
    {
        DataSet FTemplateMap;
        LanvovoDocumentTemplateOutputType FOutputType;
        LanvovoDocumentLog FDocumentLog;
        LanvovoTemplateSettings FSettings;

        public void SetTemplateMapDataSet(DataSet ATemplateMap)
        {
            FTemplateMap = ATemplateMap;
        }

        public void SetOutputType(LanvovoDocumentTemplateOutputType AOutputType)
        {
            FOutputType = AOutputType;
        }

        public void SetDocumentLog(LanvovoDocumentLog ADocumentLog)
        {
            FDocumentLog = ADocumentLog;
        }

        public void SetTemplateSettings(LanvovoTemplateSettings ASettings)
        {
            FSettings = ASettings;
        }

        /// <summary>
        /// Exists is checked first, so a tag holding both symbols counts as exists.
        /// </summary>
        public LanvovoBlockConditionType GetBlockConditionType(string ATemplateTag)
        {
            if (ATemplateTag.Contains(FSettings.ExistsSymbol))
            {
                return LanvovoBlockConditionType.bctExists;
            }
            else if (ATemplateTag.Contains(FSettings.NotExistsSymbol))
            {
                return LanvovoBlockConditionType.bctNotExists;
            }
            return LanvovoBlockConditionType.bctNone;
        }

        /// <summary>
        /// The repeat symbol takes precedence over the condition symbols.
        /// </summary>
        public LanvovoBlockType GetBlockType(string ATemplateTag)
        {
            if (ATemplateTag.Contains(FSettings.RepeatSymbol))
            {
                return LanvovoBlockType.btRepeat;
            }
            else if (ATemplateTag.Contains(FSettings.ExistsSymbol) || ATemplateTag.Contains(FSettings.NotExistsSymbol))
            {
                return LanvovoBlockType.btCondition;
            }
            return LanvovoBlockType.btNone;
        }

        /// <summary>
        /// Removes every occurrence of the five marker symbols anywhere in the tag, not only at its
        /// start.
        /// </summary>
        string TagToFieldName(string templateTag)
        {
            char[] lPrefixSymbols = { FSettings.RepeatSymbol, FSettings.ExistsSymbol, FSettings.NotExistsSymbol, FSettings.BeginTagSymbol, FSettings.EndTagSymbol };
            foreach (char lSymbol in lPrefixSymbols)
            {
                templateTag = templateTag.Replace(lSymbol.ToString(), "");
            }
            return templateTag;
        }

        /// <summary>
        /// Doubles single quotes so the value fits inside a quoted RowFilter literal; for example
        /// it's becomes it''s.
        /// </summary>
        string _EscapeFilterValue(string AValue)
        {
            return AValue == null ? AValue : AValue.Replace("'", "''");
        }

        string _GetParentPathRowFilter(string ATemplateTag, LanvovoBlockId[] AParentBlockIDs, string AParentPath)
        {
            string tag = _EscapeFilterValue(TagToFieldName(ATemplateTag));
            // Matches the field name and rows whose PPTH ends with a semicolon followed by the
            // parent path.
            return "FLD = '" + tag + "' AND  PPTH LIKE '%;" + _EscapeFilterValue(AParentPath) + "'";
        }

        string _GetRowFilter(string ATemplateTag, LanvovoBlockId[] AParentBlockIDs, int AParentOffset, bool AOutOfContext)
        {
            string tag = _EscapeFilterValue(TagToFieldName(ATemplateTag));
            long lParentId;
            // The parent ID is counted back from the list's end by AParentOffset: offset 0 is the
            // last entry, 1 the one before.
            if (!AOutOfContext)
            {
                lParentId = AParentBlockIDs[AParentBlockIDs.Length - 1 - AParentOffset].Id;
                return "FLD = '" + tag + "' AND " + "PID = " + lParentId;
            }

            // Out of context, only the field name must match, and rows under the IR path of each
            // parent except the first are excluded. Blank paths add no condition.
            string lFilter = "FLD = '" + tag + "'";
            // for first element all context is needed, so we stop from 1 element of the for beginning with 0
            // for other elements (when called), context path checking should be excluded
            for (int i = AParentBlockIDs.Length - 1; i > 0; i--)
            {
                if(AParentBlockIDs[i].IRPath.Trim() != "")
                {
                    lFilter += " AND  IRPTH NOT LIKE '" + _EscapeFilterValue(AParentBlockIDs[i].IRPath) + "%'";
                }
            }
            return lFilter;
        }

        /// <summary>
        /// Tries a PID match for each parent, from the last entry back to the first, and keeps the
        /// first non-empty result. It then tries the parent-path filter, then the out-of-context
        /// filter, and returns a possibly empty table. Example: for IDs A, B, C it tries PID C,
        /// then B, then A. The filter stays set on table 0's shared default view; ToTable copies
        /// the filtered rows out.
        /// </summary>
        public DataTable GetDataTable(string ATagName, LanvovoBlockId[] AParentBlockIDs, string AParentPath)
        {
            DataTable result = null;
            for(int lIdx = 0; lIdx < AParentBlockIDs.Length; lIdx++)
            {
                FTemplateMap.Tables[0].DefaultView.RowFilter = _GetRowFilter(ATagName, AParentBlockIDs, lIdx, false);
                result = FTemplateMap.Tables[0].DefaultView.ToTable();
                if(result.Rows.Count > 0)
                {
                    break;
                }
            }
            if(result == null || result.Rows.Count == 0)
            {
                FTemplateMap.Tables[0].DefaultView.RowFilter = _GetParentPathRowFilter(ATagName, AParentBlockIDs, AParentPath);
                result = FTemplateMap.Tables[0].DefaultView.ToTable();
            }
            if (result == null || result.Rows.Count == 0)
            {
                FTemplateMap.Tables[0].DefaultView.RowFilter = _GetRowFilter(ATagName, AParentBlockIDs, 0, true);
                result = FTemplateMap.Tables[0].DefaultView.ToTable();
            }
            return result;
        }

        public bool IsBlobType(DataRow ARow)
        {
            // A row holds a file value whenever VFIL is not DBNull.
            return ARow["VFIL"].Equals(System.DBNull.Value) ? false : true;
        }

        public bool IsLinkType(DataRow ARow)
        {
            // Forward and reverse object links both count as link values.
            return ((TsqObjectTypePropertyTypeType)ARow["TYP"] == TsqObjectTypePropertyTypeType.otptObjectLinks || (TsqObjectTypePropertyTypeType)ARow["TYP"] == TsqObjectTypePropertyTypeType.otptReverseObjectLinks);
        }

        public bool IsRichTextType(DataRow ARow)
        {
            bool result;
            // Needs the long-text type, a non-null VTXT and text that, after leading whitespace,
            // starts with the RTF header under ordinal comparison.
            if ((TsqObjectTypePropertyTypeType)ARow["TYP"] == TsqObjectTypePropertyTypeType.otptLongText && !ARow["VTXT"].Equals(System.DBNull.Value) && ((string)ARow["VTXT"]).TrimStart().StartsWith(@"{\rtf", StringComparison.Ordinal))
            {
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }

        public bool IsTextType(DataRow ARow)
        {
            return ARow["VTXT"].Equals(System.DBNull.Value) ? false : true;
        }
    }
}
