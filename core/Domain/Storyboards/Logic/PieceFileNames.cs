using System.Text;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// How the picture made from a shot piece is named: after its shot and its title, such as
/// "generated/shot-4-anna.png", with "-2", "-3" and on where that name is taken.
/// </summary>
public static class PieceFileNames
{
    /// <summary>
    /// The first name, relative to the bin folder, for the piece's picture that
    /// <paramref name="isTaken"/> does not report. <paramref name="isTaken"/> is asked with store paths.
    /// </summary>
    public static string Expected(Storyboard storyboard, Keyframe shot, SeparatePrompt piece,
        Func<string, bool> isTaken)
    {
        var stem = $"{TakeFileNames.GeneratedFolder}/shot-{shot.ShotName()}-{Slug(piece.Title)}";

        for (var copy = 1; ; copy++)
        {
            var name = copy == 1 ? stem + ".png" : $"{stem}-{copy}.png";

            if (!isTaken(TakeFileNames.StorePath(storyboard, name)))
            {
                return name;
            }
        }
    }

    /// <summary>
    /// The title in lower-case letters and digits joined by dashes; <paramref name="fallback"/>,
    /// "piece" unless given, when nothing is left.
    /// </summary>
    internal static string Slug(string title, string fallback = "piece")
    {
        var slug = new StringBuilder();

        foreach (var character in title.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(character))
            {
                slug.Append(character);
            }
            else if (slug.Length > 0 && slug[^1] != '-')
            {
                slug.Append('-');
            }
        }

        var text = slug.ToString().TrimEnd('-');
        return text.Length == 0 ? fallback : text;
    }
}
