// Stand-in for Application.SetHighDpiMode and HighDpiMode, which Windows Forms for .NET has and
// net48 (Mono's WinForms) has not. ApplicationConfiguration.Initialize calls it; here the DPI mode
// stays as the runtime sets it, and false says that it was not changed.
internal enum HighDpiMode { SystemAware }

internal static class HighDpiModeExtensions
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}
