namespace RenneZa.Core.App.Models;

/// <summary>
/// The tasks of one device in an aggregate session, run one after another.
/// </summary>
public class ProgressTaskStream
{
    public List<ProgressTask> Tasks { get; } = new();
    public Action<string>? OnError { get; init; }
    public object? Context { get; init; }

    internal int CompletedCount { get; set; }
}
