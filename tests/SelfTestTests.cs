/*
 * Runs the program's built-in self-test and expects exit code 0.
 */
namespace RalviDex.Tests;

public class SelfTestTests
{
    [Fact]
    public void SelfTestPasses() => Assert.Equal(0, Program.Main(["--self-test"]));
}
