/*
 * Carries one audit event from PowerShell, with its name, time, optional correlation id and
 * elapsed milliseconds, plus a free-form details table.
 */
using System;
using System.Collections;

namespace Mellania.Localdev
{
    public class PSLocaldevAuditLog
    {
        public string EventName { get; set; }
        public DateTime EventDate { get; set; }
        public Guid? CorrelationId { get; set; }
        public int? ElapsedMS { get; set; }
        public Hashtable EventDetails { get; set; }
    }
}
