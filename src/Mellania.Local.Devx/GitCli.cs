/*
 * Runs git through Shell to find the installed version, whether a path is a repository, the last
 * commit date, and whether a commit is on the current branch. Every repository command goes
 * through ExecuteGitCommandAsync, which runs in the repository folder and adds --no-color after
 * the subcommand. Failed commands raise a plain Exception holding the ShellResult text. The
 * exceptions are IsValidRepository and the second query in CommitExistsAsync, which return false
 * instead.
 */
namespace Mellania.Local.Devx
{
    internal class GitCli
    {
        internal static async Task<string?> VersionAsync(CancellationToken cancellationToken = default)
        {
            var shell = new Shell();
            var result = await shell.ExecuteAsync("git", new[] { "--version" }, cancellationToken);

            // The result is the first output line of git --version.
            if (!result.Success) throw new Exception(result.ToString());

            return result.Output[0];
        }

        internal static async Task<bool> IsValidRepository(string gitRepoPath, CancellationToken cancellationToken = default)
        {
            if (!Directory.Exists(gitRepoPath)) return false;

            // A successful git branch run counts as a valid repository, because git branch fails
            // outside a work tree.
            var result = await GitBranchAsync(gitRepoPath, cancellationToken, "--show-current");
            
            return result.Success;
        }

        internal static async Task<DateTimeOffset> GitLastCommitDateAsync(string gitRepoPath, CancellationToken cancellationToken = default)
        {
            // %ci prints the committer date with its UTC offset, and DateTimeOffset.Parse keeps
            // that offset.
            var dateFormat = "%ci";
            var result = await GitLogAsync(gitRepoPath, 1, dateFormat, null, cancellationToken);

            if (!result.Success) throw new Exception(result.ToString());

            return DateTimeOffset.Parse(result.Output[0]);
        }

        internal static async Task<bool> CommitExistsAsync(string gitRepoPath, string sha, CancellationToken cancellationToken = default)
        {
            var result = await GitBranchAsync(gitRepoPath, cancellationToken, "--show-current");
            
            if (!result.Success)  throw new Exception(result.ToString());

            // --show-current prints nothing on a detached HEAD, so HEAD is used as the name to
            // list.
            var currentBranch = result.Output.Any() ? result.Output[0] : "HEAD";
            // Lists the branch only if it contains the commit; an empty result or a failure, such
            // as an unknown sha, gives false.
            result = await GitBranchAsync(gitRepoPath, cancellationToken, "--contains", sha, "--list", currentBranch);
            if (!result.Success || result.Output.Count == 0) return false;
            // Branch lines carry a prefix, such as "* " for the current branch, so the check uses
            // Contains instead of equality.
            return result.Output[0].Contains(currentBranch);
        }

        /// <summary>
        /// additionalOptions is a params array after an optional token, so a caller must pass the
        /// token positionally to supply options, as the methods above do.
        /// </summary>
        internal static Task<ShellResult> GitBranchAsync(string gitRepoPath, CancellationToken cancellationToken = default, params string[]? additionalOptions)
        {
            var arguments = additionalOptions?.ToList() ?? new List<string>();
            return ExecuteGitCommandAsync(gitRepoPath, "branch", arguments, cancellationToken);
        }

        internal static Task<ShellResult> GitLogAsync(string gitRepoPath,
                                                      int limit,
                                                      string? format = null,
                                                      string? revisionRange = null,
                                                      CancellationToken cancellationToken = default,
                                                      params string[] additionalOptions)
        {
            var arguments = new List<string>();
            // A limit of 1 becomes -1, git's short form of -n 1.
            arguments.Add($"-{limit}");

            if (!string.IsNullOrEmpty(format))
            {
                arguments.Add("--format=" + format);
            }

            if (!string.IsNullOrEmpty(revisionRange))
            {
                arguments.Add(revisionRange);
            }

            if (additionalOptions != null)
            {
                arguments.AddRange(additionalOptions);
            }

            return ExecuteGitCommandAsync(gitRepoPath, "log", arguments, cancellationToken);
        }

        private static Task<ShellResult> ExecuteGitCommandAsync(string gitRepoPath,
                                                      string gitCommand,
                                                      IEnumerable<string> args,
                                                      CancellationToken cancellationToken = default)
        {
            var arguments = new List<string>();

            if (!string.IsNullOrEmpty(gitCommand))
            {
                arguments.Add(gitCommand);
            }

            arguments.Add("--no-color");
            arguments.AddRange(args);

            var shell = new Shell(gitRepoPath);
            return shell.ExecuteAsync("git", arguments.ToArray(), cancellationToken);
        }
    }
}
