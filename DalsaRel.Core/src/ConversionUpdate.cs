namespace DalsaRel.Core;

/// <summary>
/// A progress report from a running conversion: a value in [0, 100] (or null when
/// unknown) and a line of text describing what is happening right now.
/// </summary>
public sealed record ConversionUpdate(double? Percent, string Text);
