/*
 * Field-only shapes for talking to an email service. RawEmail is built by the notification sender
 * and serialized with Newtonsoft.Json, whose default output uses the public field names as JSON
 * property names, so renaming a field changes what goes over the wire.
 */
using System.Collections.Generic;

namespace IntegrationsUtil
{
    public class EmailMicroserviceMessage
    {
        public EmailMicroserviceMessage()
        {
        }

        internal class EmailMicroserviceMessageRequest
        {
            #pragma warning disable IDE1006
            public List<string> destination;
            public string request_id;
            public string from;
            public string s3_key;
            public string message;
            public string username;
            public string content_signature;
            #pragma warning restore IDE1006
        }

        internal class EmailMicroserviceMessageResponse
        {
            #pragma warning disable IDE1006
            public string request_id;
            public string response;
            public int status;
            #pragma warning restore IDE1006
        }

        /// <summary>
        /// Body of the raw send request: sender, recipients and the base64 MIME message.
        /// </summary>
        internal class RawEmail
        {
            #pragma warning disable IDE1006
            /// <summary>
            /// Filled from MailMessage.From.ToString(), so it can carry a display name as well as
            /// the address.
            /// </summary>
            public string fromAddress;
            public List<string> toAddress;
            public string rawContent;
            #pragma warning restore IDE1006
        }
    }
}
