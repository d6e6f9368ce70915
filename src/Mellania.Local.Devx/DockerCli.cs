/*
 * Builds the argument list docker exec <container> <command> <args...> and passes it to a new
 * Shell. For example, container c, command ls and argument /data give docker exec c ls /data, and
 * the ShellResult comes back unchanged for callers to check.
 */
namespace Mellania.Local.Devx
{
    internal class DockerCli
    {
        internal static Task<ShellResult> ExecAsync(string containerName,
                                                    string dockerCommand,
                                                    string[] arguments,
                                                    CancellationToken cancellationToken = default)
        {
            var args = new List<string>
            {
                "exec",
                containerName,
                dockerCommand
            };

            args.AddRange(arguments);
            var shell = new Shell();
            return shell.ExecuteAsync("docker", args.ToArray(), cancellationToken);
        }
    }
}
