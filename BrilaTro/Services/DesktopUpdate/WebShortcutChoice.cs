/*
 * Browser choice for a web shortcut, with None as the third option.
 */
namespace BrilaTro.Services.DesktopUpdate;

public enum WebShortcutChoice
{
    Chrome,
    Edge,
    None,
}
