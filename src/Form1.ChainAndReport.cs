/*
 * Drives a Windows Forms tool that talks to a discharger over a serial port and prints a one-page
 * test report. A background worker runs a polling state machine on chainState: each state raises a
 * start flag and zeroes the matching result field, and a later state waits until that result turns
 * nonzero, treating a negative value as failure. Serial helpers reset the receive side and send
 * commands one character at a time. The print button opens a preview dialog whose PrintPage
 * handler lays out fixed boxes from the margin bounds and plots the retrieved voltage samples
 * against percent or hours ticks. Several fields are shared between the worker thread, the UI
 * handlers and the page drawing.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace BCReport {
    public partial class Form1 : Form {

        /// <summary>
        /// Never returns. It loops every 10 ms and acts on chainState, where state 100 begins the
        /// chain that reads records and sets the clock, and state 2000 begins a chain that only
        /// sets the clock. State 0 is idle and sleeps an extra 50 ms per pass.
        /// </summary>
        private void backgroundWorkerChain_DoWork_1(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                Thread.Sleep(10);
                switch (chainState)
                {
                    case      0:
                        Thread.Sleep(50);
                        break;

                    // Discovery is skipped when the port is already open. Either way the result
                    // field is zeroed before its start flag is raised, so the next state cannot
                    // see an old result.
                    case    100:
                        if (serialPort1.IsOpen)
                        {
                            startGetRecordsResult = 0;
                            startGetRecords = true;
                            chainState = 120;
                        }
                        else
                        {
                            startDiscoverResult = 0;
                            startDiscoverLIN2412U = true;
                            chainState = 110;
                        }
                        break;

                    // A zero result means discovery is still running. A negative one abandons the
                    // chain to idle, and a positive one starts the record read.
                    case    110:
                        if (startDiscoverResult != 0)
                        {
                            if (startDiscoverResult < 0)
                            {
                                chainState = 0;
                            }
                            else
                            {
                                startGetRecordsResult = 0;
                                startGetRecords = true;
                                chainState = 120;
                            }
                        }
                        break;

                    // After a good record read the clock set starts here. Its result is only
                    // checked in state 130, so it runs while the optional extended-parameter step
                    // happens.
                    case    120:
                        if (startGetRecordsResult != 0)
                        {
                            if (startGetRecordsResult < 0)
                            {
                                chainState = 0;
                            }
                            else
                            {
                                startSetDateTimeResult = 0;
                                startSetDateTime = true;
                                chainState = 125;
                            }
                        }
                        break;

                   // Bit 1 of extraOptions1 decides whether extended discharger parameters are
                   // requested. The assignment made for bit 128 is always replaced by one of the
                   // two branches below.
                   case    125:
                        if ((extraOptions1 & 128) != 0)
                        {
                            chainState = 130;
                        }

                        if ((extraOptions1 & 1) != 0)
                        {
                            startGetExtendedDischargerParamsResult = 0;
                            startGetExtendedDischargerParams = true;
                            chainState = 126;
                        }
                        else
                        {
                            chainState = 130;
                        }
                        break;

                   // Any nonzero result, even a negative one, moves on, so a failed
                   // extended-parameter read does not stop the report.
                   case    126:
                        if (startGetExtendedDischargerParamsResult != 0)
                        {
                            chainState = 130;           //continue on to see data
                        }
                        break;

                    // Waits for the clock set started in state 120. The data-log record count is
                    // requested only after that succeeds.
                    case    130:
                        if (startSetDateTimeResult != 0)
                        {
                            if (startSetDateTimeResult < 0)
                            {
                                chainState = 0;
                            }
                            else
                            {
                                startGetNumberDataLogRecsResult = 0;
                                startGetNumberDataLogRecs = true;
                                chainState = 140;
                            }
                        }
                        break;

                    // Success enables printing and sets 9999. That state has no case, so the
                    // default branch returns the chain to idle on the next pass.
                    case    140:
                        if (startGetNumberDataLogRecsResult != 0)
                        {
                            if (startGetNumberDataLogRecsResult < 0)
                            {
                                chainState = 0;
                            }
                            else
                            {
                                UpdateButtonEnables("enablePrint");
                                Updatelabel1("Ready for Report");
                                chainState = 9999;
                            }
                        }
                        break;


                    // Clock-only chain. With the port already open the clock set starts here and
                    // 2020 waits on it. Otherwise 2010 waits on the discovery result and starts
                    // the clock set once discovery reports success.
                    case   2000:
                        if (serialPort1.IsOpen)
                        {
                            startSetDateTimeResult = 0;
                            startSetDateTime = true;
                            chainState = 2020;
                        }
                        else
                        {
                            startDiscoverResult = 0;
                            startDiscoverLIN2412U = true;
                            chainState = 2010;
                        }
                        break;

                    case    2010:
                        if (startDiscoverResult != 0)
                        {
                            if (startDiscoverResult < 0)
                            {
                                chainState = 0;
                            }
                            else
                            {
                                startSetDateTimeResult = 0;
                                startSetDateTime = true;
                                chainState = 2020;
                            }
                        }
                        break;

                    // After a successful clock set the worker pauses one second before showing
                    // "Done". The value 999999 then falls to the default branch and back to idle.
                    case    2020:
                        if (startSetDateTimeResult != 0)
                        {
                            if (startSetDateTimeResult < 0)
                            {
                                chainState = 0;
                            }
                            else
                            {
                                Thread.Sleep(1000);
                                Updatelabel1("Done");
                                chainState = 999999;
                            }
                        }
                        break;

                    // Any unknown state, including the end markers 9999 and 999999, resets to
                    // idle.
                    default:
                            chainState = 0; 
                            break;
                }
            }
        }


        /// <summary>
        /// When xcloseThenOpen is true, the port is closed if it is open and then reopened. Open
        /// throws if the port cannot be opened, and in that case nothing below runs.
        /// </summary>
        private void InitSerialRx(bool xcloseThenOpen)
        {
            if (xcloseThenOpen)
            {
                if (serialPort1.IsOpen)
                {
                    serialPort1.Close();
                }
                
                serialPort1.Open();
            }

            serialPort1.DiscardInBuffer();                 //clear out old spurious cruft
            // The accumulated receive text and the bell flag are cleared along with the driver
            // buffer, so the next reply is collected from empty.
            serialRxstring = String.Empty;
            serialBellTrig = false;
        }

        /// <summary>
        /// Writes one character per Write call with a 20 ms pause before each, so a 10-character
        /// command takes about 200 ms. An empty string writes nothing.
        /// </summary>
        private void SerialTxPaced(string xtxString)
        {
            int maxBlockSend = 1;
            int ix = 0;
            string subString = String.Empty;

            while (true)
            {
                if (ix >= xtxString.Length)
                {
                    break;
                }
                Thread.Sleep(20);                             //pace the serial output 
                // With maxBlockSend at 1 and ix below the length, Substring always stays within
                // the string.
                subString = xtxString.Substring(ix, maxBlockSend);
                if (subString.Length == 0)
                {
                    break;
                }
                ix += maxBlockSend;
                serialPort1.Write(subString);
            }
        }


        ///<summary>
        /// PROCESS BUTTON SELECTIONS
        ///</summary>

        private void btnPrintReport_Click(object sender, EventArgs e) {
            // In DDR mode the report is the CSV file, so only its name is shown and no preview
            // opens.
            if (cbDDRreport.Checked) {
                MessageBox.Show("Excel file written:  " + ddrcsvFileName + "\r\nUse Excel to view data.");
                return;
            }
            // The busy flag ignores repeated clicks while the preview is open. ShowDialog is modal
            // and blocks until the user closes it.
            if (printPreviewDialog1Busy) {
                return;
            }
            printPreviewDialog1Busy = true;
            printPreviewDialog1.ShowDialog();          // This calls printDocument1_PrintPage()
            printPreviewDialog1Busy = false;
        }

        /// <summary>
        /// Draws the whole report on one page. Boxes are stacked at fixed offsets below the top
        /// margin: details at 0 (150 high), settings and result at 150 (125 high), graph at 275
        /// (350 high) and comments at 625 (275 high). There is also a header band above the margin
        /// and two footer lines. HasMorePages is never set, so the document is one page.
        /// </summary>
        private void printDocument1_PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e) {
            string str;
            double yscaler, maxVolts, yscalerFs;

            Font printFont_Med = new Font("Lucida Console", 12, GraphicsUnit.Point);
            Font printFont_Med2 = new Font("Lucida Console", 12, FontStyle.Bold, GraphicsUnit.Point);
            Font printFont_Sm = new Font("Lucida Console", 8, GraphicsUnit.Point);
            Font printFont_Med_3_chars = new Font("Lucida Console", 10, GraphicsUnit.Point);
            Font printFont_LrgTitle = new Font("Arial", 24, GraphicsUnit.Point);
            Font printFont_MostSm = new Font("Arial", 6, GraphicsUnit.Point);
            

            var marginBounds = e.MarginBounds;

            double getval, valmin, ffvalmax, volt_topnum;
            // The Y axis gets nDiv labelled ticks and is therefore split into ivolt_range = nDiv -
            // 1 divisions.
            int nDiv = 5;
            int ivolt_range = nDiv - 1;
            int sampleIndex = 0;

            // margin box
            Rectangle rectArea = new Rectangle(
                                    marginBounds.Left,
                                    marginBounds.Top,
                                    marginBounds.Width,
                                    marginBounds.Height
                                   );
            Point puntoA = new Point(rectArea.Left, rectArea.Top);
            Point puntoB = new Point(rectArea.Right, rectArea.Top);
            Point puntoC = new Point(rectArea.Left, rectArea.Bottom);
            Point puntoD = new Point(rectArea.Right, rectArea.Bottom);
            Pen pen1 = new Pen(System.Drawing.Color.Black, 1);
            e.Graphics.DrawLine(pen1, puntoA, puntoB);
            e.Graphics.DrawLine(pen1, puntoC, puntoD);
            e.Graphics.DrawLine(pen1, puntoA, puntoC);
            e.Graphics.DrawLine(pen1, puntoB, puntoD);
            // area topmost on page
            rectArea = new Rectangle(
                                    marginBounds.Left,
                                    0,
                                    marginBounds.Width,
                                    marginBounds.Top
                                   );
            // This band runs from the paper top to the top margin and holds the title, the report
            // date and any tamper warning.
            Point puntoA_2 = new Point(rectArea.Left, rectArea.Top);
            Point puntoB_2 = new Point(rectArea.Right, rectArea.Top);
            Point puntoC_2 = new Point(rectArea.Left, rectArea.Bottom);
            Point puntoD_2 = new Point(rectArea.Right, rectArea.Bottom);
            Pen pen2 = new Pen(System.Drawing.Color.Black, 1);
            e.Graphics.DrawLine(pen2, puntoA_2, puntoB_2);
            e.Graphics.DrawLine(pen2, puntoC_2, puntoD_2);
            e.Graphics.DrawLine(pen2, puntoA_2, puntoC_2);
            e.Graphics.DrawLine(pen2, puntoB_2, puntoD_2);

            Point printPoint;

            printPoint = new Point(rectArea.Left + 10, rectArea.Top + 30);
            e.Graphics.DrawString(modelNumber + " Report", printFont_LrgTitle, Brushes.Black, printPoint);

            // The report date is today's date in the machine's short date format. The test date is
            // printed separately from sunit_testdate_dt.
            string dateReport_local = DateTime.Now.ToShortDateString();
            printPoint = new Point(rectArea.Left + 400, rectArea.Top + 8);
            e.Graphics.DrawString("Report Date: " + dateReport_local, printFont_Med, Brushes.Black, printPoint);

            if (fileMayHaveBeenTampered)
            {
                Point topLotsLeft = new Point(rectArea.Left + 10, rectArea.Top + 80);
                e.Graphics.DrawString(sfileMayHaveBeenTampered, printFont_Med_3_chars, Brushes.Black, topLotsLeft);
            }

            var detailsBox =  new Rectangle(marginBounds.Left,
                                         marginBounds.Top,
                                         marginBounds.Width,
                                         150                   // big enough for all description items
                                       );
            Point detailsA = new Point(detailsBox.Left, detailsBox.Top);
            Point detailsB = new Point(detailsBox.Right, detailsBox.Top);
            Point detailsC = new Point(detailsBox.Left, detailsBox.Bottom);
            Point detailsD = new Point(detailsBox.Right, detailsBox.Bottom);
            Pen detailsPen = new Pen(System.Drawing.Color.Black, 1);
            e.Graphics.DrawLine(detailsPen, detailsA, detailsB);
            e.Graphics.DrawLine(detailsPen, detailsC, detailsD);
            e.Graphics.DrawLine(detailsPen, detailsA, detailsC);
            e.Graphics.DrawLine(detailsPen, detailsB, detailsD);

            // Any mode other than OPERMODE_DISCHARGE is labelled a capacity test.
            if (operatorMode == OPERMODE_DISCHARGE) {
                str = "DISCHARGE";
            }
            else {
                str = "CAPACITY";
            }

            printPoint = new Point(detailsBox.Left + 10, detailsBox.Top + 10);
            e.Graphics.DrawString("Battery " + str + " Test", printFont_Med, Brushes.Black, printPoint);

            // Rows are spaced in multiples of the bold font's height: rows 0, 2, 4 and 6.
            printPoint = new Point(detailsBox.Left + 10, detailsBox.Top + 10 + printFont_Med2.Height*2);
            e.Graphics.DrawString("Battery Model: " + sbatteryModel, printFont_Med, Brushes.Black, printPoint);

            printPoint = new Point(detailsBox.Left + 10, detailsBox.Top + 10 + printFont_Med2.Height*4 );
            e.Graphics.DrawString("Battery S/N:   " + sbatterySN, printFont_Med, Brushes.Black, printPoint);

            printPoint = new Point(detailsBox.Left + 10, detailsBox.Top + 10 + printFont_Med2.Height * 6);
            e.Graphics.DrawString("Performed by:__________________________________", printFont_Med, Brushes.Black, printPoint);

            printPoint = new Point(detailsBox.Left + 420, detailsBox.Top + 10);
            e.Graphics.DrawString("Test Date: " + sunit_testdate_dt, printFont_Med, Brushes.Black, printPoint);

            printPoint = new Point(detailsBox.Left + 420, detailsBox.Top + 10 + printFont_Med.Height);
            e.Graphics.DrawString("Test Time: " + sunit_testtime, printFont_Med, Brushes.Black, printPoint);

            // The two footer lines take their Y from this rectangle's Height (margin height plus
            // 100), not from its Top.
            var footerBox = new Rectangle(marginBounds.Left,
                                         marginBounds.Height + 70,
                                         marginBounds.Width,
                                         marginBounds.Height + 100
                                       );

            printPoint = new Point(footerBox.Left, footerBox.Height + printFont_MostSm.Height/2);
            str = this.Text.Replace(" Version", "") + ", " + sunit_modelAndVersion;
            e.Graphics.DrawString(str, printFont_MostSm, Brushes.Black, printPoint);

            // The empty name is replaced in the field itself, so later prints also show "USB
            // data".
            if (loadedFileName.Length == 0)
            {
                loadedFileName = "USB data";
            }
            printPoint = new Point(footerBox.Left, footerBox.Height + printFont_MostSm.Height +printFont_MostSm.Height / 2);
            e.Graphics.DrawString(loadedFileName, printFont_MostSm, Brushes.Black, printPoint);

            var settingsBox = new Rectangle(marginBounds.Left,
                                         marginBounds.Top + 150,
                                         marginBounds.Width,
                                         125                   // big enough for all description items
                                       );

            Point settingsA = new Point(settingsBox.Left, settingsBox.Top);
            Point settingsB = new Point(settingsBox.Right, settingsBox.Top);
            Point settingsC = new Point(settingsBox.Left, settingsBox.Bottom);
            Point settingsD = new Point(settingsBox.Right, settingsBox.Bottom);
            Pen settingsPen = new Pen(System.Drawing.Color.Black, 1);
            e.Graphics.DrawLine(settingsPen, settingsA, settingsB);
            e.Graphics.DrawLine(settingsPen, settingsC, settingsD);
            e.Graphics.DrawLine(settingsPen, settingsA, settingsC);
            e.Graphics.DrawLine(settingsPen, settingsB, settingsD);

            printPoint = new Point(settingsBox.Left + 10, settingsBox.Top + 10);
            // Only 24 and 12 are printed. Any other test voltage leaves this line blank.
            if (unit_testvolt == 24)
            {
                e.Graphics.DrawString("Test Volts: 24V", printFont_Med, Brushes.Black, printPoint);
            }
            if (unit_testvolt == 12)
            {
                e.Graphics.DrawString("Test Volts: 12V", printFont_Med, Brushes.Black, printPoint);
            }

            printPoint = new Point(settingsBox.Left + 10, settingsBox.Top + 10 + (printFont_Med.Height + 5));
            str = Convert_unit_testamps_toString();
            str += "A";
            e.Graphics.DrawString("Test Amps: " + str, printFont_Med, Brushes.Black, printPoint);

            // Row 3 holds the run time in discharge mode or C1 in capacity mode. The EPV in row 2
            // is drawn afterwards.
            printPoint = new Point(settingsBox.Left + 10, settingsBox.Top + 10 + (printFont_Med.Height + 5)*3);
            if (operatorMode == OPERMODE_DISCHARGE)
            {
                str = string.Empty;
                // Units that pass this check print dischrg_MinHrs directly.
                // userEntereddatalog_dischrg_mode_hrs only picks the unit word, and the number is
                // formatted the same way in both cases.
                if (USB_Gen003_or_greater())
                {
                    if (userEntereddatalog_dischrg_mode_hrs)
                    {
                        str = "Run time:" + dischrg_MinHrs.ToString("   0.0") + " Hours";
                    }
                    else
                    {
                        str = "Run time:" + dischrg_MinHrs.ToString("   0.0") + " Minutes";
                    }
                }
                else if (voltageRecordsRetrieved > 3)
                {
                    // Other units get a run time computed by misc from the multiplier and the
                    // record count. A result of 0.1 or less leaves the line empty.
                    double calcRunTimeMins = misc.CalculateExtendedDischargeRuntimeFromDatapointCount_Ver200only(dataloggerMultiplier, voltageRecordsRetrieved);
                    if (calcRunTimeMins > 0.1)
                    {
                        str = "Run time:" + calcRunTimeMins.ToString("   0.000") + " Hours";
                    }
                }
                else
                {
                    str = "Run time: N/A, Need at least 4 data points";
                }
                e.Graphics.DrawString(str, printFont_Med, Brushes.Black, printPoint);
            }
            else
            {
                // unit_C1percent is in tenths of a percent, so 853 prints as " 85.3%".
                float c1Percent = unit_C1percent;
                c1Percent = c1Percent / 10;
                str = c1Percent.ToString(" 0.0");
                str = str + "%";
                str = "C1:        " + str;
                // A unit_tenthsMins of -1 means no run time, and a zero unit_EPV also suppresses
                // it. This check sees EPV before the default below is filled in.
                if (unit_tenthsMins != -1)
                {
                    if (unit_EPV != 0)
                    {
                        // Pads the C1 text to 20 characters so the run time starts in a fixed
                        // column of the monospaced font. A unit_tenthsMins of 1234 prints as 123.4
                        // Minutes.
                        for (; str.Length < 20; str += " ") { }
                        double rtimemins = (double)unit_tenthsMins / 10;
                        str += "Run time:" + rtimemins.ToString("  0.0") + " Minutes";
                    }
                }
                e.Graphics.DrawString(str, printFont_Med, Brushes.Black, printPoint);
            }

            printPoint = new Point(settingsBox.Left + 10, settingsBox.Top + 10 + (printFont_Med.Height + 5)*2);
            // A zero EPV is replaced in the field with 20 for a 24 V test or 10 for a 12 V test.
            // This also sets the graph's bottom value below and stays set for later prints.
            if (unit_EPV == 0)
            {
                if (unit_testvolt == 24)
                {
                    unit_EPV = 20;                                                                  // ver100 discharger
                }
                if (unit_testvolt == 12)
                {
                    unit_EPV = 10;
                }
            }
            str = unit_EPV.ToString(" 0.00");
            e.Graphics.DrawString("EPV:       " + str + "V", printFont_Med, Brushes.Black, printPoint);

            if (operatorMode != OPERMODE_DISCHARGE)
            {
                printPoint = new Point(settingsBox.Left + 10, settingsBox.Top + 10 + (printFont_Med.Height + 5) * 4);
                double passPercent = C1_percentPassValue / 10;
                string p_and_f_str = "Result:     ";
                // The pass test compares raw values in the same tenths units, and the threshold is
                // divided by 10 only for the printed text. With a threshold of 800, a C1 of 800
                // passes and 799 fails.
                if (unit_C1percent >= C1_percentPassValue)
                {
                    p_and_f_str += "PASSED";
                }
                else
                {
                    p_and_f_str += "FAILED";
                }
                p_and_f_str = p_and_f_str + " C1" + passPercent.ToString(" 0.") + "%";
                e.Graphics.DrawString(p_and_f_str, printFont_Med, Brushes.Black, printPoint);
            }

            printPoint = new Point(settingsBox.Left + 440, settingsBox.Top + 10);
            e.Graphics.DrawString(modelNumber + " S/N: " + str_unit_SN, printFont_Med, Brushes.Black, printPoint);


            var graphBox = new Rectangle(  marginBounds.Left,
                                                marginBounds.Top + 275,
                                                marginBounds.Width,
                                                350                   // big enough for all description items
                                              );
            Point graphA = new Point(graphBox.Left, graphBox.Top);
            Point graphB = new Point(graphBox.Right, graphBox.Top);
            Point graphC = new Point(graphBox.Left, graphBox.Bottom);
            Point graphD = new Point(graphBox.Right, graphBox.Bottom);
            Pen graphPen = new Pen(System.Drawing.Color.Black, 1);
            e.Graphics.DrawLine(graphPen, graphA, graphB);
            e.Graphics.DrawLine(graphPen, graphC, graphD);
            e.Graphics.DrawLine(graphPen, graphA, graphC);
            e.Graphics.DrawLine(graphPen, graphB, graphD);


            printPoint = new Point(graphBox.Left + 10, graphBox.Top + 10);
            e.Graphics.DrawString("Battery Voltage Discharge Data:", printFont_Med, Brushes.Black, printPoint);


            // The plot's bottom line is 300 below the box top and its left edge 55 in.
            int yzeropoint = graphBox.Top + 300;
            int xzeropoint = graphBox.Left + 55;
            int xAxisLength = 575;
            int yAxisLength = 260;                        // long top of slash
            int yscalemin = 5;

            // Samples are raw counts, and multiplying by picADvoltsPerCount turns them into volts.
            yscalerFs = picADvoltsPerCount;

            double yMin = 0;        // usual starting # for discharger
            double voltsPerDiv = 0;

            int count = voltageRecordsRetrieved;
            volt_topnum = valmin = ffvalmax = maxVolts = 0;

            // maxVolts ends as the highest sample voltage, or stays 0 when there are no samples.
            for (sampleIndex = 0; sampleIndex < count; sampleIndex++) {
                getval = voltageDataPoints[sampleIndex];
                getval = getval * yscalerFs;
                if (maxVolts < getval)
                {
                    maxVolts = getval;
                }
            }

            double yfactor = 0.1;
                 // With no samples, the scale is built from the nominal test voltage instead.
                 if (count == 0) {
                     maxVolts = unit_testvolt;
                     yMin = Math.Truncate(unit_EPV);
                 }
                // Finds the smallest step per division, in 0.1 V increments above the truncated
                // even split, whose top label exceeds the peak. Example: peak 27.3 V, EPV 20 and
                // ivolt_range 4 give 7.3/4 = 1.825, truncated to 1. Steps 1.1 through 1.8 give
                // tops up to 27.2, and 1.9 gives 27.6, so the loop ends with voltsPerDiv = 1.9 and
                // volt_topnum = 27.6.
                do {
                    volt_topnum = maxVolts;
                    yMin = Math.Truncate(unit_EPV);

                        getval = (volt_topnum - yMin) / ivolt_range;
                        voltsPerDiv = Math.Truncate(getval) + yfactor;
                        volt_topnum = (voltsPerDiv*ivolt_range) + yMin;

                        // valmin, the bottom label, is always the truncated EPV, so an EPV of 20.5
                        // gives 20.
                        valmin = Math.Truncate(unit_EPV);
                        ffvalmax = 1;
                        if (volt_topnum > maxVolts)
                        {
                            break;
                        }
                        
                        yfactor += 0.1;
                        // The search also stops once yfactor reaches 6, whatever the top value is
                        // at that point.
                        if (yfactor >= 6)
                            break;
                } while (true);



            double cxzeropoint = 20;
            // cDiv = 570/1.5 = 380 pixels, which is where the 100% tick lands (20 steps of 19
            // pixels). pixelsPerSample = 380 × 15/3600 ≈ 1.583 pixels per sample, so 240 samples reach the
            // 100% tick.
            double cDiv =  (xAxisLength-yscalemin)/1.5;
            double dxDiv = 15.0 / 3600.0;
            double pixelsPerSample = dxDiv * cDiv;

            // The vertical axis is drawn 2 pixels left of xzeropoint, from 260 above the bottom
            // line down to it. The horizontal axis runs 575 to the right.
            Point yAxisTop = new Point(xzeropoint - 2, yzeropoint - yAxisLength);
            Point axesCorner = new Point(xzeropoint - 2, yzeropoint);
            Point xAxisEnd = new Point(xzeropoint - 2 + xAxisLength, yzeropoint);

            Pen yAxisPen = new Pen(System.Drawing.Color.Black, 2);             // axis lines are classy!
            Pen xAxisPen = new Pen(System.Drawing.Color.Black, 2);        // axis lines are classy!

            // The one-pixel extension lets the two 2-pixel lines meet at the corner. The point is
            // restored before the horizontal axis uses it.
            axesCorner.Y += 1;                     //special case code to make slash look classy
            e.Graphics.DrawLine(yAxisPen, yAxisTop, axesCorner);
            axesCorner.Y -= 1;

            e.Graphics.DrawLine(xAxisPen, axesCorner, xAxisEnd);

            Pen axes = new Pen(System.Drawing.Color.Black, 1);
            Pen grid = new Pen(System.Drawing.Color.DarkGray, 1);
            Point tickStart = new Point(0, 0);
            Point tickEnd = new Point(0, 0);
            Point gridEnd = new Point(0, 0);
            Point labelPoint = new Point(0, 0);             // left top digits axis plot
            Point gridStart = new Point(0, 0);             // left top digits axis plot
            Point q = new Point(0, 0);
            

            int topLabelY = 0;
            int bottomLabelY = 0;
            int yoffset = 5;                        // midpoint of axis line from overlap lines
            int yzero = 5;

            getval = cxzeropoint;
            // Ticks are spaced evenly: the first sits 20 minus yscalemin, or 15 pixels, above the
            // bottom line and the last 255 above it, so the spacing is 240/(nDiv - 1).
            yscaler = (yAxisLength - getval) / (nDiv - 1);
            yMin = valmin;
            tickStart.X = xzeropoint - yoffset;
            tickEnd.X = xzeropoint;                           // Center of line gets half of left margin separated
            tickEnd.X -= 1;
            labelPoint.X = xzeropoint - 52;
            gridStart.X = tickEnd.X;
            gridEnd.X = xzeropoint + xAxisLength;
            // Each pass draws a short tick, a grey grid line across the plot and the label voltsPerDiv
            // * jj + valmin. With the example above, the labels read 20.00, 21.90, 23.80 and so
            // on.
            for (int jj = 0; jj < nDiv; jj++)
            {
                // Y axis plot 
                tickStart.Y = yzeropoint - (int)getval + yscalemin;
                tickEnd.Y = tickStart.Y;
                labelPoint.Y = tickStart.Y - 6;
                gridStart.Y = tickStart.Y;
                gridEnd.Y = tickStart.Y;

                e.Graphics.DrawLine(axes, tickStart, tickEnd);
                e.Graphics.DrawLine(grid, gridStart, gridEnd);

                e.Graphics.DrawString(String.Format("{0:00.00}", voltsPerDiv * jj + valmin), printFont_Med_3_chars, Brushes.Black, labelPoint);
                // yMin starts at the truncated EPV and grows by 1 each pass, so this matches only
                // on the first pass and records the bottom label's Y. The line below leaves the
                // top label's Y after the loop.
                if (yMin == Math.Truncate(unit_EPV))
                {
                    bottomLabelY = labelPoint.Y;
                }
                topLabelY = labelPoint.Y;
                yMin += ffvalmax;
                getval = getval + yscaler;
            }

            Point voltsPerDivPoint = labelPoint;
            voltsPerDivPoint.Y -= 10;
            voltsPerDivPoint.X += 6;
            // The volts-per-division note is placed just above and to the right of the top label.
            e.Graphics.DrawString(String.Format("{0:0.00}V/div", voltsPerDiv), printFont_MostSm, Brushes.Black, voltsPerDivPoint);

            // The X axis has 30 steps of 5% each, from 5% to 150%, with each step 19 pixels wide.
            yscaler = (xAxisLength - yscalemin) / 30.0;
            getval = 0;                                     // offset for X-Axis line


            tickStart.X = xzeropoint;                            
            tickEnd.X = xzeropoint;
            labelPoint.Y = yzeropoint + 10;
            labelPoint.X = xzeropoint;

            gridStart.Y = yzeropoint - 1;               // end one pixel above y zero point line
            gridEnd.Y = yzeropoint - yAxisLength;

            // Only discharge mode gets an "Hours:" caption. Capacity ticks carry percent labels
            // instead.
            if (operatorMode == OPERMODE_DISCHARGE)
            {
                e.Graphics.DrawString("Hours:", printFont_Med_3_chars, Brushes.Black, labelPoint);
            }


            double percent = 5;

            string dschrgTime_hrs_str = string.Empty;

            // The returned text is a list of tick labels separated by "|", consumed in order
            // below.
            dschrgTime_hrs_str = misc.CreateExtendedDischargeTimePercentTicks(dataloggerMultiplier, extendedDischargeVerString);
            for (; percent <= 150; percent += 5)
            {
                getval += yscaler;

                tickStart.Y = yzeropoint;
                tickStart.X = xzeropoint + ((int)(getval)) - 2;
                tickEnd.Y = yzeropoint + yzero;
                tickEnd.X = xzeropoint + ((int)(getval)) - 2;
                labelPoint.X = tickEnd.X - 5;
                gridStart.X = tickStart.X;
                gridEnd.X = tickStart.X;

                // Labelled ticks sit at 25, 50, 75, 100, 125 and 150 percent, plus 80 or 85 in
                // capacity mode when the matching unit flag is set.
                if ((percent == 25) || (percent == 50) || (percent == 75) ||
                    ((percent == 80) && (operatorMode != OPERMODE_DISCHARGE) && unit_C1_80percent) ||
                    ((percent == 85) && (operatorMode != OPERMODE_DISCHARGE) && unit_C1_85percent) ||
                     (percent == 100) || (percent == 125) || (percent == 150))
                {
                    e.Graphics.DrawLine(axes, tickStart, tickEnd);
                    e.Graphics.DrawLine(grid, gridStart, gridEnd);
                    if (operatorMode != OPERMODE_DISCHARGE)
                    {
                        q = labelPoint;
                        if (percent == 80) {
                            // The 80% label is nudged 4 pixels right.
                            q.X += 4;
                        }
                        e.Graphics.DrawString(String.Format("{0:0}", percent) + "%", printFont_Sm, Brushes.Black, q);
                    }
                    else
                    {
                        // Each labelled tick takes the next piece of the list. In discharge mode
                        // the pieces therefore supply labels for 25, 50, 75, 100, 125 and 150 in
                        // that order, and at 150 any "h" is removed.
                        misc.ExtractNextArg(ref dschrgTime_hrs_str, ref str, "|");
                        if (percent == 150)
                        {
                            str = str.Replace("h", String.Empty);
                        }
                        e.Graphics.DrawString(str, printFont_Med_3_chars, Brushes.Black, labelPoint);
                    }
                }
            }

            Point[] v_ptrdata_plot = new Point[400];
            // Pixels per volt is the distance between the bottom and top label positions divided
            // by the volt span between them. Labels 240 pixels apart with a 7.6 V span give about
            // 31.6 pixels per volt.
            double yPixelsPerVolt = (bottomLabelY - topLabelY) / (volt_topnum - Math.Truncate(unit_EPV));
            double xPlot = xzeropoint;

            int voltCount;
            for (voltCount = 0; voltCount < count; voltCount++) {
                // Each sample sits pixelsPerSample pixels right of the previous one, starting one pixel left
                // of xzeropoint.
                v_ptrdata_plot[voltCount].X = (int)xPlot - 1;
                xPlot += pixelsPerSample;

                getval = voltageDataPoints[voltCount];
                getval *= yscalerFs;                            // yscalerFs = volts/count
                getval -= valmin;
                getval *= yPixelsPerVolt;
                // The sample's height above valmin, in pixels, is measured up from the bottom
                // label's Y. Adding yoffset moves the point down 5 pixels, since labels sit 6
                // pixels above their ticks.
                v_ptrdata_plot[voltCount].Y = bottomLabelY - (int)getval + yoffset;
            }

            // The peak voltage is written just above the first sample's point, and only when more
            // than 3 samples exist.
            Point maxVoltsLabel = v_ptrdata_plot[0];
            maxVoltsLabel.Y -= 4;
            if (voltageRecordsRetrieved > 3) {
                e.Graphics.DrawString(String.Format("{0:0.00}", maxVolts), printFont_MostSm, Brushes.Black, maxVoltsLabel);
            }

            // Consecutive samples are joined by straight lines, so fewer than two samples draw no
            // trace.
            for (voltCount = 0; voltCount < count - 1; voltCount++) {
                e.Graphics.DrawLine(graphPen, v_ptrdata_plot[voltCount], v_ptrdata_plot[voltCount+1]);
            }

            var commentsBox = new Rectangle(marginBounds.Left,
                                         marginBounds.Top + 625,
                                         marginBounds.Width,
                                         275                   // big enough for all description items
                                       );
            Point commentsA = new Point(commentsBox.Left, commentsBox.Top);
            Point commentsB = new Point(commentsBox.Right, commentsBox.Top);
            Point commentsC = new Point(commentsBox.Left, commentsBox.Bottom);
            Point commentsD = new Point(commentsBox.Right, commentsBox.Bottom);
            Pen commentsPen = new Pen(System.Drawing.Color.Black, 1);
            e.Graphics.DrawLine(commentsPen, commentsA, commentsB);
            e.Graphics.DrawLine(commentsPen, commentsC, commentsD);
            e.Graphics.DrawLine(commentsPen, commentsA, commentsC);
            e.Graphics.DrawLine(commentsPen, commentsB, commentsD);


            printPoint = new Point(commentsBox.Left + 10, commentsBox.Top + 10);
            e.Graphics.DrawString("Comments:", printFont_Med, Brushes.Black, printPoint);

            foreach (IDisposable drawingTool in new IDisposable[] { printFont_Med, printFont_Med2, printFont_Sm, printFont_Med_3_chars,
                printFont_LrgTitle, printFont_MostSm, pen1, pen2, detailsPen, settingsPen, graphPen, yAxisPen, xAxisPen, axes, grid, commentsPen })
                drawingTool.Dispose();
        }

        private void timer1_Tick(object sender, EventArgs e) {
        }

        private void radFromDisc_CheckedChanged(object sender, EventArgs e) {
            // Choosing this option clears the battery serial and model boxes and disables them.
            // Clearing it enables them again for typing.
            if (radFromDisc.Checked) {
                textBoxBatterySN.Text = textBoxBatteryModel.Text = "";
            }
            Thread.Sleep(10);  //short delay for windows to see checked state 
            textBoxBatterySN.Enabled = textBoxBatteryModel.Enabled = !radFromDisc.Checked;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components holds designer-created components. base.Dispose then disposes the form
            // and its child controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        
    }
}
