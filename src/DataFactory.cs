using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Reads samples and area files, and writes area files, with the readers and writers this
    /// program has. Samples are read from chromatogram text dumps (*.txt) by SimpleDataReader.
    /// </summary>
    internal class DataFactory
    {
        private static DataFactory instance;

        public static DataFactory Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new DataFactory();
                }
                return instance;
            }
        }

        private readonly IDataReader dataReader = new SimpleDataReader();
        private readonly IAreaReader areaReader = new SimpleAreaReader();
        private readonly IAreaWriter areaWriter = new SimpleAreaWriter();

        private DataFactory()
        {
        }

        /// <summary>
        /// Reads the data file at path, or each data file under the folder at path, through the
        /// sample cache. Files that can't be read are skipped; the result is never null.
        /// </summary>
        public List<Sample> ReadSamples(string path)
        {
            var samples = new List<Sample>();
            IEnumerable<string> files = Directory.Exists(path)
                ? Directory.GetFiles(path, "*.txt", SearchOption.AllDirectories).OrderBy(f => f)
                : (IEnumerable<string>)new[] { path };
            foreach (string file in files)
            {
                Sample sample;
                if (!SampleCacheIO.TryLoad(file, out sample))
                {
                    sample = dataReader.ReadSample(file);
                    if (sample == null)
                    {
                        continue;
                    }
                    SampleCacheIO.TrySave(file, sample);
                }
                samples.Add(sample);
            }
            return samples;
        }

        public bool ReadArea(ref List<Sample> samples, string file)
        {
            return areaReader.ReadArea(ref samples, file);
        }

        /// <summary>
        /// True only when the file was written.
        /// </summary>
        public bool WriteArea(List<Sample> samples, string file)
        {
            DateTime started = DateTime.UtcNow.AddSeconds(-2);
            areaWriter.WriteArea(samples, file);
            return File.Exists(file) && File.GetLastWriteTimeUtc(file) >= started;
        }
    }
}
