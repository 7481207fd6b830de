using System;
using System.Collections.Generic;
using System.Linq;
using LaserAppListener.Interfaces;

namespace LaserAppListener.Interfaces
{
    /// <summary>
    /// An interface used to return data for obnevio
    /// </summary>
    internal interface IObnevioAccess : IDisposable
    {
        string Server { get; }
        string Database { get; }
        string Username { get; }
        /// <summary>
        /// Write-only so the stored password can never be read back through this contract.
        /// </summary>
        string Passowrd { set; }
        /// <summary>
        /// Must be true before any create, import, metadata or tag call is made.
        /// </summary>
        bool ConnectedToObnevio { get; }

        /// <summary>
        /// Connect to the obnevio database using the parameters previously set
        /// </summary>
        void Connect();
        /// <summary>
        /// Explicity sets connection data and then attempts to connect to obnevio
        /// </summary>
        /// <param name="server">The name of the obnevio server</param>
        /// <param name="databaes">The obnevio database on that server</param>
        /// <param name="username">The obnevio username</param>
        /// <param name="password">The obnevio password assocatiated with the username</param>
        void Connect(string server, string databaes, string username, string password);

        /// <summary>
        /// Creates a document in Obnevio from a <see cref="IObnevioDocument"/> object
        /// </summary>
        /// <param name="doc">The document to create</param>
        /// <returns>The entry ID in Obnevio for the document</returns>
        int CreateDocument(IObnevioDocument doc);
        /// <summary>
        /// Import pages into an existing document
        /// </summary>
        /// <param name="id">The entry id of the document</param>
        /// <param name="pages">The pages to add</param>
        int ImportPages(int id, IEnumerable<IObnevioPage> pages);
        /// <summary>
        /// Needs the entry id returned by CreateDocument, so it runs after creation.
        /// </summary>
        void AddMetadata(int id, IObnevioMetadata metadata);

        /// <summary>
        /// Takes only the entry id, so the tag applied is decided by the implementation.
        /// </summary>
        void AddTag(int id);

        /// <summary>
        /// Ends the repository connection; call it once all work on the entries is done.
        /// </summary>
        void Terminate();
    }
}
