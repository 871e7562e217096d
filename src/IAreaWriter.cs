using System.Collections.Generic;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Writes the samples' areas to a file.
    /// </summary>
    public interface IAreaWriter
    {
        void WriteArea(List<Sample> samples, string filePath);
    }
}
