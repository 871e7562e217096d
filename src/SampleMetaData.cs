namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Sample-level metadata of a data file. No fields are stored.
    /// </summary>
    public class SampleMetaData
    {
    }
}
