using System.Collections.Generic;
using Xunit;

namespace IntegrationsUtil.Tests
{
    public class TokenTests
    {
        public class Form
        {
            public string name;
            public string File { get; set; }
        }

        private static readonly Form[] Forms = { new Form { name = "Intake", File = "a.pdf" }, new Form { name = "Consent", File = "" } };

        [Fact]
        public void StringRules_YesTrueOne_Tokens_Truncation_MultiParts()
        {
            Assert.All(new[] { "Yes", " true ", "1", "TRUE" }, s => Assert.True(s.IsYesTrueOrOne()));
            Assert.All(new[] { "no", "", null, "2", "y" }, s => Assert.False(MyStringExtensions.IsYesTrueOrOne(s)));

            Assert.True("%(ContactRecord.ClientFirstName)".IsToken());
            Assert.Equal("ContactRecord.ClientFirstName", "%(ContactRecord.ClientFirstName)".ExtractToken());
            Assert.False("%(A) and %(B)".IsToken());
            Assert.Equal("plain", "plain".ExtractToken());

            var logger = new ListLogger();
            Assert.Equal("abc", MyStringExtensions.TruncateIfTooLong(logger, "abc", 3));
            Assert.Empty(logger.Lines);
            Assert.Equal("abcd", MyStringExtensions.TruncateIfTooLong(logger, "abcdef", 4));
            Assert.StartsWith("file|Warning|\"abcdef\" is longer than 4", logger.Lines[0]);

            Assert.Equal("A, B", new List<string> { "A", "", "B" }.ConcatMultiPartsToString());
            Assert.Equal("text", "text".ConcatMultiPartsToString());
            Assert.Equal("12", 12.ConcatMultiPartsToString());
        }

        [Fact]
        public void TokenHelper_ReplacesTokens_AndReadsMembersByName()
        {
            Assert.True(TokenHelper.isPureToken("%(Forms.0.name)"));
            Assert.False(TokenHelper.isPureToken("Doc %(Forms.0.name)"));
            Assert.False(TokenHelper.isPureToken(null));
            Assert.Equal("Doc [Forms.0.name] of [LF.Id]%()", TokenHelper.ReplaceTokens("Doc %(Forms.0.name) of %(LF.Id)%()", m => "[" + m.Value.ExtractToken() + "]"));

            var logger = new ListLogger();
            Assert.Equal("Intake", TokenHelper.GetObjectProperty(logger, "NAME", typeof(Form), Forms[0]));
            Assert.Equal("a.pdf", TokenHelper.GetObjectProperty(logger, "file", typeof(Form), Forms[0]));
            Assert.Equal("", TokenHelper.GetObjectProperty(logger, "name", typeof(Form), null));
            Assert.Empty(logger.Lines);
            Assert.Equal("", TokenHelper.GetObjectProperty(logger, "Missing", typeof(Form), Forms[0]));
            Assert.Equal("file|Warning|Token error: Form has no member \"Missing\".", logger.Lines[0]);

            Assert.Equal("Consent", TokenHelper.GetArrayPropertyAsSingleValue(logger, "1", "name", Forms));
            Assert.Equal("Intake, Consent", TokenHelper.GetArrayPropertyAsSingleValue(logger, "all", "name", Forms));
            Assert.Equal("a.pdf", TokenHelper.GetArrayPropertyAsSingleValue(logger, "All", "File", Forms));
            Assert.Null(TokenHelper.GetArrayPropertyAsSingleValue(logger, "2", "name", Forms));
            Assert.Null(TokenHelper.GetArrayPropertyAsSingleValue(logger, "x", "name", Forms));
            Assert.Equal(3, logger.Lines.Count);
            Assert.Equal(new[] { "a.pdf", "" }, TokenHelper.GetArrayPropertyAsMultiValue(logger, "File", Forms));
        }
    }
}
