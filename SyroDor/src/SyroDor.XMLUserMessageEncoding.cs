namespace SyroDor
{

    #pragma warning disable 1591

    /// <summary>
    /// Values of the Encoding attribute of XMLUserMessage: how its text is encoded.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.17929")]
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.zalsaro.com")]
    public enum XMLUserMessageEncoding {
        
        base64,
    }
    #pragma warning restore 1591
}
