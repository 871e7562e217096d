using System;
using System.Collections.Generic;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// One observation on the PCA score plot and in the score grid.
    /// </summary>
    public class PcaScorePoint
    {
        public string SampleName { get; set; }
        public string GroupName { get; set; }
        public string ColorHex { get; set; }
        public double PC1 { get; set; }
        public double PC2 { get; set; }
    }

    /// <summary>
    /// The outcome of a PCA run on selected compounds. Variances are fractions (0..1).
    /// </summary>
    public class PcaExecutionResult
    {
        /// <summary>
        /// Every string starts empty and Scores starts as an empty list, so a failed run can be
        /// shown without null checks.
        /// </summary>
        public PcaExecutionResult()
        {
            ErrorMessage = "";
            ScoreLabel = "";
            PreprocessDescription = "";
            ReportWarning = "";
            Scores = new List<PcaScorePoint>();
        }

        /// <summary>
        /// Success is false until set, so a result that is never completed reads as a failure.
        /// </summary>
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public List<PcaScorePoint> Scores { get; set; }
        /// <summary>
        /// A value of 0.42 stands for 42 % of the total variance.
        /// </summary>
        public double Pc1Variance { get; set; }
        public double Pc2Variance { get; set; }
        public string ScoreLabel { get; set; }
        public string PreprocessDescription { get; set; }
        public string ReportWarning { get; set; }
        public int UsedSampleCount { get; set; }
        public int UsedCompoundCount { get; set; }
    }

    /// <summary>
    /// Which statistics sheet a report is written to.
    /// </summary>
    public enum StatisticsReportKind
    {
        /// <summary>
        /// Members take their values from their order (OplsDa = 0 to Dendrogram = 3), so inserting
        /// or reordering one changes any stored or compared integer.
        /// </summary>
        OplsDa,
        Volcano,
        BoxPlot,
        Dendrogram
    }

    /// <summary>
    /// Everything one statistics sheet shows. Only the members of its kind are filled.
    /// </summary>
    public class StatisticsReportData
    {
        /// <summary>
        /// All strings and lists start non-null, so a writer for one kind can walk the lists of the
        /// other kinds and find them empty.
        /// </summary>
        public StatisticsReportData()
        {
            SheetName = "";
            Source = "";
            QuantMode = "";
            AnalysisTarget = "";
            PreprocessDescription = "";
            MissingValueDescription = "";
            Group1 = "";
            Group2 = "";
            DistanceMethod = "";
            LinkageMethod = "";
            OplsScores = new List<OplsDaScorePoint>();
            VolcanoPoints = new List<VolcanoPoint>();
            BoxPlotPoints = new List<BoxPlotPoint>();
            DendrogramLeaves = new List<DendrogramLeafReportRow>();
            DendrogramCompoundLeaves = new List<DendrogramLeafReportRow>();
            DendrogramMerges = new List<DendrogramMergeReportRow>();
            DendrogramCompoundMerges = new List<DendrogramMergeReportRow>();
        }

        public StatisticsReportKind Kind { get; set; }
        public string SheetName { get; set; }
        public string Source { get; set; }
        public string QuantMode { get; set; }
        public string AnalysisTarget { get; set; }
        public string PreprocessDescription { get; set; }
        public string MissingValueDescription { get; set; }
        public int SampleCount { get; set; }
        public int CompoundCount { get; set; }
        /// <summary>
        /// ExecutedAt is DateTime.MinValue until set.
        /// </summary>
        public DateTime ExecutedAt { get; set; }
        public string Group1 { get; set; }
        public string Group2 { get; set; }
        public double R2X { get; set; }
        public double R2Y { get; set; }
        public int VariableCount { get; set; }
        public List<OplsDaScorePoint> OplsScores { get; set; }
        /// <summary>
        /// Both thresholds are 0 until set.
        /// </summary>
        public double FoldThreshold { get; set; }
        public double PValueThreshold { get; set; }
        public List<VolcanoPoint> VolcanoPoints { get; set; }
        public List<BoxPlotPoint> BoxPlotPoints { get; set; }
        public string DistanceMethod { get; set; }
        public string LinkageMethod { get; set; }
        public List<DendrogramLeafReportRow> DendrogramLeaves { get; set; }
        /// <summary>
        /// The Compound lists are separate instances from the plain ones; filling one pair leaves
        /// the other empty.
        /// </summary>
        public List<DendrogramLeafReportRow> DendrogramCompoundLeaves { get; set; }
        public List<DendrogramMergeReportRow> DendrogramMerges { get; set; }
        public List<DendrogramMergeReportRow> DendrogramCompoundMerges { get; set; }
    }

    /// <summary>
    /// A one-component OPLS-DA model: predictive and orthogonal scores per sample.
    /// </summary>
    public class OplsDaResult
    {
        /// <summary>
        /// Scores starts empty, never null.
        /// </summary>
        public OplsDaResult()
        {
            Scores = new List<OplsDaScorePoint>();
        }

        public List<OplsDaScorePoint> Scores { get; set; }
        public int VariableCount { get; set; }
        public double R2X { get; set; }
        public double R2Y { get; set; }
    }

    public class OplsDaScorePoint
    {
        public string SampleName { get; set; }
        public string GroupName { get; set; }
        public double PredictiveScore { get; set; }
        public double OrthogonalScore { get; set; }
        public double FittedY { get; set; }
    }

    /// <summary>
    /// One compound on the volcano plot. Direction is "Up", "Down" or "Other".
    /// </summary>
    public class VolcanoPoint
    {
        public string CompoundName { get; set; }
        public string Group1Name { get; set; }
        public string Group2Name { get; set; }
        public string Direction { get; set; }
        public double Group1Mean { get; set; }
        public double Group2Mean { get; set; }
        public double Log2FoldChange { get; set; }
        public double PValue { get; set; }
        public double NegLog10P { get; set; }
    }

    /// <summary>
    /// One compound's box plot and its row in the compound table; IsSelected is the row's check box.
    /// </summary>
    public class BoxPlotPoint
    {
        /// <summary>
        /// CompoundName and Values start non-null, so a compound with no measurements still has an
        /// empty Values list.
        /// </summary>
        public BoxPlotPoint()
        {
            CompoundName = "";
            Values = new List<double>();
        }

        public int Index { get; set; }
        public int CompoundIndex { get; set; }
        public string CompoundName { get; set; }
        public int Count { get; set; }
        public int MissingCount { get; set; }
        public double MissingRate { get; set; }
        public int ExtremeOutlierCount { get; set; }
        public double ExtremeLowerLimit { get; set; }
        public double ExtremeUpperLimit { get; set; }
        public double Min { get; set; }
        public double Q1 { get; set; }
        public double Median { get; set; }
        public double Q3 { get; set; }
        public double Max { get; set; }
        /// <summary>
        /// HasValues and IsZeroVariance default to false, so IsExtremeOutlier returns false until
        /// HasValues is set.
        /// </summary>
        public bool HasValues { get; set; }
        public bool IsZeroVariance { get; set; }
        public bool IsSelected { get; set; }
        public List<double> Values { get; set; }

        /// <summary>
        /// True when the value lies beyond the extreme limits (3 x IQR); never for a compound with
        /// no values or zero variance.
        /// </summary>
        public bool IsExtremeOutlier(double value)
        {
            // The comparisons are strict, so a value equal to a limit is not an outlier; a NaN
            // value fails both comparisons and is never flagged.
            return HasValues && !IsZeroVariance && (value < ExtremeLowerLimit || value > ExtremeUpperLimit);
        }
    }

    public class DendrogramLeafReportRow
    {
        public int Order { get; set; }
        public string NodeId { get; set; }
        public string Name { get; set; }
        public string GroupName { get; set; }
    }

    public class DendrogramMergeReportRow
    {
        public string MergeId { get; set; }
        public string LeftNodeId { get; set; }
        public string RightNodeId { get; set; }
        public double Distance { get; set; }
        public int LeafCount { get; set; }
    }

    /// <summary>
    /// A node of a dendrogram. Leaves holds the row indices below it; a leaf has no children.
    /// </summary>
    public class ClusterNode
    {
        public ClusterNode()
        {
            Label = "";
            // Leaves starts empty, so callers can add to it without creating a list.
            Leaves = new List<int>();
        }

        public string Label { get; set; }
        public double Height { get; set; }
        public List<int> Leaves { get; set; }
        public ClusterNode Left { get; set; }
        public ClusterNode Right { get; set; }

        public bool IsLeaf
        {
            // Only the children are checked: a node with one child is not a leaf, and Leaves may
            // hold indices on any node.
            get { return Left == null && Right == null; }
        }
    }

    /// <summary>
    /// The rows to cluster: one row per name.
    /// </summary>
    public class ClusterMatrix
    {
        public ClusterMatrix()
        {
            // Only Names is created; Values stays null until assigned.
            Names = new List<string>();
        }

        public List<string> Names { get; set; }
        public double[,] Values { get; set; }
    }

    public class DendrogramHeatMapData
    {
        /// <summary>
        /// The lists start empty, but the matrices, the roots and ValuesByCompoundSample stay null
        /// until assigned.
        /// </summary>
        public DendrogramHeatMapData()
        {
            SampleNames = new List<string>();
            CompoundNames = new List<string>();
            SampleGroups = new List<string>();
            SampleOrder = new List<int>();
            CompoundOrder = new List<int>();
        }

        public List<string> SampleNames { get; set; }
        public List<string> CompoundNames { get; set; }
        public List<string> SampleGroups { get; set; }
        public double[,] ValuesByCompoundSample { get; set; }
        public ClusterMatrix SampleMatrix { get; set; }
        public ClusterMatrix CompoundMatrix { get; set; }
        public ClusterNode SampleRoot { get; set; }
        public ClusterNode CompoundRoot { get; set; }
        public List<int> SampleOrder { get; set; }
        public List<int> CompoundOrder { get; set; }
        public double ColorScale { get; set; }
    }

    /// <summary>
    /// Settings of the AutoPilot trend step; the defaults are those of the AutoPilot plan.
    /// </summary>
    public class AutoPilotTrendOptions
    {
        /// <summary>
        /// A run that does not change these settings uses these values, so changing a default
        /// changes those runs.
        /// </summary>
        public AutoPilotTrendOptions()
        {
            SourcePath = "";
            PcaDistanceThreshold = 3.0;
            CompoundZThreshold = 3.0;
            FocusedCompoundCount = 10;
            MinimumReferenceSamples = 2;
        }

        public string SourcePath { get; set; }
        public double PcaDistanceThreshold { get; set; }
        public double CompoundZThreshold { get; set; }
        public int FocusedCompoundCount { get; set; }
        public int MinimumReferenceSamples { get; set; }
    }

    /// <summary>
    /// The AutoPilot sheet: G1 (reference) against G2 (new data).
    /// </summary>
    public class AutoPilotTrendReport
    {
        /// <summary>
        /// All strings and lists start non-null; Success, IsAnomaly and DendrogramCompleted start
        /// false.
        /// </summary>
        public AutoPilotTrendReport()
        {
            StatusMessage = "";
            SourcePath = "";
            QuantMode = "";
            PreprocessDescription = "";
            ReferenceSampleNames = new List<string>();
            EvaluationSampleNames = new List<string>();
            SampleDistances = new List<AutoPilotSampleDistance>();
            CompoundDifferences = new List<AutoPilotCompoundDifference>();
        }

        public DateTime ExecutedAt { get; set; }
        public string StatusMessage { get; set; }
        public string SourcePath { get; set; }
        public string QuantMode { get; set; }
        public string PreprocessDescription { get; set; }
        public bool Success { get; set; }
        public bool IsAnomaly { get; set; }
        public bool DendrogramCompleted { get; set; }
        public List<string> ReferenceSampleNames { get; set; }
        public List<string> EvaluationSampleNames { get; set; }
        public double PcaDistanceThreshold { get; set; }
        public double MaximumPcaDistance { get; set; }
        public double CompoundZThreshold { get; set; }
        public int FocusedCompoundCount { get; set; }
        public List<AutoPilotSampleDistance> SampleDistances { get; set; }
        public List<AutoPilotCompoundDifference> CompoundDifferences { get; set; }
    }

    public class AutoPilotSampleDistance
    {
        public string SampleName { get; set; }
        public double PC1 { get; set; }
        public double PC2 { get; set; }
        public double StandardizedDistance { get; set; }
    }

    public class AutoPilotCompoundDifference
    {
        public string CompoundName { get; set; }
        public double ReferenceMean { get; set; }
        public double EvaluationMean { get; set; }
        public double FoldChange { get; set; }
        public double StandardizedDifference { get; set; }
        public bool ExceedsThreshold { get; set; }
        public bool SelectedForFocusedAnalysis { get; set; }
    }
}
