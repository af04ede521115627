/*
 * Checks the path rules behind the Presentations page's folder suggestions. They cover finding a
 * parent, joining a name onto a parent, telling full paths from relative ones, and deriving
 * suggested project and media folders from recent ones. Each case compares exact strings, so
 * separators and trailing slashes count.
 */
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>The folder rules the Presentations page's suggestions and checks rest on.</summary>
public sealed class FolderRulesTests
{
    /// <summary>
    /// The cases expect a trailing separator to be dropped before the parent is taken, so
    /// "D:\Work\" gives "D:\". A root or a bare name has nothing above it and yields null.
    /// </summary>
    [Theory]
    [InlineData(@"D:\Work\Old", @"D:\Work")]
    [InlineData(@"D:\Work\", @"D:\")]
    [InlineData("/work", "/")]
    [InlineData(@"D:\", null)]
    [InlineData("name", null)]
    public void ParentOfKeepsARootAndGivesNoneAboveIt(string path, string? parent) =>
        Assert.Equal(parent, FolderPaths.ParentOf(path));

    /// <summary>
    /// The expected results never double a separator when the parent already ends in one, and they
    /// keep the parent's own style, backslash or slash.
    /// </summary>
    [Theory]
    [InlineData(@"D:\Work\", "Acme", @"D:\Work\Acme")]
    [InlineData("/work/", "Acme", "/work/Acme")]
    [InlineData(@"D:\", "Acme Plumbing", @"D:\Acme Plumbing")]
    [InlineData("/", "Acme Plumbing", "/Acme Plumbing")]
    public void CombineUsesTheParentsSeparatorAndARootsOwn(string parent, string name, string combined) =>
        Assert.Equal(combined, FolderPaths.Combine(parent, name));

    [Fact]
    public void AFullPathIsWhatThisComputerCallsFullyQualified()
    {
        // The machine's temp path is used because what counts as fully qualified differs between
        // Windows and Unix, so a fixed literal would pass on one and fail on the other.
        Assert.True(FolderPaths.IsFullPath(Path.GetTempPath()));
        Assert.False(FolderPaths.IsFullPath("projects/acme"));
        // Whitespace-only input is expected to count as not full rather than throw.
        Assert.False(FolderPaths.IsFullPath("  "));
    }

    [Fact]
    public void TheProjectFolderSuggestionFollowsTheRecentOnesPattern()
    {
        // Worked example: the recent folder's grandparent D:\Work gets the presentation name with
        // the colon dropped ("Acme Plumbing"), then the recent folder's last segment
        // "video-planner" again.
        Assert.Equal(@"D:\Work\Acme Plumbing\video-planner",
            ProjectFolders.Suggested(@"D:\Work\Old Client\video-planner", "Acme: Plumbing"));
        // No recent folder, or one sitting directly under a root with no grandparent to reuse,
        // gives an empty suggestion.
        Assert.Equal("", ProjectFolders.Suggested(null, "Acme"));
        Assert.Equal("", ProjectFolders.Suggested(@"D:\video-planner", "Acme"));
    }

    [Fact]
    public void TheRecentProjectFolderIsTheLastOneOpen()
    {
        ProjectFolderState[] states =
        [
            new() { Path = "/p/one", Status = ProjectFolderStatus.Loaded },
            new() { Path = "/p/two", Status = ProjectFolderStatus.Loaded },
            new() { Path = "/p/three", Status = ProjectFolderStatus.Missing },
        ];

        // "/p/three" comes later but is Missing, so the last Loaded entry, "/p/two", is expected.
        Assert.Equal("/p/two", ProjectFolders.Recent(states));
    }

    [Fact]
    public void AFolderCardIsNamedByItsFolderElseItsLastTwoSegments()
    {
        Assert.Equal("video-planner", ProjectFolders.NameOf(new ProjectFolderState { Path = "/x", FolderName = "video-planner" }));
        // With no FolderName, the path's trailing separator is dropped and its last two segments
        // are kept, joined by the path's own separator.
        Assert.Equal(@"Client\video-planner", ProjectFolders.NameOf(new ProjectFolderState { Path = @"D:\Work\Client\video-planner\" }));
    }

    [Fact]
    public void TheMediaFolderSuggestionSitsBesideTheNewestFullPath()
    {
        // The temp path keeps the full-path check true on any operating system.
        var root = Path.GetTempPath();
        Presentation[] presentations =
        [
            new() { ContentRootPath = Path.Combine(root, "old", "A"), DateCreated = DateTimeOffset.UnixEpoch },
            new() { ContentRootPath = Path.Combine(root, "new", "B"), DateCreated = DateTimeOffset.UnixEpoch.AddDays(1) },
            new() { ContentRootPath = "relative/C", DateCreated = DateTimeOffset.UnixEpoch.AddDays(2) },
        ];

        var parent = PresentationFolders.RecentParent(presentations);

        // "relative/C" is the newest but not a full path, so it is passed over; the newest full
        // path is new/B, and its parent is expected.
        Assert.Equal(Path.Combine(root, "new"), parent);
        Assert.Equal(Path.Combine(root, "new", "Acme"), PresentationFolders.Suggested(parent, "Acme"));
    }
}
