using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Arction.Wpf.Charting;


namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Parses a text dump of chromatograms into one CompoundData per chromatogram, named after its
    /// id. Returns null on any failure.
    /// </summary>
    class SimpleDataReader : IDataReader
    {
        public Sample ReadSample(string filePath)
        {
            string sampleName = Path.GetFileNameWithoutExtension(filePath);
            List<CompoundData> list = new List<CompoundData>();
            try
            {
                if(!File.Exists(filePath))
                {
                    throw new FileNotFoundException();
                }

                using (TextReader reader = File.OpenText(filePath))
                {
                    SampleMetaData metaData = ReadSampleMetaData(reader);
                    while (true)
                    {
                        CompoundData compoundData = ReadConpoundData(reader);
                        if (compoundData == null)
                        {
                            break;
                        }
                        list.Add(compoundData);
                    }


                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Failure LoadDefinition():" + e.Message);
                return null;
            }

            Sample sample = new Sample(sampleName, list);
            sample.UpdateMap();
            return sample;

        }

        /// <summary>
        /// Skips header lines up to the first cvParam after "chromatogramList". Throws if the end
        /// of the file is reached first. No fields are stored.
        /// </summary>
        private SampleMetaData ReadSampleMetaData(TextReader reader)
        {
            SampleMetaData metaData = new SampleMetaData();

            bool isMSRun = false;

            while (true)
            {
                string readLine = reader.ReadLine();
                if (readLine == null)
                {
                    throw new InvalidDataException("Invalid Meta Data");
                }

                string[] vals = readLine.Trim().Split(new char[] { ':' });
                if (isMSRun == false)
                {
                    if (vals[0].Contains("chromatogramList"))
                    {
                        isMSRun = true;
                    }
                }
                else
                {
                    if (vals[0] == "cvParam")
                    {
                        break;// MSRUN属性の項目を一通り取得したので抜ける
                    }
                }

            }


            return metaData;
        }


        /// <summary>
        /// Returns null at end of file when no array was read. A chromatogram other than TIC or
        /// BPC ends after its intensity array; a second "chromatogram" line after the first line,
        /// or the end of file, also ends the block.
        /// </summary>
        private CompoundData ReadConpoundData(TextReader reader)
        {
            Compound compound = null;
            string name = "";
            int index = 0;
            double dev = 1;
            SeriesPoint[] points = null;
            bool isMS1 = true;

            while (true)
            {
                string readLine = reader.ReadLine();
                if (readLine == null)
                {
                    if (points == null)
                    {
                        return null;
                    }
                    break;
                }

                string trimmedLine = readLine.Trim();
                string[] vals = trimmedLine.Split(new char[] { ':' });

                if (vals[0] == "index")
                {
                    index = int.Parse(vals[1]);
                }
                else if (vals[0] == "id")
                {
                    // Removes the leading "id:" before trimming.
                    name = trimmedLine.Remove(0, 3).Trim();
                }
                else if (vals[0] == "chromatogram")
                {

                    if(isMS1 == false)
                    {
                        break;
                    }
                    
                }
                else if (vals[0] == "defaultArrayLength")
                {

                    int length = int.Parse(vals[1]);
                    if(length == 0)
                    {
                        points = new SeriesPoint[length];
                    }
                        
                }
                else if (vals[0] == "binaryDataArray")
                {
                    string readLine2 = reader.ReadLine();
                    if (readLine2 == null)
                    {
                        throw new InvalidDataException("Invalid binaryDataArray");
                    }
                    string[] vals2 = readLine2.Trim().Split(new char[] { ':' });

                    if (vals2[1].Contains("time array"))
                    {
                        string readLine3 = reader.ReadLine();
                        if (readLine3 == null)
                        {
                            throw new InvalidDataException("Invalid time array");
                        }
                        string[] vals3 = readLine3.Trim().Split(new char[] { ':' });
                        if (vals2[1].Contains("time array"))
                        {
                            
                            if (vals2[1].Contains("second"))
                            {
                                // Times in seconds are converted to minutes. For example, 90 s
                                // becomes 1.5.
                                dev = 60;
                            }
                            string[] temp = vals3[1].Split(new char[] { ' ' });
                            // The second token holds the bracketed count, such as "[120]", and
                            // values follow from index 2 on. The array is sized by whichever array
                            // is read first.
                            int length = int.Parse(temp[1].Trim(new char[] { '[', ']' }));
                            if (points == null) points = new SeriesPoint[length];
                            for (int i = 2; i < temp.Length; ++i)
                            {
                                points[i - 2].X = double.Parse(temp[i], CultureInfo.InvariantCulture) / dev;
                            }
                        }

                    }
                    else if (vals2[1].Contains("intensity array"))
                    {
                        string readLine3 = reader.ReadLine();
                        if (readLine3 == null)
                        {
                            throw new InvalidDataException("Invalid intensity array");
                        }
                        string[] vals3 = readLine3.Trim().Split(new char[] { ':' });
                        string[] temp = vals3[1].Split(new char[] { ' ' });

                        int length = int.Parse(temp[1].Trim(new char[] { '[', ']' }));
                        if (points == null) points = new SeriesPoint[length];
                        for (int i = 2; i < temp.Length; ++i)
                        {
                            points[i - 2].Y = double.Parse(temp[i], CultureInfo.InvariantCulture);
                        }

                        if (name != "TIC" && name != "BPC")
                        {
                            break;
                        }
                    }

                }

                // After the first line is processed, a later "chromatogram" line ends the current
                // block.
                isMS1 = false;

            }
            compound = new Compound(name, index);
            return new CompoundData(compound) { SeriesPoints = points };
        }
    }
}
