/*
 * Lists the five tab kinds the chat list can distinguish.
 */
namespace WeldeVex.Models;

public enum TabKind
{
    Unread,
    All,
    Contacts,
    Others,
    Custom,
}
