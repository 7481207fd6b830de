/*
 * Converts a set of classes to and from XML with XmlSerializer, as in-memory strings and as files
 * on disk. Each class carries the same static toolkit: a serializer built on first use and cached
 * in a static field, Serialize to produce XML text, three Deserialize overloads to parse it back,
 * and SaveToFile/LoadFromFile, which pass through Serialize and Deserialize. The bool-returning
 * overloads call the throwing versions and turn any exception into a false result plus an out
 * parameter. XMLUserMessage, TCbox and TArea hold data. Tbox, Cbox, TCircle, TSign and CSbox have
 * no serializable members and round-trip as bare root elements.
 */
namespace SyroDor
{

    #pragma warning disable 1591

    /// <summary>
    /// The root element XMLUserMessage must be in the namespace named in XmlRoot. A document whose
    /// root is called XMLUserMessage but has no namespace, or a different one, is rejected by
    /// Deserialize. The element carries an optional Encoding attribute, and its text content maps
    /// to Text.
    /// </summary>
    [global::System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.zalsaro.com")]
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.zalsaro.com", IsNullable=false)]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.17929")]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public class XMLUserMessage {
        
        /// <summary>
        /// Backing value for the Encoding attribute. Its value reaches the XML only when
        /// encodingFieldSpecified is true, so setting Encoding alone does not make the attribute
        /// appear.
        /// </summary>
        private XMLUserMessageEncoding encodingField;
        
        /// <summary>
        /// Starts false, so a new message omits the Encoding attribute. XmlSerializer reads a
        /// property named EncodingSpecified as the presence flag for Encoding: it skips the
        /// attribute on write while this is false, and sets it true on read when the attribute is
        /// present.
        /// </summary>
        private bool encodingFieldSpecified;
        
        /// <summary>
        /// Holds the element's character content. The constructor sets it to an empty list, but the
        /// public setter can replace it with null.
        /// </summary>
        private System.Collections.Generic.List<string> textField;
        
        /// <summary>
        /// Written as an attribute of the root element, never as a child element. Callers must also
        /// set EncodingSpecified to true, or this value is silently dropped from the XML.
        /// </summary>
        [global::System.Xml.Serialization.XmlAttributeAttribute()]
        public XMLUserMessageEncoding Encoding {
            get {
                return this.encodingField;
            }
            set {
                this.encodingField = value;
            }
        }
        
        /// <summary>
        /// XmlIgnore keeps the flag itself out of the XML. It controls Encoding only through the
        /// Specified naming pattern that XmlSerializer recognises.
        /// </summary>
        [global::System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool EncodingSpecified {
            get {
                return this.encodingFieldSpecified;
            }
            set {
                this.encodingFieldSpecified = value;
            }
        }
        
        /// <summary>
        /// XmlText maps the list to the element's text content, not to child elements. On write,
        /// the entries are emitted one after another with no separator. For example, entries "ab"
        /// and "cd" give the text abcd. Reading that back yields one entry, "abcd".
        /// </summary>
        [global::System.Xml.Serialization.XmlTextAttribute()]
        public System.Collections.Generic.List<string> Text {
            get {
                return this.textField;
            }
            set {
                this.textField = value;
            }
        }

        /// <summary>
        /// One serializer per class, shared by every instance and every static helper of
        /// XMLUserMessage. It stays null until the Serializer property first runs.
        /// </summary>
        private static global::System.Xml.Serialization.XmlSerializer serializer;

        /// <summary>
        /// Ensures Text is an empty list rather than null for a new message. XmlSerializer also
        /// calls this constructor when it builds an object during Deserialize.
        /// </summary>
        public XMLUserMessage()
        {
            textField = new System.Collections.Generic.List<string>();
        }
        
        /// <summary>
        /// Builds the XmlSerializer for this type on first access and then returns the cached
        /// instance. Building a serializer is costly, so caching it keeps repeated Serialize and
        /// Deserialize calls cheap. Every helper in the class goes through this property rather
        /// than through the field.
        /// </summary>
        private static global::System.Xml.Serialization.XmlSerializer Serializer {
            get {
                if ((serializer == null)) {
                    serializer = new global::System.Xml.Serialization.XmlSerializer(typeof(XMLUserMessage));
                }
                return serializer;
            }
        }
        
        /// <summary>
        /// Writes this object into a MemoryStream, rewinds it, and reads the bytes back as a
        /// string. The result is a complete XML document, including the declaration written by
        /// XmlSerializer. It is virtual, and SaveToFile calls it, so an override also changes what
        /// SaveToFile writes to disk.
        /// </summary>
        public virtual string Serialize() {
            global::System.IO.StreamReader streamReader = null;
            global::System.IO.MemoryStream memoryStream = null;
            try {
                memoryStream = new global::System.IO.MemoryStream();
                Serializer.Serialize(memoryStream, this);
                // After Serialize, the stream position sits at the end. Without rewinding,
                // ReadToEnd would return an empty string.
                memoryStream.Seek(0, global::System.IO.SeekOrigin.Begin);
                streamReader = new global::System.IO.StreamReader(memoryStream);
                return streamReader.ReadToEnd();
            }
            finally {
                // Disposing the StreamReader also disposes the MemoryStream it wraps. The second
                // Dispose on memoryStream is then a no-op, because Stream.Dispose may be called
                // more than once. Null checks cover a failure before either object was created.
                if ((streamReader != null)) {
                    streamReader.Dispose();
                }
                if ((memoryStream != null)) {
                    memoryStream.Dispose();
                }
            }
        }
        
        /// <summary>
        /// Non-throwing form of Deserialize(string). It returns true with obj set on success. On
        /// any exception it returns false, leaves obj null and hands the exception back through the
        /// exception parameter. The catch is for System.Exception, so every failure becomes a false
        /// result, not only XML errors.
        /// </summary>
        public static bool Deserialize(string xml, out XMLUserMessage obj, out System.Exception exception) {
            // Out parameters must be assigned on every path before the method returns, including
            // the catch path. Setting them here, before the try, satisfies that rule and gives the
            // failure results their null values.
            exception = null;
            obj = null;
        try {
            obj = Deserialize(xml);
            return true;
        }
        catch (System.Exception ex) {
            exception = ex;
            return false;
        }
        }

    
        /// <summary>
        /// Same as the three-argument overload, but the exception is discarded. The caller learns
        /// only true or false.
        /// </summary>
        public static bool Deserialize(string xml, out XMLUserMessage obj)
        {
            System.Exception exception = null;
            return Deserialize(xml, out obj, out exception);
        }
    
        /// <summary>
        /// Parses a complete XML string into a new XMLUserMessage and throws on any failure. A null
        /// xml makes the StringReader constructor throw ArgumentNullException. Malformed XML, or a
        /// root element with the wrong name or namespace, makes XmlSerializer throw
        /// InvalidOperationException, with the underlying cause as its inner exception.
        /// </summary>
        public static XMLUserMessage Deserialize(string xml)
        {
            global::System.IO.StringReader stringReader = null;
            try
            {
                stringReader = new global::System.IO.StringReader(xml);
                // XmlReader.Create wraps the StringReader so that XmlSerializer reads through an
                // XmlReader. The cast is safe because this serializer was built for
                // typeof(XMLUserMessage) and returns only that type or throws.
                return ((XMLUserMessage)(Serializer.Deserialize(global::System.Xml.XmlReader.Create(stringReader))));
            }
            finally
            {
                if ((stringReader != null))
                {
                    stringReader.Dispose();
                }
            }
        }
        
        /// <summary>
        /// Non-throwing form of SaveToFile. It returns false and passes out the exception for any
        /// failure, whether in serialization, path handling or I/O. It is virtual and calls the
        /// virtual single-argument SaveToFile, so overriding that one method changes both entry
        /// points.
        /// </summary>
        public virtual bool SaveToFile(string fileName, out global::System.Exception exception) {
            exception = null;
            try {
                SaveToFile(fileName);
                return true;
            }
            catch (global::System.Exception e) {
                exception = e;
                return false;
            }
        }
        
        /// <summary>
        /// Serializes the object, then writes the XML text into fileName, creating the file or
        /// replacing its previous contents. Exceptions from Serialize or from file access propagate
        /// to the caller.
        /// </summary>
        public virtual void SaveToFile(string fileName) {
            global::System.IO.StreamWriter streamWriter = null;
            try {
                // Serialization runs before the file is opened. If it throws, an existing file at
                // fileName is left untouched rather than truncated.
                string xmlString = Serialize();
                global::System.IO.FileInfo xmlFile = new global::System.IO.FileInfo(fileName);
                // FileInfo.CreateText opens the file for writing as UTF-8 text, truncating any
                // existing file. A path in a directory that does not exist makes it throw, and
                // streamWriter then stays null for the finally block.
                streamWriter = xmlFile.CreateText();
                // WriteLine adds a line terminator after the document. XML allows whitespace after
                // the root element, so LoadFromFile still parses the file.
                streamWriter.WriteLine(xmlString);
                streamWriter.Close();
            }
            finally {
                if ((streamWriter != null)) {
                    streamWriter.Dispose();
                }
            }
        }
        
        /// <summary>
        /// Non-throwing form of LoadFromFile(string). It returns true with obj filled, or false
        /// with obj null and the exception handed back. A missing file, an unreadable file and bad
        /// XML are all reported the same way.
        /// </summary>
        public static bool LoadFromFile(string fileName, out XMLUserMessage obj, out global::System.Exception exception) {
            exception = null;
            obj = default(XMLUserMessage);
            try {
                obj = LoadFromFile(fileName);
                return true;
            }
            catch (global::System.Exception e) {
                exception = e;
                return false;
            }
        }
        
        /// <summary>
        /// Same as the three-argument overload, but the exception is discarded.
        /// </summary>
        public static bool LoadFromFile(string fileName, out XMLUserMessage obj) {
            System.Exception exception = null;
            return LoadFromFile(fileName, out obj, out exception);
        }
        
        /// <summary>
        /// Reads the whole file into a string and parses it with Deserialize(string). Files written
        /// by SaveToFile round-trip through this method.
        /// </summary>
        public static XMLUserMessage LoadFromFile(string fileName) {
            global::System.IO.FileStream file = null;
            global::System.IO.StreamReader sr = null;
            try {
                // FileMode.Open requires the file to exist; otherwise the constructor throws
                // FileNotFoundException. FileAccess.Read means a read-only file can still be
                // loaded.
                file = new global::System.IO.FileStream(fileName, global::System.IO.FileMode.Open, global::System.IO.FileAccess.Read);
                sr = new global::System.IO.StreamReader(file);
                string xmlString = sr.ReadToEnd();
                // Both streams are closed before parsing, so the file is not held open while the
                // XML is deserialized. The later Dispose calls in finally are then no-ops.
                sr.Close();
                file.Close();
                return Deserialize(xmlString);
            }
            finally {
                if ((file != null)) {
                    file.Dispose();
                }
                if ((sr != null)) {
                    sr.Dispose();
                }
            }
        }
    }
    
    /// <summary>
    /// The root element is named TCbox, with no namespace. It holds a list of Item child elements
    /// plus several optional attributes: idx, value, page, locked, highlight and metavalue.
    /// </summary>
    [global::System.Xml.Serialization.XmlTypeAttribute()]
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlRootAttribute(IsNullable=false)]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.17929")]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public class TCbox {
        
        /// <summary>
        /// Backing list for the repeated Item elements. The constructor sets it to an empty list,
        /// so a new TCbox serializes with no Item children.
        /// </summary>
        private System.Collections.Generic.List<string> itemField;
        
        /// <summary>
        /// Kept as text even though the attribute is typed as an XML integer. A value such as "3"
        /// is stored and written back exactly as given.
        /// </summary>
        private string idxField;
        
        private string valueField;
        
        private string pageField;
        
        /// <summary>
        /// Written only when lockedFieldSpecified is true.
        /// </summary>
        private bool lockedField;
        
        private bool lockedFieldSpecified;
        
        /// <summary>
        /// Written only when highlightFieldSpecified is true.
        /// </summary>
        private bool highlightField;
        
        private bool highlightFieldSpecified;
        
        private string metavalueField;

        /// <summary>
        /// XmlElement on a list writes each entry as its own Item element directly under TCbox,
        /// with no wrapper element. For example, entries "a" and "b" give two Item children, in
        /// list order. Order=0 places these elements first among the element members.
        /// </summary>
        [global::System.Xml.Serialization.XmlElementAttribute("Item", Order=0)]
        public System.Collections.Generic.List<string> Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }
        
        /// <summary>
        /// DataType integer maps the attribute to the XML Schema integer type while the .NET value
        /// stays a string. Like other string attributes, a null value leaves the attribute out of
        /// the XML.
        /// </summary>
        [global::System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string idx {
            get {
                return this.idxField;
            }
            set {
                this.idxField = value;
            }
        }
        
        /// <summary>
        /// The property shares its name with the setter's contextual keyword.
        /// </summary>
        [global::System.Xml.Serialization.XmlAttributeAttribute()]
        public string value {
            get {
                return this.valueField;
            }
            set {
                // Inside this setter, value means the implicit setter parameter, not the property,
                // so the assignment stores the incoming text and does not recurse.
                this.valueField = value;
            }
        }
        
        /// <summary>
        /// Same treatment as idx: an XML integer attribute held as a string, and omitted when null.
        /// </summary>
        [global::System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string page {
            get {
                return this.pageField;
            }
            set {
                this.pageField = value;
            }
        }
        
        /// <summary>
        /// Written as "true" or "false". On read, XML boolean parsing also accepts "1" and "0". It
        /// appears in the output only when lockedSpecified is true.
        /// </summary>
        [global::System.Xml.Serialization.XmlAttributeAttribute()]
        public bool locked {
            get {
                return this.lockedField;
            }
            set {
                this.lockedField = value;
            }
        }
        
        /// <summary>
        /// Presence flag for locked under XmlSerializer's Specified pattern. It is false on a new
        /// object, so locked is omitted until a caller sets this to true. After Deserialize, it
        /// reports whether the attribute was in the document.
        /// </summary>
        [global::System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool lockedSpecified {
            get {
                return this.lockedFieldSpecified;
            }
            set {
                this.lockedFieldSpecified = value;
            }
        }
        
        /// <summary>
        /// Same pattern as locked, with the presence flag held in highlightSpecified.
        /// </summary>
        [global::System.Xml.Serialization.XmlAttributeAttribute()]
        public bool highlight {
            get {
                return this.highlightField;
            }
            set {
                this.highlightField = value;
            }
        }
        
        /// <summary>
        /// Presence flag for highlight. It follows the same rules as lockedSpecified.
        /// </summary>
        [global::System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool highlightSpecified {
            get {
                return this.highlightFieldSpecified;
            }
            set {
                this.highlightFieldSpecified = value;
            }
        }
        
        /// <summary>
        /// Plain string attribute with no presence flag. It is written whenever it is not null.
        /// </summary>
        [global::System.Xml.Serialization.XmlAttributeAttribute()]
        public string metavalue {
            get {
                return this.metavalueField;
            }
            set {
                this.metavalueField = value;
            }
        }

        /// <summary>
        /// The cached serializer for TCbox. It is separate from the field of the same name in each
        /// other class.
        /// </summary>
        private static global::System.Xml.Serialization.XmlSerializer serializer;

        /// <summary>
        /// Makes Item an empty list. Only Item is initialised here; every string attribute starts
        /// null, and so is left out of the XML until it is set.
        /// </summary>
        public TCbox() {
            itemField = new System.Collections.Generic.List<string>();
        }

        /// <summary>
        /// Builds the TCbox serializer on first use and then reuses it for every later call.
        /// </summary>
        private static global::System.Xml.Serialization.XmlSerializer Serializer {
            get
            {
                if ((serializer == null))
                {
                    serializer = new global::System.Xml.Serialization.XmlSerializer(typeof(TCbox));
                }
                return serializer;
            }
        }
        
        /// <summary>
        /// Returns the XML for this TCbox. The Item elements come first, in list order, and the set
        /// attributes sit on the root element. The rewind before reading and the double dispose
        /// follow XMLUserMessage.Serialize.
        /// </summary>
        public virtual string Serialize() {
            global::System.IO.StreamReader streamReader = null;
            global::System.IO.MemoryStream memoryStream = null;
            try {
                memoryStream = new global::System.IO.MemoryStream();
                Serializer.Serialize(memoryStream, this);
                memoryStream.Seek(0, global::System.IO.SeekOrigin.Begin);
                streamReader = new global::System.IO.StreamReader(memoryStream);
                return streamReader.ReadToEnd();
            }
            finally {
                if ((streamReader != null)) {
                    streamReader.Dispose();
                }
                if ((memoryStream != null)) {
                    memoryStream.Dispose();
                }
            }
        }
        
        /// <summary>
        /// Returns false with obj null and the caught exception on any failure; otherwise it
        /// returns true with the parsed TCbox.
        /// </summary>
        public static bool Deserialize(string xml, out TCbox obj, out System.Exception exception) {
            exception = null;
            obj = null;
        try {
            obj = Deserialize(xml);
            return true;
        }
        catch (System.Exception ex) {
            exception = ex;
            return false;
        }
        }

    
        public static bool Deserialize(string xml, out TCbox obj)
        {
            System.Exception exception = null;
            return Deserialize(xml, out obj, out exception);
        }
    
        /// <summary>
        /// The root element must be named TCbox with no namespace, or XmlSerializer throws
        /// InvalidOperationException. Attributes or elements that this class does not declare are
        /// skipped rather than rejected.
        /// </summary>
        public static TCbox Deserialize(string xml)
        {
            global::System.IO.StringReader stringReader = null;
            try
            {
                stringReader = new global::System.IO.StringReader(xml);
                return ((TCbox)(Serializer.Deserialize(global::System.Xml.XmlReader.Create(stringReader))));
            }
            finally
            {
                if ((stringReader != null))
                {
                    stringReader.Dispose();
                }
            }
        }
        
        public virtual bool SaveToFile(string fileName, out global::System.Exception exception) {
            exception = null;
            try {
                SaveToFile(fileName);
                return true;
            }
            catch (global::System.Exception e) {
                exception = e;
                return false;
            }
        }
        
        /// <summary>
        /// Overwrites fileName with the XML from Serialize plus a trailing line break.
        /// Serialization finishes before the file is touched.
        /// </summary>
        public virtual void SaveToFile(string fileName) {
            global::System.IO.StreamWriter streamWriter = null;
            try {
                string xmlString = Serialize();
                global::System.IO.FileInfo xmlFile = new global::System.IO.FileInfo(fileName);
                streamWriter = xmlFile.CreateText();
                streamWriter.WriteLine(xmlString);
                streamWriter.Close();
            }
            finally {
                if ((streamWriter != null)) {
                    streamWriter.Dispose();
                }
            }
        }
        
        public static bool LoadFromFile(string fileName, out TCbox obj, out global::System.Exception exception) {
            exception = null;
            obj = default(TCbox);
            try {
                obj = LoadFromFile(fileName);
                return true;
            }
            catch (global::System.Exception e) {
                exception = e;
                return false;
            }
        }
        
        public static bool LoadFromFile(string fileName, out TCbox obj) {
            System.Exception exception = null;
            return LoadFromFile(fileName, out obj, out exception);
        }
        
        /// <summary>
        /// Opens fileName read-only, which fails if the file is missing, reads all of it, closes
        /// it, and then parses the text as a TCbox.
        /// </summary>
        public static TCbox LoadFromFile(string fileName) {
            global::System.IO.FileStream file = null;
            global::System.IO.StreamReader sr = null;
            try {
                file = new global::System.IO.FileStream(fileName, global::System.IO.FileMode.Open, global::System.IO.FileAccess.Read);
                sr = new global::System.IO.StreamReader(file);
                string xmlString = sr.ReadToEnd();
                sr.Close();
                file.Close();
                return Deserialize(xmlString);
            }
            finally {
                if ((file != null)) {
                    file.Dispose();
                }
                if ((sr != null)) {
                    sr.Dispose();
                }
            }
        }
    }
    
    /// <summary>
    /// Declares no serializable members. Serialize therefore produces only an empty Tbox root
    /// element, and Deserialize accepts any Tbox root, ignoring its content.
    /// </summary>
    [global::System.Xml.Serialization.XmlTypeAttribute()]
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlRootAttribute(IsNullable=false)]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.17929")]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public class Tbox {

        /// <summary>
        /// The lazily created serializer for Tbox, used by every helper in this class.
        /// </summary>
        private static global::System.Xml.Serialization.XmlSerializer serializer;
        private static global::System.Xml.Serialization.XmlSerializer Serializer {
            get
            {
                if ((serializer == null))
                {
                    serializer = new global::System.Xml.Serialization.XmlSerializer(typeof(Tbox));
                }
                return serializer;
            }
        }
        
        /// <summary>
        /// Yields an XML declaration followed by an empty Tbox element. The empty element may carry
        /// namespace declarations added by XmlSerializer.
        /// </summary>
        public virtual string Serialize() {
            global::System.IO.StreamReader streamReader = null;
            global::System.IO.MemoryStream memoryStream = null;
            try {
                memoryStream = new global::System.IO.MemoryStream();
                Serializer.Serialize(memoryStream, this);
                memoryStream.Seek(0, global::System.IO.SeekOrigin.Begin);
                streamReader = new global::System.IO.StreamReader(memoryStream);
                return streamReader.ReadToEnd();
            }
            finally {
                if ((streamReader != null)) {
                    streamReader.Dispose();
                }
                if ((memoryStream != null)) {
                    memoryStream.Dispose();
                }
            }
        }
        
        public static bool Deserialize(string xml, out Tbox obj, out System.Exception exception) {
            exception = null;
            obj = null;
        try {
            obj = Deserialize(xml);
            return true;
        }
        catch (System.Exception ex) {
            exception = ex;
            return false;
        }
        }

    
        public static bool Deserialize(string xml, out Tbox obj)
        {
            System.Exception exception = null;
            return Deserialize(xml, out obj, out exception);
        }
    
        /// <summary>
        /// Succeeds for any well-formed document whose root is Tbox with no namespace. It returns a
        /// new, empty Tbox, since there are no members to fill.
        /// </summary>
        public static Tbox Deserialize(string xml)
        {
            global::System.IO.StringReader stringReader = null;
            try
            {
                stringReader = new global::System.IO.StringReader(xml);
                return ((Tbox)(Serializer.Deserialize(global::System.Xml.XmlReader.Create(stringReader))));
            }
            finally
            {
                if ((stringReader != null))
                {
                    stringReader.Dispose();
                }
            }
        }
        
        public virtual bool SaveToFile(string fileName, out global::System.Exception exception) {
            exception = null;
            try {
                SaveToFile(fileName);
                return true;
            }
            catch (global::System.Exception e) {
                exception = e;
                return false;
            }
        }
        
        /// <summary>
        /// Writes the empty Tbox document to fileName, replacing any existing file.
        /// </summary>
        public virtual void SaveToFile(string fileName) {
            global::System.IO.StreamWriter streamWriter = null;
            try {
                string xmlString = Serialize();
                global::System.IO.FileInfo xmlFile = new global::System.IO.FileInfo(fileName);
                streamWriter = xmlFile.CreateText();
                streamWriter.WriteLine(xmlString);
                streamWriter.Close();
            }
            finally {
                if ((streamWriter != null)) {
                    streamWriter.Dispose();
                }
            }
        }
        
        public static bool LoadFromFile(string fileName, out Tbox obj, out global::System.Exception exception) {
            exception = null;
            obj = default(Tbox);
            try {
                obj = LoadFromFile(fileName);
                return true;
            }
            catch (global::System.Exception e) {
                exception = e;
                return false;
            }
        }
        
        public static bool LoadFromFile(string fileName, out Tbox obj) {
            System.Exception exception = null;
            return LoadFromFile(fileName, out obj, out exception);
        }
        
        /// <summary>
        /// Reads fileName and parses it as a Tbox. It throws FileNotFoundException for a missing
        /// file and InvalidOperationException for a wrong root element.
        /// </summary>
        public static Tbox LoadFromFile(string fileName) {
            global::System.IO.FileStream file = null;
            global::System.IO.StreamReader sr = null;
            try {
                file = new global::System.IO.FileStream(fileName, global::System.IO.FileMode.Open, global::System.IO.FileAccess.Read);
                sr = new global::System.IO.StreamReader(file);
                string xmlString = sr.ReadToEnd();
                sr.Close();
                file.Close();
                return Deserialize(xmlString);
            }
            finally {
                if ((file != null)) {
                    file.Dispose();
                }
                if ((sr != null)) {
                    sr.Dispose();
                }
            }
        }
    }
    
    /// <summary>
    /// The root element is named TArea, with no namespace. Its whole character content maps to the
    /// Text list, as in XMLUserMessage, but there are no attributes.
    /// </summary>
    [global::System.Xml.Serialization.XmlTypeAttribute()]
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlRootAttribute(IsNullable=false)]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.17929")]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public class TArea {
        
        /// <summary>
        /// Backing list for the element text. It is non-null after construction unless a caller
        /// assigns null through Text.
        /// </summary>
        private System.Collections.Generic.List<string> textField;
        
        /// <summary>
        /// The entries are written back to back as the TArea element's text, with nothing inserted
        /// between them.
        /// </summary>
        [global::System.Xml.Serialization.XmlTextAttribute()]
        public System.Collections.Generic.List<string> Text {
            get {
                return this.textField;
            }
            set {
                this.textField = value;
            }
        }

        private static global::System.Xml.Serialization.XmlSerializer serializer;
        /// <summary>
        /// Starts Text as an empty list, so a new TArea serializes as an element with no text.
        /// </summary>
        public TArea() {
            textField = new System.Collections.Generic.List<string>();
        }

        /// <summary>
        /// Builds the TArea serializer on first use and then returns the cached one.
        /// </summary>
        private static global::System.Xml.Serialization.XmlSerializer Serializer {
            get
            {
                if ((serializer == null))
                {
                    serializer = new global::System.Xml.Serialization.XmlSerializer(typeof(TArea));
                }
                return serializer;
            }
        }
        
        /// <summary>
        /// Serializes into memory, rewinds, and reads the result back as a string. The text entries
        /// appear, concatenated, inside the TArea element.
        /// </summary>
        public virtual string Serialize() {
            global::System.IO.StreamReader streamReader = null;
            global::System.IO.MemoryStream memoryStream = null;
            try {
                memoryStream = new global::System.IO.MemoryStream();
                Serializer.Serialize(memoryStream, this);
                memoryStream.Seek(0, global::System.IO.SeekOrigin.Begin);
                streamReader = new global::System.IO.StreamReader(memoryStream);
                return streamReader.ReadToEnd();
            }
            finally {
                if ((streamReader != null)) {
                    streamReader.Dispose();
                }
                if ((memoryStream != null)) {
                    memoryStream.Dispose();
                }
            }
        }
        
        public static bool Deserialize(string xml, out TArea obj, out System.Exception exception) {
            exception = null;
            obj = null;
        try {
            obj = Deserialize(xml);
            return true;
        }
        catch (System.Exception ex) {
            exception = ex;
            return false;
        }
        }

    
        public static bool Deserialize(string xml, out TArea obj)
        {
            System.Exception exception = null;
            return Deserialize(xml, out obj, out exception);
        }
    
        /// <summary>
        /// Parses TArea XML. It throws ArgumentNullException for a null string and
        /// InvalidOperationException for malformed XML or a wrong root.
        /// </summary>
        public static TArea Deserialize(string xml)
        {
            global::System.IO.StringReader stringReader = null;
            try
            {
                stringReader = new global::System.IO.StringReader(xml);
                return ((TArea)(Serializer.Deserialize(global::System.Xml.XmlReader.Create(stringReader))));
            }
            finally
            {
                if ((stringReader != null))
                {
                    stringReader.Dispose();
                }
            }
        }
        
        public virtual bool SaveToFile(string fileName, out global::System.Exception exception) {
            exception = null;
            try {
                SaveToFile(fileName);
                return true;
            }
            catch (global::System.Exception e) {
                exception = e;
                return false;
            }
        }
        
        /// <summary>
        /// Serializes first and then overwrites fileName. An exception from Serialize therefore
        /// never truncates the target file.
        /// </summary>
        public virtual void SaveToFile(string fileName) {
            global::System.IO.StreamWriter streamWriter = null;
            try {
                string xmlString = Serialize();
                global::System.IO.FileInfo xmlFile = new global::System.IO.FileInfo(fileName);
                streamWriter = xmlFile.CreateText();
                streamWriter.WriteLine(xmlString);
                streamWriter.Close();
            }
            finally {
                if ((streamWriter != null)) {
                    streamWriter.Dispose();
                }
            }
        }
        
        public static bool LoadFromFile(string fileName, out TArea obj, out global::System.Exception exception) {
            exception = null;
            obj = default(TArea);
            try {
                obj = LoadFromFile(fileName);
                return true;
            }
            catch (global::System.Exception e) {
                exception = e;
                return false;
            }
        }
        
        public static bool LoadFromFile(string fileName, out TArea obj) {
            System.Exception exception = null;
            return LoadFromFile(fileName, out obj, out exception);
        }
        
        /// <summary>
        /// Loads the file's text and closes the file before parsing it as a TArea.
        /// </summary>
        public static TArea LoadFromFile(string fileName) {
            global::System.IO.FileStream file = null;
            global::System.IO.StreamReader sr = null;
            try {
                file = new global::System.IO.FileStream(fileName, global::System.IO.FileMode.Open, global::System.IO.FileAccess.Read);
                sr = new global::System.IO.StreamReader(file);
                string xmlString = sr.ReadToEnd();
                sr.Close();
                file.Close();
                return Deserialize(xmlString);
            }
            finally {
                if ((file != null)) {
                    file.Dispose();
                }
                if ((sr != null)) {
                    sr.Dispose();
                }
            }
        }
    }
    
    /// <summary>
    /// No serializable members. The class round-trips only as an empty Cbox root element with no
    /// namespace.
    /// </summary>
    [global::System.Xml.Serialization.XmlTypeAttribute()]
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlRootAttribute(IsNullable=false)]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.17929")]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public class Cbox {

        /// <summary>
        /// The cached serializer for Cbox. It stays null until the Serializer property is first
        /// read.
        /// </summary>
        private static global::System.Xml.Serialization.XmlSerializer serializer;
        private static global::System.Xml.Serialization.XmlSerializer Serializer {
            get
            {
                if ((serializer == null))
                {
                    serializer = new global::System.Xml.Serialization.XmlSerializer(typeof(Cbox));
                }
                return serializer;
            }
        }
        
        /// <summary>
        /// The result is a document whose only element is an empty Cbox.
        /// </summary>
        public virtual string Serialize() {
            global::System.IO.StreamReader streamReader = null;
            global::System.IO.MemoryStream memoryStream = null;
            try {
                memoryStream = new global::System.IO.MemoryStream();
                Serializer.Serialize(memoryStream, this);
                memoryStream.Seek(0, global::System.IO.SeekOrigin.Begin);
                streamReader = new global::System.IO.StreamReader(memoryStream);
                return streamReader.ReadToEnd();
            }
            finally {
                if ((streamReader != null)) {
                    streamReader.Dispose();
                }
                if ((memoryStream != null)) {
                    memoryStream.Dispose();
                }
            }
        }
        
        /// <summary>
        /// Wraps Deserialize(string). On failure, obj stays null and the exception is reported
        /// through the out parameter instead of being thrown.
        /// </summary>
        public static bool Deserialize(string xml, out Cbox obj, out System.Exception exception) {
            exception = null;
            obj = null;
        try {
            obj = Deserialize(xml);
            return true;
        }
        catch (System.Exception ex) {
            exception = ex;
            return false;
        }
        }

    
        public static bool Deserialize(string xml, out Cbox obj)
        {
            System.Exception exception = null;
            return Deserialize(xml, out obj, out exception);
        }
    
        /// <summary>
        /// Accepts any document whose root is Cbox with no namespace; content inside the root is
        /// ignored.
        /// </summary>
        public static Cbox Deserialize(string xml)
        {
            global::System.IO.StringReader stringReader = null;
            try
            {
                stringReader = new global::System.IO.StringReader(xml);
                return ((Cbox)(Serializer.Deserialize(global::System.Xml.XmlReader.Create(stringReader))));
            }
            finally
            {
                if ((stringReader != null))
                {
                    stringReader.Dispose();
                }
            }
        }
        
        public virtual bool SaveToFile(string fileName, out global::System.Exception exception) {
            exception = null;
            try {
                SaveToFile(fileName);
                return true;
            }
            catch (global::System.Exception e) {
                exception = e;
                return false;
            }
        }
        
        /// <summary>
        /// Saves the empty Cbox document with a trailing line break, replacing whatever fileName
        /// held before.
        /// </summary>
        public virtual void SaveToFile(string fileName) {
            global::System.IO.StreamWriter streamWriter = null;
            try {
                string xmlString = Serialize();
                global::System.IO.FileInfo xmlFile = new global::System.IO.FileInfo(fileName);
                streamWriter = xmlFile.CreateText();
                streamWriter.WriteLine(xmlString);
                streamWriter.Close();
            }
            finally {
                if ((streamWriter != null)) {
                    streamWriter.Dispose();
                }
            }
        }
        
        public static bool LoadFromFile(string fileName, out Cbox obj, out global::System.Exception exception) {
            exception = null;
            obj = default(Cbox);
            try {
                obj = LoadFromFile(fileName);
                return true;
            }
            catch (global::System.Exception e) {
                exception = e;
                return false;
            }
        }
        
        public static bool LoadFromFile(string fileName, out Cbox obj) {
            System.Exception exception = null;
            return LoadFromFile(fileName, out obj, out exception);
        }
        
        /// <summary>
        /// Requires fileName to exist. The stream is released before the text is parsed as a Cbox.
        /// </summary>
        public static Cbox LoadFromFile(string fileName) {
            global::System.IO.FileStream file = null;
            global::System.IO.StreamReader sr = null;
            try {
                file = new global::System.IO.FileStream(fileName, global::System.IO.FileMode.Open, global::System.IO.FileAccess.Read);
                sr = new global::System.IO.StreamReader(file);
                string xmlString = sr.ReadToEnd();
                sr.Close();
                file.Close();
                return Deserialize(xmlString);
            }
            finally {
                if ((file != null)) {
                    file.Dispose();
                }
                if ((sr != null)) {
                    sr.Dispose();
                }
            }
        }
    }
    
    /// <summary>
    /// No serializable members. The class reads and writes an empty TCircle root element with no
    /// namespace.
    /// </summary>
    [global::System.Xml.Serialization.XmlTypeAttribute()]
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlRootAttribute(IsNullable=false)]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.17929")]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public class TCircle {

        /// <summary>
        /// Per-class cache for the TCircle serializer. It is built on first use by the property
        /// below.
        /// </summary>
        private static global::System.Xml.Serialization.XmlSerializer serializer;
        private static global::System.Xml.Serialization.XmlSerializer Serializer {
            get
            {
                if ((serializer == null))
                {
                    serializer = new global::System.Xml.Serialization.XmlSerializer(typeof(TCircle));
                }
                return serializer;
            }
        }
        
        /// <summary>
        /// Serializes to memory and rewinds before reading back, giving an XML document with an
        /// empty TCircle root.
        /// </summary>
        public virtual string Serialize() {
            global::System.IO.StreamReader streamReader = null;
            global::System.IO.MemoryStream memoryStream = null;
            try {
                memoryStream = new global::System.IO.MemoryStream();
                Serializer.Serialize(memoryStream, this);
                memoryStream.Seek(0, global::System.IO.SeekOrigin.Begin);
                streamReader = new global::System.IO.StreamReader(memoryStream);
                return streamReader.ReadToEnd();
            }
            finally {
                if ((streamReader != null)) {
                    streamReader.Dispose();
                }
                if ((memoryStream != null)) {
                    memoryStream.Dispose();
                }
            }
        }
        
        public static bool Deserialize(string xml, out TCircle obj, out System.Exception exception) {
            exception = null;
            obj = null;
        try {
            obj = Deserialize(xml);
            return true;
        }
        catch (System.Exception ex) {
            exception = ex;
            return false;
        }
        }

    
        public static bool Deserialize(string xml, out TCircle obj)
        {
            System.Exception exception = null;
            return Deserialize(xml, out obj, out exception);
        }
    
        /// <summary>
        /// Returns a new TCircle for any well-formed document rooted at TCircle. Any other root
        /// name, or a namespaced root, throws InvalidOperationException.
        /// </summary>
        public static TCircle Deserialize(string xml)
        {
            global::System.IO.StringReader stringReader = null;
            try
            {
                stringReader = new global::System.IO.StringReader(xml);
                return ((TCircle)(Serializer.Deserialize(global::System.Xml.XmlReader.Create(stringReader))));
            }
            finally
            {
                if ((stringReader != null))
                {
                    stringReader.Dispose();
                }
            }
        }
        
        public virtual bool SaveToFile(string fileName, out global::System.Exception exception) {
            exception = null;
            try {
                SaveToFile(fileName);
                return true;
            }
            catch (global::System.Exception e) {
                exception = e;
                return false;
            }
        }
        
        /// <summary>
        /// The file is created or truncated only after Serialize has returned the XML text.
        /// </summary>
        public virtual void SaveToFile(string fileName) {
            global::System.IO.StreamWriter streamWriter = null;
            try {
                string xmlString = Serialize();
                global::System.IO.FileInfo xmlFile = new global::System.IO.FileInfo(fileName);
                streamWriter = xmlFile.CreateText();
                streamWriter.WriteLine(xmlString);
                streamWriter.Close();
            }
            finally {
                if ((streamWriter != null)) {
                    streamWriter.Dispose();
                }
            }
        }
        
        public static bool LoadFromFile(string fileName, out TCircle obj, out global::System.Exception exception) {
            exception = null;
            obj = default(TCircle);
            try {
                obj = LoadFromFile(fileName);
                return true;
            }
            catch (global::System.Exception e) {
                exception = e;
                return false;
            }
        }
        
        public static bool LoadFromFile(string fileName, out TCircle obj) {
            System.Exception exception = null;
            return LoadFromFile(fileName, out obj, out exception);
        }
        
        /// <summary>
        /// Reads the whole file, closes it, and then parses the text. A missing file throws before
        /// any parsing happens.
        /// </summary>
        public static TCircle LoadFromFile(string fileName) {
            global::System.IO.FileStream file = null;
            global::System.IO.StreamReader sr = null;
            try {
                file = new global::System.IO.FileStream(fileName, global::System.IO.FileMode.Open, global::System.IO.FileAccess.Read);
                sr = new global::System.IO.StreamReader(file);
                string xmlString = sr.ReadToEnd();
                sr.Close();
                file.Close();
                return Deserialize(xmlString);
            }
            finally {
                if ((file != null)) {
                    file.Dispose();
                }
                if ((sr != null)) {
                    sr.Dispose();
                }
            }
        }
    }
    
    /// <summary>
    /// No serializable members. Its XML form is an empty TSign root element with no namespace.
    /// </summary>
    [global::System.Xml.Serialization.XmlTypeAttribute()]
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlRootAttribute(IsNullable=false)]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.17929")]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public class TSign {

        /// <summary>
        /// The TSign serializer, created on first access and then reused.
        /// </summary>
        private static global::System.Xml.Serialization.XmlSerializer serializer;
        private static global::System.Xml.Serialization.XmlSerializer Serializer {
            get
            {
                if ((serializer == null))
                {
                    serializer = new global::System.Xml.Serialization.XmlSerializer(typeof(TSign));
                }
                return serializer;
            }
        }
        
        /// <summary>
        /// Produces the XML declaration and an empty TSign element.
        /// </summary>
        public virtual string Serialize() {
            global::System.IO.StreamReader streamReader = null;
            global::System.IO.MemoryStream memoryStream = null;
            try {
                memoryStream = new global::System.IO.MemoryStream();
                Serializer.Serialize(memoryStream, this);
                memoryStream.Seek(0, global::System.IO.SeekOrigin.Begin);
                streamReader = new global::System.IO.StreamReader(memoryStream);
                return streamReader.ReadToEnd();
            }
            finally {
                if ((streamReader != null)) {
                    streamReader.Dispose();
                }
                if ((memoryStream != null)) {
                    memoryStream.Dispose();
                }
            }
        }
        
        /// <summary>
        /// Returns true with a fresh TSign on success. On failure it returns false with obj null
        /// and the exception captured.
        /// </summary>
        public static bool Deserialize(string xml, out TSign obj, out System.Exception exception) {
            exception = null;
            obj = null;
        try {
            obj = Deserialize(xml);
            return true;
        }
        catch (System.Exception ex) {
            exception = ex;
            return false;
        }
        }

    
        public static bool Deserialize(string xml, out TSign obj)
        {
            System.Exception exception = null;
            return Deserialize(xml, out obj, out exception);
        }
    
        /// <summary>
        /// The root element must be TSign with no namespace. Child content is ignored, since the
        /// class declares nothing to fill.
        /// </summary>
        public static TSign Deserialize(string xml)
        {
            global::System.IO.StringReader stringReader = null;
            try
            {
                stringReader = new global::System.IO.StringReader(xml);
                return ((TSign)(Serializer.Deserialize(global::System.Xml.XmlReader.Create(stringReader))));
            }
            finally
            {
                if ((stringReader != null))
                {
                    stringReader.Dispose();
                }
            }
        }
        
        public virtual bool SaveToFile(string fileName, out global::System.Exception exception) {
            exception = null;
            try {
                SaveToFile(fileName);
                return true;
            }
            catch (global::System.Exception e) {
                exception = e;
                return false;
            }
        }
        
        /// <summary>
        /// Overwrites fileName with the serialized TSign. A missing target directory makes
        /// CreateText throw.
        /// </summary>
        public virtual void SaveToFile(string fileName) {
            global::System.IO.StreamWriter streamWriter = null;
            try {
                string xmlString = Serialize();
                global::System.IO.FileInfo xmlFile = new global::System.IO.FileInfo(fileName);
                streamWriter = xmlFile.CreateText();
                streamWriter.WriteLine(xmlString);
                streamWriter.Close();
            }
            finally {
                if ((streamWriter != null)) {
                    streamWriter.Dispose();
                }
            }
        }
        
        public static bool LoadFromFile(string fileName, out TSign obj, out global::System.Exception exception) {
            exception = null;
            obj = default(TSign);
            try {
                obj = LoadFromFile(fileName);
                return true;
            }
            catch (global::System.Exception e) {
                exception = e;
                return false;
            }
        }
        
        public static bool LoadFromFile(string fileName, out TSign obj) {
            System.Exception exception = null;
            return LoadFromFile(fileName, out obj, out exception);
        }
        
        /// <summary>
        /// Opens fileName read-only, reads it fully, releases it, and then deserializes the text as
        /// a TSign.
        /// </summary>
        public static TSign LoadFromFile(string fileName) {
            global::System.IO.FileStream file = null;
            global::System.IO.StreamReader sr = null;
            try {
                file = new global::System.IO.FileStream(fileName, global::System.IO.FileMode.Open, global::System.IO.FileAccess.Read);
                sr = new global::System.IO.StreamReader(file);
                string xmlString = sr.ReadToEnd();
                sr.Close();
                file.Close();
                return Deserialize(xmlString);
            }
            finally {
                if ((file != null)) {
                    file.Dispose();
                }
                if ((sr != null)) {
                    sr.Dispose();
                }
            }
        }
    }
    
    /// <summary>
    /// No serializable members. The class round-trips as an empty CSbox root element with no
    /// namespace.
    /// </summary>
    [global::System.Xml.Serialization.XmlTypeAttribute()]
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlRootAttribute(IsNullable=false)]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.17929")]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public class CSbox {

        /// <summary>
        /// The cached serializer for CSbox. It is separate from every other class's field of the
        /// same name.
        /// </summary>
        private static global::System.Xml.Serialization.XmlSerializer serializer;
        private static global::System.Xml.Serialization.XmlSerializer Serializer {
            get
            {
                if ((serializer == null))
                {
                    serializer = new global::System.Xml.Serialization.XmlSerializer(typeof(CSbox));
                }
                return serializer;
            }
        }
        
        /// <summary>
        /// Returns a complete XML document whose root is an empty CSbox element.
        /// </summary>
        public virtual string Serialize() {
            global::System.IO.StreamReader streamReader = null;
            global::System.IO.MemoryStream memoryStream = null;
            try {
                memoryStream = new global::System.IO.MemoryStream();
                Serializer.Serialize(memoryStream, this);
                memoryStream.Seek(0, global::System.IO.SeekOrigin.Begin);
                streamReader = new global::System.IO.StreamReader(memoryStream);
                return streamReader.ReadToEnd();
            }
            finally {
                if ((streamReader != null)) {
                    streamReader.Dispose();
                }
                if ((memoryStream != null)) {
                    memoryStream.Dispose();
                }
            }
        }
        
        public static bool Deserialize(string xml, out CSbox obj, out System.Exception exception) {
            exception = null;
            obj = null;
        try {
            obj = Deserialize(xml);
            return true;
        }
        catch (System.Exception ex) {
            exception = ex;
            return false;
        }
        }

    
        public static bool Deserialize(string xml, out CSbox obj)
        {
            System.Exception exception = null;
            return Deserialize(xml, out obj, out exception);
        }
    
        /// <summary>
        /// Parses CSbox XML. A null string, malformed text or a root with a different name or
        /// namespace causes an exception.
        /// </summary>
        public static CSbox Deserialize(string xml)
        {
            global::System.IO.StringReader stringReader = null;
            try
            {
                stringReader = new global::System.IO.StringReader(xml);
                return ((CSbox)(Serializer.Deserialize(global::System.Xml.XmlReader.Create(stringReader))));
            }
            finally
            {
                if ((stringReader != null))
                {
                    stringReader.Dispose();
                }
            }
        }
        
        public virtual bool SaveToFile(string fileName, out global::System.Exception exception) {
            exception = null;
            try {
                SaveToFile(fileName);
                return true;
            }
            catch (global::System.Exception e) {
                exception = e;
                return false;
            }
        }
        
        /// <summary>
        /// Serialization happens before the file is opened, so a failure leaves any existing file
        /// intact. The saved text ends with a line break.
        /// </summary>
        public virtual void SaveToFile(string fileName) {
            global::System.IO.StreamWriter streamWriter = null;
            try {
                string xmlString = Serialize();
                global::System.IO.FileInfo xmlFile = new global::System.IO.FileInfo(fileName);
                streamWriter = xmlFile.CreateText();
                streamWriter.WriteLine(xmlString);
                streamWriter.Close();
            }
            finally {
                if ((streamWriter != null)) {
                    streamWriter.Dispose();
                }
            }
        }
        
        public static bool LoadFromFile(string fileName, out CSbox obj, out global::System.Exception exception) {
            exception = null;
            obj = default(CSbox);
            try {
                obj = LoadFromFile(fileName);
                return true;
            }
            catch (global::System.Exception e) {
                exception = e;
                return false;
            }
        }
        
        public static bool LoadFromFile(string fileName, out CSbox obj) {
            System.Exception exception = null;
            return LoadFromFile(fileName, out obj, out exception);
        }
        
        /// <summary>
        /// Loads the whole file and closes it, then hands the text to Deserialize(string). Files
        /// saved by SaveToFile load back through this method.
        /// </summary>
        public static CSbox LoadFromFile(string fileName) {
            global::System.IO.FileStream file = null;
            global::System.IO.StreamReader sr = null;
            try {
                file = new global::System.IO.FileStream(fileName, global::System.IO.FileMode.Open, global::System.IO.FileAccess.Read);
                sr = new global::System.IO.StreamReader(file);
                string xmlString = sr.ReadToEnd();
                sr.Close();
                file.Close();
                return Deserialize(xmlString);
            }
            finally {
                if ((file != null)) {
                    file.Dispose();
                }
                if ((sr != null)) {
                    sr.Dispose();
                }
            }
        }
    }

    #pragma warning restore 1591
}
