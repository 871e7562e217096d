/*
 * Holds one user-editable sample: its name, its group (G1 to G9 or CC) and a calibration
 * concentration text, raising change notifications for each property and for the values derived
 * from them. Group and concentration text are normalized in their setters, and the concentration
 * only counts while the group is CC. A shared, observable list of the allowed group names is built
 * from AppConfig's group count and rebuilt on request. A name ending in "##" plus a number is read
 * at construction as a CC sample with that concentration, and GetReportSampleName writes that form
 * back out. The compound list can be indexed by compound id through UpdateMap and GetCompoundData.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace ComponentAnalysisEditor
{
    /**
     * Sample クラス
     * ユーザーが設定できるサンプル情報
     */
    public class Sample : INotifyPropertyChanged
    {
        private string name;
        private string groupName = "G1";
        private string calibrationConcentrationText = "";
        public static ObservableCollection<string> AvailableGroupNames { get; }

        /// <summary>
        /// Fills the shared group list once, when the type is first used.
        /// </summary>
        static Sample()
        {
            AvailableGroupNames = new ObservableCollection<string>();
            RefreshAvailableGroupNames();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name
        {
            get => name;
            set
            {
                // The equality check runs before null becomes "", so assigning null to an empty
                // name still stores "" and raises the events.
                if (name == value)
                {
                    return;
                }

                name = value ?? "";
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(CalibrationReportName));
            }
        }

        public string GroupName
        {
            get => groupName;
            set
            {
                // The value is normalized before comparing, so " g1 " against a stored "G1" counts
                // as no change and raises nothing.
                string normalized = NormalizeGroupName(value);
                if (groupName == normalized)
                {
                    return;
                }

                groupName = normalized;
                OnPropertyChanged(nameof(GroupName));
                OnPropertyChanged(nameof(IsCalibrationConcentrationEnabled));
                OnPropertyChanged(nameof(CalibrationReportName));
            }
        }

        public string CalibrationConcentrationText
        {
            get => calibrationConcentrationText;
            set
            {
                string normalized = (value ?? "").Trim();
                if (calibrationConcentrationText == normalized)
                {
                    return;
                }

                calibrationConcentrationText = normalized;
                OnPropertyChanged(nameof(CalibrationConcentrationText));
                OnPropertyChanged(nameof(CalibrationConcentrationDisplayText));
                OnPropertyChanged(nameof(CalibrationReportName));
            }
        }

        public string CalibrationConcentrationDisplayText
        {
            // Formats the stored text on each read; the setter goes through
            // CalibrationConcentrationText, so it is trimmed there.
            get => AppConfig.FormatDisplayNumericText(calibrationConcentrationText, "sample_conc", false);
            set => CalibrationConcentrationText = value;
        }

        public bool IsCalibrationConcentrationEnabled => IsCalibrationGroup(GroupName);

        public string CalibrationReportName => GetReportSampleName();

        public List<CompoundData> Data { get; set; }

        //一応マップ作っとく
        private Dictionary<int, CompoundData> DataMap { get; set; }

        /// <summary>
        /// A name like "Std##2.5" puts the sample in group CC with concentration "2.5". Fields are
        /// set directly, so no change events are raised.
        /// </summary>
        public Sample(string name, List<CompoundData> data)
        {
            this.name = name ?? "";
            Data = data;

            if (TryExtractLegacyConcentration(this.name, out string concentrationText))
            {
                groupName = "CC";
                calibrationConcentrationText = concentrationText;
            }
        }

        /// <summary>
        /// Call after display formatting settings change, so bound views read the formatted text
        /// again.
        /// </summary>
        public void RefreshDisplayFormatting()
        {
            OnPropertyChanged(nameof(CalibrationConcentrationDisplayText));
        }

        public string GetReportSampleName()
        {
            // With name "Std##2.5" and text "5", any old suffix is dropped and this returns
            // "Std##5". Outside CC, or with blank text, the name comes back unchanged.
            if (IsCalibrationConcentrationEnabled && !string.IsNullOrWhiteSpace(CalibrationConcentrationText))
            {
                return RemoveLegacyConcentration(Name) + "##" + CalibrationConcentrationText.Trim();
            }

            return Name ?? "";
        }

        public bool TryGetCalibrationConcentration(out double concentration)
        {
            concentration = 0;
            if (!IsCalibrationConcentrationEnabled)
            {
                return false;
            }

            // Invariant culture is tried first. "1,5" fails there, because NumberStyles.Float has
            // no thousands separator, and then parses as 1.5 under a culture that uses a comma for
            // decimals. Returns false with 0 outside CC.
            return double.TryParse(CalibrationConcentrationText, NumberStyles.Float, CultureInfo.InvariantCulture, out concentration)
                || double.TryParse(CalibrationConcentrationText, NumberStyles.Float, CultureInfo.CurrentCulture, out concentration);
        }

        public void UpdateMap()
        {
            // Rebuilt from scratch on each call. Dictionary.Add throws ArgumentException if two
            // entries share a compound id.
            DataMap = new Dictionary<int, CompoundData>();
            for (int i = 0; i < Data.Count; i++)
            {
                DataMap.Add(Data[i].Compound.Id, Data[i]);
            }
        }

        public CompoundData GetCompoundData(int id)
        {
            // Returns null when the id is absent. Because the exception is caught, it also returns
            // null before UpdateMap has run.
            try
            {
                return DataMap[id];
            }
            catch
            {
                return null;
            }
        }

        public static void RefreshAvailableGroupNames()
        {
            int groupCount = 9;
            try
            {
                groupCount = AppConfig.GetSampleGroupCount();
            }
            catch
            {
                groupCount = 9;
            }

            // Clamps to 1..9. A count of 3 gives G1, G2, G3, CC; 0 gives G1, CC; 12 gives G1 to
            // G9, CC.
            groupCount = Math.Max(1, Math.Min(9, groupCount));
            List<string> desiredNames = new List<string>();
            for (int i = 1; i <= groupCount; i++)
            {
                desiredNames.Add("G" + i.ToString(CultureInfo.InvariantCulture));
            }
            desiredNames.Add("CC");

            // The collection is cleared and refilled only when its contents differ, so bound views
            // see no change events when the list is already right.
            if (AvailableGroupNames.Count == desiredNames.Count)
            {
                bool inSync = true;
                for (int i = 0; i < desiredNames.Count; i++)
                {
                    if (!string.Equals(AvailableGroupNames[i], desiredNames[i], StringComparison.Ordinal))
                    {
                        inSync = false;
                        break;
                    }
                }

                if (inSync)
                {
                    return;
                }
            }

            AvailableGroupNames.Clear();
            foreach (string groupName in desiredNames)
            {
                AvailableGroupNames.Add(groupName);
            }
        }

        /// <summary>
        /// Raises the group-related notifications again without changing any value, for example
        /// after the available group names change.
        /// </summary>
        public void RefreshGroupAppearance()
        {
            OnPropertyChanged(nameof(GroupName));
            OnPropertyChanged(nameof(IsCalibrationConcentrationEnabled));
            OnPropertyChanged(nameof(CalibrationReportName));
        }

        public static bool IsCalibrationGroup(string groupName)
        {
            // Used both for stored names and for raw input, so it trims and ignores case itself.
            return string.Equals((groupName ?? "").Trim(), "CC", StringComparison.OrdinalIgnoreCase);
        }

        public static string RemoveLegacyConcentration(string sampleName)
        {
            string baseName = sampleName ?? "";
            // Everything from the first "##" on is removed. "A##1##2" becomes "A".
            int markerIndex = baseName.IndexOf("##", StringComparison.Ordinal);
            return markerIndex >= 0
                ? baseName.Substring(0, markerIndex)
                : baseName;
        }

        private static string NormalizeGroupName(string value)
        {
            string normalized = (value ?? "").Trim().ToUpperInvariant();
            if (normalized.Length == 0)
            {
                return "G1";
            }

            if (normalized == "CC")
            {
                return "CC";
            }

            // " g03 " becomes "G03", parses as 3 and returns "G3". "G12" is out of range and is
            // returned as uppercase text, not mapped.
            if (normalized.Length >= 2
                && normalized[0] == 'G'
                && int.TryParse(normalized.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int groupNumber)
                && groupNumber >= 1
                && groupNumber <= 9)
            {
                return "G" + groupNumber.ToString(CultureInfo.InvariantCulture);
            }

            return normalized;
        }

        private static bool TryExtractLegacyConcentration(string sampleName, out string concentrationText)
        {
            concentrationText = "";
            if (string.IsNullOrWhiteSpace(sampleName))
            {
                return false;
            }

            int markerIndex = sampleName.IndexOf("##", StringComparison.Ordinal);
            // Rejects a name that ends right at the marker, such as "Std##", before taking the
            // substring.
            if (markerIndex < 0 || markerIndex + 2 >= sampleName.Length)
            {
                return false;
            }

            string concentration = sampleName.Substring(markerIndex + 2).Trim();
            if (concentration.Length == 0)
            {
                return false;
            }

            // Requires the same invariant-then-current-culture parse as
            // TryGetCalibrationConcentration, so "Std##abc" stays an ordinary name.
            if (!double.TryParse(concentration, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                && !double.TryParse(concentration, NumberStyles.Float, CultureInfo.CurrentCulture, out _))
            {
                return false;
            }

            concentrationText = concentration;
            return true;
        }

        //变更通知
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // CallerMemberName fills the name only when it is omitted. Every caller here passes
            // one explicitly, because several derived properties must be announced from a single
            // setter.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
