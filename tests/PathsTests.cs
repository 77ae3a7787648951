/*
 * Checks that Paths refuses relative paths that escape the root or are not in plain forward-slash
 * form, and refuses symbolic links inside a tree.
 */
namespace VelviRex.Patching.Tests;
public class PathsTests
{
    [Theory]
    [InlineData("../outside.txt")] [InlineData("Data/../../outside.txt")] [InlineData("/etc/passwd")] [InlineData("Data\\level.bin")] [InlineData("Data//level.bin")] [InlineData("./Game.exe")] [InlineData("")]
    public void ValidateRelativeRefusesEscapingPaths(string relative) => Assert.Throws<InvalidDataException>(() => Paths.ValidateRelative(relative));

    [Fact]
    public void LinksInTheTreeAreRefused()
    {
        var game = Fixture.Game(("Game.exe", [1]));
        Directory.CreateSymbolicLink(Path.Combine(game, "Data"), Fixture.Folder());
        Assert.Throws<InvalidDataException>(() => Paths.Files(game));
        // NoLinks refuses a path that passes through the linked Data folder, even though its later
        // parts do not exist.
        Assert.Throws<InvalidDataException>(() => Paths.NoLinks(Path.Combine(game, "Data", "new", "release")));
    }
}
