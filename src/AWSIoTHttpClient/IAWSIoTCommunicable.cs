using System;

namespace AWSIoTHttpClient
{
    /// <summary>
    /// A connection that publishes to, and where supported subscribes to, AWS IoT topics.
    /// </summary>
    public interface IAWSIoTCommunicable
    {
        bool isSubscribeSupported { get; }

        void Publish(string msg, string topic, int qos);

        /// <summary>
        /// The callback receives (number, payload, topic, time received).
        /// </summary>
        void registerSubscribe(Action<int, string, string, DateTime> onSubscribe, string[] topicList, int qos);

        void UnregisterSubscribe(string[] topicList);

        void Close();
    }
}
