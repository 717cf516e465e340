using System.Collections.Generic;

namespace WeldeVex.Models;

/// <summary>
/// A colour theme: its id, the title shown in the settings and a hex colour for every brush key.
/// </summary>
public class ThemeDef
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public Dictionary<string, string> Colors { get; init; } = new();
}
