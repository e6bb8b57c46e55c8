using PrideDor.WordAddIn.Core.Operations;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Core;

public class OperationGateTests
{
    [Fact]
    public void SecondEntryIsRefusedWhileTheFirstLeaseIsHeld()
    {
        var gate = new OperationGate();
        Assert.True(gate.TryEnter("first", out var lease));
        Assert.False(gate.TryEnter("second", out _));
        // Until the lease is disposed, every entry fails whatever its name.
        lease!.Dispose();
        Assert.True(gate.TryEnter("third", out var again));
        again!.Dispose();
    }
}
