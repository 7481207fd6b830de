// Stand-in for the DynamoDB configuration tables of Web.Util.Cloud (DocuSignDynamo, LaserAppDynamo,
// LaserAppUserConfigDynamo): each reads the XML configuration of one repository from its table
// through AWSSDK.DynamoDBv2. The endpoint comes from DYNAMODB_SERVICE_URL (default
// http://127.0.0.1:4567, a local DynamoDB such as dynalite); items have the string hash key
// "RepositoryId" and the XML in the string attribute "ConfigXml".
using System;
using System.Collections.Generic;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;

namespace Web.Util.Cloud
{
    public abstract class DynamoConfigTable
    {
        private const string KeyAttribute = "RepositoryId";
        private const string ConfigAttribute = "ConfigXml";

        protected DynamoConfigTable(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; }

        /// <summary>The configuration XML stored for the tag, or null when the table has no such row.</summary>
        public string GetConfigXml(string tag)
        {
            using (var client = CreateClient())
            {
                var response = client.GetItemAsync(new GetItemRequest
                {
                    TableName = TableName,
                    ConsistentRead = true,
                    Key = new Dictionary<string, AttributeValue> { { KeyAttribute, new AttributeValue { S = tag } } }
                }).GetAwaiter().GetResult();
                if (response.Item == null || !response.Item.TryGetValue(ConfigAttribute, out var value))
                {
                    return null;
                }
                return value.S;
            }
        }

        private static AmazonDynamoDBClient CreateClient()
        {
            var config = new AmazonDynamoDBConfig
            {
                ServiceURL = Environment.GetEnvironmentVariable("DYNAMODB_SERVICE_URL") ?? "http://127.0.0.1:4567",
                AuthenticationRegion = "us-east-1"
            };
            var credentials = new BasicAWSCredentials(
                Environment.GetEnvironmentVariable("AWS_ACCESS_KEY_ID") ?? "local",
                Environment.GetEnvironmentVariable("AWS_SECRET_ACCESS_KEY") ?? "local");
            return new AmazonDynamoDBClient(credentials, config);
        }
    }

    public class DocuSignDynamo : DynamoConfigTable
    {
        public DocuSignDynamo(string tableName) : base(tableName) { }
    }

    public class LaserAppDynamo : DynamoConfigTable
    {
        public LaserAppDynamo(string tableName) : base(tableName) { }
    }

    public class LaserAppUserConfigDynamo : DynamoConfigTable
    {
        public LaserAppUserConfigDynamo(string tableName) : base(tableName) { }
    }
}
