using System;
using System.Collections.Generic;
using System.Linq;

namespace Mellania.Local.Devx
{
    /// <summary>
    /// This is the library for sending analytics supporting the localdev project.  Data captured here will be available in Redshift
    /// </summary>
    public class Reporting : IDisposable
    {
        private ILogStream<RedshiftLocaldevAuditLog> _auditLogStream;

        public Reporting()
        {
            var streamParams = new LogStreamingConfig<RedshiftLocaldevAuditLog>("logs-localdev-audit-dev", "us-east-1");
            _auditLogStream = new KinesisLogStream<RedshiftLocaldevAuditLog>(streamParams);
        }

        internal Reporting(ILogStream<RedshiftLocaldevAuditLog> auditLogStream)
        {
            // Rejecting null here means later sends never run on a missing stream.
            _auditLogStream = auditLogStream ?? throw new ArgumentNullException(nameof(auditLogStream));
        }

        /// <summary>
        /// This function gets called once a devtool wraps up to make sure the audit log is stored
        /// </summary>
        /// <param name="logs"></param>
        /// <returns></returns>
        public SendResult<RedshiftLocaldevAuditLog> RecordEvents(IEnumerable<RedshiftLocaldevAuditLog> logs)
        {
            // Null or empty input returns an empty result without touching the stream, so nothing
            // is sent.
            if (logs == null || !logs.Any())
                return new SendResult<RedshiftLocaldevAuditLog>();

            // Blocks until the send finishes; GetResult rethrows the original exception rather
            // than wrapping it in an AggregateException.
            return _auditLogStream.Send(logs, 0).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        #region Dispose

        public void Dispose()
        {
            _auditLogStream?.Dispose();
            // Clearing the field makes a second Dispose call a no-op.
            _auditLogStream = null;
        }
        #endregion
    }
}
