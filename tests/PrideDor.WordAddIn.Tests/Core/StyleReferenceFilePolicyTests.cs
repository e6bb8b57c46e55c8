using PrideDor.WordAddIn.Core.Styles;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Core;

public class StyleReferenceFilePolicyTests
{
    /// <summary>
    /// The extension match ignores case. A name that is only ".docx", a path ending in a separator,
    /// and whitespace are all rejected.
    /// </summary>
    [Theory]
    [InlineData("C:\\styles\\base.Docx", true)]
    [InlineData("styles/Base.DOTX", true)]
    [InlineData("C:\\styles\\base.doc", false)]
    [InlineData("C:\\styles\\.docx", false)]
    [InlineData("C:\\styles.docx\\", false)]
    [InlineData("styles.v2/.docx", false)]
    [InlineData(" ", false)]
    public void OnlyDocxAndDotxFileNamesAreSupported(string path, bool expected)
    {
        Assert.Equal(expected, StyleReferenceFilePolicy.IsSupportedPath(path));
    }
}
