using System;
using System.Collections.Generic;

namespace LaserAppListener.Interfaces
{
    /// <summary>
    /// A package of documents to import into obnevio
    /// </summary>
    public interface IImportPackage
    {
        string Path { get; }
        IEnumerable<IObnevioDocument> Documents { get; }
        /// <summary>
        /// Login data for this package, so each package can target its own server and database.
        /// </summary>
        IObnevioCredentials Credentials { get; }

    }
    /// <summary>
    /// Credentials needed to login to a obnevio data source
    /// </summary>
    public interface IObnevioCredentials
    {
        string Server { get; }
        string Database { get; }
        string Username { get; }
        /// <summary>
        /// Held in plain text on the contract, so implementations should avoid logging it.
        /// </summary>
        string Password { get; }

    }
    /// <summary>
    /// Information required to identify a field in obnevio
    /// </summary>
    public interface IObnevioFieldData
    {
        /// <summary>
        /// The name of the field in obnevio
        /// </summary>
        string FieldName { get; set; }
        /// <summary>
        /// The data associated with that field.
        /// </summary>
        string FieldData { get; set; }
        /// <summary>
        /// The datatype to use when setting the obnevio field
        /// </summary>
        Type DataType { get; }
    }
    /// <summary>
    /// Holds all of the metadate associated with a obnevio document
    /// </summary>
    public interface IObnevioMetadata
    {
        /// <summary>
        /// One entry per field to write, each carrying its own name, value and target type.
        /// </summary>
        IEnumerable<IObnevioFieldData> FieldData { get; }
        /// <summary>
        /// Name of the template the fields belong to, applied before the field values are set.
        /// </summary>
        string Template { get; }
        /// <summary>
        /// Gets a field by its name exactly as it is in obnevio
        /// </summary>
        /// <param name="name">The name of the field</param>
        /// <returns>The <see cref="IObnevioFieldData"/> associated with the field</returns>
        IObnevioFieldData GetFieldByName(string name);
        /// <summary>
        /// Get all fields that are a specific type
        /// </summary>
        IEnumerable<IObnevioFieldData> GetFieldsByType(Type type);
    }
    /// <summary>
    /// The Urls used to access the resulting imported document
    /// </summary>
    public interface IObnevioUrls
    {
        /// <summary>
        /// Filled in after import so the device can be sent links to the stored entry.
        /// </summary>
        string FolderUrl { get; }
        string DocUrl { get; }

    }
    /// <summary>
    /// Represents all of the data needed to import a obnevio document
    /// </summary>
    public interface IObnevioDocument
    {
        /// <summary>
        /// Template and field values applied after the document entry exists.
        /// </summary>
        IObnevioMetadata Metadata { get; }
        /// <summary>
        /// Page contents in order, imported into the entry once it is created.
        /// </summary>
        IEnumerable<IObnevioPage> Pages { get; }
        /// <summary>
        /// Settable because the links are only known after the document has been created.
        /// </summary>
        IObnevioUrls Urls { get; set; }
        string Name { get; }
        /// <summary>
        /// Folder path in the repository where the entry is created.
        /// </summary>
        string Path { get; }
        /// <summary>
        /// Storage volume used for the imported pages.
        /// </summary>
        string Volume { get; }

    }
    /// <summary>
    /// Represents the bytes associated with a document.
    /// </summary>
    public interface IObnevioPage
    {
        /// <summary>
        /// Gets the byte content of the page
        /// </summary>
        byte[] GetBytes();


    }
}
