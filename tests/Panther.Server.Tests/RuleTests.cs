/*
 * Unit tests with no server for CLITokenizer and the reply-parsing extensions. They cover the
 * token kinds and spans a line splits into, NextValue returning the rest of a line after '=',
 * value lookup by last or full path, item numbers in path segments, user names in login notices,
 * and prefix stripping.
 */
using Panther.Server.CLIDynamicMenus;

namespace Panther.Server.Tests;

public class RuleTests
{
    private static string Tokens(string line)
    {
        var tokenizer = new CLITokenizer(line);
        // Each token prints as Type:text with its slice trimmed, and End prints with no text. For
        // example, the \r and \n of "Marker1.X = -3.5\r\n" give two EOL tokens.
        return string.Join(" ", tokenizer.EnumerateTokens().Select(t => t.TokenType + (t.TokenType is CLITokenType.End ? "" : ":" + line.Substring(t.Start, t.Length).Trim())));
    }

    [Theory]
    [InlineData("Marker1.X = -3.5\r\n", "Identifier:Marker1 Dot:. Identifier:X Assignment:= Number:-3.5 EOL: EOL: End")]
    [InlineData("port-1 0xFF 0x 1.5 10.0.0.1 1.2.3", "Identifier:port-1 HexNumber:0xFF Number:0 Identifier:x DecimalNumber:1.5 QuadNumber:10.0.0.1 String:1.2.3 End")]
    [InlineData("Run('a\\'b') // note\n!Failed x", "Identifier:Run OpenBracket:( QuotedString:'a\\'b' CloseBracket:) Comment:// note EOL: Alert:!Failed x End")]
    public void Tokenizer_SkipsSpacesAndSplitsALineIntoTokens(string line, string expected)
    {
        Assert.Equal(expected, Tokens(line));
    }

    [Theory]
    [InlineData("Marker1.Text = hello  world\r\n", "hello  world")]
    [InlineData("Marker1.Text = \r\n", "")]
    [InlineData("Marker1.X = 5", "5")]
    public void NextValue_TakesTheRestOfTheLineAfterTheAssignment(string line, string expected)
    {
        var tokenizer = new CLITokenizer(line);
        // Skips tokens up to the Assignment. Interior spaces are kept, the line ending is dropped,
        // and nothing after '=' gives an empty string.
        while (tokenizer.NextToken().TokenType is not CLITokenType.Assignment) { }
        Assert.Equal(expected, tokenizer.NextValue());
    }

    [Fact]
    public void ReplyParsing_ReadsValuesItemNumbersAndUserNames()
    {
        List<string> replies = ["Device.Model = X\r\n", "Device.SerialNumber = PX 1\r\n", "Device.SerialNumber = second\r\n"];
        // By default the match is on the last path segment and the first match wins, so "PX 1" is
        // returned rather than "second"; the full path matches only when usePropertyFullPath is
        // false.
        Assert.True(replies.TryGetValue("SerialNumber", out var serial));
        Assert.Equal("PX 1", serial);
        Assert.False(replies.TryGetValue("Device.SerialNumber", out _));
        Assert.True(replies.TryGetValue("Device.SerialNumber", out serial, usePropertyFullPath: false));
        // "Device.Count=2" has no spaces around '=', and this form is not matched.
        Assert.False(new List<string> { "Device.Count=2\r\n" }.TryGetValue("Count", out _));

        // The number comes straight after the prefix in a path segment, e.g. Slot12 gives 12.
        // "Out" as a value after '=' does not count, and output is set to -1.
        Assert.True("Slots.Slot12 = <...>\r\n".TryGetItemNumber("Slot", out var slot));
        Assert.Equal(12, slot);
        Assert.True("Slot1.Out3 = <...>\r\n".TryGetItemNumber("Out", out var output));
        Assert.Equal(3, output);
        Assert.False("Slot1.Name = Out\r\n".TryGetItemNumber("Out", out output));
        Assert.Equal(-1, output);

        Assert.True("!Info : User admin Logged In\r\n".TryExtractUserNameFromLogin(out var user));
        Assert.Equal("admin", user);
        Assert.False("!Info : User admin Logged Out\r\n".TryExtractUserNameFromLogin(out _));

        // "!Failed " and "!Done " are stripped and the rest, including any line ending, is kept;
        // "!Info" stays as it is.
        Assert.Equal("x\r\n", "!Failed x\r\n".CleanPrefix());
        Assert.Equal("x", "!Done x".CleanPrefix());
        Assert.Equal("!Info x", "!Info x".CleanPrefix());
    }
}
