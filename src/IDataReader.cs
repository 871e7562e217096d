namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Reads one data file into a sample.
    /// </summary>
    internal interface IDataReader
    {
        Sample ReadSample(string filePath);
    }
}
