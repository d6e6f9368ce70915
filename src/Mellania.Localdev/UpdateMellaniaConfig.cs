/*
 * Runs a Consul configuration update from PowerShell and relays its progress messages. The status
 * event handler only queues messages. ProcessRecord polls the update task and drains that queue
 * between polls, so every Write call happens inside ProcessRecord. A stop request cancels the
 * shared token. BeginProcessing creates all three fields and must run before ProcessRecord or
 * Dispose.
 */
using Mellania.Local.Devx.Config;
using Mellania.Local.Devx.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Management.Automation;
using System.Threading;

namespace Mellania.Localdev
{
    [Cmdlet(VerbsData.Update, "MellaniaConfig")]
    [OutputType(typeof(UpdateConfigResult))]
    public class UpdateMellaniaConfig : PSCmdlet, IDisposable
    {
        private ConsulConfig _consul;
        private ConcurrentQueue<ConsulApplyEventArgs> _statusQueue;
        private CancellationTokenSource _cancellationTokenSource;

        // Declare the parameters for the cmdlet.
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public List<string> Paths { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true)]
        public SwitchParameter ProxyOnly { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true)]
        public SwitchParameter ForceRefresh { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true)]
        public SwitchParameter SkipSnapshot { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true)]
        public string SqlServer { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true)]
        public string DockerHost { get; set; }

        protected override void BeginProcessing()
        {
            WriteDebug("Update config begin!");
            _statusQueue = new ConcurrentQueue<ConsulApplyEventArgs>();
            _cancellationTokenSource = new CancellationTokenSource();
            _consul = new ConsulConfig(SqlServer, DockerHost);
            _consul.AppConfigStatusUpdated += Consul_AppConfigStatusUpdated;
        }

        private void Consul_AppConfigStatusUpdated(object sender, ConsulApplyEventArgs e)
        {
            _statusQueue.Enqueue(e);
        }

        protected override void ProcessRecord()
        {
            WriteDebug("ProcessRecord");

            try
            {
                // SkipSnapshot is inverted into the take-snapshot argument, and a null Paths is
                // passed through unchanged.
                var task = _consul.UpdateConfigurationAsync(ProxyOnly.IsPresent, Paths, ForceRefresh.IsPresent, !SkipSnapshot.IsPresent, _cancellationTokenSource.Token);

                // The loop ends when the task completes or once cancellation is requested, so
                // after Cancel it exits without waiting for the task to observe the token.
                while (!task.IsCompleted && !_cancellationTokenSource.IsCancellationRequested)
                {
                    if (Stopping)
                    {
                        WriteInformation("Stopping config update...", new string[0]);
                        _cancellationTokenSource.Cancel();
                    }
                    else
                    {
                        // This 500 ms sleep sets how often Stopping is checked and how often
                        // queued messages are shown.
                        Thread.Sleep(500);
                    }
                    
                    FlushConsulEventQueue();
                }

                // After a cancel nothing is written and task.Result is not read, so an unfinished
                // task is not waited on.
                if (!_cancellationTokenSource.IsCancellationRequested)
                {
                    WriteObject(task.Result);
                }
            }
            catch (AggregateException ex)
            {
                // task.Result wraps a failure in AggregateException, and rethrowing the base
                // exception surfaces the innermost error.
                throw ex.GetBaseException();
            }
            finally
            {
                // The final flush shows messages queued after the last poll, including when the
                // update failed.
                FlushConsulEventQueue();
            }
        }

        private void FlushConsulEventQueue()
        {
            while (_statusQueue.TryDequeue(out var statusEvent))
            {
                if (statusEvent.Error)
                {
                    WriteWarning(statusEvent.Message);
                }
                else
                {
                    WriteInformation(statusEvent.Message, new string[0]);   
                }
            }
        }
        
        public void Dispose()
        {
            // Unsubscribing before disposing ConsulConfig keeps its later events from reaching the
            // queue that is cleared next.
            _consul.AppConfigStatusUpdated -= Consul_AppConfigStatusUpdated;
            _consul.Dispose();
            _consul = null;
            _statusQueue.Clear();
            _statusQueue = null;
        }
    }
}
