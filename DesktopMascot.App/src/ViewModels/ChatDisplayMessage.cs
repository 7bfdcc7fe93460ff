/*
 * Display item pairing who spoke with the message text.
 */
namespace DesktopMascot.App.ViewModels;

public sealed record ChatDisplayMessage(string Speaker, string Text);
