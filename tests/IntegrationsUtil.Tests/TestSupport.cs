/*
 * Provides shared helpers for the IntegrationsUtil tests. These are a collection that runs its
 * tests one at a time, a small config type, a logger that records every call as text, a factory
 * for storage hubs over Redis, and a loopback HTTP server that records each request. RedisHub
 * connects once per process and builds a new hub over that one connection on each Create.
 * RecordingHttpListener starts serving on a background thread in its constructor and stops when
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using IntegrationsUtil;
using Obnevio.StorageCenter;
using Obnevio.StorageCenter.Redis;
using StackExchange.Redis;
using Xunit;

namespace IntegrationsUtil.Tests
{
    /// <summary>Tests that use process-wide state (NLogLogger.Instance, EmailErrorNotifications.Instance,
    /// HttpClient.DefaultProxy, the shared Redis dictionary) run one after another.</summary>
    [CollectionDefinition("Shared state", DisableParallelization = true)]
    public class SharedStateCollection { }

    public class TestConfig
    {
        public string Name { get; set; }
    }

    /// <summary>Records what is logged through it.</summary>
    public class ListLogger : ILogger
    {
        /// <summary>
        /// Each entry reads "kind|level|text", where kind is "force", "file" or "email". Add and
        /// All lock the list itself, so writes from other threads don't interleave with reads.
        /// </summary>
        public readonly List<string> Lines = new List<string>();
        /// <summary>
        /// ListLogger never checks these settings, so every call is recorded whatever they hold.
        /// </summary>
        public NotificationLevel FileNotificationsLevel { get; set; } = NotificationLevel.COMPLETE;
        public NotificationLevel EmailNotificationsLevel { get; set; } = NotificationLevel.COMPLETE;
        public bool EnableApplicationLogging { get; set; } = true;
        private void Add(string kind, object level, string text) { lock (Lines) Lines.Add($"{kind}|{level}|{text}"); }
        public void ForceLogMessageToFile(string message, MessageLevel level = MessageLevel.Information) => Add("force", level, message);
        /// <summary>
        /// Exceptions are stored as ex.ToString(), so the type, message and stack trace all land in
        /// the text.
        /// </summary>
        public void LogExceptionToFile(Exception ex, MessageLevel level = MessageLevel.Error) => Add("file", level, ex.ToString());
        public void LogMessageToFile(string message, MessageLevel level = MessageLevel.Information) => Add("file", level, message);
        public void LogExceptionToEmail(Exception ex, MessageLevel level = MessageLevel.Error) => Add("email", level, ex.ToString());
        public void LogMessageToEmail(string message, MessageLevel level = MessageLevel.Information) => Add("email", level, message);
        /// <summary>
        /// The entries are joined with "\n", one per line, for Contains checks across all calls.
        /// </summary>
        public string All { get { lock (Lines) return string.Join("\n", Lines); } }
    }

    public static class RedisHub
    {
        private static readonly Lazy<ConnectionMultiplexer> s_redis = new Lazy<ConnectionMultiplexer>(() =>
            ConnectionMultiplexer.Connect(Environment.GetEnvironmentVariable("STORAGE_REDIS") ?? "127.0.0.1:6379"));

        /// <summary>A hub on Redis database 3, kept apart from the other test projects.</summary>
        public static IStorageHub Create() => new StorageHub(new StorageCenterParameter
        {
            ScopedCacheFactory = new LocalStorageFactory(),
            PersistentStorageFactoryList = new List<IPersistentStorageFactory> { new RedisPersistentStorageFactory(s_redis.Value, 3) },
            ReadonlyCacheFactoryList = new List<IReadonlyCacheFactory>(),
            DistributedLockProviderFactoryList = new List<IDistributedLockProviderFactory> { new RedisDistributedLockProviderFactory(s_redis.Value, 3) },
        });
    }

    /// <summary>Plain HTTP listener on 127.0.0.1 that acts as the proxy the e-mail service address is
    /// sent through; it records each request and answers with Status.</summary>
    public sealed class RecordingHttpListener : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port. Address reads the chosen port from
        /// LocalEndpoint, which is known only after Start.
        /// </summary>
        private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Serve adds to this list under a lock on the list itself.
        /// </summary>
        public readonly List<(string RequestLine, Dictionary<string, string> Headers, string Body)> Requests = new();
        /// <summary>
        /// Status is read for each response, so a test can change it between requests.
        /// </summary>
        public int Status = 200;
        public Uri Address => new Uri($"http://127.0.0.1:{((IPEndPoint)m_listener.LocalEndpoint).Port}");

        public RecordingHttpListener()
        {
            m_listener.Start();
            // The serve thread is a background thread, so it doesn't keep the process alive, and
            // it handles one connection at a time.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            // Any exception ends the loop quietly and the thread exits. This includes the one
            // AcceptTcpClient throws once Dispose stops the listener, and one from a request
            // without Content-Length.
            try
            {
                while (true)
                {
                    // Each connection carries one request. The answer sends "Connection: close",
                    // and the using blocks close the socket after it.
                    using (var client = m_listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        string requestLine = reader.ReadLine();
                        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        // Reading stops at the blank line that ends the headers, or when ReadLine
                        // returns null at the end of the stream.
                        for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                        {
                            int colon = line.IndexOf(':');
                            // Names are matched without regard to case and values are trimmed, so
                            // "content-length: 12" is found as Content-Length with the value "12".
                            headers[line.Substring(0, colon)] = line.Substring(colon + 1).Trim();
                        }
                        // The body buffer is sized from Content-Length, and the dictionary indexer
                        // throws when that header is missing.
                        var body = new char[int.Parse(headers["Content-Length"])];
                        // Read may return fewer characters than asked for, so the loop keeps
                        // reading until the buffer is full.
                        for (int read = 0; read < body.Length;) read += reader.Read(body, read, body.Length - read);
                        lock (Requests) Requests.Add((requestLine, headers, new string(body)));
                        // Every answer is the set Status with a fixed reason phrase and an empty
                        // body.
                        byte[] answer = Encoding.ASCII.GetBytes($"HTTP/1.1 {Status} X\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        stream.Write(answer, 0, answer.Length);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Stopping the listener makes the pending accept throw, which ends the serve thread.
        /// </summary>
        public void Dispose() => m_listener.Stop();
    }
}
