namespace RoboCopyUI;

/// <summary>Where a job stands; Done, Failed and Cancelled are final.</summary>
public enum JobState { Queued, Scanning, Waiting, Running, Paused, Verifying, Done, Failed, Cancelled }
