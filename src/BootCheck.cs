namespace RoboCopyUI;

public static class BootCheck
{
    public static void SyncMenu(bool on) { }
    public static void RemoveMenu() => throw new NotImplementedException();
    public static void Menu(string drive) => throw new NotImplementedException();
    public static bool ApplyElevated(string[] args) => throw new NotImplementedException();
}
