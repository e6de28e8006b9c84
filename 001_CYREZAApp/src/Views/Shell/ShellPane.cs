/*
 * Enumerates three shell panes; default(ShellPane) is Transcripts, value zero.
 */
namespace CYREZA.App.Views.Shell
{
    public enum ShellPane
    {
        Transcripts,
        Stats,
        Settings
    }
}
