// Creates the cloud-mode tables LaserAppConfig and LaserAppUserConfig in the local DynamoDB
// (dynalite, at DYNAMODB_SERVICE_URL or http://127.0.0.1:4567) and stores the shipped Config.xml
// and trusted-app configuration for one repository: node samples/cloud-tables.js [repository]
const fs = require('fs'), path = require('path');
const url = process.env.DYNAMODB_SERVICE_URL || 'http://127.0.0.1:4567';
const repository = process.argv[2] || 'cloudrepo';

async function call(action, body) {
  const response = await fetch(url, { method: 'POST', body: JSON.stringify(body), headers: {
    'Content-Type': 'application/x-amz-json-1.0', 'X-Amz-Target': 'DynamoDB_20120810.' + action, 'X-Amz-Date': '20260101T000000Z',
    'Authorization': 'AWS4-HMAC-SHA256 Credential=local/20260101/us-east-1/dynamodb/aws4_request, SignedHeaders=host, Signature=0' } });
  const text = await response.text();
  if (!response.ok && !text.includes('ResourceInUseException')) throw new Error(action + ': ' + text);
  return JSON.parse(text);
}

(async () => {
  for (const [table, file] of [['LaserAppConfig', 'Config.xml'], ['LaserAppUserConfig', 'LaserAppTrustedApplicationConfig.xml']]) {
    await call('CreateTable', { TableName: table, BillingMode: 'PAY_PER_REQUEST',
      KeySchema: [{ AttributeName: 'RepositoryId', KeyType: 'HASH' }], AttributeDefinitions: [{ AttributeName: 'RepositoryId', AttributeType: 'S' }] });
    while ((await call('DescribeTable', { TableName: table })).Table.TableStatus !== 'ACTIVE') await new Promise(r => setTimeout(r, 200));
    const xml = fs.readFileSync(path.join(__dirname, '..', 'app', 'Config', file), 'utf8');
    await call('PutItem', { TableName: table, Item: { RepositoryId: { S: repository }, ConfigXml: { S: xml } } });
    console.log(`${table}: configuration of ${repository} stored`);
  }
})().catch(e => { console.error(e.message); process.exit(1); });
