namespace WindowsPrivacy.Core
{
    /// <summary>The window theme <see cref="ThemeChoice"/> decides on.</summary>
    public enum UiTheme
    {
        Light,
        Dark,
        HighContrast
    }
}
