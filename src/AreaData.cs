namespace ComponentAnalysisEditor
{
    /// <summary>
    /// One integration range of a compound and its results. The fields mean the same as the
    /// summary fields of CompoundData.
    /// </summary>
    public class AreaData
    {
        public double TimeFrom { get; set; }
        public double TimeTo { get; set; }
        public double Integral { get; set; }
        public double RT { get; set; }
        public double Maxvalue { get; set; }
        public double RT_From { get; set; }
        public double RT_To { get; set; }
        public double RT_From_y { get; set; }
        public double RT_To_y { get; set; }
        public double Peak_Width { get; set; }
        public double Baseline { get; set; }
        public string Ja { get; set; } = "0";
        public string Area_value { get; set; } = "";
        public string Intensity_threshold { get; set; } = "0";
    }
}
