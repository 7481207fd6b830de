namespace IntegrationsUtil
{
    /// <summary>
    /// The kind of integration configuration the notification recipients are read from.
    /// </summary>
    public enum IntegrationConfigFormat
    {
        DocuSign
    }
}
