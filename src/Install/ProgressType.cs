namespace EPiServer.Install
{
    /// <summary>
    /// The kind of a progress message that an installer reports.
    /// </summary>
    public enum ProgressType
    {
        In_Progress,
        Information,
        Warning,
        Error
    }
}
