using System.Collections.Generic;

namespace WeldeVex.Models;

/// <summary>
/// A user-made folder tab: its name and the names of the chats in it.
/// </summary>
public class FolderDef
{
    public string Name { get; set; } = "";
    public List<string> Chats { get; set; } = new();
}
