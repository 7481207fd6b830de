/*
 * Tests MetadataHelper.SetMetadata, which writes a dictionary of field values to a document. It
 * converts strings and numbers to each field's type, truncates long text and spreads lists over
 * multi-value fields. It drops values or fields the server rejects, with a logged warning, and
 * fails the whole update on a missing required value or another repository error. Each instance
 * creates a repository, defines fields of every type and creates one document "Doc" at the root.
 * Stored reads through a fresh entry, so the tests see what was saved rather than the in-memory
 * object.
 */
using System;
using System.Collections.Generic;
using IntegrationsUtil;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;
using Xunit;

namespace IntegrationsUtil.Tests
{
    public class MetadataHelperTests
    {
        private readonly string m_repo = TestRepository.Create();
        private readonly Session m_session;
        private readonly DocumentInfo m_doc;
        private readonly ListLogger m_log = new ListLogger();

        public MetadataHelperTests()
        {
            // Length matters only for text fields here: Name holds 10 characters and each Tags
            // value 5.
            void Define(string name, FieldType type, int length = 100, bool multi = false, bool required = false) =>
                RepositoryServer.DefineField(TestRepository.Server, m_repo, name, type, length, multi, required);
            Define("Name", FieldType.Text, 10);
            Define("Summary", FieldType.Memo);
            Define("Count", FieldType.Integer);
            Define("Amount", FieldType.Decimal);
            Define("Pages", FieldType.Short);
            Define("Received", FieldType.Date);
            Define("Stamp", FieldType.DateTime);
            Define("At", FieldType.Time);
            Define("Tags", FieldType.Text, 5, multi: true);
            Define("Numbers", FieldType.Integer, multi: true);
            Define("Times", FieldType.Time, multi: true);
            Define("Customer", FieldType.Text, required: true);
            m_session = TestRepository.LogIn(m_repo).Session;
            m_doc = new DocumentInfo(m_session);
            m_doc.Create(Folder.GetRootFolder(m_session), "Doc", EntryNameOption.AutoRename);
        }

        /// <summary>
        /// Returns the helper's result; its warnings go to m_log.
        /// </summary>
        private bool Set(Dictionary<string, object> updates) => MetadataHelper.SetMetadata(m_doc, updates, m_session, m_log);

        // The value saved in the repository, read through a fresh entry; null when the field has none.
        private object Stored(string field)
        {
            try { return Entry.GetEntryInfo("\\Doc", m_session).GetFieldValues()[field]; }
            catch (KeyNotFoundException) { return null; }
        }

        [Fact]
        public void ValuesAreConvertedToEachFieldType()
        {
            Assert.True(Set(new Dictionary<string, object>
            {
                ["Count"] = "42", ["Amount"] = "12", ["Pages"] = 7, ["Received"] = "2024-05-01",
                ["Stamp"] = "2024-05-01 10:20:30", ["At"] = "13:05:09", ["Name"] = "plain",
            }));

            // Integer fields hold unsigned 32-bit values, hence 42u.
            Assert.Equal(42u, Stored("Count"));
            Assert.Equal(12.0, Stored("Amount"));
            Assert.Equal((ushort)7, Stored("Pages"));
            Assert.Equal(new DateTime(2024, 5, 1), Stored("Received"));
            Assert.Equal(new DateTime(2024, 5, 1, 10, 20, 30), Stored("Stamp"));
            Assert.Equal(new TimeOfDay(13, 5, 9), Stored("At"));
            Assert.Equal("plain", Stored("Name"));
        }

        [Fact]
        public void ValuesThatCannotBeConvertedClearTheFieldWithAWarning()
        {
            // "-1" does not fit the unsigned integer type, and "late" is no time of day.
            Set(new Dictionary<string, object> { ["Count"] = "-1", ["At"] = "late" });

            // A value that fails conversion is stored as an empty string, which clears the field.
            Assert.Equal("", Stored("Count"));
            Assert.Equal("", Stored("At"));
            Assert.Contains("The type of field \"Count\" is Integer. The value \"-1\" could not be interpreted as such.", m_log.All);
        }

