/*
 * Checks that LanvovoDocumentLog rejects blank text and keeps typed, timestamped lines in call
 * order. It also checks that LanvovoTemplateSettings picks square-bracket tags for XML output and
 * angle brackets for every other output type.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace DocumentGeneration.Tests
{
    public class LanvovoDocumentLogTests
    {
        [Fact]
        public void LogMessageRefusesEmptyTextAndKeepsTypedOrderedLines()
        {
            LanvovoDocumentLog vLog = new LanvovoDocumentLog();
            // Text made only of whitespace throws and adds no line, which the count of 3 below
            // confirms.
            Assert.Throws<ArgumentException>(() => vLog.LogMessage(LanvovoLogMessageType.Info, " "));
            vLog.LogMessage(LanvovoLogMessageType.Info, "first");
            vLog.LogMessage(LanvovoLogMessageType.Error, "second");
            vLog.LogMessage(LanvovoLogMessageType.Warning, "third");

            Assert.Equal(3, vLog.LogMessages.Count);
            // Each line is a bracketed date and time with fixed digit widths, then a space, the
            // upper-case type with a colon, and the text.
            Assert.Matches(new Regex(@"^\[\d\d-\d\d-\d{4} \d\d:\d\d:\d\d\] INFO: first$"), vLog.LogMessages[0]);
            Assert.EndsWith("] ERROR: second", vLog.LogMessages[1]);
            Assert.EndsWith("] WARNING: third", vLog.LogMessages[2]);
        }
    }

    public class LanvovoTemplateSettingsTests
    {
        [Fact]
        public void XmlOutputUsesSquareBracketsAndEveryOtherTypeAngleBrackets()
        {
            LanvovoTemplateSettings vXml = new LanvovoTemplateSettings(LanvovoDocumentTemplateOutputType.dtotXML);
            Assert.Equal('[', vXml.BeginTagSymbol);
            Assert.Equal(']', vXml.EndTagSymbol);
            // TagPattern must match each tag on its own, so "[A][B]" yields two matches rather
            // than one that spans from the first '[' to the last ']'.
            MatchCollection vTags = Regex.Matches("[A][B]", vXml.TagPattern);
            Assert.Equal(new[] { "[A]", "[B]" }, new[] { vTags[0].Value, vTags[1].Value });
            Assert.Equal(2, vTags.Count);

            // Every enum value other than XML is checked one by one for angle brackets.
            foreach (LanvovoDocumentTemplateOutputType vType in Enum.GetValues(typeof(LanvovoDocumentTemplateOutputType)))
            {
                if (vType != LanvovoDocumentTemplateOutputType.dtotXML)
                {
                    LanvovoTemplateSettings vSettings = new LanvovoTemplateSettings(vType);
                    Assert.Equal('<', vSettings.BeginTagSymbol);
                    Assert.Equal('>', vSettings.EndTagSymbol);
                    Assert.Equal(2, Regex.Matches("<A><B>", vSettings.TagPattern).Count);
                }
            }
        }
    }
}
