namespace RoboCopyUI;

/// <summary>A file that already exists in the destination and differs from the source.</summary>
public sealed record FileConflict(string Source, string Dest, long SourceSize, DateTime SourceTime, long DestSize, DateTime DestTime)
{
    public bool SourceNewer => SourceTime > DestTime;
}
