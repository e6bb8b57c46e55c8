using System.Collections.Generic;
using PrideDor.WordAddIn.Core.Documents;
using PrideDor.WordAddIn.Core.Text;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Core;

public class CleanupPlannerTests
{
    /// <summary>
    /// The defaults describe a snapshot at offset 0 that reaches the document end with nothing
    /// protected.
    /// </summary>
    private static DocumentSnapshot Snapshot(string text, int baseStart = 0, bool endsAtDocumentEnd = true, params TextSpan[] excluded)
        => new DocumentSnapshot(baseStart, text, excluded, endsAtDocumentEnd);

    /// <summary>Applies edits in the order given, which must be last-first so earlier offsets stay valid.</summary>
    private static string Apply(DocumentSnapshot snapshot, IReadOnlyList<TextEdit> edits)
    {
        var text = snapshot.Text;
        var previousStart = int.MaxValue;
        foreach (var edit in edits)
        {
            Assert.True(edit.End <= previousStart, "Edits must be ordered last-first without overlapping.");
            previousStart = edit.Start;
            // Edit offsets are absolute, so BaseStart is subtracted to index into the snapshot
            // text.
            var start = edit.Start - snapshot.BaseStart;
            text = text.Substring(0, start) + edit.Replacement + text.Substring(edit.End - snapshot.BaseStart);
        }
        return text;
    }

    [Fact]
    public void BlankParagraphsInsideTheTextAreDeletedOneByOne()
    {
        // "\f\r" is a page break in its own paragraph: structure, not a blank line.
        var snapshot = Snapshot("a\r\r\u3000 \rb\r\f\r\r \rc\r", baseStart: 10);
        var edits = CleanupPlanner.PlanBlankLines(snapshot);
        Assert.Equal(4, edits.Count);
        Assert.Equal("a\rb\r\f\rc\r", Apply(snapshot, edits));
        Assert.Equal(4, CleanupPlanner.CountBlankLines(snapshot));
    }

    [Fact]
    public void TrailingBlankBlockIsOneDeletionThatKeepsTheFinalParagraphMark()
    {
        var snapshot = Snapshot("a\r\r \r\r", baseStart: 7);
        // One deletion takes the previous paragraph's mark and stops before the story's final mark.
        var edits = CleanupPlanner.PlanBlankLines(snapshot);
        Assert.Single(edits);
        Assert.Equal("a\r", Apply(snapshot, edits));
        // The single edit still counts as three blank paragraphs.
        Assert.Equal(3, CleanupPlanner.CountBlankLines(snapshot));
    }

    [Fact]
    public void WhollyBlankStoryKeepsOneMarkOnlyAtTheDocumentEnd()
    {
        // At the document end the story's last mark must survive. Two blanks are counted, and "\r"
        // remains.
        var atEnd = Snapshot("\r \r\r");
        Assert.Equal("\r", Apply(atEnd, CleanupPlanner.PlanBlankLines(atEnd)));
        Assert.Equal(2, CleanupPlanner.CountBlankLines(atEnd));
        // A story holding only its final mark needs no edit.
        Assert.Empty(CleanupPlanner.PlanBlankLines(Snapshot("\r")));

        // Away from the document end every mark may go, so all three paragraphs count and nothing
        // remains.
        var notAtEnd = Snapshot("\r \r\r", endsAtDocumentEnd: false);
        Assert.Equal("", Apply(notAtEnd, CleanupPlanner.PlanBlankLines(notAtEnd)));
        Assert.Equal(3, CleanupPlanner.CountBlankLines(notAtEnd));
    }

    [Fact]
    public void ProtectedParagraphBeforeTheTrailingBlankBlockKeepsItsMark()
    {
        // "t" is protected table text; deleting the block as one range would take its paragraph's mark.
        var snapshot = Snapshot("t\r\r\r", excluded: new TextSpan(0, 1));
        var edits = CleanupPlanner.PlanBlankLines(snapshot);
        Assert.Equal("t\r\r", Apply(snapshot, edits));
        // Only the middle blank is removed. The final mark stays and the table paragraph keeps its
        // mark, so the count is 1.
        Assert.Equal(1, CleanupPlanner.CountBlankLines(snapshot));
    }