        [Fact]
        public void TextsAreTruncatedAndListsGoToMultiValueFields()
        {
            Set(new Dictionary<string, object>
            {
                ["Name"] = "abcdefghijklmno",
                ["Tags"] = new List<object> { "alphabet", "b" },
                ["Numbers"] = new List<object> { "1", "x", "3" },
                ["Times"] = new List<object> { "08:30", "17:45:10" },
                ["Summary"] = new List<object> { "first", "", "second" },
            });

            // Name holds 10 characters, so the 15-character value keeps its first 10 and a warning
            // is logged.
            Assert.Equal("abcdefghij", Stored("Name"));
            Assert.Contains("The value of field \"Name\" is too long", m_log.All);
            // Each list item is cut to the field's 5 characters, so "alphabet" becomes "alpha".
            Assert.Equal(new List<string> { "alpha", "b" }, Stored("Tags"));
            // "x" cannot be converted and is left out; the other items keep their order.
            Assert.Equal(new uint[] { 1, 3 }, Stored("Numbers"));
            Assert.Equal(new[] { new TimeOfDay(8, 30, 0), new TimeOfDay(17, 45, 10) }, Stored("Times"));
            // A list sent to a single-value field is joined with ", " and its empty items are
            // skipped.
            Assert.Equal("first, second", Stored("Summary"));

            // Date-time values of a time field keep their time of day.
            Set(new Dictionary<string, object> { ["Times"] = new List<object> { new DateTime(2024, 5, 1, 9, 15, 0) } });
            Assert.Equal(new[] { new TimeOfDay(9, 15, 0) }, Stored("Times"));
        }

        [Fact]
        public void FieldsTheServerRejectsAreDroppedAndTheRestSaved()
        {
            // Gives Amount a value before its definition is removed, so the next update names a
            // field the server no longer has.
            Set(new Dictionary<string, object> { ["Amount"] = 1.5 });
            RepositoryServer.RemoveField(TestRepository.Server, m_repo, "Amount");

            Set(new Dictionary<string, object>
            {
                ["Name"] = "kept",
                ["Missing"] = "x",                            // unknown to Field.GetInfo
                ["Numbers"] = new List<object> { 5u, "six" }, // first item already uint: sent as it is, 9017
            });

            // Rejected fields are dropped one at a time and the rest of the update is saved.
            Assert.Equal("kept", Stored("Name"));
            // The server refused the mixed list, so Numbers keeps no value and is logged as a bad
            // field value.
            Assert.Null(Stored("Numbers"));
            // Amount's earlier 1.5 is gone along with its definition.
            Assert.Null(Stored("Amount"));
            Assert.Contains("Field \"Missing\" does not exist.", m_log.All);
            Assert.Contains("Field \"Amount\" does not exist.", m_log.All);
            Assert.Contains("Bad field value: field \"Numbers\", value \"[string of length", m_log.All);
        }

        [Fact]
        public void AMissingRequiredValueStopsTheWholeUpdate()
        {
            // An empty required value throws a plain Exception naming the entry id, with the
            // helper's exception inside.
            var ex = Assert.Throws<Exception>(() => Set(new Dictionary<string, object> { ["Customer"] = "", ["Name"] = "lost" }));

            Assert.Equal($"Attempt to set fields on entry id={m_doc.Id} failed", ex.Message);
            Assert.Equal("A required field is missing", Assert.IsType<IntegrationsUtilException>(ex.InnerException).Message);
            // Nothing from the failed update was saved, not even the valid Name.
            Assert.Null(Stored("Name"));
        }

        [Fact]
        public void OtherRepositoryErrorsFailTheUpdate()
        {
            // After logging out, the next repository call fails.
            m_session.LogOut();

            var ex = Assert.Throws<Exception>(() => Set(new Dictionary<string, object> { ["Name"] = "x" }));

            // The repository's own exception is kept as the inner exception, with its error code.
            Assert.Equal(9004, Assert.IsType<ObnevioRepositoryException>(ex.InnerException).ErrorCode);
        }
    }
}
