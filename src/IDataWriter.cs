namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Writes sample data; SimpleDataWriter, its only implementation, has no members.
    /// </summary>
    internal interface IDataWriter
    {
    }
}
