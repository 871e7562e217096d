/*
 * Saves every sample's integration settings and results to a new .xls or .xlsx workbook in the
 * layout SimpleAreaReader reads back. Each sample gets its own sheet: the first row carries the
 * sample name in A1 plus column titles. Each following row holds one compound's fixed columns, an
 * area count in column 23 and one twelve-cell block per area from column 24. The whole workbook is
 * built in memory and written to disk only at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace ComponentAnalysisEditor
{
    public class SimpleAreaWriter : IAreaWriter
    {
        /// <summary>
        /// Start column and block width must match SimpleAreaReader's current layout, or saved
        /// files no longer read back into the right fields.
        /// </summary>
        private const int AreaDetailStartColumn = 24;
        private const int AreaDetailColumnCount = 12;

        /// <summary>
        /// Exceptions, such as a locked target file, reach the caller. The extension is compared
        /// without regard to case.
        /// </summary>
        public void WriteArea(List<Sample> samples, string filePath)
        {
            IWorkbook workbook;
            string extension = Path.GetExtension(filePath).ToLowerInvariant();
            if (extension == ".xls")
            {
                workbook = new HSSFWorkbook();
            }
            else if (extension == ".xlsx")
            {
                workbook = new XSSFWorkbook();
            }
            else
            {
                throw new ApplicationException("CreateNewBook: invalid extension");
            }

            // Sheets are named by a running index, "0", "1" and so on; the reader finds the sample
            // through cell A1, not through the sheet name.
            int index = 0;
            foreach (Sample s in samples)
            {
                ISheet sheet = workbook.CreateSheet(Convert.ToString(index));

                IRow row = sheet.CreateRow(0);

                // Cell positions, not creation order, decide the layout: columns 3 to 5 hold RT,
                // height and area even though the area cell is created first.
                ICell cId = row.CreateCell(0);
                ICell cFrom = row.CreateCell(1);
                ICell cTo = row.CreateCell(2);
                ICell cArea = row.CreateCell(5);
                ICell cName = row.CreateCell(9);
                ICell cRT = row.CreateCell(3);
                ICell cHeight = row.CreateCell(4);
                ICell cRTFrom = row.CreateCell(6);
                ICell cRTTo = row.CreateCell(7);
                ICell cWidth = row.CreateCell(8);
                ICell cComment = row.CreateCell(10);
                ICell cQ1 = row.CreateCell(12);
                ICell cQ2 = row.CreateCell(13);
                ICell cQ3 = row.CreateCell(14);
                ICell cAlign = row.CreateCell(15);
                ICell cColor = row.CreateCell(11);
                ICell cJudgement = row.CreateCell(16);
                ICell cISTD = row.CreateCell(17);
                ICell cComment2 = row.CreateCell(18);
                ICell cArea_value = row.CreateCell(19);
                ICell cIntensity_threshold = row.CreateCell(20);
                ICell cCalib = row.CreateCell(21);
                ICell cIsChecked = row.CreateCell(22);
                ICell cRange = row.CreateCell(23);


                // A1 carries the sample name, which is how the reader matches the sheet to a
                // sample.
                cId.SetCellValue(s.Name);
                cFrom.SetCellValue("Start");
                cTo.SetCellValue("End");
                cArea.SetCellValue("Area");
                cName.SetCellValue("ID");
                cRT.SetCellValue("RT");
                cHeight.SetCellValue("Height");
                cComment.SetCellValue("Comment");
                cComment2.SetCellValue("Comment2");
                cColor.SetCellValue("Chromato_color");
                cRTFrom.SetCellValue("Peak_start");
                cRTTo.SetCellValue("Peak_end");
                cWidth.SetCellValue("Peak_width");
                cQ1.SetCellValue("Q1");
                cQ2.SetCellValue("Q2");
                cQ3.SetCellValue("Q3");
                cAlign.SetCellValue("Alignment");
                cJudgement.SetCellValue("Jadgement");
                cISTD.SetCellValue("ISTD");
                cArea_value.SetCellValue("Area_value");
                cIntensity_threshold.SetCellValue("Intensity_threshold");
                cCalib.SetCellValue("Calibration_target_name");
                cIsChecked.SetCellValue("IsChecked");
                cRange.SetCellValue("Range_count");

                // Titles are written for the configured maximum number of areas even when no
                // compound uses them. With a maximum of at least 1, column 27 reads "Height1",
                // which makes the reader use twelve-column blocks. A maximum of 0 writes no block
                // titles, so the file reads back as the three-column layout.
                int maxAreaCount = CompoundData.GetConfiguredMaxAreaCount();
                for (int areaIndex = 0; areaIndex < maxAreaCount; areaIndex++)
                {
                    int col = AreaDetailStartColumn + areaIndex * AreaDetailColumnCount;
                    row.CreateCell(col).SetCellValue("Start" + (areaIndex + 1).ToString());
                    row.CreateCell(col + 1).SetCellValue("End" + (areaIndex + 1).ToString());
                    row.CreateCell(col + 2).SetCellValue("Area" + (areaIndex + 1).ToString());
                    row.CreateCell(col + 3).SetCellValue("Height" + (areaIndex + 1).ToString());
                    row.CreateCell(col + 4).SetCellValue("RT" + (areaIndex + 1).ToString());
                    row.CreateCell(col + 5).SetCellValue("Peak_start" + (areaIndex + 1).ToString());
                    row.CreateCell(col + 6).SetCellValue("Peak_end" + (areaIndex + 1).ToString());
                    row.CreateCell(col + 7).SetCellValue("Peak_width" + (areaIndex + 1).ToString());
                    row.CreateCell(col + 8).SetCellValue("Baseline" + (areaIndex + 1).ToString());
                    row.CreateCell(col + 9).SetCellValue("Judgement" + (areaIndex + 1).ToString());
                    row.CreateCell(col + 10).SetCellValue("Area_value" + (areaIndex + 1).ToString());
                    row.CreateCell(col + 11).SetCellValue("Intensity_threshold" + (areaIndex + 1).ToString());
                }
                index++;



                // Row i+1 holds compound i. The id in column 0 lets the reader find the compound
                // again whatever the row order.
                for (int i = 0; i < s.Data.Count; ++i)
                {
                    row = sheet.CreateRow(i + 1);

                    cId = row.CreateCell(0);
                    cFrom = row.CreateCell(1);
                    cTo = row.CreateCell(2);
                    cArea = row.CreateCell(5);
                    cName = row.CreateCell(9);
                    cRT = row.CreateCell(3);
                    cHeight = row.CreateCell(4);
                    cRTFrom = row.CreateCell(6);
                    cRTTo = row.CreateCell(7);
                    cWidth = row.CreateCell(8);
                    cComment = row.CreateCell(10);
                    cColor = row.CreateCell(11);
                    
                    cQ1 = row.CreateCell(12);
                    cQ2 = row.CreateCell(13);
                    cQ3 = row.CreateCell(14);

                    cAlign = row.CreateCell(15);
                    cJudgement = row.CreateCell(16);
                    cISTD = row.CreateCell(17);
                    cComment2 = row.CreateCell(18);
                    cArea_value = row.CreateCell(19);
                    cIntensity_threshold = row.CreateCell(20);
                    cCalib = row.CreateCell(21);
                    cIsChecked = row.CreateCell(22);
                    cRange = row.CreateCell(23);


                    // A compound with no areas but a range whose end lies after its start has its
                    // areas rebuilt from its current result before saving, which also changes the
                    // in-memory data. Otherwise it stays without areas and writes a count of 0.
                    if (s.Data[i].Areas == null || s.Data[i].Areas.Count == 0)
                    {
                        if (s.Data[i].TimeTo > s.Data[i].TimeFrom)
                        {
                            s.Data[i].ReplaceAreasWithCurrentResult();
                        }
                    }

                    cId.SetCellValue(s.Data[i].Compound.Id);
                    cFrom.SetCellValue(s.Data[i].TimeFrom);
                    cTo.SetCellValue(s.Data[i].TimeTo);
                    cArea.SetCellValue(s.Data[i].Integral);
                    cName.SetCellValue(s.Data[i].Compound.Name);
                    cRT.SetCellValue(s.Data[i].RT);
                    cHeight.SetCellValue(s.Data[i].Maxvalue);
                    cComment.SetCellValue(s.Data[i].Comment);
                    cComment2.SetCellValue(s.Data[i].Comment2);
                    cColor.SetCellValue(s.Data[i].Chromato_color);
                    cRTFrom.SetCellValue(s.Data[i].RT_From);
                    cRTTo.SetCellValue(s.Data[i].RT_To);
                    cWidth.SetCellValue(s.Data[i].Peak_Width);
                    cQ1.SetCellValue(s.Data[i].Q1);
                    cQ2.SetCellValue(s.Data[i].Q2);
                    cQ3.SetCellValue(s.Data[i].Q3);
                    cAlign.SetCellValue(s.Data[i].Alignment);
                    cJudgement.SetCellValue(s.Data[i].Ja);
                    cISTD.SetCellValue(s.Data[i].ISTD);
                    cArea_value.SetCellValue(s.Data[i].Area_value);
                    cIntensity_threshold.SetCellValue(s.Data[i].Intensity_threshold);
                    cCalib.SetCellValue(s.Data[i].Calib);
                    // Stored as a boolean cell, which the reader reads through BooleanCellValue.
                    cIsChecked.SetCellValue(s.Data[i].IsChecked);

                    // Areas past the configured maximum are not saved: 5 areas with a maximum of 3
                    // write a count of 3 and three blocks. A null list counts as 0.
                    int rangeCount = s.Data[i].Areas == null ? 0 : Math.Min(s.Data[i].Areas.Count, maxAreaCount);
                    cRange.SetCellValue(rangeCount);
                    // The block for area index k starts at 24 + k*12, so the second area (k = 1)
                    // fills columns 36 to 47.
                    for (int areaIndex = 0; areaIndex < rangeCount; areaIndex++)
                    {
                        int col = AreaDetailStartColumn + areaIndex * AreaDetailColumnCount;
                        AreaData area = s.Data[i].Areas[areaIndex];
                        row.CreateCell(col).SetCellValue(area.TimeFrom);
                        row.CreateCell(col + 1).SetCellValue(area.TimeTo);
                        row.CreateCell(col + 2).SetCellValue(area.Integral);
                        row.CreateCell(col + 3).SetCellValue(area.Maxvalue);
                        row.CreateCell(col + 4).SetCellValue(area.RT);
                        row.CreateCell(col + 5).SetCellValue(area.RT_From);
                        row.CreateCell(col + 6).SetCellValue(area.RT_To);
                        row.CreateCell(col + 7).SetCellValue(area.Peak_Width);
                        row.CreateCell(col + 8).SetCellValue(area.Baseline);
                        row.CreateCell(col + 9).SetCellValue(area.Ja);
                        row.CreateCell(col + 10).SetCellValue(area.Area_value);
                        row.CreateCell(col + 11).SetCellValue(area.Intensity_threshold);
                    }
                }
            }

            // FileMode.Create replaces an existing file. The workbook is complete before this
            // point, so an error while building it leaves the old file as it was.
            using (FileStream stream = new FileStream(filePath, FileMode.Create))
            {
                workbook.Write(stream);
            }
        }
    }
}
