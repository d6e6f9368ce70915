/*
 * Holds one audit row: its public properties carry event, host, OS and timing data, and free-form
 * details are kept in a Hashtable and exposed as a JSON string. Create fills the host and OS
 * fields from Workstation, and stamps the current local time when no date is given.
 */
using Newtonsoft.Json;
using System;
using System.Collections;

namespace Mellania.Local.Devx
{
    // this class represents the redshift table
    public class RedshiftLocaldevAuditLog
    {
        private Hashtable _detailsCollection;

        public DateTime Event_Date { get; set; }

        public string Event_Name { get; set; }

        public string Host_Name { get; set; }

        public string OS_Version { get; set; }

        public Guid? Correlation_Id { get; set; }

        public int? Elapsed_MS { get; set; }

        /// <summary>
        /// Serialized with Json.NET on every read. With no details set, this yields the text null.
        /// </summary>
        public string Details { get => JsonConvert.SerializeObject(_detailsCollection); }

        public void AddDetail(string key, string value)
        {
            (_detailsCollection ??= new Hashtable())[key] = value;
        }

        public static RedshiftLocaldevAuditLog Create(  string eventName,
                                                        DateTime eventDate,
                                                        int? elapsedMS,
                                                        Guid? correlationId,
                                                        Hashtable eventDetails)
        {
            var redshiftLogEntry = new RedshiftLocaldevAuditLog()
            {
                Event_Name = eventName,
                Event_Date = eventDate != default ? eventDate : DateTime.Now,
                Host_Name = Workstation.HostName,
                Elapsed_MS = elapsedMS,
                Correlation_Id = correlationId
            };

            if (Workstation.IsMacOS)
            {
                redshiftLogEntry.OS_Version = $"MacOS {Workstation.OSVersionString} {Workstation.ArchitecureString}";
            }
            else
            {
                redshiftLogEntry.OS_Version = $"{Workstation.OSVersionString} {Workstation.ArchitecureString}";
            }

            // Stores the caller's Hashtable itself, so later AddDetail calls change the caller's
            // table too. A null table is left for AddDetail to create.
            redshiftLogEntry._detailsCollection = eventDetails;

            return redshiftLogEntry;
        }
    }
}
