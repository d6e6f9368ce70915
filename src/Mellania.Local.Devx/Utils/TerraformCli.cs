/*
 * Runs Terraform through Shell, either reading the version or applying a configuration with init
 * followed by apply inside its directory.
 */
using System.Threading;
using System.Threading.Tasks;
using System;
using System.IO;

namespace Mellania.Local.Devx
{
    internal class TerraformCli
    {
        internal static Task<ShellResult> VersionAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            var shell = new Shell();
            return shell.ExecuteAsync("terraform", new[] { "version" }, cancellationToken);
        }

        internal static async Task<ShellResult> ApplyAsync(string terraformPath, string workspaceName, int parallelism = 50, int outputLinesToTake = int.MaxValue, CancellationToken cancellationToken = default(CancellationToken))
        {
            var directory = new DirectoryInfo(terraformPath);
            // A missing directory throws before any command runs, while command failures come back
            // as results.
            if (!directory.Exists)
            {
                throw new DirectoryNotFoundException($"Source directory not found: {directory.FullName}");
            }

            var shell = new Shell(directory.FullName);

            var result = await shell.ExecuteAsync("terraform", new[] { "init", "-no-color" }, cancellationToken);
            // A failed init is returned at once, and apply never runs.
            if (!result.Success)
            {
                return result;
            }

            // -auto-approve skips the confirmation prompt, and the workspace name is passed as the
            // environment variable.
            var arguments = new[] { "apply", $"-var=environment={workspaceName}", "-no-color", "-auto-approve", $"-parallelism={parallelism}" };
            result = await shell.ExecuteAsync("terraform", arguments, cancellationToken);
            // The default int.MaxValue keeps every output line.
            result.Output = result.Output.Take(outputLinesToTake).ToList();
            return result;
        }
    }
}