    [Fact]
    public void TableParagraphsAreLeftAloneByEveryPlanner()
    {
        // The middle two paragraphs (one blank, one with spaces and punctuation) sit in two
        // back-to-back tables, given out of order.
        var snapshot = Snapshot("a b,\r\rc d,\r\re f,\r", baseStart: 3, excluded: new[] { new TextSpan(9, 14), new TextSpan(8, 9) });
        Assert.Equal("a b,\r\rc d,\re f,\r", Apply(snapshot, CleanupPlanner.PlanBlankLines(snapshot)));
        Assert.Equal("ab,\r\rc d,\r\ref,\r", Apply(snapshot, CleanupPlanner.PlanSpaces(snapshot, false)));
        // The pair is (count without keeping the indent, count keeping it), as the (8, 4) case
        // below shows.
        Assert.Equal((2, 2), CleanupPlanner.CountSpaces(snapshot));
        // Only the two commas outside the tables convert. "c d," keeps its comma.
        Assert.Equal("a b，\r\rc d,\r\re f，\r", Apply(snapshot, CleanupPlanner.PlanPunctuation(snapshot, PunctuationDirection.EnToZh)));
        Assert.Equal(2, CleanupPlanner.CountPunctuation(snapshot, PunctuationDirection.EnToZh));
    }

    [Theory]
    [InlineData(false, "ab\rcd\r\t\r")]
    [InlineData(true, "  ab\r\u3000cd\r \t\r")]
    public void SpacesAreRemovedWithOrWithoutKeepingTheFirstLineIndent(bool keepLeadingIndent, string expected)
    {
        var snapshot = Snapshot("  a b\r\u3000c\u00A0d\u3000\r \t \r", baseStart: 4);
        Assert.Equal(expected, Apply(snapshot, CleanupPlanner.PlanSpaces(snapshot, keepLeadingIndent)));
        Assert.Equal((8, 4), CleanupPlanner.CountSpaces(snapshot));
    }

    [Fact]
    public void TrailingPageBreakIsRemovedOnlyAtTheDocumentEnd()
    {
        // Only the "\f" goes; the space after it stays in the paragraph, so one blank page is
        // counted.
        var snapshot = Snapshot("a\r\f \r", baseStart: 5);
        Assert.Equal("a\r \r", Apply(snapshot, CleanupPlanner.PlanBlankPages(snapshot)));
        Assert.Equal(1, CleanupPlanner.CountBlankPages(snapshot));

        Assert.Empty(CleanupPlanner.PlanBlankPages(Snapshot("a\r\f \r", endsAtDocumentEnd: false)));
        // Here the page break itself, relative offset 2, is protected.
        Assert.Empty(CleanupPlanner.PlanBlankPages(Snapshot("a\r\f \r", excluded: new TextSpan(2, 3))));
        // A page break with text after it in the same paragraph is not trailing.
        Assert.Empty(CleanupPlanner.PlanBlankPages(Snapshot("a\fb\r")));
    }

    [Fact]
    public void TrailingBlankParagraphsFormABlankPageOnlyFromTwoOn()
    {
        // The tab belongs to the text paragraph. Only the two blank paragraphs after it are
        // removed.
        var snapshot = Snapshot("a\t\r\r\r", baseStart: 2);
        Assert.Equal("a\t\r", Apply(snapshot, CleanupPlanner.PlanBlankPages(snapshot)));
        // "a\r\r" has one blank paragraph after the text, below the minimum of two.
        Assert.Empty(CleanupPlanner.PlanBlankPages(Snapshot("a\r\r")));
        Assert.Empty(CleanupPlanner.PlanBlankPages(Snapshot("a\r\r\r", endsAtDocumentEnd: false)));
        Assert.Empty(CleanupPlanner.PlanBlankPages(Snapshot("a\r\r\r", excluded: new TextSpan(2, 3))));
    }

    [Fact]
    public void EnglishToChineseCarriesQuotePairingAcrossParagraphs()
    {
        var snapshot = Snapshot("He said \"hi,\ryou\" too.\r", baseStart: 9);
        var edits = CleanupPlanner.PlanPunctuation(snapshot, PunctuationDirection.EnToZh);
        // Edits are one per changed paragraph, while the count reports all four marks: open quote,
        // comma, close quote, period.
        Assert.Equal(2, edits.Count);
        Assert.Equal("He said “hi，\ryou” too。\r", Apply(snapshot, edits));
        Assert.Equal(4, CleanupPlanner.CountPunctuation(snapshot, PunctuationDirection.EnToZh));
    }

    [Fact]
    public void ChineseToEnglishConvertsEveryParagraph()
    {
        var snapshot = Snapshot("你好，世界。\r“引”\r");
        Assert.Equal("你好,世界.\r\"引\"\r", Apply(snapshot, CleanupPlanner.PlanPunctuation(snapshot, PunctuationDirection.ZhToEn)));
        Assert.Equal(4, CleanupPlanner.CountPunctuation(snapshot, PunctuationDirection.ZhToEn));
    }
}
