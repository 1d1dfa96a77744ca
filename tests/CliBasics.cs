/*
 * Checks the CLI's exit codes: 0 with usage text for --help, and 2 for no arguments or an unknown
 * command.
 */
namespace BelteZa.Tests;

public class CliBasics
{
    [Fact]
    public void HelpAndNoArgumentsAndUnknownCommand()
    {
        using var cli = new Cli();
        var help = cli.Run("--help");
        Assert.Equal(0, help.Code);
        Assert.Contains("belteza share", help.Out);
        Assert.Equal(2, cli.Run().Code);
        Assert.Equal(2, cli.Run("frobnicate").Code);
    }
}
