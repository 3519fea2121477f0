/*
 * Carries the outcome of comparing a game directory with a manager directory: one difference per
 * relative path, with each side's status and a reason, and a conflict flag.
 */
namespace Renrozo.ModManager;

public sealed record DeploymentDifference(string RelativePath, string GameStatus, string ManagerStatus, string Reason);

public sealed class DeploymentReview
{
    public string GameDirectory { get; internal init; } = "";
    public string ManagerDirectory { get; internal init; } = "";
    public IReadOnlyList<DeploymentDifference> Differences { get; internal init; } = Array.Empty<DeploymentDifference>();
    public bool HasConflict { get; internal init; }

    internal string ListState { get; init; } = "";
    internal Dictionary<string, string> GameFiles { get; init; } = new();
    internal Dictionary<string, string> StoredFiles { get; init; } = new();
}
