using Newtonsoft.Json;
using System;
using System.Security.Cryptography;

namespace Obnevio.StructuredLogger.DataModels
{
    /// <summary>
    /// Represents the session key, user ID, customer ID, and tenant ID.
    /// </summary>
    public class CustomerData
    {
        /// <summary>
        /// The session key.
        /// </summary>
        public const string SessionKeyHeader = "X-Session-Key";
        /// <summary>
        /// The user ID.
        /// </summary>
        public const string UserIdHeader = "X-User-Id";
        /// <summary>
        /// The global user ID.
        /// </summary>
        public const string GlobalUserIdHeader = "X-User-Id-Global";
        /// <summary>
        /// The customer ID.
        /// </summary>
        public const string CustomerIdHeader = "X-Customer-Id";
        /// <summary>
        /// The tenant ID.
        /// </summary>
        public const string TenantIdHeader = "X-Tenant-Id";

        /// <summary>
        /// Optional. A persistent customer identifier. For a single customer having multiple instances, also use tenant_id.
        /// </summary>
        [JsonProperty(PropertyName = "customer_id", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string CustomerId { get; set; }

        /// <summary>
        /// Optional. A persistent customer user identifier, applicable to non-repository sessions.
        /// </summary>
        [JsonProperty(PropertyName = "user_id", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string UserId { get; set; }

        /// <summary>
        /// Optional: The global user ID utilized by persistent connections, applicable to non repository sessions.
        /// </summary>
        [JsonProperty(PropertyName = "global_user_id", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string GlobalUserId { get; set; }

        /// <summary>
        /// A pseudonymized non-reversible hashed session key.
        /// </summary>
        [JsonProperty(PropertyName = "session_key", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string SessionKey { get { return HashSessionKey(); } }

        /// <summary>
        /// Denotes the isolation of a customer within a multitenant SaaS deployment.
        /// Prevent tenforlding of data or access of data across a tenant-boundary.
        /// </summary>
        [JsonProperty(PropertyName = "tenant_id", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string TenantId { get; set; }

        /// <summary>
        /// A unique hash-value used to associate a services API call-to-action to a calling UI or context. Not to be externally surfaced. This is automatically
        /// added to log records through the session key.
        /// </summary>
        [JsonIgnore]
        public string SessionKeyActual { get; set; }

        /// <summary>
        /// Given an http header, will append customer id field to the customer 
        /// data object.
        /// </summary>
        /// <param name="header">
        /// The header sent over by an api repsponse
        /// </param>
        /// <param name="customerData">
        /// will modify the customer data if not null, or if null will create one
        /// and modify it.
        /// </param>
        /// <returns>returns true if operation was successful, otherwise false</returns>
        public static bool ParseAndAnnotateCustomerId(string header, ref CustomerData customerData)
        {
            // Null or empty input leaves customerData untouched, including when it is null.
            if (string.IsNullOrEmpty(header))
            {
                return false;
            }

            // Through ref, the caller's null reference is replaced by the new instance.
            if (customerData == null)
            {
                customerData = new CustomerData();
            }

            customerData.CustomerId = header;
            return true;
        }

        /// <summary>
        /// Given an http header, will append tenant id field to the customer 
        /// data object.
        /// </summary>
        /// <param name="header">
        /// The header sent over by an api repsponse
        /// </param>
        /// <param name="customerData">
        /// will modify the customer data if not null, or if null will create one
        /// and modify it.
        /// </param>
        /// <returns>returns true if operation was successful, otherwise false</returns>
        public static bool ParseAndAnnotateTenantId(string header, ref CustomerData customerData)
        {
            if (string.IsNullOrEmpty(header))
            {
                return false;
            }

            if (customerData == null)
            {
                customerData = new CustomerData();
            }

            customerData.TenantId = header;
            return true;
        }

        /// <summary>
        /// Given an http header, will append user id field to the customer 
        /// data object.
        /// </summary>
        /// <param name="header">
        /// The header sent over by an api repsponse
        /// </param>
        /// <param name="customerData">
        /// will modify the customer data if not null, or if null will create one
        /// and modify it.
        /// </param>
        /// <returns>returns true if operation was successful, otherwise false</returns>
        public static bool ParseAndAnnotateUserId(string header, ref CustomerData customerData)
        {
            if (string.IsNullOrEmpty(header))
            {
                return false;
            }

            if (customerData == null)
            {
                customerData = new CustomerData();
            }

            customerData.UserId = header;
            return true;
        }

        /// <summary>
        /// Given an http header, will append global user id field to the customer 
        /// data object.
        /// </summary>
        /// <param name="header">
        /// The header sent over by an api repsponse
        /// </param>
        /// <param name="customerData">
        /// will modify the customer data if not null, or if null will create one
        /// and modify it.
        /// </param>
        /// <returns>returns true if operation was successful, otherwise false</returns>
        public static bool ParseAndAnnotateGlobalUserId(string header, ref CustomerData customerData)
        {
            if (string.IsNullOrEmpty(header))
            {
                return false;
            }

            if (customerData == null)
            {
                customerData = new CustomerData();
            }

            customerData.GlobalUserId = header;
            return true;
        }

        /// <summary>
        /// Given an http header, will append session key field to the customer 
        /// data object.
        /// </summary>
        /// <param name="header">
        /// The header sent over by an api repsponse
        /// </param>
        /// <param name="customerData">
        /// will modify the customer data if not null, or if null will create one
        /// and modify it.
        /// </param>
        /// <returns>returns true if operation was successful, otherwise false</returns>
        public static bool ParseAndAnnotateSessionKey(string header, ref CustomerData customerData)
        {
            // Stores the raw key, which is never serialized; only its hash is exposed through
            // SessionKey.
            if (string.IsNullOrEmpty(header))
            {
                return false;
            }

            if (customerData == null)
            {
                customerData = new CustomerData();
            }

            customerData.SessionKeyActual = header;
            return true;
        }

        /// <summary>
        /// Copies all the fields of this object to another object
        /// </summary>
        public void CopyTo(CustomerData targetData)
        {
            // This copies references, not clones, so the target shares the same string instances.
            targetData.CustomerId = CustomerId;
            targetData.GlobalUserId = GlobalUserId;
            targetData.UserId = UserId;
            targetData.TenantId = TenantId;
            targetData.SessionKeyActual = SessionKeyActual;
        }

        /// <summary>
        /// Returns null for a missing key, so the JSON field is omitted rather than showing the
        /// hash of an empty string.
        /// </summary>
        private string HashSessionKey()
        {
            if (string.IsNullOrEmpty(SessionKeyActual))
            {
                return null;
            }

            using (var sha512 = SHA512.Create())
            {
                var hashedBytes = sha512.ComputeHash(System.Text.Encoding.UTF8.GetBytes(SessionKeyActual));
                // Only the first 32 of the 64 SHA-512 bytes are encoded, which yields a
                // 44-character Base64 string. The same key always gives the same value, so
                // sessions can be correlated across logs without revealing the key.
                return Convert.ToBase64String(hashedBytes, 0, hashedBytes.Length / 2);
            }
        }
    }
}
