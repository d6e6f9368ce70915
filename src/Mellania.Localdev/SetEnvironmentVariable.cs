/*
 * Sets an environment variable through Workstation for each requested scope. Targets defaults to
 * the process scope, and ValidateSet restricts entries to names that Enum.Parse maps onto
 * EnvironmentVariableTarget.
 */
using Mellania.Local.Devx;
using System;
using System.Linq;
using System.Management.Automation;

namespace Mellania.Localdev
{
    [Cmdlet(VerbsCommon.Set, "EnvironmentVariable")]
    public class SetEnvironmentVariable : PSCmdlet
    {
        // Declare the parameters for the cmdlet.
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true)]
        public string Variable { get; set; }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
        public string Value { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true)]
        [ValidateSet("Process", "User", "Machine")]
        public string[] Targets { get; set; } = new[] { "Process" };

        protected override void BeginProcessing()
        {
            WriteDebug("UpdateEnvironmentVariable begin!");
        }
        
        protected override void ProcessRecord()
        {
            // Targets are applied in the order given, so Targets of Process and User writes the
            // same value once to each scope.
            Targets.ToList().ForEach(t => Workstation.SetEnvironmentVariable(Variable, Value, Enum.Parse<EnvironmentVariableTarget>(t)));
        }
    }
}
