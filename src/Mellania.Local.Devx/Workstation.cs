/*
 * Gathers facts about the local machine once, in the static constructor: host name, OS and
 * architecture, platform flags, and the folders and Consul address that other code reads as static
 * fields. Its helpers then check network reachability, DNS resolution, Windows administrator
 * rights and the executing folder, and set environment variables per platform. On non-Windows
 * platforms a user-level variable is written into shell startup files through Shell, because
 * Environment.SetEnvironmentVariable does not persist user variables there.
 */
using Mellania.Local.Devx.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Mellania.Local.Devx
{
    public static class Workstation
    {
        internal static readonly string HostName;
        public static readonly string OSVersionString;
        public static readonly string ArchitecureString;
        public static readonly bool IsWindows;
        public static readonly bool IsMacOS;
        public static readonly bool IsLinux;
        internal static string UserProfilePath;
        public static string ConsulUrl;
        public static string MoboPath;
        public static string CodePath;
        internal static string LocalDevScriptsPath;
        public static readonly string LocalDevConfigPath;

        /// <summary>
        /// Maps a shell name to the startup file that a user variable is written to; any detected
        /// shell not listed here is skipped.
        /// </summary>
        private static readonly Dictionary<string, string> SupportedLinuxShells
            = new Dictionary<string, string>
            {
                { "zsh", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".zshenv") },
                { "bash", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".bashrc") },
            };

        static Workstation()
        {
            // FailSafe keeps a failing lookup from throwing out of the static constructor, which
            // would make the whole class unusable; the field becomes "Unknown" instead.
            HostName = FailSafe(() => Dns.GetHostName(), "Unknown");
            OSVersionString = FailSafe(() => Environment.OSVersion.ToString(), "Unknown");
            ArchitecureString = FailSafe(() => RuntimeInformation.ProcessArchitecture.ToString(), "Unknown");
            IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            IsMacOS = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
            IsLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
            UserProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var consulHttpAddrEnvironmentVariable = Environment.GetEnvironmentVariable("CONSUL_HTTP_ADDR");
            if (consulHttpAddrEnvironmentVariable != null)
            {
                if (!consulHttpAddrEnvironmentVariable.StartsWith("http"))
                {
                    consulHttpAddrEnvironmentVariable = "http://" + consulHttpAddrEnvironmentVariable;
                }

                ConsulUrl = consulHttpAddrEnvironmentVariable;
            }
            else
            {
                ConsulUrl = StaticResource.DefaultConsulUrl;
            }

            // Windows uses fixed drive-root folders, while other platforms place them under the
            // user profile.
            MoboPath = IsWindows
                ? @"c:\mobo"
                : Path.Combine(UserProfilePath, "mobo");
            // MELLANIA_CODE_PATH overrides the default code folder. LocalDevScriptsPath is derived
            // from whichever CodePath wins, so it must be computed after it.
            CodePath = Environment.GetEnvironmentVariable("MELLANIA_CODE_PATH")
                ?? (IsWindows
                    ? @"c:\code"
                    : Path.Combine(UserProfilePath, "code"));
            LocalDevScriptsPath = Path.Combine(CodePath, "configuration", "LocalDev");
            LocalDevConfigPath = Path.Combine(UserProfilePath, ".localdev");
        }

        public static async Task<bool> IsVpnConnectedAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // The VPN counts as connected when this build host resolves to an IPv4 address; any
            // DNS failure counts as disconnected.
            var ipv4Address = await ResolveIpv4AddressAsync("pack.build.example", cancellationToken);
            return ipv4Address != null;
        }

        public static async Task<bool> TestNetConnectionAsync(string hostname, int port, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                using (var tcpClient = new TcpClient())
                {
                    // Any failure, including cancellation through the token, is logged and
                    // returned as false rather than thrown.
                    await tcpClient.ConnectAsync(hostname, port, cancellationToken);
                    return tcpClient.Connected;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Connection to {hostname}:{port} failed.  {ex.Message}");
                return false;
            }
        }

        public static void SetEnvironmentVariable(string variable, string value, EnvironmentVariableTarget target)
        {
            // Windows supports every target natively, and the process target works on all
            // platforms, so both cases go straight to the runtime.
            if (IsWindows || target == EnvironmentVariableTarget.Process)
            {
                Environment.SetEnvironmentVariable(variable, value, target);
                return;
            }

            if (target == EnvironmentVariableTarget.User)
            {
                // For a user target on non-Windows platforms, writes the variable into the startup
                // file of each detected shell found in SupportedLinuxShells; if none match,
                // nothing is written and no error is raised.
                Shell.GetLinuxShells()
                    .Where(shell => SupportedLinuxShells.ContainsKey(shell))
                    .ForEach(shell => Shell.SetLinuxUserEnvironmentVariable(variable, value, SupportedLinuxShells[shell]));

                return;
            }

            // Reached only for a Machine target on non-Windows platforms.
            throw new NotSupportedException($"Setting environment variable is not supported for OS: {OSVersionString}, EvironmentVariableTarget: {target}");
        }

        public static bool IsWindowsAdministrator()
        {
            // Throws rather than returning false, so callers must check IsWindows first.
            if (!IsWindows)
            {
                throw new NotSupportedException($"Checking if Administrator is not supported for OS: {OSVersionString}");
            }

            using (var windowsIdentity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(windowsIdentity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        internal static async Task<IPAddress> ResolveIpv4AddressAsync(string hostName, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                var hostEntry = await Dns.GetHostEntryAsync(hostName);
                // Returns the first IPv4 address, or null when the host has only IPv6 addresses or
                // resolution fails.
                return hostEntry.AddressList.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (Exception ex)
            {
                Logger.Warn($"Error attempting to resolve hostname {hostName}.  {ex.Message}");
                return null;
            }
        }

        internal static string GetExecutingDirectory()
        {
            try
            {
                // Takes the folder of the executing assembly's file; any failure is rethrown as
                // DirectoryNotFoundException with the original exception as the cause.
                return new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.FullName;
            }
            catch (Exception ex)
            {
                throw new DirectoryNotFoundException("Could not determine executing directory", ex);
            }
        }

        /// <summary>
        /// Runs func and returns its result; any exception is logged as a warning and swallowed,
        /// and defaultOnFailure is returned in its place.
        /// </summary>
        private static T FailSafe<T>(Func<T> func, T defaultOnFailure)
        {
            try
            {
                return func();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
                return defaultOnFailure;
            }
        }
    }
}
