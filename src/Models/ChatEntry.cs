using System;
using System.ComponentModel;
using System.Linq;
using Avalonia.Media;
using WeldeVex.Services;

namespace WeldeVex.Models;

/// <summary>
/// A chat in the side list. Unread raises change notification so its badge follows the count.
/// </summary>
public class ChatEntry : INotifyPropertyChanged
{
    private int _unread;

    public string Name { get; init; } = "";
    public bool IsContact { get; set; }

    public int Unread
    {
        get => _unread;
        set
        {
            if (_unread == value) return;
            _unread = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Unread)));
        }
    }

    public string Initials => InitialsOf(Name);
    public IBrush AvatarBrush => NameColors.Brush(Name);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The first letters of the first two words ("Anna Lee" gives "AL"), or the first two letters
    /// of a single word ("bob" gives "BO"); an empty name gives "?".
    /// </summary>
    public static string InitialsOf(string name)
    {
        var words = name.Split(new[] { ' ', '_', '-', '.' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "?";
        string initials = words.Length > 1 ? $"{words[0][0]}{words[1][0]}" : words[0][..Math.Min(2, words[0].Length)];
        return initials.ToUpperInvariant();
    }
}
