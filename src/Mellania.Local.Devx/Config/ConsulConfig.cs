/*
 * Applies local Terraform configurations to a Consul server, skipping folders whose Terraform
 * files have not changed since their last successful apply. UpdateConfigurationAsync drives a run.
 * It refreshes the shared module copy, checks prerequisites and that Consul is reachable, and may
 * restore a Consul snapshot. Then, for each resolved folder, it copies the folder into a temp tree
 * with token and regex replacements plus a local backend file, asks a DirectoryTracker whether the
 * copy changed, and runs terraform apply on changed copies. Progress goes through NotifyAndLog,
 * which raises AppConfigStatusUpdated and writes the log, and Dispose releases the Consul client
 * created in the constructor.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Mellania.Local.Devx.Models;

namespace Mellania.Local.Devx.Config
{ 
    public class ConsulConfig : IDisposable
    {
        /// <summary>
        /// Terraform block that keeps state in a local terraform.tfstate file; it is written as
        /// _backend.tf into every temp copy, so state stays beside that copy.
        /// </summary>
        private static readonly string _backend = @"
terraform {
    backend ""local"" {
        path = ""terraform.tfstate""
    }
}";
        /// <summary>
        /// Recognises terraform output reporting that some number of keys already exist under a
        /// configuration prefix, the one failure TerraformApplyAsync tries to recover from.
        /// </summary>
        private static readonly Regex _keysAlreadyExistErrorRegex = new Regex("Error: .*\\d+ keys already exist under configuration.*",options: RegexOptions.Compiled);
        /// <summary>
        /// Extracts the KV root from such an error, keeping one segment after configuration/ or
        /// after configuration/platform/; for example configuration/platform/billing/db yields
        /// configuration/platform/billing.
        /// </summary>
        private static readonly Regex _extractConfigRootErrorRegex = new Regex("configuration\\/(?:platform\\/)?[^\\/]+",options: RegexOptions.Compiled);
        /// <summary>
        /// Scratch root under the code path that holds the shared module copy and the per-folder
        /// temp copies.
        /// </summary>
        private static readonly string _consulTmpPath = Path.Combine(Workstation.CodePath, ".consul-tmp");
        /// <summary>
        /// Destination for the shared terraform modules, which are copied from the executable's
        /// directory at the start of every update.
        /// </summary>
        private static readonly string _terraformModulePath = Path.Combine(_consulTmpPath, "terraform");
        /// <summary>
        /// Literal token-to-value replacements for copied files; the constructors fill it and it is
        /// not changed afterwards.
        /// </summary>
        private readonly Dictionary<string, string> _strReplacements;
        /// <summary>
        /// Regex replacements passed alongside the literal ones whenever a folder is copied.
        /// </summary>
        private readonly List<KeyValuePair<Regex, string>> _regexReplacements;
        private readonly Consul _consul;
        public event EventHandler<ConsulApplyEventArgs> AppConfigStatusUpdated;
        
        public ConsulConfig()
        {
            _consul = new Consul(Workstation.ConsulUrl);

            // The temp root must exist before the module copy and the per-folder copies write
            // under it.
            if (!Directory.Exists(_consulTmpPath))
            {
                Logger.Info("Create consul temp path " + _consulTmpPath);
                Directory.CreateDirectory(_consulTmpPath);
            }
            
            // Backslashes in the module paths are doubled so that Windows separators survive
            // inside quoted terraform strings; both module tokens point at the shared copy under
            // _terraformModulePath.
            _strReplacements = new()
            {
                //handles https-to-http on "scheme" line
                { "#{ConsulHostname}", Workstation.ConsulUrl },
                { "#{ConsulSharedModulePath}/consul/service-config/files/root-ca/", Path.Combine(_terraformModulePath,"aws","modules","consul","service-config","files","root-ca").Replace("\\","\\\\") },
                { "#{ConsulSharedModulePath}/consul/service-config", Path.Combine(_terraformModulePath,"aws","modules","consul","service-config").Replace("\\","\\\\")}
            };
            // Rewrites any scheme assignment set to "https" to plain http, and any
            // required_version constraint ending in 0.13.5 to ">= 0.13.5".
            _regexReplacements = new()
            {
                new KeyValuePair<Regex, string>(new Regex("scheme(.*)=(.*)\"https\""), "scheme = \"http\""),
                new KeyValuePair<Regex, string>(new Regex("required_version(.*)=(.*)\"(.*)0.13.5\""), "required_version = \">= 0.13.5\"")
            };
        }

        /// <summary>
        /// Adds the #{SqlServer} and #{DockerHost} tokens only when a value is supplied; otherwise
        /// those tokens pass through the copy unchanged.
        /// </summary>
        public ConsulConfig(string sqlServer, string dockerHost) : this()
        {
            if (!string.IsNullOrEmpty(sqlServer))
            {
                _strReplacements.Add("#{SqlServer}", sqlServer);
            }

            if (!string.IsNullOrEmpty(dockerHost))
            {
                _strReplacements.Add("#{DockerHost}", dockerHost);
            }
        }

        /// <summary>
        /// Runs one full update and returns a per-folder report, with Errors set when any apply did
        /// not end Ok. It throws ConsulException when a prerequisite is missing or Consul stays
        /// unreachable.
        /// </summary>
        public async Task<UpdateConfigResult> UpdateConfigurationAsync(bool proxyOnly, List<string> paths = null, bool forceRefresh = false, bool useSnapshots = true, CancellationToken cancellationToken = default)
        {
            var terraformResults = new ConcurrentBag<ConsulTerraformResult>();

            // Workspace is localproxy for proxy runs and local otherwise, and every terraform
            // apply in this run uses it.
            var result =  new UpdateConfigResult
            {
                Report = new List<ConsulTerraformResult>(),
                Errors = false,
                Proxy = proxyOnly,
                Workspace = proxyOnly ? "localproxy" : "local"
            };
            
            // Examples: with useSnapshots false, refresh is forced and there is no restore and no
            // save. With useSnapshots true and forceRefresh false, the snapshot is restored and
            // then saved. With both true, the restore is skipped but the save still happens.
            forceRefresh = forceRefresh || !useSnapshots;
            var restoreSnapshot = useSnapshots && !forceRefresh;
            var saveSnapshot = useSnapshots;

            var sw = new System.Diagnostics.Stopwatch();
            sw.Start();

            //delete and recreate the shared tf files for each run
            await new DirectoryInfo(Path.Combine(Workstation.GetExecutingDirectory(), "terraform")).CopyTo(
                _terraformModulePath,
                true,
                cancellationToken
            );

            // Must follow the module copy above, because it checks that _terraformModulePath
            // exists.
            await AssertPrerequisitesAsync(proxyOnly, cancellationToken);
        
            // Uses different tracker names for proxy and local runs.
            var directoryTracker = new DirectoryTracker(
                "localdev",
                proxyOnly ? "terraform-state-proxy" : "terraform-state-local"
            );
            
            //make sure we can talk to consul
            await AssertConsulIsAvailableAsync(cancellationToken);
            
            //try to restore snapshot
            if (restoreSnapshot)
            {
                // A failed restore does not stop the run; it sets forceRefresh, so every folder is
                // recopied with deletion and applied.
                NotifyAndLog(false, "Attempting to restore consul snapshot");
                try
                {
                    await _consul.RestoreSnapshotAsync(proxyOnly, cancellationToken);
                }
                catch (Exception e)
                {
                    NotifyAndLog(true, "error restoring consul snapshot.  " + e.Message);
                    forceRefresh = true;
                    NotifyAndLog(false, "Setting force refresh to true");
                }
            }
            
            // Resolves and validates the folder list once, before any copying.
            result.Paths = GetTerraformFolderPaths(paths);
            
            //define some semaphore controls to prevent too much polling
            using var copyParallelism = new SemaphoreSlim(1,1);
            // The two semaphores, sized 1 and 5, are handed to ForEachAsync together with the two
            // stage delegates: the first copies a folder and checks it for changes, the second
            // applies it.
            using var terraformParallelism = new SemaphoreSlim(5, 5);
            await result.Paths.ForEachAsync(
            async (tfPath, ct) =>
            {
                //copy path with replacements to .consul-tmp/{path} and add a _backend.tf file
                //NOTE: We need to do this so that we can correctly compute the tracker ids
                //without this step, .consul-tmp and the .mellania file in .consul-tmp would be included causing inconsistent results
                var tfPathTmp = await CopyToTempWithReplacementsAsync(tfPath, proxyOnly, forceRefresh, ct);
                // Only the *.tf files of the temp copy, with replacements already made, are
                // checked.
                var dirTrackerResult = await directoryTracker.FilesHaveChangedAsync(tfPathTmp, "*.tf", ct);
                // forceRefresh overrides the tracker's verdict, so every folder gets applied.
                if (forceRefresh) 
                {
                    NotifyAndLog(false, "Updating " + tfPath + " due to force refresh");
                    dirTrackerResult.Changed = true;
                }
                else if (dirTrackerResult.Changed)
                {
                    NotifyAndLog(false, "Detected change for " + tfPath);
                }
                else
                {
                    NotifyAndLog(false, "Consul Skipping " + tfPath + " because no changes detected");
                }
                return dirTrackerResult;
            },
            async (tfPath, dirTrackerResult, ct) =>
            {
                // Unchanged folders are reported as NoChange without running terraform.
                if (!dirTrackerResult.Changed)
                {
                    terraformResults.Add(
                        new ConsulTerraformResult
                        {
                            Path = dirTrackerResult.FolderPath,
                            ApplyResult = ConsulApplyResultCode.NoChange,
                            Message = "No Change"
                        }
                    );
                    return;
                }

                // Applies the temp copy, not the source folder, in the run's workspace.
                var tfResult = await TerraformApplyAsync(dirTrackerResult.FolderPath, result.Workspace, ct);
                terraformResults.Add(tfResult);

                //did we encounter a success or expected type of error that is fine?  if so, update tracker so we don't apply again.
                if (tfResult.ApplyResult == ConsulApplyResultCode.Ok)
                {
                    // Only an Ok apply records the new tracking id; a failed folder keeps its old
                    // id and is checked again on the next run.
                    directoryTracker.SaveTrackingId(dirTrackerResult.FolderPath, dirTrackerResult.TrackingId);
                }
                else
                {
                    // Stage delegates only ever set this to true, so one failure marks the whole
                    // run.
                    result.Errors = true;
                }
            },
            copyParallelism,
            terraformParallelism,
            cancellationToken: cancellationToken);

            // The stages add to a ConcurrentBag so they can add results in parallel; report order
            // is therefore not folder order.
            result.Report.AddRange(terraformResults);

            // Persists the tracking ids recorded during the run; it runs only after every apply
            // has finished.
            await directoryTracker.SaveFolderStateAsync();

            //save snapshot
            if (saveSnapshot)
            {
                NotifyAndLog(false, "Attempting to save consul snapshot");
                try
                {
                    // A failed save is only reported, and the result is still returned.
                    await _consul.SaveSnapshotAsync(proxyOnly);
                }
                catch (Exception e)
                {
                    NotifyAndLog(true, "error saving consul snapshot.  " + e.Message);
                }
            }

            sw.Stop();
            
            Logger.Info($"completed Consul update in {sw.Elapsed.TotalSeconds} seconds");

            return result;
        }
        
        /// <summary>
        /// Checks, in order, the shared module copy, a working terraform CLI and, for non-proxy
        /// runs, a required commit in the configuration repo. Each missing item raises an error
        /// event and throws ConsulException. A non-default Consul address only warns.
        /// </summary>
        private async Task AssertPrerequisitesAsync(bool proxyOnly, CancellationToken cancellationToken = default)
        {
            if (!Directory.Exists(_terraformModulePath))
            {
                NotifyAndLog(true, "infra-terraform module not found.");
                throw new ConsulException("Prerequisites missing: infra-terraform.  Expected at " + _terraformModulePath);
            }

            // A failing version call is treated as a missing CLI; the install hint shown depends
            // on the operating system.
            var result = await TerraformCli.VersionAsync(cancellationToken);
            if (!result.Success)
            {
                if (Workstation.IsWindows)
                {
                    NotifyAndLog(true, "Error calling terraform cli." + Environment.NewLine + "hint: choco install terraform");
                    throw new ConsulException($"Prerequisites missing: terraform cli. {result.ToString()}");
                }
                else 
                {
                    NotifyAndLog(true, $"Error calling terraform cli.{Environment.NewLine}hint: brew tap hashicorp/tap{Environment.NewLine}hint: brew install hashicorp/tap/terraform");
                    throw new ConsulException($"Prerequisites missing: terraform cli. {result.ToString()}");
                }
            }

            // Only a warning; the run goes on.
            if (Workstation.ConsulUrl != StaticResource.DefaultConsulUrl)
            {
                NotifyAndLog(true, $"Detected non default consul address {Workstation.ConsulUrl} which may cause problems{Environment.NewLine}hint: consider deleting environment variable CONSUL_HTTP_ADDR");
            }

            // The configuration repo under the code path must contain this commit; proxy-only runs
            // skip the check.
            var configRepoRequiredSha = "4314073";
            if (!proxyOnly && ! await GitCli.CommitExistsAsync(Path.Combine(Workstation.CodePath, "configuration"), configRepoRequiredSha, cancellationToken))
            {
                NotifyAndLog(true, "Your configuration repo appears to be out of date and is incompatible with recent changes." + Environment.NewLine +"hint: use git to pull the latest in your configuration repo");
                throw new ConsulException("Prerequisites missing: current configuration repo.  Expected commit with sha " + configRepoRequiredSha);
            }
        }

        /// <summary>
        /// Polls the Consul status up to 10 times, pausing 2.5 seconds after each failure, so about
        /// 25 seconds of waiting before it throws ConsulException. If cancellation is seen at the
        /// loop check, it returns without that exception. A cancel during a pause surfaces from
        /// Task.Delay as an OperationCanceledException.
        /// </summary>
        private async Task AssertConsulIsAvailableAsync(CancellationToken cancellationToken = default)
        {
            var consulAvailable = false;
            for (var i = 0; i < 10 && !consulAvailable && !cancellationToken.IsCancellationRequested; i++)
            {
                NotifyAndLog(false, "Checking if consul is available...");
                consulAvailable = await _consul.StatusCheckAsync(cancellationToken);
                if (!consulAvailable)
                    await Task.Delay(2500, cancellationToken);
            }   

            if (!consulAvailable && !cancellationToken.IsCancellationRequested)
            {
                throw new ConsulException("Consul is not available, please check status of the consul service");
            }
        }

        /// <summary>
        /// Runs terraform apply on one temp copy, keeping at most 50 output lines. On
        /// KeysAlreadyExist it deletes each reported KV root recursively in Consul, logging delete
        /// errors only, then retries once and returns the retry's result. Any exception becomes an
        /// OtherError result carrying the exception's message.
        /// </summary>
        private async Task<ConsulTerraformResult> TerraformApplyAsync(string terraformTempPath, string workspaceName, CancellationToken cancellationToken = default)
        {
            NotifyAndLog(false, "Applying terraform for " + terraformTempPath);
            try
            {
                var commandResult = await TerraformCli.ApplyAsync(terraformTempPath, workspaceName, outputLinesToTake: 50, cancellationToken: cancellationToken);

                var result = BuildTerraformResult(commandResult, terraformTempPath);

                //did it fail because the config already exists?
                if (result.ApplyResult == ConsulApplyResultCode.KeysAlreadyExist)
                {
                    Logger.Warn("Failed to update " + terraformTempPath + " " + result.Message );
                    foreach (var configRoot in result.ConfigRoot)
                    {
                        try
                        {
                            // Clearing the roots lets the retried apply create those keys itself.
                            await _consul.DeleteKvRecursiveAsync(configRoot,cancellationToken);
                        }
                        catch (Exception e)
                        {
                            Logger.Warn(e.Message);
                        }
                    }
                    
                    Logger.Info("Retrying terraform apply for " + terraformTempPath);
                    
                    // There is only one retry; a second failure of any kind is returned as is.
                    commandResult = await TerraformCli.ApplyAsync(terraformTempPath, workspaceName, outputLinesToTake: 50, cancellationToken: cancellationToken);
                    result = BuildTerraformResult(commandResult, terraformTempPath);
                }

                if (result.ApplyResult != ConsulApplyResultCode.Ok)
                {
                    NotifyAndLog(true, "Failed to update " + terraformTempPath + " " + result.Message );
                }
                
                return result;
            }
            catch (Exception ex)
            {
                return new ConsulTerraformResult { ApplyResult = ConsulApplyResultCode.OtherError, Message = ex.Message };
            }
        }
        
        /// <summary>
        /// Maps a shell result to a ConsulTerraformResult. Success gives Ok. Otherwise the first 50
        /// output lines become the message, and the code is KeysAlreadyExist when the keys-exist
        /// error appears, else OtherError.
        /// </summary>
        private ConsulTerraformResult BuildTerraformResult(ShellResult commandResult, string terraformTempPath)
        {
            // Used only in the success notice.
            var targetedDirectoryName = new DirectoryInfo(terraformTempPath).Name;
            if (commandResult.Success)
            {
                NotifyAndLog(false, "Successfully applied " + targetedDirectoryName);
                return new ConsulTerraformResult
                {
                        Path = terraformTempPath,
                        ApplyResult = ConsulApplyResultCode.Ok,
                        Message = "Success"
                };
            }

            var outputText = string.Join(Environment.NewLine, commandResult.Output.Take(50));

            // Searches the result's ToString rather than the joined output lines.
            var matches = _keysAlreadyExistErrorRegex.Matches(commandResult.ToString()).ToList();
            if (matches.Any())
            {
                // Distinct, so a root named in several error lines is deleted only once.
                var configRoots = matches.SelectMany(match => _extractConfigRootErrorRegex.Matches(match.Value).ToList())
                                        .SelectMany(match => _extractConfigRootErrorRegex.Matches(match.Value).ToList())
                                        .Select(match => match.Value)
                                        .Distinct();
                return new ConsulTerraformResult
                {
                        Path = terraformTempPath,
                        ApplyResult = ConsulApplyResultCode.KeysAlreadyExist,
                        Message = outputText,
                        ConfigRoot = configRoots
                };
            }

            return new ConsulTerraformResult{
                Path = terraformTempPath,
                ApplyResult = ConsulApplyResultCode.OtherError,
                Message = outputText
            };
        }

        /// <summary>
        /// Checks user-provided paths against paths pulled from local text file and returns normalized list of unique paths with unique folder names (ie. no two root folders with the same name)
        /// </summary>
        private List<string> GetTerraformFolderPaths(List<string> paths = null)
        {
            //load passed in paths or set to default
            var loadPaths = new List<string>();
            // Supplied paths get cluster-config from the local dev scripts placed in front, unless
            // one of them already ends with cluster-config, compared case-insensitively. Without
            // supplied paths, the list comes from service-config-dirs.txt, one path per line.
            if (paths != null)
            {
                if (!paths.Exists(x =>
                        x.EndsWith("cluster-config", StringComparison.CurrentCultureIgnoreCase)))
                {
                    //always update cluster-config first so that our container service definitions and connect proxies are available immediately
                    loadPaths.Add(Path.Combine(Workstation.LocalDevScriptsPath, "consul", "cluster-config"));
                }
                loadPaths.AddRange(paths);
            }
            else
            {
                var consulTextFilePath = Path.Combine(Workstation.LocalDevScriptsPath, "consul", "service-config-dirs.txt");
                loadPaths.AddRange(File.ReadAllLines(consulTextFilePath));
            }

            //verify that each path exists and has terraform files in it, discard repeats.  normalize returned path to full path.
            var resultPaths = new List<string>();
            // A folder that is not found is skipped with only a debug log. A folder without .tf
            // files, or any other exception, is raised as an error event and skipped. Neither case
            // stops the loop.
            foreach (var path in loadPaths)
            {
               try
               {
                   var validPath = ResolveAndValidateTerraformPath(path);
                   if (validPath == null)
                   {
                       Logger.Debug("Skipping " + path + " because it was not found");
                       continue;
                   }
                   resultPaths.Add(validPath);
               }
               catch (Exception e)
               {
                   NotifyAndLog(true,"Skipping " + path + ".  " + e.Message);
               }
            }
            return resultPaths;
        }
        
        /// <summary>
        /// Every message raises AppConfigStatusUpdated, even when writeLog is false; when logging,
        /// errors go to Warn and everything else to Info.
        /// </summary>
        private void NotifyAndLog(bool error, string message, bool writeLog = true)
        {
            AppConfigStatusUpdated?.Invoke(this, new ConsulApplyEventArgs{Error = error, Message = message});

            if (writeLog && error) 
            {
                Logger.Warn(message);
            }
            else if (writeLog && !(error))
            {
                Logger.Info(message);
            }
        }

        /// <summary>
        /// Given a terraform path, validates that it exists, has terraform files, and finds it under code path if not found
        /// </summary>
        private string ResolveAndValidateTerraformPath(string path)
        {
            // The path is first tried as given, that is absolute or relative to the working
            // directory, then relative to the code path; for example consul/cluster-config falls
            // back to the code path's consul/cluster-config. Only the folder's top level is
            // searched for .tf files.
            var result = new DirectoryInfo(path);
            if (!result.Exists)
            {
                result = new DirectoryInfo(Path.Combine(Workstation.CodePath,path));
            }
            // not found
            if (!result.Exists)
            {
                return null;
            }
            if (!result.GetFiles("*.tf").Any())
            {
                throw new ArgumentOutOfRangeException("path","Path " + path + " doesn't appear to contain any terraform files.");
            }
            return result.FullName;
        }

        /// <summary>
        /// Copies the contents of the provided absolute terraform path to the tmp path
        /// </summary>
        /// <param name="terraformPath">Absolute path of the terraform folder to copy.</param>
        /// <param name="deleteExisting">Delete contents of destination path if it already exists?  Default false.</param>
        /// <returns>Full path of the copy under the tmp path.</returns>
        private async Task<string> CopyToTempWithReplacementsAsync(string terraformPath, bool proxyOnly, bool deleteExisting = false, CancellationToken cancellationToken = default)
        {
            var source = new DirectoryInfo(terraformPath);
            if (!source.Exists)
            {
                throw new DirectoryNotFoundException("Source directory not found: " + source.FullName);
            }
            
            // The temp folder is named after the source's parent directory, under a proxy or local
            // subfolder; for example a source at billing/consul under the code path is copied to
            // .consul-tmp/local/billing.
            var tempDirectory = new DirectoryInfo(Path.Combine(_consulTmpPath, proxyOnly ? "proxy" : "local" , source.Parent.Name));
            // An existing copy is deleted only on a forced refresh; otherwise the new copy is
            // written into the existing folder.
            if (tempDirectory.Exists && deleteExisting)
            {
                //terraform is a bit finicky sometimes, so if we encounter any error just retry one time in case of files in use (random one drive thing)
                try
                {
                    tempDirectory.Delete(true);
                }
                catch
                {
                    tempDirectory.Delete(true);
                }
            }

            // Copies the whole tree recursively with the constructor's literal and regex
            // replacement sets.
            await source.CopyToWithReplacementsAsync(
                tempDirectory.FullName,
                recursive: true,
                strReplacements: _strReplacements,
                regExReplacements: _regexReplacements,
                cancellationToken: cancellationToken);
                
            //add the custom terraform backend file
            using (var writer = new StreamWriter(Path.Combine(tempDirectory.FullName, "_backend.tf"), false))
            {
                // The writer is opened with append false, so this replaces any _backend.tf that
                // came from the source.
                await writer.WriteAsync(_backend);
            }
            
            // This full path is what the tracker and terraform apply work on.
            return tempDirectory.FullName;
        }

        public void Dispose()
        {
            _consul.Dispose();
        }
    }

    /// <summary>
    /// Payload of AppConfigStatusUpdated: the message and whether it is an error.
    /// </summary>
    public class ConsulApplyEventArgs : EventArgs
    {
        public bool Error { get; set; }
        public string Message { get; set; }

    }

    /// <summary>
    /// One folder's outcome; ConfigRoot is set only on KeysAlreadyExist results and lists the KV
    /// roots to clear.
    /// </summary>
    public class ConsulTerraformResult
    {
        public string Path { get; set; }
        public ConsulApplyResultCode ApplyResult { get; set; }
        public string Message { get; set; }
        public IEnumerable<string> ConfigRoot { get; set; }
    }

    /// <summary>
    /// Only Ok lets the tracker record a folder. The update loop assigns NoChange, and
    /// BuildTerraformResult and TerraformApplyAsync assign the rest.
    /// </summary>
    public enum ConsulApplyResultCode
    {
        Ok,
        NoChange,
        KeysAlreadyExist,
        OtherError
    }
}
