using LaserAppListener.Interfaces;
using Microsoft.AspNetCore.Http;
using System.Xml;

namespace LaserAppListener.Interfaces
{
    /// <summary>
    /// Represents the XML from LaserApps integration. This class contains
    /// all of the methods needed to validate the XML is correct and return
    /// a ObnevioDocument from it.
    /// </summary>
    internal interface ILaserAppXml
    {      

        /// <summary>
        /// Returns a Obnevio document from the given xml data.
        /// </summary>
        /// <param name="xdoc">The xml data to convert into a Obnevio Docuement</param>
        IObnevioDocument GetObnevioDocument(XmlDocument xdoc);

        /// <summary>
        /// Gets the raw XML data off the http request
        /// </summary>
        /// <param name="request">The http request sent by the server</param>
        /// <returns>The xml data.</returns>
        XmlDocument GetRawXml(HttpRequest request);

        /// <summary>
        /// True when the posted batch spans more than one form and needs follow-up requests.
        /// </summary>
        bool IsMultiForm(XmlDocument doc);

        /// <summary>
        /// Separates the first post of a batch from later posts that continue it.
        /// </summary>
        bool IsInitialPost(XmlDocument doc);

        /// <summary>
        /// Tells the device to send the next part of the batch to the given url.
        /// </summary>
        void MultiFormPostBack(HttpResponse response, string posturl);

        /// <summary>
        /// Keeps a copy of the received XML on disk.
        /// </summary>
        void WriteXmlToFile(XmlDocument doc);

        /// <summary>
        /// Answers the device that the posted document was received.
        /// </summary>
        void SendConfirmation(HttpResponse response, XmlDocument document);

    }
}
