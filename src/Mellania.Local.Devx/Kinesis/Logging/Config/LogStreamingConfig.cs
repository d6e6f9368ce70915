using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Mellania.Local.Devx
{
    /// <summary>
    /// FailedLogObjects has no initializer, so it stays null until it is assigned.
    /// </summary>
    public class SendResult<T>
    {
        public List<FailedLogObject<T>> FailedLogObjects { get; set; }
    }

    public class FailedLogObject<T>
    {
        public T LogObject { get; set; }
        public String ErrorCode { get; set; }
        public String Message { get; set; }
        /// <summary>
        /// Attempts defaults to zero when it is not set.
        /// </summary>
        public int Attempts { get; set; }
    }

    /// <summary>
    /// Configuration parameters for sending entries to your Kinesis stream
    /// </summary>
    public class LogStreamingConfig<T>
    {
        /// <summary>
        /// Both values are required, but empty strings pass these checks. The public setters can
        /// still assign null after construction.
        /// </summary>
        public LogStreamingConfig(string streamName, string region)
        {
            StreamName = streamName ?? throw new ArgumentNullException(nameof(streamName));
            Region = region ?? throw new ArgumentNullException(nameof(region));
        }

        /// <summary>
        /// The name of your stream
        /// </summary>
        public string StreamName { get; set; }

        /// <summary>
        /// The AWS region where your stream is located
        /// </summary>
        public string Region { get; set; }

        /// <summary>
        /// If provided, log objects will be transformed to JSON using the JsonConfig
        /// </summary>
        public Func<T,string> SerializeRecord { get; set; } = x => JsonConvert.SerializeObject(x, JsonConfig.JsonSerializerSettings);
    }
}
