using PrideDor.WordAddIn.Core.Health;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Core;

public class DocumentFingerprintTests
{
    [Fact]
    public void HashIsStableSixteenDigitFnv1a()
    {
        // Fingerprints are compared across runs, so the exact values must not drift.
        Assert.Equal("CBF29CE484222325", DocumentFingerprint.Create(new string[0]));
        // The empty-input value is the 64-bit FNV-1a offset basis.
        Assert.Equal("07C2C907B3D40C69", DocumentFingerprint.Create(new[] { "a" }));
        // The counts are hashed after the parts, and a negative count is accepted.
        Assert.Equal("AF81C7558DDB9FBE", DocumentFingerprint.Create(new[] { "ab", "c" }, 3, -1));
    }

    [Fact]
    public void PartBoundariesOrderAndCountsAllMatter()
    {
        var baseline = DocumentFingerprint.Create(new[] { "ab", "c" }, 1, 2);
        // Moving the boundary within "abc" changes the hash, so parts are not simply concatenated.
        Assert.NotEqual(baseline, DocumentFingerprint.Create(new[] { "a", "bc" }, 1, 2));
        Assert.NotEqual(baseline, DocumentFingerprint.Create(new[] { "c", "ab" }, 1, 2));
        Assert.NotEqual(baseline, DocumentFingerprint.Create(new[] { "ab", "c" }, 2, 1));
        Assert.NotEqual(baseline, DocumentFingerprint.Create(new[] { "ab", "c" }, 1));
        // A null part hashes like an empty one.
        Assert.Equal(DocumentFingerprint.Create(new[] { "", "x" }), DocumentFingerprint.Create(new[] { null!, "x" }));
    }
}
