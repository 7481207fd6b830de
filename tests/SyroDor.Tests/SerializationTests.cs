/*
 * Checks through reflection that each sample class serializes to exact XML text, reads that text
 * back, and saves to and loads from a temp file. It also checks that each class's out-parameter
 * overloads report failures. Samples pairs each instance with its expected body, and TempFile and
 * Call are shared helpers. Three facts then check XMLUserMessage's namespace and encoding rules,
 * TCbox's Specified flags, and that a failed save keeps the earlier file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using SyroDor;
using Xunit;

public class SerializationTests
{
    /// <summary>
    /// A fresh GUID in the name keeps parallel test runs from sharing or deleting each other's
    /// file.
    /// </summary>
    static string TempFile() => Path.Combine(Path.GetTempPath(), "syrodor-" + Guid.NewGuid().ToString("N") + ".xml");

    /// <summary>
    /// The one-string parameter list picks the plain static overload, so Deserialize(string) is
    /// chosen over the overload with out parameters.
    /// </summary>
    static object Call(Type type, string name, params object[] args) =>
        type.GetMethod(name, BindingFlags.Public | BindingFlags.Static, new[] { typeof(string) }).Invoke(null, args);

    public static IEnumerable<object[]> Samples() => new[]
    {
        new object[] { new XMLUserMessage { Encoding = XMLUserMessageEncoding.base64, EncodingSpecified = true, Text = { "SGVsbG8=" } },
            "<XMLUserMessage xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" Encoding=\"base64\" xmlns=\"http://www.zalsaro.com\">SGVsbG8=</XMLUserMessage>" },
        new object[] { new TCbox { idx = "3", value = "v", page = "2", locked = true, lockedSpecified = true, metavalue = "m", Item = { "a", "b" } },
            "<TCbox xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" idx=\"3\" value=\"v\" page=\"2\" locked=\"true\" metavalue=\"m\">\n  <Item>a</Item>\n  <Item>b</Item>\n</TCbox>" },
        new object[] { new TArea { Text = { "x", "y" } }, "<TArea xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">xy</TArea>" },
        new object[] { new Tbox(), "<Tbox xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />" },
        new object[] { new Cbox(), "<Cbox xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />" },
        new object[] { new TCircle(), "<TCircle xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />" },
        new object[] { new TSign(), "<TSign xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />" },
        new object[] { new CSbox(), "<CSbox xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />" },
    };

    // Each class: serialize, deserialize, save to a file and load it back; a wrong root, malformed
    // XML, null text and a missing file fail as their comments say.
    [Theory]
    [MemberData(nameof(Samples))]
    public void EachClassRoundTripsThroughTextAndFile(object sample, string body)
    {
        Type type = sample.GetType();
        string xml = (string)type.GetMethod("Serialize").Invoke(sample, null);
        // Line endings are folded to LF so the expected strings match on any platform's newline
        // convention.
        Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + body, xml.Replace("\r\n", "\n"));
        // Serializing the deserialized object must give back the same text, which proves the round
        // trip loses nothing.
        Assert.Equal(xml, type.GetMethod("Serialize").Invoke(Call(type, "Deserialize", xml), null));

        string file = TempFile();
        try
        {
            // Reflection writes the out Exception back into save[1], so the array is read after
            // the call.
            var save = new object[] { file, null };
            Assert.True((bool)type.GetMethod("SaveToFile", new[] { typeof(string), typeof(Exception).MakeByRefType() }).Invoke(sample, save));
            Assert.Null(save[1]);
            Assert.Equal(xml, type.GetMethod("Serialize").Invoke(Call(type, "LoadFromFile", file), null));
        }
        finally { File.Delete(file); }

        // The finally block has already deleted the file, so this load must fail with
        // FileNotFoundException.
        var tryLoad = type.GetMethod("LoadFromFile", new[] { typeof(string), type.MakeByRefType(), typeof(Exception).MakeByRefType() });
        var args = new object[] { file, null, null };
        Assert.False((bool)tryLoad.Invoke(null, args));
        Assert.Null(args[1]);
        Assert.IsType<FileNotFoundException>(args[2]);

        var tryParse = type.GetMethod("Deserialize", new[] { typeof(string), type.MakeByRefType(), typeof(Exception).MakeByRefType() });
        // The three inputs are a wrong root, an unclosed root and text that is not XML.
        foreach (string bad in new[] { "<Other />", "<" + type.Name + ">", "not xml" })
        {
            args = new object[] { bad, null, null };
            Assert.False((bool)tryParse.Invoke(null, args));
            Assert.Null(args[1]);
            Assert.IsType<InvalidOperationException>(args[2]);
        }
        // After the loop, args holds the "not xml" case, so only that case is checked for an inner
        // XmlException.
        Assert.IsType<XmlException>(((Exception)args[2]).InnerException);
        // Null text gives ArgumentNullException rather than the InvalidOperationException the
        // other bad inputs give.
        args = new object[] { null, null, null };
        Assert.False((bool)tryParse.Invoke(null, args));
        Assert.IsType<ArgumentNullException>(args[2]);
    }

    [Fact]
    public void XMLUserMessageNeedsItsNamespaceAndAKnownEncoding()
    {
        // Input without the namespace fails, and so does an Encoding value the enum does not name.
        Assert.Throws<InvalidOperationException>(() => XMLUserMessage.Deserialize("<XMLUserMessage>abc</XMLUserMessage>"));
        Assert.Throws<InvalidOperationException>(() => XMLUserMessage.Deserialize("<XMLUserMessage xmlns=\"http://www.zalsaro.com\" Encoding=\"hex\">abc</XMLUserMessage>"));

        XMLUserMessage plain = XMLUserMessage.Deserialize("<XMLUserMessage xmlns=\"http://www.zalsaro.com\">abc</XMLUserMessage>");
        Assert.False(plain.EncodingSpecified);
        Assert.Equal(new[] { "abc" }, plain.Text);
        // EncodingSpecified is left false, so Encoding is left out even though it is set.
        Assert.DoesNotContain("Encoding=", new XMLUserMessage { Encoding = XMLUserMessageEncoding.base64 }.Serialize());
        // Reading and writing again keeps EncodingSpecified true when the attribute was present.
        Assert.True(XMLUserMessage.Deserialize(XMLUserMessage.Deserialize("<XMLUserMessage xmlns=\"http://www.zalsaro.com\" Encoding=\"base64\" />").Serialize()).EncodingSpecified);
    }

    [Fact]
    public void TCboxFlagsAreWrittenOnlyWhenSpecified()
    {
        // locked="1" is read as true, and reading it also sets lockedSpecified.
        TCbox box = TCbox.Deserialize("<TCbox locked=\"1\" idx=\"4\"><Item>a</Item></TCbox>");
        Assert.True(box.locked && box.lockedSpecified);
        Assert.False(box.highlightSpecified);
        Assert.Equal("4", box.idx);
        // highlightSpecified stays false, so the true value is not written.
        Assert.DoesNotContain("highlight", new TCbox { highlight = true }.Serialize());
    }

    [Fact]
    public void FailedSaveLeavesTheOldFile()
    {
        string file = TempFile();
        try
        {
            new TCbox { idx = "4" }.SaveToFile(file);
            string before = File.ReadAllText(file);
            // The cast enum value makes serialization throw, so this save must fail.
            var bad = new XMLUserMessage { Encoding = (XMLUserMessageEncoding)7, EncodingSpecified = true };
            Assert.False(bad.SaveToFile(file, out Exception error));
            Assert.IsType<InvalidOperationException>(error);
            // The file still holds the TCbox text, so a failed save does not overwrite it.
            Assert.Equal(before, File.ReadAllText(file));
        }
        finally { File.Delete(file); }
    }
}
