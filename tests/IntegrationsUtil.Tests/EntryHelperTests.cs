/*
 * Checks that EntryHelper.GetOrBuildFolderPath creates every missing folder on a
 * backslash-separated path and returns existing folders as they are. It also checks that it
 * refuses bad arguments and a path that runs through a document. Each instance logs into a newly
 * created repository, so each test starts from an empty root.
 */
using System;
using IntegrationsUtil;
using Obnevio.RepositoryAccess;
using Xunit;

namespace IntegrationsUtil.Tests
{
    public class EntryHelperTests
    {
        private readonly Session m_session = TestRepository.LogIn(TestRepository.Create()).Session;

        [Fact]
        public void GetOrBuildFolderPathBuildsMissingFoldersAndReturnsExistingOnes()
        {
            FolderInfo built = EntryHelper.GetOrBuildFolderPath("Imports\\2024\\May", m_session);

            Assert.Equal(EntryType.Folder, Entry.GetEntryInfo("\\Imports\\2024", m_session).EntryType);
            Assert.Equal(built.Id, Entry.GetEntryInfo("\\Imports\\2024\\May", m_session).Id);
            // A leading separator, a doubled one and a trailing one resolve to the same folder.
            Assert.Equal(built.Id, EntryHelper.GetOrBuildFolderPath("\\Imports\\\\2024\\May\\", m_session).Id);
            // The root path alone gives the root folder, id 1, and builds nothing.
            Assert.Equal(1, EntryHelper.GetOrBuildFolderPath("\\", m_session).Id);
        }

        [Fact]
        public void BadArgumentsAndADocumentInThePathAreRefused()
        {
            var doc = new DocumentInfo(m_session);
            doc.Create(Folder.GetRootFolder(m_session), "Report", EntryNameOption.AutoRename);

            Assert.Throws<ArgumentException>(() => EntryHelper.GetOrBuildFolderPath("", m_session));
            Assert.Throws<ArgumentNullException>(() => EntryHelper.GetOrBuildFolderPath("A", null));
            Assert.Contains("is not a folder", Assert.Throws<IntegrationsUtilException>(() => EntryHelper.GetOrBuildFolderPath("Report", m_session)).Message);
        }
    }
}
