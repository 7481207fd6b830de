// Stand-in for the Obnevio repository server (and its licence server): keeps repositories in
// memory for this process, keyed by server name + repository name. No network: the server name
// is only a key. Tests and examples set repositories, users and fields up through the static calls
// below (a started program through the OBNEVIO_REPOSITORIES setting); the client classes
// (Session, EntryInfo, Field, ...) work against this store.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.RepositoryAccess
{
    public static class RepositoryServer
    {
        // Error codes this server answers with.
        internal const int NotFound = 9001, NotConnected = 9004, LoginFailed = 9010, Locked = 9009,
            CheckedOut = 9011, PersistentlyLocked = 9012, FieldNotFound = 9016, BadValue = 9017,
            OutOfRange = 9020, RequiredMissing = 9066, MultiStatus = 9900;

        private static readonly Dictionary<string, Repo> s_repos = new Dictionary<string, Repo>(StringComparer.OrdinalIgnoreCase);
        internal static readonly Dictionary<string, CloudTicket> Tickets = new Dictionary<string, CloudTicket>();

        // A started program finds the repositories its server holds in the setting
        // OBNEVIO_REPOSITORIES: "server|repository|user|password[|accountId]" entries separated by ';'.
        static RepositoryServer()
        {
            foreach (string entry in (Environment.GetEnvironmentVariable("OBNEVIO_REPOSITORIES") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = entry.Trim().Split('|');
                if (p.Length >= 4) AddRepository(p[0], p[1], p[2].Length > 0 ? p[2] : null, p[3], p.Length > 4 ? p[4] : null);
            }
        }

        /// <summary>Registers a repository (created with its root folder if new) and, when
        /// userName is given, a user of it. accountId names the cloud (ACS) account owning it.</summary>
        public static void AddRepository(string server, string repository, string userName, string password, string accountId = null)
        {
            lock (s_repos)
            {
                if (!s_repos.TryGetValue(server + "/" + repository, out Repo repo))
                {
                    repo = new Repo { Name = repository };
                    repo.Entries[1] = new EntryData { Id = 1, Name = "", Type = EntryType.Folder };
                    s_repos[server + "/" + repository] = repo;
                }
                if (accountId != null) repo.AccountId = accountId;
                if (userName != null) lock (repo) repo.Users[userName] = password;
            }
        }

        /// <summary>Declares (or redefines) a field of the repository.</summary>
        public static void DefineField(string server, string repository, string name, FieldType type, int length = 100, bool isMultiValue = false, bool required = false)
        {
            Repo repo = Find(server, repository);
            lock (repo) repo.Fields[name] = new FieldInfo(name, type, length, isMultiValue, required);
        }

        /// <summary>Deletes a field definition, as an administrator would while entries are open.</summary>
        public static void RemoveField(string server, string repository, string name)
        {
            Repo repo = Find(server, repository);
            lock (repo) repo.Fields.Remove(name);
        }

        internal static Repo Find(string server, string repository)
        {
            lock (s_repos)
            {
                if (!s_repos.TryGetValue(server + "/" + repository, out Repo repo))
                    throw new ObnevioRepositoryException(NotFound, $"Repository {repository} not found on server {server}.");
                return repo;
            }
        }

        internal static List<string> RepositoriesOfAccount(string accountId)
        {
            lock (s_repos) return s_repos.Values.Where(r => r.AccountId != null && r.AccountId == accountId).Select(r => r.Name).ToList();
        }

        internal class Repo
        {
            public string Name, AccountId;
            public int NextId = 2;
            public readonly Dictionary<string, string> Users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, FieldInfo> Fields = new Dictionary<string, FieldInfo>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<int, EntryData> Entries = new Dictionary<int, EntryData>();

            public EntryData Get(int id)
            {
                if (!Entries.TryGetValue(id, out EntryData e)) throw new ObnevioRepositoryException(NotFound, $"Entry {id} not found.");
                return e;
            }

            public EntryData Child(int parentId, string name) =>
                Entries.Values.FirstOrDefault(e => e.ParentId == parentId && e.Id != 1 && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));

            public EntryData Create(EntryData parent, string name, EntryType type)
            {
                if (parent.Type != EntryType.Folder) throw new ObnevioRepositoryException(BadValue, "The parent is not a folder.");
                string unique = name;
                for (int n = 2; Child(parent.Id, unique) != null; n++) unique = $"{name} ({n})";
                var e = new EntryData { Id = NextId++, ParentId = parent.Id, Name = unique, Type = type };
                Entries[e.Id] = e;
                return e;
            }

            // Checks the values against the field definitions; nothing is saved when any is rejected.
            public void CheckFieldValues(Dictionary<string, object> values)
            {
                var errors = new List<InnerExtraException>();
                foreach (var kv in values)
                {
                    int code = 0;
                    bool isList = kv.Value is System.Collections.IEnumerable && !(kv.Value is string);
                    var items = isList ? ((System.Collections.IEnumerable)kv.Value).Cast<object>().ToList() : new List<object> { kv.Value };
                    Func<object, bool> blank = v => v == null || v as string == "";
                    if (!Fields.TryGetValue(kv.Key, out FieldInfo fi)) code = FieldNotFound;
                    else if (items.All(blank)) code = fi.Required ? RequiredMissing : 0;
                    else if (isList && !fi.IsMultiValue || items.Any(v => !blank(v) && !IsOfType(v, fi.FieldType))) code = BadValue;
                    else if ((fi.FieldType == FieldType.Text || fi.FieldType == FieldType.Memo) && items.Any(v => !blank(v) && v.ToString().Length > fi.Length)) code = OutOfRange;
                    if (code != 0) errors.Add(new InnerExtraException(kv.Key, code));
                }
                if (errors.Count > 0) throw new MultiStatusException(errors);
            }

            private static bool IsOfType(object v, FieldType type)
            {
                switch (type)
                {
                    case FieldType.Integer: return v is uint || v is int || v is long;
                    case FieldType.Short: return v is ushort || v is short;
                    case FieldType.Decimal: return v is double || v is decimal || v is float || v is int || v is uint;
                    case FieldType.Date:
                    case FieldType.DateTime: return v is DateTime;
                    case FieldType.Time: return v is Common.TimeOfDay;
                    default: return !(v is System.Collections.IEnumerable) || v is string;
                }
            }
        }

        internal class EntryData
        {
            public int Id, ParentId;
            public string Name, Extension = "", MimeType, CheckedOutBy, PLockOwner, PLockComment;
            public EntryType Type;
            public bool VersionControlled;
            public byte[] Edoc;
            public Dictionary<string, object> Fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<Session, LockType> Locks = new Dictionary<Session, LockType>();
        }
    }
}
