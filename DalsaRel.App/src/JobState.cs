using DalsaRel.Core;

namespace DalsaRel.App;

/// <summary>
/// Jobs move from Pending toward one of the final states Done, Failed or Cancelled.
/// </summary>
public enum JobState { Pending, Analyzing, Converting, Done, Failed, Cancelled }
