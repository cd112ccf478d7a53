/*
 * Checks how the command-line parser maps tokens onto a fixed set of named options. Option names
 * match without regard to case. An option takes the following token as its value unless that token
 * is itself an option. A default option applies only when the argument list is empty.
 */
using Mindscape.Elrolix.Tools.Common;
using Xunit;

namespace Elrolix.Tests.Common;

public class CommandLineParserTests
{
    private static List<CommandLineParameter> Options() =>
        [new("agenttail", "tail"), new("raw", "raw"), new("start-diagnostic", "start"), new("list-diagnostics", "list")];

    [Fact]
    public void OptionsAreLowerCasedAndTakeTheNextTokenUnlessItIsAnOption()
    {
        // "-unknown" and the "x" after it are dropped, and the parse still counts as valid.
        var parser = CommandLineParser.Configure(Options()).Parse(["-AgentTail", "-raw", "true", "-start-diagnostic", "-unknown", "x"]);

        Assert.True(parser.Has("agenttail"));
        Assert.Null(parser["agenttail"].Value);
        Assert.Equal("true", parser["raw"].Value);
        Assert.True(parser.Has("start-diagnostic"));
        Assert.Null(parser["start-diagnostic"].Value);
        Assert.False(parser.Has("unknown"));
        Assert.False(parser.Has("list-diagnostics"));
        Assert.True(parser.IsValid());
    }

    [Fact]
    public void DefaultOptionAppliesOnlyWhenNoOptionIsGiven()
    {
        var empty = CommandLineParser.Configure(Options(), "start-diagnostic", "30").Parse([]);
        Assert.True(empty.Has("start-diagnostic"));
        Assert.Equal("30", empty["start-diagnostic"].Value);
        Assert.True(empty.IsValid());

        var given = CommandLineParser.Configure(Options(), "start-diagnostic", "30").Parse(["-agenttail"]);
        Assert.False(given.Has("start-diagnostic"));

        // A bare token with no option before it makes the parse invalid.
        Assert.False(CommandLineParser.Configure(Options()).Parse(["stray"]).IsValid());
    }
}
