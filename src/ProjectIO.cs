/*
 * Converts between the app's live samples and a ProjectData record that can be serialized, and
 * stores that record as XML. BuildFromApp copies the fields of each sample into a ProjectSample,
 * and ApplyToApp does the reverse by appending new samples to a list the caller owns. Save and
 * Load write and read the record with XmlSerializer. Both conversions check for cancellation once
 * per sample and report progress through optional callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Converts between the loaded samples and a project record, and reads and writes project files.
    /// </summary>
    public static class ProjectIO
    {
        /// <summary>
        /// Records the samples; reportStatus, when given, is told of each sample, and isCancelled,
        /// when given and true, stops before the next sample.
        /// </summary>
        public static ProjectData BuildFromApp(List<Sample> samples, Action<string> reportStatus, Func<bool> isCancelled)
        {
            var project = new ProjectData();
            foreach (Sample sample in samples ?? new List<Sample>())
            {
                // Null entries are skipped before the cancellation check, so they never trigger a
                // status message.
                if (sample == null) continue;
                // Cancelling still returns a project, holding only the samples recorded before the
                // stop.
                if (isCancelled != null && isCancelled()) break;
                reportStatus?.Invoke("Saving sample " + sample.Name);
                project.Samples.Add(new ProjectSample
                {
                    Name = sample.Name,
                    GroupName = sample.GroupName,
                    CalibrationConcentrationText = sample.CalibrationConcentrationText,
                    Compounds = sample.Data ?? new List<CompoundData>(),
                });
            }
            return project;
        }

        /// <summary>
        /// Appends the project's samples to target, each with its compound map built.
        /// </summary>
        public static void ApplyToApp(ProjectData project, List<Sample> target, Action<string> reportStatus, Func<bool> isCancelled)
        {
            // Null inputs make this a no-op rather than an error.
            if (project == null || project.Samples == null || target == null) return;
            foreach (ProjectSample record in project.Samples)
            {
                if (record == null) continue;
                // A break here leaves the samples already appended in target.
                if (isCancelled != null && isCancelled()) break;
                reportStatus?.Invoke("Loading sample " + record.Name);
                var sample = new Sample(record.Name, record.Compounds ?? new List<CompoundData>())
                {
                    GroupName = record.GroupName,
                    CalibrationConcentrationText = record.CalibrationConcentrationText,
                };
                foreach (CompoundData data in sample.Data)
                {
                    // Compounds read without an Areas list get an empty one.
                    if (data.Areas == null) data.Areas = new List<AreaData>();
                }
                // The map is built only after every compound has a non-null Areas list.
                sample.UpdateMap();
                target.Add(sample);
            }
        }

        public static void Save(ProjectData project, string path)
        {
            var serializer = new XmlSerializer(typeof(ProjectData));
            // File.Create truncates any existing file at path.
            using (var stream = File.Create(path))
            {
                serializer.Serialize(stream, project);
            }
        }

        public static ProjectData Load(string path)
        {
            var serializer = new XmlSerializer(typeof(ProjectData));
            using (var stream = File.OpenRead(path))
            {
                // Malformed XML makes Deserialize throw InvalidOperationException.
                return (ProjectData)serializer.Deserialize(stream);
            }
        }
    }
}
