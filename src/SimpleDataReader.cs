/*
 * Parses a text dump of chromatograms into a Sample named after the file. Each line is split at
 * ':' into a key and a value. A header section is skipped first; then ReadCompoundData is called
 * repeatedly on the same reader, each call consuming one chromatogram block and turning its time
 * and intensity arrays into series points, until end of file. Any error while reading yields null
 * rather than a partly built sample.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Arction.Wpf.Charting;


namespace ComponentAnalysisEditor
{
    class SimpleDataReader : IDataReader
    {
        /// <summary>
        /// Returns null when the file is missing or any line fails to parse, and writes the
        /// exception message to the console. UpdateMap runs only after every compound has been
        /// added.
        /// </summary>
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
                    ReadSampleMetaData(reader);
                    while (true)
                    {
                        CompoundData compoundData = ReadCompoundData(reader);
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
        /// Advances the reader past the header. Lines are skipped until one whose key contains
        /// "chromatogramList", then until one whose key is exactly "cvParam", which is consumed
        /// too. Reaching end of file first throws, so a file without that section gives no sample.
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

                string[] fields = readLine.Trim().Split(new char[] { ':' });
                if (isMSRun == false)
                {
                    if (fields[0].Contains("chromatogramList"))
                    {
                        isMSRun = true;
                    }
                }
                else
                {
                    if (fields[0] == "cvParam")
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
        private CompoundData ReadCompoundData(TextReader reader)
        {
            string name = "";
            int index = 0;
            double timeDivisor = 1;
            SeriesPoint[] points = null;
            bool isFirstLine = true;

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
                string[] fields = trimmedLine.Split(new char[] { ':' });

                if (fields[0] == "index")
                {
                    // int.Parse accepts surrounding spaces, so "index: 3" gives 3.
                    index = int.Parse(fields[1]);
                }
                else if (fields[0] == "id")
                {
                    // Drops the first three characters, "id:", and trims, so colons later in the
                    // id survive: "id: A:B" gives "A:B".
                    name = trimmedLine.Remove(0, 3).Trim();
                }
                else if (fields[0] == "chromatogram")
                {

                    if(isFirstLine == false)
                    {
                        break;
                    }
                    
                }
                else if (fields[0] == "defaultArrayLength")
                {

                    int length = int.Parse(fields[1]);
                    if(length == 0)
                    {
                        points = new SeriesPoint[length];
                    }
                        
                }
                else if (fields[0] == "binaryDataArray")
                {
                    // This line names the array type in its second field; the line after it holds
                    // the values.
                    string arrayTypeLine = reader.ReadLine();
                    if (arrayTypeLine == null)
                    {
                        throw new InvalidDataException("Invalid binaryDataArray");
                    }
                    string[] arrayTypeFields = arrayTypeLine.Trim().Split(new char[] { ':' });

                    if (arrayTypeFields[1].Contains("time array"))
                    {
                        string arrayLine = reader.ReadLine();
                        if (arrayLine == null)
                        {
                            throw new InvalidDataException("Invalid time array");
                        }
                        string[] arrayFields = arrayLine.Trim().Split(new char[] { ':' });
                        if (arrayTypeFields[1].Contains("time array"))
                        {
                            
                            if (arrayTypeFields[1].Contains("second"))
                            {
                                // Values given in seconds are divided by 60, so 90 is stored as
                                // 1.5.
                                timeDivisor = 60;
                            }
                            // With " [3] 0.5 1.0 1.5" after the colon, the leading space gives an
                            // empty token 0. Token 1, "[3]", gives length 3, and tokens 2 to 4
                            // fill points 0 to 2, parsed in invariant culture.
                            string[] arrayTokens = arrayFields[1].Split(new char[] { ' ' });
                            int length = int.Parse(arrayTokens[1].Trim(new char[] { '[', ']' }));
                            // Whichever array arrives first sets the number of points; the other
                            // array fills the same slots.
                            if (points == null) points = new SeriesPoint[length];
                            for (int i = 2; i < arrayTokens.Length; ++i)
                            {
                                points[i - 2].X = double.Parse(arrayTokens[i], CultureInfo.InvariantCulture) / timeDivisor;
                            }
                        }

                    }
                    else if (arrayTypeFields[1].Contains("intensity array"))
                    {
                        string arrayLine = reader.ReadLine();
                        if (arrayLine == null)
                        {
                            throw new InvalidDataException("Invalid intensity array");
                        }
                        string[] arrayFields = arrayLine.Trim().Split(new char[] { ':' });
                        string[] arrayTokens = arrayFields[1].Split(new char[] { ' ' });

                        int length = int.Parse(arrayTokens[1].Trim(new char[] { '[', ']' }));
                        if (points == null) points = new SeriesPoint[length];
                        for (int i = 2; i < arrayTokens.Length; ++i)
                        {
                            points[i - 2].Y = double.Parse(arrayTokens[i], CultureInfo.InvariantCulture);
                        }

                        if (name != "TIC" && name != "BPC")
                        {
                            break;
                        }
                    }

                }

                isFirstLine = false;

            }
            // The compound takes the chromatogram's id text as its name and the index field as its
            // index.
            return new CompoundData(new Compound(name, index)) { SeriesPoints = points };
        }
    }
}
