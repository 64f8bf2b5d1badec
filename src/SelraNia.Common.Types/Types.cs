namespace SelraNia.Common.Types
{
    /// <summary>
    /// The subtask flow of a document ("flowtype" setting of its properties).
    /// </summary>
    public enum FlowType
    {
        None = 0,
        Sequential = 1
    }

    /// <summary>
    /// Whether a task is split to its recipients ("SplitItem" setting of its properties).
    /// </summary>
    public enum SplitItem
    {
        None = 0,
        Split = 1
    }
}
