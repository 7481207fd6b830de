/*
 * The repository and its Client, Received and Pages field definitions are registered before any
 * session opens. The folder and the document share one using block, which disposes both after the
 * save. The fields are then read back by looking the document up again by its full path, and only
 * after that is the session disconnected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IntegrationsUtil;
using Obnevio.RepositoryAccess;

// Logs in to the stand-in repository server, builds a folder path, creates a document with its
// electronic file and sets its fields through IntegrationsUtil.
static class Program
{
    static void Main()
    {
        const string server = "localhost", repository = "Example";
        RepositoryServer.AddRepository(server, repository, "admin", "secret");
        RepositoryServer.DefineField(server, repository, "Client", FieldType.Text, 20);
        RepositoryServer.DefineField(server, repository, "Received", FieldType.Date);
        RepositoryServer.DefineField(server, repository, "Pages", FieldType.Integer);

        ObnevioSession obnevioSession = ObnevioSession.CreateInstance(server, 80, repository, "admin", "secret");
        Session session = obnevioSession.Session;
        ILogger logger = new UnifiedLogger(NLogLogger.Instance);

        // The read-back after the using block looks the document up by this same path followed by
        // \Order.
        using (FolderInfo folder = EntryHelper.GetOrBuildFolderPath("\\Imports\\2024\\Acme", session))
        using (var doc = new DocumentInfo(session))
        {
            doc.Create(folder, "Order", EntryNameOption.AutoRename);
            doc.Extension = "pdf";
            byte[] pdf = Encoding.ASCII.GetBytes("%PDF-1.4 example");
            // The length given to WriteEdoc is the exact number of bytes written into the returned
            // stream.
            using (Stream edoc = doc.WriteEdoc("application/pdf", pdf.Length)) edoc.Write(pdf, 0, pdf.Length);
            // Client's value has 26 characters against the 20 given in its definition. The date
            // and the page count arrive as strings. Unknown matches no defined field.
            MetadataHelper.SetMetadata(doc, new Dictionary<string, object>
            {
                ["Client"] = "Acme Corporation Worldwide", ["Received"] = "2024-05-01", ["Pages"] = "3", ["Unknown"] = "dropped",
            }, session, logger);
            doc.Save();
            Console.WriteLine($"Folder {folder.Id}, document {doc.Id} ({doc.ReadEdoc(out string mime).Length} bytes, {mime}, .{doc.Extension})");
        }

        FieldValueCollection fields = Entry.GetEntryInfo("\\Imports\\2024\\Acme\\Order", session).GetFieldValues();
        foreach (string name in new[] { "Client", "Received", "Pages" }) Console.WriteLine($"{name} = {fields[name]}");
        obnevioSession.Disconnect();
    }
}
