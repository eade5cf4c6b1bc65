using DalsaRel.Core;

namespace DalsaRel.App;

/// <summary>
/// Jobs move from Pending toward one of the final states Done, Failed or Canceled.
/// </summary>
public enum JobState { Pending, Queued, Running, Done, Failed, Canceled }
