/*
 * Copies customer identity values from a user's claims into the event's Customer section.
 * MapClaims walks the claims once, compares each claim's type against five configurable claim-type
 * properties, and writes the matching value into one CustomerData field. The event's Customer is
 * reused if present, otherwise created, and is only attached when at least one claim matched.
 */
using Obnevio.StructuredLogger.DataModels;
using System.Security.Claims;

namespace Obnevio.StructuredLogger
{
    public class StructuredEventAcsClaimMapper
    {

        /// <summary>
        /// Each claim-type property starts as one of the constants below and can be replaced before
        /// MapClaims runs; matching uses case-sensitive ordinal string equality.
        /// </summary>
        public string CustomerIdClaimType { get; set; } = CatalystCustomerIdClaimType;

        public string UserIdClaimType { get; set; } = CatalystTrusteeIdClaimType;

        public string GlobalUserIdClaimType { get; set; } = CatalystGlobalIdClaimType;

        public string SessionKeyClaimType { get; set; } = AcsSessionKeyClaimType;

        public string TenantIdClaimType { get; set; } = SparkTenantIdClaimType;


        public const string CatalystCustomerIdClaimType = "http://obnevio.com/identity/claims/catalyst/customerid";

        public const string CatalystTrusteeIdClaimType = "http://obnevio.com/identity/claims/catalyst/trusteeid";

        public const string CatalystGlobalIdClaimType = "http://obnevio.com/identity/claims/catalyst/globalid";

        public const string AcsSessionKeyClaimType = "http://obnevio.com/identity/claims/sessionkey";

        public const string SparkTenantIdClaimType = "http://obnevio.com/identity/claims/spark/tenantid";


        /// <summary>
        /// Virtual so mappings can be overridden; a null user or null claim list leaves the event
        /// untouched.
        /// </summary>
        public virtual void MapClaims(StructuredEvent structuredEvent, ClaimsPrincipal? user)
        {
            if (user != null && user.Claims != null)
            {
                // An existing Customer is mutated in place, so its earlier values survive unless a
                // matching claim overwrites them.
                CustomerData currentCustomerData = structuredEvent.Customer ?? new CustomerData();
                bool updated = false;

                // A repeated claim type lets the last value win, and if two properties hold the
                // same type only the earlier branch's field is filled.
                foreach (Claim claim in user.Claims)
                {
                    if (claim.Type == CustomerIdClaimType)
                    {
                        currentCustomerData.CustomerId = claim.Value;
                        updated = true;
                    }
                    else if (claim.Type == UserIdClaimType)
                    {
                        currentCustomerData.UserId = claim.Value;
                        updated = true;
                    }
                    else if (claim.Type == GlobalUserIdClaimType)
                    {
                        currentCustomerData.GlobalUserId = claim.Value;
                        updated = true;
                    }
                    else if (claim.Type == SessionKeyClaimType)
                    {
                        currentCustomerData.SessionKeyActual = claim.Value;
                        updated = true;
                    }
                    else if (claim.Type == TenantIdClaimType)
                    {
                        currentCustomerData.TenantId = claim.Value;
                        updated = true;
                    }
                }

                // Attaching only on a match keeps a null Customer null rather than an empty
                // object.
                if (updated)
                {
                    structuredEvent.Customer = currentCustomerData;
                }
            }
        }
    }
}
