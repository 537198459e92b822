namespace RoboCopyUI;

/// <summary>The answer to existing files in the destination; Cancel is what a closed dialog leaves.</summary>
public enum OverwriteChoice { Cancel, Skip, Newer, All }
