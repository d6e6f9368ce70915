/*
 * Sends log objects to an AWS Kinesis stream with PutRecords. Send serializes each non-null object
 * once into a UTF-8 entry with a random partition key. CreateBatches groups the entries under the
 * service's count and byte limits, and each batch runs concurrently through ProcessBatch, which
 * retries records the service reports as InternalFailure a fixed number of times. Other per-record
 * errors come back in the SendResult's failed list with their attempt count, as does every record
 * of a batch whose request threw. The entries' memory streams are disposed once all batches end.
 */
using Amazon;
using Amazon.Kinesis;
using Amazon.Kinesis.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Mellania.Local.Devx
{
    public class KinesisLogStream<T> : ILogStream<T>, IDisposable
    {
        private IAmazonKinesis _client;
        private Func<T, string> _serializeRecord;

        /// <summary>
        /// Byte and record limits used by CreateBatches: a record over 1 MiB is skipped, and a
        /// batch closes before it would pass 2 MiB or 500 records.
        /// </summary>
        private const int SingleRecordLimit = 1024 * 1024;
        private const int BatchRecordLimit = 2 * 1024 * 1024;
        private const int BatchSizeLimit = 500;
        /// <summary>
        /// Extra PutRecords calls per batch for InternalFailure records, so one Send makes at most
        /// three calls for each batch.
        /// </summary>
        private const int InternalErrorReattempts = 2;

        /// <summary>
        /// Stream name, serializer and a non-blank region are required even when a client is
        /// injected. Without an injected client, one is built for that region. Dispose disposes the
        /// client in both cases.
        /// </summary>
        public KinesisLogStream(LogStreamingConfig<T> config, IAmazonKinesis client = default)
        {
            StreamName = config.StreamName ?? throw new ArgumentNullException(nameof(config.StreamName));
            _serializeRecord = config.SerializeRecord ?? throw new ArgumentNullException(nameof(config.SerializeRecord));
            if (string.IsNullOrWhiteSpace(config.Region))
            {
                throw new ArgumentNullException(nameof(config.Region));
            }

            if (client != default)
            {
                _client = client;
            }
            else
            {
                _client = new AmazonKinesisClient(RegionEndpoint.GetBySystemName(config.Region));
            }
        }

        public string StreamName { get; }

        public string SerializeRecord(T logObject)
        {
            return _serializeRecord(logObject);
        }

        public string GetPartitionKey(T logObject)
        {
            // A fresh GUID on each call spreads records randomly over shards, and its 36
            // characters count towards the batch size.
            return Guid.NewGuid().ToString();
        }

        public async Task<SendResult<T>> Send(IEnumerable<T> logObjects, int previousAttempts = 0)
        {
            if (logObjects == null)
            {
                throw new ArgumentNullException(nameof(logObjects));
            }

            // Null objects are dropped here, and each remaining object is serialized exactly once.
            var entries = logObjects
                .Where(x => x != null)
                .Select(BuildEntry)
                .ToList();

            var batches = CreateBatches(entries);

            var sendResults = new SendResult<T>();
            // ToArray starts every batch now, so they run concurrently. It also fixes the task
            // list, so the Zip in the catch pairs each batch with its own task instead of starting
            // new sends.
            var tasks = batches.Select(batch => ProcessBatch(batch, previousAttempts)).ToArray();

            try
            {
                var results = await Task.WhenAll(tasks).ConfigureAwait(false);
                sendResults.FailedLogObjects = results.SelectMany(x => x).ToList();
            }
            catch (Exception exception)
            {
                // batches that completed keep their own results: their records were delivered
                sendResults.FailedLogObjects = batches
                    .Zip(tasks, (batch, task) => task.IsCompletedSuccessfully ? task.Result : batch
                        .Select(x => new FailedLogObject<T>
                        {
                            LogObject = x.LogObject,
                            ErrorCode = "Exception",
                            Message = exception.Message
                        }))
                    .SelectMany(x => x)
                    .ToList();
                Logger.ErrorException("Error putting messages to kinesis", exception);
            }
            finally
            {
                // Task.WhenAll only finishes once every batch task has ended, so no request is
                // still reading these streams when they are disposed.
                entries.ForEach(x => x.KinesisEntry.Data.Dispose());
            }

            if (sendResults.FailedLogObjects?.Count() > 0)
            {
                Logger.Error($"Failed writing messages to kinesis: Total: {sendResults.FailedLogObjects.Count}/{logObjects.Count()} Batch Count: {batches.Count()}");
            }

            return sendResults;
        }

        private async Task<List<FailedLogObject<T>>> ProcessBatch(List<LogObjectMapping> batch, int previousAttempts)
        {
            var batchSize = batch.Count;
            var ultimatelyFailedRecords = new List<FailedLogObject<T>>();
            int attempt = previousAttempts + 1; // Start with the attempt that brought us here.

            // With previousAttempts 0 the loop makes attempts 1, 2 and 3, and stops early once no
            // InternalFailure records remain.
            while (attempt <= previousAttempts + 1 + InternalErrorReattempts && batch.Count > 0)
            {
                var results = await PutRecords(batch.Select(x => x.KinesisEntry).ToList(), attempt).ConfigureAwait(false);
                var retryList = new List<LogObjectMapping>();
                if (results.FailedRecordCount > 0)
                {
                    // Response records line up by index with the request entries, so batch[i] is
                    // the object behind Records[i]. Records with no error code were stored.
                    for (var i = 0; i < results.Records.Count; i++)
                    {
                        var record = results.Records[i];
                        if (record.ErrorCode == "InternalFailure")
                        {
                            retryList.Add(batch[i]);
                        }
                        else if (!string.IsNullOrWhiteSpace(record.ErrorCode))
                        {
                            ultimatelyFailedRecords.Add(new FailedLogObject<T>
                            {
                                Attempts = attempt,
                                ErrorCode = record.ErrorCode,
                                LogObject = batch[i].LogObject,
                                Message = record.ErrorMessage
                            });
                        }
                    }
                }

                // Only InternalFailure records go round again. All others have either succeeded or
                // already been recorded as failed.
                batch = retryList;
                attempt++;
            }

            // Anything still in batch got InternalFailure on every attempt. With previousAttempts
            // 0 these are reported with Attempts 3.
            ultimatelyFailedRecords.AddRange(batch.Select(x => new FailedLogObject<T>
            {
                Attempts = previousAttempts + InternalErrorReattempts + 1,
                ErrorCode = "InternalFailure",
                LogObject = x.LogObject,
                Message = "Internal Failure"
            }));

            if (ultimatelyFailedRecords.Any())
            {
                Logger.Error($"Failed writing messages to kinesis. Batch: {ultimatelyFailedRecords.Count}/{batchSize}");
            }
            return ultimatelyFailedRecords;
        }

        private async Task<PutRecordsResponse> PutRecords(List<PutRecordsRequestEntry> entries, int attempt)
        {
            var request = new PutRecordsRequest
            {
                StreamName = StreamName,
                Records = entries
            };
            var sw = Stopwatch.StartNew();
            // An exception here is not caught, so it faults the batch's task, and Send then
            // reports every record of that batch as failed.
            var result = await _client.PutRecordsAsync(request).ConfigureAwait(false);
            Logger.Info($"Logstreaming kinesis request time: {sw.ElapsedMilliseconds}");
            Logger.Info($"Logstreaming messages sent: {result.Records.Count - result.FailedRecordCount}");

            foreach (var record in result.Records.Where(record => !string.IsNullOrWhiteSpace(record.ErrorCode)))
            {
                Logger.Error($"Failed to put records to the stream {StreamName} attempt {attempt}: {record.ErrorCode} - {record.ErrorMessage}");
            }

            return result;
        }

        /// <summary>
        /// Example with three 800 KiB records and 36-byte keys: the running size is about 1.6 MiB
        /// after two records. The third would pass 2 MiB, so the first two form a batch and the
        /// third starts the next one.
        /// </summary>
        private IEnumerable<List<LogObjectMapping>> CreateBatches(IEnumerable<LogObjectMapping> entries)
        {
            var result = new List<List<LogObjectMapping>>();

            var batch = new List<LogObjectMapping>(); // Start with an empty batch
            long size = 0;
            foreach (var entry in entries)
            {
                // If the record is over the single record size, ignore.
                if (entry.KinesisEntry.Data.Length > SingleRecordLimit)
                {
                    // Skipped records go into no batch, so they are also absent from the failed
                    // list that Send returns.
                    Logger.Error("Kinesis oversize request");
                    continue;
                }

                size += entry.KinesisEntry.Data.Length + entry.KinesisEntry.PartitionKey.Length;
                // If we are going to exceed the batch limit, finalize the batch,
                // and start a new one with this record.
                if (size > BatchRecordLimit || batch.Count == BatchSizeLimit)
                {
                    result.Add(batch);
                    batch = new List<LogObjectMapping>();
                    // The new batch's running size restarts at this entry alone.
                    size = entry.KinesisEntry.Data.Length + entry.KinesisEntry.PartitionKey.Length;
                }

                // Otherwise, add this record to the batch.
                batch.Add(entry);
            }

            // Entries left after the loop form the final batch. An input with no usable entries
            // yields no batches and no requests.
            if (batch.Count > 0)
            {
                result.Add(batch);
            }

            return result;
        }

        private LogObjectMapping BuildEntry(T obj)
        {
            // Removes each literal backslash-u-0000 sequence from the text. If the serializer
            // returns null, the concatenation below treats it as empty, so that record's data is
            // just CRLF.
            var record = _serializeRecord.Invoke(obj)?.Replace(@"\u0000", String.Empty);

            return new LogObjectMapping
            {
                LogObject = obj,
                KinesisEntry = new PutRecordsRequestEntry
                {
                    // avoid redundant serialization later
                    Data = new MemoryStream(Encoding.UTF8.GetBytes(record + "\r\n")),
                    PartitionKey = GetPartitionKey(obj)
                }
            };
        }

        #region Dispose

        public void Dispose()
        {
            _client?.Dispose();
            _client = null;
            _serializeRecord = null;
        }
        #endregion

        #region Helpers

        private class LogObjectMapping
        {
            public T LogObject { get; set; }
            public PutRecordsRequestEntry KinesisEntry { get; set; }
        }
        #endregion
    }
}
