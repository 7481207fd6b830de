// Stand-in for Web.Util.Cloud.InfrastructureHelper, the client of the cloud metadata service that
// hands out a repository's login. Plain stand-in: the logins are read from the JSON file named by
// METADATA_SERVICE_FILE, e.g. { "repo1": { "CustomerId": "1234", "AcsSharedSecret": "..." } }.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Web.Util.Cloud
{
    public class RepositoryInfo
    {
        public string CustomerId { get; set; }
        public string AcsSharedSecret { get; set; }
    }

    public static class InfrastructureHelper
    {
        private static readonly ConcurrentDictionary<string, RepositoryInfo> s_cache = new ConcurrentDictionary<string, RepositoryInfo>();

        /// <summary>The login of the repository, or null when the service knows no such repository.</summary>
        public static RepositoryInfo GetRepositoryLogin(string repository, string service, string password, bool useCache)
        {
            if (useCache && s_cache.TryGetValue(repository, out var cached))
            {
                return cached;
            }
            string file = Environment.GetEnvironmentVariable("METADATA_SERVICE_FILE");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return null;
            }
            var logins = JsonSerializer.Deserialize<Dictionary<string, RepositoryInfo>>(File.ReadAllText(file));
            if (logins == null || !logins.TryGetValue(repository, out var info))
            {
                return null;
            }
            s_cache[repository] = info;
            return info;
        }
    }
}
