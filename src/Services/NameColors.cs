using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace WeldeVex.Services;

/// <summary>
/// A colour per name for avatars and author names: the same name always gets the same colour.
/// </summary>
public static class NameColors
{
    private static readonly IBrush[] Palette =
    {
        Parse("#F23F43"), Parse("#F0B232"), Parse("#23A55A"), Parse("#00A8FC"),
        Parse("#5865F2"), Parse("#EB459E"), Parse("#E67E22"), Parse("#1ABC9C"),
    };

    private static IBrush Parse(string hex) => new ImmutableSolidColorBrush(Color.Parse(hex));

    public static IBrush Brush(string name)
    {
        // string.GetHashCode differs between runs, so a hash of its own keeps colours stable.
        uint hash = 17;
        foreach (char c in name) hash = hash * 31 + c;
        return Palette[hash % Palette.Length];
    }
}
