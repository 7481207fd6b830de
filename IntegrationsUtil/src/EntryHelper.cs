using Obnevio.RepositoryAccess;
using System;

namespace IntegrationsUtil
{
    /// <summary>
    /// Helper class for managing Obnevio EntryInfo objects (documents, folders, links, etc.)
    /// </summary>
    public class EntryHelper
    {
        /// <summary>
        /// One lock for every session in this process. It serialises folder creation so two threads
        /// building the same path do not both create it. It gives no protection against other
        /// processes.
        /// </summary>
        private static object s_creationLock = new object();

        /// <summary>
        /// Gets an instance of the object in the repository that lives at the given path. If nothing lives at the given path, creates new folders until the path has been completely specified.
        /// </summary>
        /// <param name="path">Path to the desired item in the repository. Can be relative or absolute.
        /// If path is relative it is interpretted relative to session.CurrentFolder. e.g. If CurrentFolder is '[Repository]\Folder1\Folder2' then:
        ///   GetOrBuildFolderPath('Folder3', session) == GetOrBuildFolderPath('[Repository]\Folder1\Folder2\Folder3', session) 
        /// If the path does not exist, creates any necessary parent paths. e.g. If [Repository}\Folder1 does not exist, then
        ///   GetOrBuildFolderPath('Folder1\Folder2', session) -> returns a FolderInfo at '[Repository]\Folder1\Folder2' and create the 'Folder1' folder
        /// 
        /// If the item at the path exists and is not a folder type, throws an exception
        /// If the item at some portion of the path, other than the last element in the path, exists and is not a folder type, throws an exception
        /// </param>
        /// <param name="session">Session to use to create/browse the path.</param>
        /// <returns>FolderInfo corresponding to the path.</returns>
        public static FolderInfo GetOrBuildFolderPath(string path, Session session)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Empty path", "path");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            // RecursiveBuildPath stops at the exact string "\\", so paths must be normalized
            // before recursing.
            string normalizedPath = EntryPath.Normalize(path);
            return RecursiveBuildPath(normalizedPath, session);
        }

        private static FolderInfo RecursiveBuildPath(string normalizedPath, Session session)
        {
            if (normalizedPath == "\\")
            {
                return Folder.GetRootFolder(session);
            }

            EntryInfo entryInfo = Entry.TryGetEntryInfo(normalizedPath, session);
            // Double-checked lookup: a cheap lookup without the lock, then again inside it,
            // because another thread may have created the folder while this one waited.
            if (entryInfo == null)
            {
                //DoubleLock
                lock (s_creationLock)
                {
                    entryInfo = Entry.TryGetEntryInfo(normalizedPath, session);
                    if (entryInfo == null)
                    {
                        //needs to be created
                        FolderInfo containingFolder = RecursiveBuildPath(EntryPath.GetFolderPath(normalizedPath), session);
                        try
                        {
                            // With AutoRename a name clash does not throw. The entry is then fetched
                            // by its path rather than taken from Create's result.
                            Folder.Create(containingFolder, EntryPath.GetEntryName(normalizedPath), EntryNameOption.AutoRename, session);
                        }
                        finally
                        {
                            // The parent is only needed to create the child, so it is released
                            // right away, also when Create throws.
                            containingFolder.Dispose();
                        }
                        entryInfo = Entry.GetEntryInfo(normalizedPath, session);
                    }
                    //lock released
                }
            }
            // if we already had an entry info or created the folder then check of the entry is a proper path
            // if entry info exists check that the parent is a valid folder
            if (entryInfo.EntryType != EntryType.Folder)
            {
                throw new IntegrationsUtilException(string.Format("Unable to create folder path: {0} exists, but is not a folder", normalizedPath));
            }

            return (FolderInfo)entryInfo;
        }
    }
}
