using System.Collections.Generic;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Reads stored areas from a file into the loaded samples.
    /// </summary>
    public interface IAreaReader
    {
        bool ReadArea(ref List<Sample> samples, string filePath);
    }
}
