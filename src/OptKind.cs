namespace RoboCopyUI;

/// <summary>What kind of value a robocopy switch takes (RoboOpt.Render, the settings' value boxes).</summary>
public enum OptKind { Flag, Int, Size, YesNo, Attr, CopyFlags, DirCopyFlags, Text, List }
