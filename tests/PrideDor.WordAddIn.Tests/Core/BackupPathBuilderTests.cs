using System;
using System.Globalization;
using System.Threading;
using PrideDor.WordAddIn.Core.Backup;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Core;

public class BackupPathBuilderTests
{
    [Fact]
    public void TokenGoesBeforeTheFinalExtensionWithAnInvariantTwentyFourHourStamp()
    {
        // The culture is saved so the finally block can restore it; otherwise later tests on this
        // thread would run under th-TH.
        var saved = Thread.CurrentThread.CurrentCulture;
        try
        {
            // A Buddhist-calendar culture would give year 2567 if the stamp followed the current culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
            // Only the final ".docx" takes the token. The dots in "d.v1" and ".v2" stay put, and
            // 21:05:03 becomes 210503 in 24-hour form.
            Assert.Equal(
                "C:\\d.v1\\bid.v2.Word小黑盒备份-20240101-210503.docx",
                BackupPathBuilder.Build("C:\\d.v1\\bid.v2.docx", new DateTime(2024, 1, 1, 21, 5, 3)));
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = saved;
        }
    }

    [Theory]
    [InlineData("   ")]
    [InlineData("C:\\d\\")]
    [InlineData("C:\\d.x\\bid")]
    [InlineData("d/bid.")]
    [InlineData("d/.docx")]
    public void PathsWithoutAFileNameAndExtensionAreRefused(string path)
    {
        // Refused: blank input, a trailing separator, a dot only in the folder name, an empty
        // extension, and an empty name before ".docx".
        Assert.Throws<ArgumentException>(() => BackupPathBuilder.Build(path, DateTime.Now));
    }

    [Theory]
    [InlineData("/docs/bid.Word小黑盒备份-20240101-210503.docx", true)]
    [InlineData("/docs/BID.word小黑盒备份-20240101-210503.DOCX", true)]
    [InlineData("/docs/bid.Word小黑盒备份-20240101-210503-2.docx", true)]
    [InlineData("/docs/bid.Word小黑盒备份-20240101-210503-1.docx", false)]
    [InlineData("/docs/bid.Word小黑盒备份-20240101-210503-+3.docx", false)]
    [InlineData("/docs/bid.Word小黑盒备份-20240101-210503x2.docx", false)]
    [InlineData("/docs/bid.Word小黑盒备份-20241301-210503.docx", false)]
    [InlineData("/other/bid.Word小黑盒备份-20240101-210503.docx", false)]
    [InlineData("/docs/bid.Word小黑盒备份-20240101-210503.doc", false)]
    [InlineData("/docs/bid.docx", false)]
    [InlineData(null, false)]
    public void BackupIsRecognisedOnlyByExactTokenStampAndOptionalSequence(string candidate, bool expected)
    {
        // Token and extension match without regard to case. A sequence suffix counts only from 2
        // upward and only as plain digits. Month 13, another folder or ".doc" all fail.
        Assert.Equal(expected, BackupPathBuilder.IsBackupOf("/docs/bid.docx", candidate));
    }
}
