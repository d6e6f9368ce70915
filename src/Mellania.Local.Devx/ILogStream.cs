namespace Mellania.Local.Devx;

public interface ILogStream<T>
    : IDisposable
{
    string StreamName { get; }

    /// <summary>
    /// previousAttempts defaults to 0 when the caller has made no earlier try.
    /// </summary>
    Task<SendResult<T>> Send(IEnumerable<T> logObject, int previousAttempts = 0);

    /// <summary>
    /// Determines the string to write to Kinesis. Typically a JSON serialization, but could be any string format.
    /// </summary>
    string SerializeRecord(T logObject);

    /// <summary>
    /// The way the stream will decide which shard to send the record to. Any records with the same partition key will be sent to the same shard.
    /// </summary>
    string GetPartitionKey(T logObject);
}
