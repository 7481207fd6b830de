// Stand-in for the repository client's entry classes (Entry, EntryPath, Folder, EntryInfo,
// FolderInfo, DocumentInfo, locks, check-outs, persistent locks, electronic documents), working
// against the in-memory RepositoryServer. An EntryInfo keeps a copy of the entry as loaded; Save
// writes its changes, Refresh reloads it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LfPortable.Security.Principal;

namespace Obnevio.RepositoryAccess
{
    public enum EntryType { Folder, Document }

    public enum EntryNameOption { AutoRename }

    // Ordered from the strongest lock: a held lock that compares lower or equal is sufficient.
    public enum LockType { Exclusive, Shared }

    public enum LockExtent { EntryGrouping }

    public class EntryLock
    {
        internal EntryLock(LockType type) { Type = type; }

        public LockType Type { get; }
    }

    public static class EntryPath
    {
        public static string Normalize(string path) =>
            "\\" + string.Join("\\", path.Split('\\').Where(p => p.Length > 0));

        public static string GetFolderPath(string path)
        {
            int idx = path.LastIndexOf('\\');
            return idx <= 0 ? "\\" : path.Substring(0, idx);
        }

        public static string GetEntryName(string path) => path.Substring(path.LastIndexOf('\\') + 1);
    }

    public static class Entry
    {
        public static EntryInfo TryGetEntryInfo(string path, Session session)
        {
            RepositoryServer.Repo repo = session.Connected();
            lock (repo)
            {
                RepositoryServer.EntryData e = repo.Get(1);
                foreach (string name in path.Split('\\').Where(p => p.Length > 0))
                    if ((e = repo.Child(e.Id, name)) == null) return null;
                return Wrap(e, session);
            }
        }

        public static EntryInfo GetEntryInfo(string path, Session session) =>
            TryGetEntryInfo(path, session) ?? throw new ObnevioRepositoryException(RepositoryServer.NotFound, $"Entry {path} not found.");

        internal static EntryInfo Wrap(RepositoryServer.EntryData e, Session session)
        {
            EntryInfo info = e.Type == EntryType.Folder ? new FolderInfo(session) : (EntryInfo)new DocumentInfo(session);
            info.Load(e);
            return info;
        }
    }

    public static class Folder
    {
        public static FolderInfo GetFolderInfo(int id, Session session)
        {
            RepositoryServer.Repo repo = session.Connected();
            lock (repo)
                return Entry.Wrap(repo.Get(id), session) as FolderInfo ?? throw new ObnevioRepositoryException(RepositoryServer.BadValue, $"Entry {id} is not a folder.");
        }

        public static FolderInfo GetRootFolder(Session session) => GetFolderInfo(1, session);

        public static int Create(FolderInfo parent, string name, EntryNameOption option, Session session)
        {
            RepositoryServer.Repo repo = session.Connected();
            lock (repo) return repo.Create(repo.Get(parent.Id), name, EntryType.Folder).Id;
        }
    }

    public abstract class EntryInfo : IDisposable
    {
        internal RepositoryServer.EntryData Data;
        private Dictionary<string, object> m_fields, m_pendingFields;

        protected EntryInfo(Session session) { Session = session; }

        public Session Session { get; }
        public int Id { get; private set; }
        public EntryType EntryType { get; private set; }
        internal string Me => Session.LFUserIdentity.Value;

        internal virtual void Load(RepositoryServer.EntryData e)
        {
            Data = e;
            Id = e.Id;
            EntryType = e.Type;
            LoadFields();
        }

        private void LoadFields()
        {
            m_fields = new Dictionary<string, object>(Data.Fields, StringComparer.OrdinalIgnoreCase);
            m_pendingFields = null;
        }

        /// <summary>Runs an action on the stored entry under the repository's lock.</summary>
        internal T Locked<T>(Func<RepositoryServer.Repo, T> action)
        {
            RepositoryServer.Repo repo = Session.Connected();
            lock (repo) return action(repo);
        }

        // Another session's lock, another user's check-out or persistent lock stops changes.
        internal void CheckWritable()
        {
            if (Data.Locks.Keys.Any(s => s != Session)) throw new ObnevioRepositoryException(RepositoryServer.Locked, $"Entry {Id} is locked by another session.");
            if (Data.CheckedOutBy != null && Data.CheckedOutBy != Me) throw new ObnevioRepositoryException(RepositoryServer.CheckedOut, $"Entry {Id} is checked out by another user.");
            if (Data.PLockOwner != null && Data.PLockOwner != Me) throw new ObnevioRepositoryException(RepositoryServer.PersistentlyLocked, $"Entry {Id} is persistently locked by another user.");
        }

        public bool IsLocked => Locked(r => Data.Locks.ContainsKey(Session));

        public EntryLock EntryLock => Locked(r => Data.Locks.TryGetValue(Session, out LockType t) ? new EntryLock(t) : null);

        /// <summary>Locks the entry for this session (replacing its own lock), waiting up to timeout.</summary>
        public void Lock(LockType type, TimeSpan? timeout, string comment, LockExtent extent)
        {
            DateTime until = DateTime.Now + (timeout ?? TimeSpan.Zero);
            while (!Locked(r =>
            {
                if (Data.PLockOwner != null && Data.PLockOwner != Me) throw new ObnevioRepositoryException(RepositoryServer.PersistentlyLocked, $"Entry {Id} is persistently locked by another user.");
                if (Data.Locks.Any(l => l.Key != Session && (type == LockType.Exclusive || l.Value == LockType.Exclusive))) return false;
                Data.Locks[Session] = type;
                return true;
            }))
            {
                if (DateTime.Now >= until) throw new ObnevioRepositoryException(RepositoryServer.Locked, $"Entry {Id} is locked by another session.");
                Thread.Sleep(10);
            }
        }

