using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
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
        public readonly List<string> Lines = new List<string>();
        public NotificationLevel FileNotificationsLevel { get; set; } = NotificationLevel.COMPLETE;
        public NotificationLevel EmailNotificationsLevel { get; set; } = NotificationLevel.COMPLETE;
        public bool EnableApplicationLogging { get; set; } = true;
        private void Add(string kind, object level, string text) { lock (Lines) Lines.Add($"{kind}|{level}|{text}"); }
        public void ForceLogMessageToFile(string message, MessageLevel level = MessageLevel.Information) => Add("force", level, message);
        public void LogExceptionToFile(Exception ex, MessageLevel level = MessageLevel.Error) => Add("file", level, ex.ToString());
        public void LogMessageToFile(string message, MessageLevel level = MessageLevel.Information) => Add("file", level, message);
        public void LogExceptionToEmail(Exception ex, MessageLevel level = MessageLevel.Error) => Add("email", level, ex.ToString());
        public void LogMessageToEmail(string message, MessageLevel level = MessageLevel.Information) => Add("email", level, message);
        public string All { get { lock (Lines) return string.Join("\n", Lines); } }
    }

    /// <summary>Tables in the local DynamoDB (dynalite) named by DYNAMODB_SERVICE_URL.</summary>
    public static class LocalDynamo
    {
        private static AmazonDynamoDBClient Client() => new AmazonDynamoDBClient(new BasicAWSCredentials("local", "local"),
            new AmazonDynamoDBConfig { ServiceURL = Environment.GetEnvironmentVariable("DYNAMODB_SERVICE_URL") ?? "http://127.0.0.1:4567", AuthenticationRegion = "us-east-1" });

        public static string NewTable()
        {
            string name = "iu-" + Guid.NewGuid().ToString("N");
            using (var client = Client())
            {
                client.CreateTableAsync(new CreateTableRequest
                {
                    TableName = name,
                    KeySchema = new List<KeySchemaElement> { new KeySchemaElement("RepositoryId", KeyType.HASH) },
                    AttributeDefinitions = new List<AttributeDefinition> { new AttributeDefinition("RepositoryId", ScalarAttributeType.S) },
                    BillingMode = BillingMode.PAY_PER_REQUEST
                }).GetAwaiter().GetResult();
                for (int i = 0; i < 100 && client.DescribeTableAsync(name).GetAwaiter().GetResult().Table.TableStatus != TableStatus.ACTIVE; i++)
                    Thread.Sleep(100);
            }
            return name;
        }

        public static void Put(string table, string tag, string xml)
        {
            using (var client = Client())
                client.PutItemAsync(table, new Dictionary<string, AttributeValue>
                {
                    { "RepositoryId", new AttributeValue { S = tag } },
                    { "ConfigXml", new AttributeValue { S = xml } }
                }).GetAwaiter().GetResult();
        }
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
        private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<(string RequestLine, Dictionary<string, string> Headers, string Body)> Requests = new();
        public int Status = 200;
        public Uri Address => new Uri($"http://127.0.0.1:{((IPEndPoint)m_listener.LocalEndpoint).Port}");

        public RecordingHttpListener()
        {
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    using (var client = m_listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        string requestLine = reader.ReadLine();
                        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                        {
                            int colon = line.IndexOf(':');
                            headers[line.Substring(0, colon)] = line.Substring(colon + 1).Trim();
                        }
                        var body = new char[int.Parse(headers["Content-Length"])];
                        for (int read = 0; read < body.Length;) read += reader.Read(body, read, body.Length - read);
                        lock (Requests) Requests.Add((requestLine, headers, new string(body)));
                        byte[] answer = Encoding.ASCII.GetBytes($"HTTP/1.1 {Status} X\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        stream.Write(answer, 0, answer.Length);
                    }
                }
            }
            catch (Exception) { }
        }

        public void Dispose() => m_listener.Stop();
    }
}
