/*
 * Creates throwaway DynamoDB tables and writes configuration rows into them, using fixed dummy
 * credentials against a local endpoint. Every call opens and disposes its own client and blocks on
 * the asynchronous SDK calls, so callers use it synchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;

namespace IntegrationsUtil.Tests
{
    /// <summary>Tables in the local DynamoDB (dynalite) named by DYNAMODB_SERVICE_URL (started by tests/run);
    /// the LaserAppListener tests compile this file too.</summary>
    public static class LocalDynamo
    {
        /// <summary>
        /// Without the environment variable, a fixed local address is used; a region is set because
        /// requests are signed with one.
        /// </summary>
        private static AmazonDynamoDBClient Client() => new AmazonDynamoDBClient(new BasicAWSCredentials("local", "local"),
            new AmazonDynamoDBConfig { ServiceURL = Environment.GetEnvironmentVariable("DYNAMODB_SERVICE_URL") ?? "http://127.0.0.1:4567", AuthenticationRegion = "us-east-1" });

        public static string NewTable()
        {
            // A new GUID name per table keeps each test's rows apart.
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
                // Polls up to 100 times, 100 ms apart (about 10 seconds), for the table to become
                // ACTIVE, and returns the name either way.
                for (int i = 0; i < 100 && client.DescribeTableAsync(name).GetAwaiter().GetResult().Table.TableStatus != TableStatus.ACTIVE; i++)
                    Thread.Sleep(100);
            }
            return name;
        }

        /// <summary>
        /// Writes the row whose key RepositoryId is the tag, replacing any earlier one, with the
        /// XML in the ConfigXml attribute.
        /// </summary>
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
}
