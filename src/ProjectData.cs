using System.Collections.Generic;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// A project file: the loaded samples with their compounds and areas, as XML.
    /// </summary>
    public class ProjectData
    {
        public List<ProjectSample> Samples { get; set; } = new List<ProjectSample>();
    }

    /// <summary>
    /// One sample of a project or cache file.
    /// </summary>
    public class ProjectSample
    {
        public string Name { get; set; } = "";
        public string GroupName { get; set; } = "G1";
        public string CalibrationConcentrationText { get; set; } = "";
        public List<CompoundData> Compounds { get; set; } = new List<CompoundData>();
    }

    /// <summary>
    /// A cached sample with the state of the source file it was read from.
    /// </summary>
    public class SampleCacheFile
    {
        public int Version { get; set; }
        public string SourcePath { get; set; }
        public long SourceLength { get; set; }
        public long SourceLastWriteUtcTicks { get; set; }
        public int ScanXicEnabled { get; set; }
        public ProjectSample Sample { get; set; }
    }

    public class ProjectSampleMergeResult
    {
        public int AddedCount { get; set; }
        public int OverwrittenCount { get; set; }
    }
}
