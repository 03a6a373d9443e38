namespace lockdetector
{
    /// <summary>
    /// Delegate used to be executed in a background thread and get
    /// a notification in the UI thread when it has called back.
    /// </summary>
    public delegate void CalculateProcessesListHandler();
}
