/*
 * Holds the symbols that mark tags and block directives in a template, chosen by output type. XML
 * output uses square brackets and every other type uses angle brackets, and TagPattern is the
 * regex built from them.
 */
namespace DocumentGeneration
{
    internal class Q_TemplateSettings
    {
    }

    public class LanvovoTemplateSettings
    {
        public readonly char BeginTagSymbol;
        public readonly char EndTagSymbol;
        public readonly string TagPattern;

        public readonly char RepeatSymbol = '#';
        public readonly char ExistsSymbol = '+';
        public readonly char NotExistsSymbol = '-';
        public readonly string BookmarkNextSymbol = ":NEXT";
        public readonly char BookmarkSeparatorSymbol = '_';

        public readonly string Application = "Sysavik®";
        public readonly string Author = "ZendeDor";
        public readonly string Producer = "Sysavik®";

        public LanvovoTemplateSettings(LanvovoDocumentTemplateOutputType AType)
        {
            if (AType == LanvovoDocumentTemplateOutputType.dtotXML)
            {
                BeginTagSymbol = '[';
                EndTagSymbol = ']';
            }
            else
            {
                BeginTagSymbol = '<';
                EndTagSymbol = '>';
            }
            // Each symbol is escaped with a backslash so the regex treats it literally, and the
            // lazy group captures the tag text. For XML the pattern is \[(.*?)\], so "[NAME]"
            // matches and captures NAME.
            this.TagPattern = @"\" + BeginTagSymbol.ToString() + @"(.*?)\" + EndTagSymbol.ToString();

        }
    }
}
