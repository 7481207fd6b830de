// Stand-in for Web.Util.Cloud.AWS.DynamoDBConfigOptions, the DynamoDB settings handed to the
// cloud helpers; nothing reads a member of it here.
namespace Web.Util.Cloud.AWS
{
    public class DynamoDBConfigOptions
    {
    }
}
