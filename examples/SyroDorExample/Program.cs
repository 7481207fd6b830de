/*
 * Round-trips two serializable types and prints each one: a base64 text message through an XML
 * string, and a check box with two items through a temporary file that is deleted at the end.
 */
using System;
using System.IO;
using SyroDor;

static class Program
{
    static void Main()
    {
        // Base64 is the enum's only value and matches the Base64 text added next.
        var message = new XMLUserMessage { Encoding = XMLUserMessageEncoding.base64, EncodingSpecified = true };
        message.Text.Add(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Hello")));
        string xml = message.Serialize();
        Console.WriteLine(xml);
        XMLUserMessage reloaded = XMLUserMessage.Deserialize(xml);
        // Decoding Text[0] from base64 and then from UTF-8 reverses the encoding above and gives
        // back Hello.
        Console.WriteLine($"reloaded: Encoding={reloaded.Encoding}, text={System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(reloaded.Text[0]))}");

        var box = new TCbox { idx = "1", page = "2", value = "Approved", locked = true, lockedSpecified = true };
        box.Item.Add("Approved");
        box.Item.Add("Rejected");
        string file = Path.Combine(Path.GetTempPath(), "tcbox-example.xml");
        box.SaveToFile(file);
        Console.WriteLine(File.ReadAllText(file));
        TCbox loaded = TCbox.LoadFromFile(file);
        Console.WriteLine($"reloaded from {file}: value={loaded.value}, items={string.Join(",", loaded.Item)}, locked={loaded.locked}");
        File.Delete(file);
    }
}
