/*
 * Checks that StatusTools.FromFlag turns flag text into a status by keyword priority, ignoring
 * case: stop, then warm up, then checkered words (finish, chequered, damier), then red, then
 * yellow or safety car, then green; any other text gives Unknown.
 */
namespace SyveVio.Tests;

public sealed class StatusToolsTests
{
    [Theory]
    [InlineData("Red Flag STOP", "Stop")]
    [InlineData("stop warm", "Stop")]
    [InlineData("Warm up finish", "WarmUp")]
    [InlineData("RED CHECK", "Checkered")]
    [InlineData("finish", "Checkered")]
    [InlineData("Chequered", "Checkered")]
    [InlineData("damier", "Checkered")]
    [InlineData("red yellow", "Red")]
    [InlineData("Safety car green", "Yellow")]
    [InlineData("yellow", "Yellow")]
    [InlineData("Green", "Green")]
    [InlineData("blue", "Unknown")]
    [InlineData("", "Unknown")]
    public void FromFlagFollowsPriorityOrder(string flag, string expected)
    {
        Assert.Equal(expected, StatusTools.FromFlag(flag, null).ToString());
    }
}
