namespace RoboCopyUI;

public sealed class BootCheckResultForm : Form
{
    public BootCheckResultForm(BootCheckResult r, Palette p) => throw new NotImplementedException();
}