        public void Unlock() => Locked(r => Data.Locks.Remove(Session));

        public FieldValueCollection GetFieldValues() => new FieldValueCollection(m_fields);

        public void SetFieldValues(FieldValueCollection values)
        {
            m_pendingFields = new Dictionary<string, object>(values.Values, StringComparer.OrdinalIgnoreCase);
        }

        public void Save()
        {
            Locked(repo =>
            {
                CheckWritable();
                if (m_pendingFields != null) repo.CheckFieldValues(m_pendingFields);
                SaveChanges();
                if (m_pendingFields != null) Data.Fields = m_pendingFields;
                Load(Data);
                return true;
            });
        }

        internal virtual void SaveChanges() { }

        /// <summary>Reloads the field values, dropping unsaved ones; with reloadAll, every other
        /// unsaved change too.</summary>
        public void Refresh(bool reloadAll) => Locked(r => { if (reloadAll) Load(Data); else LoadFields(); return true; });

        public void Dispose() { }
    }

    public class FolderInfo : EntryInfo
    {
        internal FolderInfo(Session session) : base(session) { }
    }

    public class DocumentInfo : EntryInfo
    {
        private PersistentLock m_pendingPLock;

        public DocumentInfo(Session session) : base(session) { }

        public string Extension { get; set; }
        public bool IsUnderVersionControl { get; private set; }
        public bool IsCheckedOut => LFCheckedOutBy != null;
        public LFUserIdentity LFCheckedOutBy { get; private set; }
        public bool IsPersistentlyLocked => PersistentLock != null;
        public PersistentLock PersistentLock { get; private set; }

        internal override void Load(RepositoryServer.EntryData e)
        {
            base.Load(e);
            Extension = e.Extension;
            IsUnderVersionControl = e.VersionControlled;
            LFCheckedOutBy = e.CheckedOutBy == null ? null : new LFUserIdentity(e.CheckedOutBy);
            PersistentLock = e.PLockOwner == null ? null : new PersistentLock(this, e.PLockOwner, e.PLockComment);
            m_pendingPLock = null;
        }

        public void Create(FolderInfo parent, string name, EntryNameOption option) =>
            Locked(repo => { Load(repo.Create(repo.Get(parent.Id), name, EntryType.Document)); return true; });

        internal override void SaveChanges()
        {
            Data.Extension = Extension;
            m_pendingPLock?.Commit();
        }

        public void CheckOut() => Locked(r =>
        {
            CheckWritable();
            Data.CheckedOutBy = Me;
            Data.VersionControlled = true;
            Load(Data);
            return true;
        });

        public void CheckIn() => Locked(r =>
        {
            if (Data.CheckedOutBy != Me) throw new ObnevioRepositoryException(RepositoryServer.CheckedOut, $"Entry {Id} is not checked out by this user.");
            Data.CheckedOutBy = null;
            Load(Data);
            return true;
        });

        /// <summary>The electronic document's bytes are stored when the stream is closed.</summary>
        public Stream WriteEdoc(string mimeType, long length) => new EdocStream(this, mimeType);

        /// <summary>Reads the stored electronic document.</summary>
        public byte[] ReadEdoc(out string mimeType)
        {
            string mime = null;
            byte[] bytes = Locked(r => { mime = Data.MimeType; return Data.Edoc?.ToArray(); });
            mimeType = mime;
            return bytes;
        }

        /// <summary>The persistent lock is placed when the document is saved.</summary>
        public PersistentLock LockPersistently(string comment, LockExtent extent) =>
            m_pendingPLock = new PersistentLock(this, Me, comment);

        private class EdocStream : MemoryStream
        {
            private readonly DocumentInfo m_doc;
            private readonly string m_mimeType;
            private bool m_stored;

            public EdocStream(DocumentInfo doc, string mimeType) { m_doc = doc; m_mimeType = mimeType; }

            protected override void Dispose(bool disposing)
            {
                if (disposing && !m_stored)
                {
                    m_stored = true;
                    byte[] bytes = ToArray();
                    m_doc.Locked(r => { m_doc.CheckWritable(); m_doc.Data.Edoc = bytes; m_doc.Data.MimeType = m_mimeType; return true; });
                }
                base.Dispose(disposing);
            }
        }
    }

    public class PersistentLock
    {
        private readonly DocumentInfo m_doc;
        private bool m_deleted;

        internal PersistentLock(DocumentInfo doc, string owner, string comment)
        {
            m_doc = doc;
            LFOwner = new LFUserIdentity(owner);
            Comment = comment;
        }

        public LFUserIdentity LFOwner { get; }
        public string Comment { get; }

        public void Delete() { m_deleted = true; }

        public void Save() => m_doc.Locked(r => { Commit(); return true; });

        internal void Commit()
        {
            RepositoryServer.EntryData data = m_doc.Data;
            if (data.PLockOwner != null && data.PLockOwner != m_doc.Me)
                throw new ObnevioRepositoryException(RepositoryServer.PersistentlyLocked, $"Entry {m_doc.Id} is persistently locked by another user.");
            data.PLockOwner = m_deleted ? null : LFOwner.Value;
            data.PLockComment = m_deleted ? null : Comment;
        }
    }
}
