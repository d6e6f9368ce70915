/*
 * Forwards a message from PowerShell to Logger at info level, plus an optional second message at
 * error level.
 */
using Mellania.Local.Devx;
using System.Management.Automation;

namespace Mellania.Localdev
{
    [Cmdlet(VerbsCommunications.Write, "Log")]
    public class WriteLogCmdlet : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 1, ValueFromPipelineByPropertyName = true)]
        public string LogString { get; set; }
        
        [Parameter(Mandatory = false, Position = 2, ValueFromPipelineByPropertyName = true)]
        public string ErrorString { get; set; }

        protected override void ProcessRecord()
        {
            Logger.Info(LogString);
            // ErrorString is logged only when non-empty, and always after LogString. A null or
            // empty value adds nothing.
            if (!string.IsNullOrEmpty(ErrorString))
                Logger.Error(ErrorString);
        }
    }
}
