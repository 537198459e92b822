namespace RoboCopyUI;

public sealed class SettingsForm : Form
{
    public event Action? LanguageChanged;

    public SettingsForm(Settings s, Palette p) => throw new NotImplementedException();
}
