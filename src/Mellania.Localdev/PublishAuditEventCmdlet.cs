/*
 * Publishes audit events from PowerShell through Reporting. BeginProcessing creates one Reporting
 * instance, which every ProcessRecord call reuses and Dispose releases. For each record, every
 * log's details are merged with the current VPN status and converted to a Redshift audit log.
 * Under IsTest the converted logs go to the pipeline; otherwise they are sent through Reporting.
 * Failures appear only as debug messages.
 */
using Mellania.Local.Devx;
using System;
using System.Collections;
using System.Linq;
using System.Management.Automation;

namespace Mellania.Localdev
{

    [Cmdlet(VerbsData.Publish, "AuditEvent")]
    public class PublishAuditEventCmdlet : PSCmdlet, IDisposable
    {
        private Reporting _reporting;

        // Declare the parameters for the cmdlet.
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true)]
        public PSLocaldevAuditLog[] Log { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true)]
        public bool IsTest { get; set; }


        protected override void BeginProcessing()
        {
            WriteDebug("Publish audit events begin!");
            _reporting = new Reporting();
        }

        // This method will be called for each input received from the pipeline to this cmdlet; if no input is received, this method is not called
        protected override void ProcessRecord()
        {
            WriteDebug("Process Record");
            try
            {
                var additionalDetails = new Hashtable();
                // The VPN check runs once per record, blocks until it finishes and gets no
                // cancellation token.
                additionalDetails.Add("vpn", Workstation.IsVpnConnectedAsync(default).ConfigureAwait(false).GetAwaiter().GetResult());

                var redshiftLogs = Log
                    .Select(x => CreateRedshiftAuditLog(x, additionalDetails))
                    .ToList();

                if (IsTest)
                {
                    // The whole list goes out as one pipeline object, and nothing is sent.
                    WriteObject(redshiftLogs);
                    return;
                }

                var result = _reporting.RecordEvents(redshiftLogs);

                // result may be null, and only the failure count and the first failure are
                // reported.
                if (result?.FailedLogObjects != null && result.FailedLogObjects.Any())
                {
                    WriteDebug($"Did not successfully send all audit log events.  failed count= {result.FailedLogObjects.Count}.  First error= {result.FailedLogObjects[0].ErrorCode}-{result.FailedLogObjects[0].Message}");
                }
            }
            catch (Exception ex)
            {
                // Every exception, including one from the VPN check, ends as a debug message, so
                // the cmdlet never writes an error record.
                WriteDebug($"Error occurred recording events.  {ex.Message}");
            }
        }

        private RedshiftLocaldevAuditLog CreateRedshiftAuditLog(PSLocaldevAuditLog auditLog, Hashtable additionalDetails)
        {
            var details = new Hashtable();

            if (auditLog.EventDetails != null)
            {
                foreach (var key in auditLog.EventDetails.Keys)
                {
                    // Add would throw on a duplicate key, but EventDetails is itself a Hashtable,
                    // so its keys are already unique.
                    details.Add(key, auditLog.EventDetails[key]);
                }
            }

            if (additionalDetails != null)
            {
                foreach (var key in additionalDetails.Keys)
                {
                    // The indexer lets additional details overwrite event details: an event detail
                    // "vpn"=false is replaced by the live VPN value.
                    details[key] = additionalDetails[key];
                }
            }

            return RedshiftLocaldevAuditLog.Create(
                    auditLog.EventName,
                    auditLog.EventDate,
                    auditLog.ElapsedMS,
                    auditLog.CorrelationId,
                    details);
        }

        public void Dispose()
        {
            WriteDebug("Disposing");
            _reporting?.Dispose();
            _reporting = null;
        }
    }
}
