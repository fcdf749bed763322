/*
 * Checks that ParsePreference reads a number with a trailing line break, and returns null for
 * words, empty text, negatives and values above 2.
 */
using BrineVel.GameOptimization;

namespace BrineVel.Tests.GameOptimization;

public sealed class GameDisplayModeReaderTests
{
    [Theory]
    [InlineData("0", 0)]
    [InlineData("2\r\n", 2)]
    [InlineData("auto", null)]
    [InlineData("3", null)]
    [InlineData("-1", null)]
    [InlineData("", null)]
    public void ParsePreferenceKeepsOnlyTheThreeModes(string text, int? expected) =>
        Assert.Equal(expected, GameDisplayModeReader.ParsePreference(text));
}
