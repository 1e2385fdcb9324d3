namespace RenneZa.Core.App.Models;

public class ProgressTask(Func<Task> action, string? name = null)
{
    public Func<Task> Action { get; } = action;
    public string? Name { get; } = name;

    /// <summary>
    /// How many attempts the task gets before its session fails.
    /// </summary>
    public int Retries { get; set; } = 1;
}
