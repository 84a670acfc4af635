namespace NorviRix.Tests;

public class AddressesTests
{
    [Theory]
    [InlineData("http://127.0.0.1:8765", "http://127.0.0.1:8765/")]
    [InlineData(" HTTP://LOCALHOST/ ", "http://localhost/")]
    [InlineData("http://[::1]:65535/", "http://[::1]:65535/")]
    public void ConsoleAcceptsTheLoopbackHosts(string raw, string expected) =>
        Assert.Equal(expected, Addresses.Console(raw).AbsoluteUri);

    [Theory]
    [InlineData("http://127.0.0.1:8765/api/data")]
    [InlineData("http://127.0.0.1:8765/?token=x")]
    [InlineData("http://user:secret@127.0.0.1:8765")]
    [InlineData("https://127.0.0.1:8765")]
    [InlineData("http://board.invalid:8765")]
    [InlineData("http://127.0.0.1:0")]
    [InlineData("http://127.0.0.1:65536")]
    [InlineData(null)]
    public void ConsoleRefusesAnythingElse(string? raw) =>
        Assert.Throws<FormatException>(() => Addresses.Console(raw!));

    [Fact]
    public void TaskEscapesTheUid() =>
        Assert.Equal("http://127.0.0.1:8765/#task/a%20b%2F%23c", Addresses.Task(Addresses.Console("http://127.0.0.1:8765"), "a b/#c"));
}
