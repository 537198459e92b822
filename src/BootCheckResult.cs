namespace RoboCopyUI;

public sealed class BootCheckResult
{
    public static List<BootCheckResult> Read(int n) => throw new NotImplementedException();
    public static BootCheckResult? Latest(char drive) => throw new NotImplementedException();
    public static void ReportPendingAsync(Form owner, Palette p) { }
}
