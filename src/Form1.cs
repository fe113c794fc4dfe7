/*
 * Runs a serial link to a unit that tests batteries, from a Windows Forms window, and turns what
 * the unit sends back into report data and CSV files. The button handlers shown here do no port
 * I/O themselves: they check their input, then raise start flags or set chainState, and Form1_Load
 * starts the two background workers. Received characters collect in serialRxstring through
 * serialPort1_DataReceived, which also raises serialBellTrig when a BEL arrives; the WaitFor
 * methods poll that flag and the string's length to tell when a reply has ended. Saved .tdf files
 * are checked against their stored checksum, parsed with ParseDataRecord and
 * Convert_strdataArrayTovoltageDataPoints, and written out as CSV. A DDR download is decoded by
 * Parse_DDR_hexascii and written to CSV by UpdateDDRresults on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.IO.Ports;
using System.Media;
using System.Threading;


namespace BCReport
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Builds the form, and under Mono adds two workarounds: a thread that polls the serial
        /// port, and a Print handler on the preview dialog's toolbar. On other runtimes the
        /// designer-wired events are left to do this work.
        /// </summary>
        public Form1()
        {
            InitializeComponent();

            // Mono's SerialPort never raises DataReceived, so its input is polled here.
            if (Type.GetType("Mono.Runtime") != null)
            {
                // A background thread, so it does not keep the process alive after the form
                // closes; it stops on its own once IsDisposed turns true.
                new Thread(() =>
                {
                    while (!IsDisposed)
                    {
                        // A 5 ms poll keeps reply latency low without spinning a core, well below
                        // the 10 ms steps that the WaitFor methods sleep between checks.
                        Thread.Sleep(5);
                        // Exceptions are swallowed so that the port closing between the IsOpen
                        // check and the read, for example in Form1_FormClosing, cannot end the
                        // polling thread.
                        try
                        {
                            // Passes a null event-args object, which serialPort1_DataReceived
                            // never reads, so the handler behaves the same as when the port's
                            // event calls it.
                            if (serialPort1.IsOpen && serialPort1.BytesToRead > 0)
                                serialPort1_DataReceived(serialPort1, null);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }) { IsBackground = true }.Start();

                // Nor does Mono's PrintPreviewDialog print from its Print button (Buttons[0]), and its
                // preview leaves the document on a preview controller.
                foreach (Control control in printPreviewDialog1.Controls)
                {
                    // Only a ToolBar child gets the handler, and any other controls in the dialog
                    // are left alone.
                    if (control is ToolBar)
                        ((ToolBar)control).ButtonClick += (sender, e) =>
                        {
                            // Buttons[0] is taken to be the Print button, so a click on any other
                            // toolbar button keeps its normal action.
                            if (e.Button != ((ToolBar)sender).Buttons[0])
                                return;
                            // The preview leaves a preview controller on printDocument1, so Print
                            // would only render into the preview again; switching to
                            // StandardPrintController sends the pages to the printer.
                            printDocument1.PrintController = new System.Drawing.Printing.StandardPrintController();
                            printDocument1.Print();
                        };
                }
            }
        }

        /// <summary>
        /// Fills the port list, prepares the folder tree the data files go into, then starts the
        /// discovery and chain workers. The workers start last so that the folders already exist
        /// when anything is written.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            listBox1.Items.AddRange(SerialPort.GetPortNames());

            // The root folder is created and then made the current directory. From here on,
            // relative paths such as configFileName, dataFileFolder and the model folders resolve
            // under it, so this order has to come before the four CreateDirectory calls below.
            Directory.CreateDirectory(rootFolderName);
            Directory.SetCurrentDirectory(rootFolderName);
            // One folder for each model's data files plus one for DDR CSV files; CreateDirectory
            // does nothing when a folder already exists, so running again is harmless.
            Directory.CreateDirectory(_6000_dataFileFolder);
            Directory.CreateDirectory(_7000_dataFileFolder);
            Directory.CreateDirectory(_8000_dataFileFolder);
            Directory.CreateDirectory(_8000_DDRdataFileFolder);

            // Both workers run on pool threads, so anything they do to the window has to go
            // through Invoke, as UpdateDDRresults does.
            backgroundWorker_DiscoverLIN2412U.RunWorkerAsync();
            backgroundWorkerChain.RunWorkerAsync();
        }

        private void Form1_Shown(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Closing the port first means the Mono polling thread's IsOpen check fails and it stops
        /// reading before the form is disposed.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (serialPort1.IsOpen)
                serialPort1.Close();
        }

        /// <summary>
        /// Appends whatever is waiting on the port to serialRxstring with every NUL removed. When
        /// the chunk holds a BEL (0x07), it marks the reply as finished by setting serialBellTrig
        /// and dropping any bytes still in the driver's input buffer. This handler runs on a port
        /// or polling thread, not the UI thread.
        /// </summary>
        void serialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int strlen, i;
            bool rxStrEndsWithNull = false;
            // ReadExisting returns only what has arrived so far, so one reply can come in over
            // several calls and is built up across them in serialRxstring.
            string st = serialPort1.ReadExisting();
            strlen = st.Length;
            i = 0;
            while (strlen != 0)
            {
                // NUL characters are dropped but remembered; for example, a chunk "A\0B\a" adds
                // "AB\a" and sets rxStrEndsWithNull.
                if (st[i] != 0)  //remove null characters from string
                    serialRxstring += st[i].ToString();
                else
                    rxStrEndsWithNull = true;

                i++;
                strlen--;
            }

            // The check looks at this chunk only, so a BEL that arrived in an earlier chunk does
            // not raise the flag again.
            if (st.Contains("\x07"))
            {
                serialBellTrig = true;
                serialBellTrigCtr++;
                Updatelabel7BellTrigCtr("BellTrigCtr: " + serialBellTrigCtr.ToString());
                // The '$' marks a reply that contained NULs. Parse_DDR_hexascii strips every '$'
                // from ddr_raw_data and ddr_raw_time before it decodes them.
                if (rxStrEndsWithNull)
                    serialRxstring += '$';
                // Anything after the BEL is thrown away, so the next reply starts from an empty
                // driver buffer.
                serialPort1.DiscardInBuffer();
            }
        }

        /// <summary>
        /// Only counts line errors and shows the total; the data already received is not touched.
        /// </summary>
        void serialPort1_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            serialErrorCtr++;
            Updatelabel8SerialError(serialErrorCtr.ToString());
        }

        /// <summary>
        /// Blocks the calling thread until serialBellTrig is set or the time runs out, checking
        /// every 10 ms. It does not clear the flag, so the caller has to reset serialBellTrig
        /// before sending a command, or an old BEL ends the wait at once.
        /// </summary>
        void WaitFor_serialBellTrig(int xX)
        {
            int f0 = 0;

            // 25 loops of 10 ms give 250 ms per unit; for example, xX = 4 gives 100 loops, about
            // one second.
            xX = xX * 25;   //250ms per unit, generic bell time
            while (f0++ < xX)
            {
                Thread.Sleep(10);

                if (serialBellTrig)
                    break;
            }
        }

        /// <summary>
        /// Waits until serialRxstring has stopped growing for xX quiet periods of 10 ms each. Every
        /// change in length restarts the count, so a long transfer that keeps arriving is never cut
        /// short; xX = 50 returns about half a second after the last character.
        /// </summary>
        void WaitFor_serialLengthNotChangingTrig(int xX, bool xupdateProgBar)
        {
            int f0 = 0;
            while (f0++ < xX)   //10ms * xX after the last received byte
            {
                Thread.Sleep(10);

                // prevSerialRxStringLength is a field, so the length it compares against carries
                // over between calls; a caller that empties serialRxstring should reset it too.
                if (prevSerialRxStringLength != serialRxstring.Length)
                {
                    prevSerialRxStringLength = serialRxstring.Length;
                    // Resets the count to zero, so the quiet time is measured from the last change
                    // and not from the start of the wait.
                    f0 = 0;	//reset timer
                    if (xupdateProgBar)
                    {
                        // The scale of 50 maps twice ddrDataTotalEEPROMbytes characters to 100
                        // percent. For example, with 1000 bytes, 1000 characters show 50 and 2000
                        // show 100, and anything past that is clamped to 100.
                        int data_percentage = (int)(((double)serialRxstring.Length / ddrDataTotalEEPROMbytes) * 50);
                        if (data_percentage > 100)
                            data_percentage = 100;
                        UpdateProgress1(data_percentage);
                    }

                }
            }
        }

        /// <summary>
        /// The busy flag and the disabled button stop a second click from queuing a second
        /// discovery; this handler never clears them.
        /// </summary>
        private void button1Discover_Click(object sender, EventArgs e)
        {
            if (button1Discover_Click_busy)
                return;

            button1Discover.Enabled = false;
            button1Discover_Click_busy = true;

            // Only raises the request; the discovery worker started in Form1_Load is the one that
            // polls the port.
            startDiscoverLIN2412U = true;
        }

        /// <summary>
        /// Like the other Get buttons, this only sets a start flag and returns at once.
        /// </summary>
        private void btn_getrecords_Click(object sender, EventArgs e)
        {
            startGetRecords = true;
            return;
        }

        private void btnSetDateTime_Click(object sender, EventArgs e)
        {
            btnSetDateTime2_Click(sender, e);
            return;
        }






        /// <summary>
        /// Starts the set-date-and-time sequence by putting chainState at 2000. A non-zero
        /// chainState means a sequence is already running, so the click is ignored then.
        /// </summary>
        private void btnSetDateTime2_Click(object sender, EventArgs e)
        {
            if (chainState != 0)
                return;

            chainState = 2000;
        }

 

        /// <summary>
        /// button4GetDateTime_Click sends its clicks here too, so both buttons raise the same flag.
        /// </summary>
        private void btnGetDateTime_Click(object sender, EventArgs e)
        {
            startGetDateTime = true;
        }



        private void button4GetDateTime_Click(object sender, EventArgs e)
        {
            btnGetDateTime_Click(sender, e);
        }

        /// <summary>
        /// Asks for the count of data-log records by raising startGetNumberDataLogRecs.
        /// </summary>
        private void btnGetData_Click(object sender, EventArgs e)
        {
            startGetNumberDataLogRecs = true;
        }

        /// <summary>
        /// Checks the password, the length and the characters before it hands the new serial number
        /// on through sSetSerialNumber and startSetSerialNumber.
        /// </summary>
        private void btnSetSerialNumber_Click(object sender, EventArgs e)
        {
            // Contains, not an equality test, so the fixed code may sit anywhere within longer
            // text in the box.
            if (!textBoxPasswordSNchange.Text.Contains("6071"))
            {
                MessageBox.Show("Must enter password to change serial number");
                return;
            }

            // Exactly six characters, with leading zeros kept; for example "123" is refused and
            // "000123" is accepted.
            if (textBoxSetSN.Text.Length != 6)
            {
                MessageBox.Show("Must enter 6 characters Example: 000123");
                return;
            }
            // '|' is the only character rejected, even though the message says numbers or letters
            // only.
            if (textBoxSetSN.Text.Contains("|"))
            {
                MessageBox.Show("Must contains numbers or letters only.");
                return;
            }
            sSetSerialNumber = textBoxSetSN.Text;
            startSetSerialNumber = true;
        }

        /// <summary>
        /// Turns the measured clock period in seconds into a two-digit hex calibration byte,
        /// sseikoCal. Periods below 1 s are stored as 128 minus the step count, periods above 1 s
        /// as the step count itself, and exactly 1 s as 00.
        /// </summary>
        private void btnSetSeikoCal_Click(object sender, EventArgs e)
        {
            //  0.999805 to 1.000192 seonds

            double sp;
            // TryParse uses the current culture, so a decimal comma may be needed on some systems;
            // any text it cannot parse leaves sp at 0.
            double.TryParse(textBoxSeikoPeriod.Text, out sp);   // not a number: 0, so out of range below
            int spp = 0;
            // After an out-of-range value the method still runs on below: label17 shows "00" and
            // startSetSeikoCal is raised.
            if (sp < 0.999805 || sp > 1.000192)
            {
                MessageBox.Show("Input must be between 0.999805 to 1.000192 seconds.  Check your measurement setup");
                
                sseikoCal = "00";
            }
            else if (sp == 1.000000)
            {
                // An exact 1.000000 sends "00", the same byte an out-of-range entry leaves behind.
                spp = 0;
                sseikoCal = spp.ToString("X2");
            }
            else
                if (sp < 1.0)
                {
                    // Counts steps of the fixed size 3.052 per million of sp. For example, 0.9999
                    // gives 0.0001 / (0.9999 x 3.052e-6), about 32.77, which Convert.ToInt32
                    // rounds to 33.
                    sp = ((1 - sp) / (sp * (3.052 / 1000000)));
                    spp = Convert.ToInt32(sp);
                    if (spp > 127)
                    {
                        MessageBox.Show("Error < -127");
                        return;

                    }
                    // The fast side is stored below 128; 33 steps becomes 128 - 33 = 95, shown as
                    // "5F". The range check above keeps the count near 64 at most, so this stays
                    // between 0x40 and 0x7F.
                    spp = (128 - spp);
                    sseikoCal = spp.ToString("X2");
                }
                else
                {
                    // The slow side uses the same step size; for example, 1.0001 gives about
                    // 32.76, which rounds to 33 and is shown as "21".
                    sp = ((sp - 1) / (sp * (3.052 / 1000000)));
                    spp = Convert.ToInt32(sp);
                    if (spp > 127)
                    {
                        MessageBox.Show("Error > 127");
                        return;

                    }

                    sseikoCal = spp.ToString("X2");
                }

            // Shows the byte about to be sent, so the user can see it before the unit is written.
            label17.Text = sseikoCal;

            // Raises the flag only; the value to send has to be in sseikoCal before this point.
            startSetSeikoCal = true;
        }

        private void btnGetSeikoCal_Click(object sender, EventArgs e)
        {
            startGetSeikoCal = true;
        }

        private void btnSetClockCalibration_Click(object sender, EventArgs e)
        {
            textBoxSeikoPeriod.Text = txtBoxMeasuredPeriod.Text;
            btnSetSeikoCal_Click(sender, e);
        }

        private void btnGetClockCalibration_Click(object sender, EventArgs e)
        {
            btnGetSeikoCal_Click(sender, e);
        }






        /// <summary>
        /// Sets cancel_flag for whatever running sequence checks it; nothing in this handler stops
        /// work on its own.
        /// </summary>
        private void btn_cancel_Click(object sender, EventArgs e)
        {
            cancel_flag = true;
        }

        private void btn_comkey_Click(object sender, EventArgs e)
        {
            startGetRecords = true;
        }


        /// <summary>
        /// Unlike button1Discover_Click, this has no busy check, and it forces chainState back to
        /// 0, so any chain sequence in progress is dropped.
        /// </summary>
        private void button3Discover_Click(object sender, EventArgs e)
        {
            startDiscoverLIN2412U = true;
            chainState = 0;
        }

        /// <summary>
        /// Copies the second box into textBoxSetSN, so the checks in btnSetSerialNumber_Click apply
        /// to it unchanged.
        /// </summary>
        private void btnSetSN2_Click(object sender, EventArgs e)
        {
            textBoxSetSN.Text = textBoxSN2.Text;
            btnSetSerialNumber_Click(sender, e);
        }

        private void button5GetSN_Click(object sender, EventArgs e)
        {
            startGetRecords = true;
        }







        /// <summary>
        /// Either loads a saved .tdf file, or starts a download from the unit after checking that
        /// the link is idle, connected, and that a battery S/N has been entered. A download goes to
        /// the DDR path when cbDDRreport is ticked, and to chain state 100 otherwise.
        /// </summary>
        private void btnLoadDataFrom_Click(object sender, EventArgs e)
        {
            if (radFromDisc.Checked)
            {
                btnLoadFile_Click(sender, e);
                return;
            }
            if (radFromAnalyzer.Checked)
            {
                // A running sequence makes the click do nothing, with no message shown.
                if (chainState != 0)
                    return;

                if (!connectedToUnit)
                {
                    MessageBox.Show("Press the Connect button first.");
                    return;
                }

                // Counts leading spaces only, so a box holding nothing but spaces counts as empty,
                // while a tab or any other character counts as text.
                int whitespacectr = 0;
                bool hasText = false;
                if (textBoxBatterySN.Text.Length != 0)
                    while (whitespacectr < textBoxBatterySN.Text.Length)
                    {
                        if (textBoxBatterySN.Text[whitespacectr] != ' ')
                        {
                            hasText = true;
                            break;
                        }
                        whitespacectr++;
                    }
                if (hasText)
                {
                    sbatterySN = textBoxBatterySN.Text;
                    sbatteryModel = textBoxBatteryModel.Text;

                    // The DDR path goes through btnDDR_Rquestion_Click, which clears textBox1 and
                    // raises startGetDDRdata; chainState is left at 0.
                    if (cbDDRreport.Checked)
                    {
                        btnDDR_Rquestion_Click(sender, e);
                        return;
                    }

                    // 100 is the entry state of the record download.
                    chainState = 100;
                    return;
                }

                MessageBox.Show("Enter a Battery Serial Number before proceeding.");
            }
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Runs the whole load and CSV export for the file the user picks. The Print button is
        /// enabled afterwards even if the file's checksum did not match, but a file that cannot be
        /// parsed throws before this point.
        /// </summary>
        private void btnLoadFile_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            // The current directory is the root folder set in Form1_Load, so the dialog opens in
            // the data folder under it.
            openFileDialog.InitialDirectory = Path.Combine(Directory.GetCurrentDirectory(), dataFileFolder);
            openFileDialog.Filter = "Test data files (*.tdf)|*.tdf";
            if (openFileDialog.ShowDialog() != DialogResult.OK)
                return;

            LoadAndParse_tdfFile_CreateCSVfile(openFileDialog.FileName);
            btnPrintReport.Enabled = true;
        }

        /// <summary>
        /// Compares the typed text with groupBox1's caption; a match shows groupBox1 and panel1,
        /// which are otherwise left hidden.
        /// </summary>
        private void textBoxBatterySN_TextChanged(object sender, EventArgs e)
        {
            if (textBoxBatterySN.Text == groupBox1.Text)
            {
                groupBox1.Visible = true;
                panel1.Visible = true;
                // Grows the window so both shown panels fit: the width reaches panel1's right
                // edge, and the height reaches the lower of the two bottoms plus the status strip.
                ClientSize = new Size(panel1.Right, Math.Max(groupBox1.Bottom, panel1.Bottom) + statusStrip1.Height);
            }
        }

        /// <summary>
        /// Enter in the battery S/N box acts like the Load button.
        /// </summary>
        private void textBoxBatterySN_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Enter)
                btnLoadDataFrom_Click(sender, e);
        }

        private void textBoxPasswordSNchange_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Enter)
                btnSetSN2_Click(sender, e);
        }

        private void textBoxBatterySN_MouseUp(object sender, MouseEventArgs e)
        {
            textBoxBatterySN.SelectAll();
        }

        /// <summary>
        /// Saves the port name and the unit's model and version as two CRLF-ended lines;
        /// configFileName is resolved against the root folder made current in Form1_Load.
        /// </summary>
        void WriteConfigFile()
        {
            File.WriteAllText(configFileName, serialPort1.PortName + "\r\n" + sunit_modelAndVersion + "\r\n");
        }

        // The test record, the reply to "r0":
        // <unit S/N, 6 characters>,<test date and time YYMMDDhhmm>,<record type>,<operator mode>,
        // <test volts>,<test amps in tenths>,<amps resolution>,<C1 in tenths of a percent>,
        // <EPV in hundredths of a volt>,<run time in tenths of minutes, -1 none>,
        // <flags: 1 C1 passes at 80%, 2 C1 passes at 85%>,<datalogger multiplier>
        bool ParseDataRecord(string xmodel, string xrecord, ref string xtext)
        {
            // Any record that does not split into exactly 12 comma fields, with a 6-character S/N
            // and a 10-character date, is refused before any field is stored.
            string[] field = xrecord.Split(',');
            // The length checks make the Substring calls below safe; a parse failure after them
            // can still leave the earlier fields already overwritten when false is returned.
            if (field.Length != 12 || field[0].Length != 6 || field[1].Length != 10)
                return false;

            try
            {
                str_unit_SN = field[0];
                str_unit_testyear = field[1].Substring(0, 2);
                str_unit_testmonth = field[1].Substring(2, 2);
                str_sunit_testdate_us = field[1].Substring(4, 2);
                str_unit_testhour = field[1].Substring(6, 2);
                str_unit_testmin = field[1].Substring(8, 2);
                // Year, month and day are passed as the two-digit text from the record; only the
                // hour and minute stay as text in sunit_testtime.
                sunit_testdate_dt = misc.Convert_yearmonthdateStringToDateTime(str_unit_testyear, str_unit_testmonth, str_sunit_testdate_us);
                sunit_testtime = str_unit_testhour + ":" + str_unit_testmin;
                str_rectype = field[2];
                operatorMode = int.Parse(field[3]);
                unit_testvolt = int.Parse(field[4]);
                unit_testamps = int.Parse(field[5]);
                ampsResolution = double.Parse(field[6], CultureInfo.InvariantCulture);
                unit_C1percent = int.Parse(field[7]);
                // EPV comes in hundredths of a volt; for example, "1285" becomes 12.85.
                unit_EPV = int.Parse(field[8]) / 100.0;
                unit_tenthsMins = int.Parse(field[9]);
                unit_flags = int.Parse(field[10]);
                dataloggerMultiplier = int.Parse(field[11]);
            }
            catch (Exception)
            {
                return false;
            }

            // For example, flags 3 sets both booleans; the 85 percent flag alone picks the pass
            // value.
            unit_C1_80percent = (unit_flags & 1) != 0;
            unit_C1_85percent = (unit_flags & 2) != 0;
            // Pass values are kept in tenths of a percent, the same unit as unit_C1percent: 850
            // when bit 2 is set, 800 otherwise, so flags 0 and flags 1 both give 800.
            C1_percentPassValue = unit_C1_85percent ? 850 : 800;

            // Builds the one-line summary; C1 is shown in percent, so a stored 812 prints as
            // "81.2%".
            xtext = xmodel + " S/N " + str_unit_SN + "  " + sunit_testdate_dt + " " + sunit_testtime + "  " +
                unit_testvolt.ToString() + "V" + Convert_unit_testamps_toString() + "A  C1 " + (unit_C1percent / 10.0).ToString("0.0") + "%";
            return true;
        }

        // Each "D" reply in strdataArray holds up to 16 samples of 4 ASCII hex characters, high byte first.
        int Convert_strdataArrayTovoltageDataPoints(int xcount)
        {
            // Decodes the saved "D" replies into voltageDataPoints, stopping after xcount samples,
            // and returns how many it actually stored. As a side effect it rebuilds
            // sgiantDataRecord from the same replies.
            int count = 0;
            int[] sample = new int[2];

            for (int reply = 0; reply < strdataIndx1; reply++)
            {
                string s = strdataArray[reply];
                misc.RemoveAll_CRLFBELL(ref s);
                sgiantDataRecord += s + "\r\n\u0007";

                // Moves through each reply four characters at a time, and a tail shorter than four
                // characters is skipped; once count reaches xcount the remaining replies add
                // nothing more.
                for (int i = 0; i + 4 <= s.Length && count < xcount; i += 4)
                {
                    misc.ConvertAsciiHexToInts(s, ref sample, 2, i);
                    // Joins the two decoded bytes high byte first; for example, "01A3" gives 1 <<
                    // 8 | 0xA3 = 419.
                    voltageDataPoints[count++] = (sample[0] << 8) | sample[1];
                }
            }
            // This can be less than xcount when the replies hold fewer samples than the count line
            // claimed.
            return count;
        }

        // Reads the .tdf file that state 10500 writes and writes its samples beside it as .csv.
        void LoadAndParse_tdfFile_CreateCSVfile(string xpath)
        {
            string content = File.ReadAllText(xpath);
            string crc = String.Empty;
            // ExtractNextArg takes the checksum off the front of content, so the CRC below is
            // computed over the rest of the file only.
            misc.ExtractNextArg(ref content, ref crc);
            // A mismatch does not stop the load; it only sets fileMayHaveBeenTampered and the
            // warning text for the report.
            fileMayHaveBeenTampered = crc != crc32.ComputeChecksum(content).ToString();
            sfileMayHaveBeenTampered = fileMayHaveBeenTampered ? "Warning: this data file may have been tampered with." : String.Empty;

            // StringSplitOptions.None keeps empty records, so the fixed line offsets used below
            // stay correct.
            string[] lines = content.Split(new string[] { "\r\n\u0007" }, StringSplitOptions.None);
            string fileType = String.Empty;
            string text = String.Empty;
            sbatterySN = lines[0];
            // Splits the first record at '|' into sbatterySN and fileType.
            misc.ExtractNextArg(ref sbatterySN, ref fileType, "|");
            // A file type matching none of these leaves modelNumber at whatever it held before.
            if (fileType == sCDorvorixBC6000FileTypeA || fileType == sCDorvorixBC6000FileTypeB)
                modelNumber = sCDorvorixBC6000ModelName;
            if (fileType == sCDorvorixBC7000FileTypeB)
                modelNumber = sCDorvorixBC7000ModelName;
            if (fileType == sCDorvorixBC8000FileTypeB)
                modelNumber = sCDorvorixBC8000ModelName;

            sunit_data_record = lines[1];
            // The result is not checked, so a bad test record leaves the fields it had already
            // reached and an empty text.
            ParseDataRecord(modelNumber, sunit_data_record, ref text);
            sunit_voltDataRecCount = lines[2];

            int line = 3;
            // Every line up to the first one starting "e001," is a D reply; lines past
            // STRDATALIMIT are skipped but still scanned. The file has to contain an e001 line,
            // because the loop stops only there.
            for (strdataIndx1 = 0; !lines[line].StartsWith("e001,"); line++)
            {
                if (strdataIndx1 < STRDATALIMIT)
                    strdataArray[strdataIndx1++] = lines[line];
            }
            sgiantDataRecord = String.Empty;
            // The count line is trusted as the upper limit, and the return value is the number
            // actually decoded.
            voltageRecordsRetrieved = Convert_strdataArrayTovoltageDataPoints(int.Parse(sunit_voltDataRecCount));

            // e001: <version>,<datalogger multiplier>,<run time>,<1 when the run time is in hours>
            string[] extended = lines[line].Substring("e001,".Length).Split(',');
            // These defaults hold for any e001 line that does not carry exactly four fields.
            extendedDischargeVerString = String.Empty;
            dischrg_MinHrs = 0;
            userEntereddatalog_dischrg_mode_hrs = false;
            // The fields are the version, datalogger multiplier, run time and hours flag, and they
            // override the multiplier taken from the test record.
            if (extended.Length == 4)
            {
                extendedDischargeVerString = extended[0];
                dataloggerMultiplier = int.Parse(extended[1]);
                dischrg_MinHrs = double.Parse(extended[2], CultureInfo.InvariantCulture);
                userEntereddatalog_dischrg_mode_hrs = extended[3] == "1";
            }
            // Fixed offsets after e001: the bcr001 line comes next and the f001 battery model line
            // comes two lines after that, with the line between them not read here.
            sunit_modelAndVersion = lines[line + 1].Substring("bcr001,".Length);
            // The prefix is cut by length without being checked, so the line must start with
            // exactly "f001,batteryModel,".
            sbatteryModel = lines[line + 3].Substring("f001,batteryModel,".Length);
            loadedFileName = xpath;

            // Each sample is secondsPerSample after the one before; for example, at 60 s the
            // sample with index 90 is written as "01:30:00".
            int secondsPerSample = misc.ExtendedDischargeMultiplierToSeconds(dataloggerMultiplier, extendedDischargeVerString);
            StreamWriter csv = new StreamWriter(Path.ChangeExtension(xpath, ".csv"));
            for (int i = 0; i < voltageRecordsRetrieved; i++)
            {
                // Each row is the elapsed time, then the raw count times picADvoltsPerCount with
                // two decimals and a '.' point, whatever the culture.
                csv.WriteLine(TimeSpan.FromSeconds(i * secondsPerSample).ToString() + "," +
                    (voltageDataPoints[i] * picADvoltsPerCount).ToString("0.00", CultureInfo.InvariantCulture));
            }
            csv.Close();
        }

        // sunit_modelAndVersion is "<model> Vx.yy-nn", nn being the generation of the unit's USB data.
        bool USB_Gen003_or_greater()
        {
            int generation;
            // Reads the number after the last '-'; for example, "... V1.02-03" gives 3, which is
            // true. A value with no '-' tries to parse the whole string and so normally gives
            // false.
            return int.TryParse(sunit_modelAndVersion.Substring(sunit_modelAndVersion.LastIndexOf('-') + 1), out generation) && generation >= 3;
        }


        #region BatchDDRdownload

        /// <summary>
        /// Clears the text log before raising startGetDDRdata, so only this download's messages
        /// show in it.
        /// </summary>
        private void btnDDR_Rquestion_Click(object sender, EventArgs e)
        {
            textBox1.Clear();

            startGetDDRdata = true;
        }

        /// <summary>
        /// Formats unit_testamps, which is held in tenths, following ampsResolution. For example,
        /// 120 gives " 12.0" at 0.1 and " 12" at 1; any other resolution gives the raw tenths "120"
        /// with no leading space.
        /// </summary>
        string Convert_unit_testamps_toString()
        {
            double unit_amps;
            string amps_string = string.Empty;

            unit_amps = unit_testamps;

            unit_amps = (double)((double)unit_amps / (double)10);
            amps_string = unit_testamps.ToString();
            // Exact double comparisons, so only the values 0.1 and 1.0 as parsed from the record
            // pick a format.
            if (ampsResolution == 0.1)
                amps_string = unit_amps.ToString(" 0.0");
            if(ampsResolution==1)
                amps_string = unit_amps.ToString(" 0");


            return amps_string;
        }
        /// <summary>
        /// Decodes the hex text of a DDR download into the ddrFlagByte, ddrTimeStamp, ddrVolts and
        /// ddrAmps arrays and sets ddrRecordsRead. It also builds ddr_start_time, ddr_end_time and
        /// ddrcsvFileName from ddr_raw_time. It returns -1 when the data fails the first check and
        /// 0 otherwise.
        /// </summary>
        int Parse_DDR_hexascii()
        {
            int i, xsize, k;
            int zeroByteCtr = 0;

            int AscHexToByte_result, t;
            int ddrVoltst, ddrAmpst;
            bool lastDDRrecordFound = false;
            // The '$' markers that serialPort1_DataReceived adds, and the CR, LF and BEL
            // characters, are removed first so that every character left is a hex digit and pairs
            // stay in step.
            ddr_raw_data = ddr_raw_data.Replace("$", "");
            misc.RemoveAll_CRLFBELL(ref ddr_raw_data);


        #region custom DDR demo data

            // When the battery S/N box holds one of two fixed test phrases, the received data is
            // replaced by a built-in sample, so the parser can run without a unit.
            if (textBoxBatterySN.Text == "invalid report A5good")
            {
                string xddr = "A500000059050000" +
                    "A5010A0069061A00A50114004F061A00A5011E0050061A00A50128004F061A00A50132004F061A00A5013C0050061A00A501460050061A00A501500050061A00A5015A0050061A00A501640051061A00A5016E0051061A00A501780051061A00A501820051061A00A5018C0051061A00A501960051061A00A501A00051061A00A501AA0052061A00A501B40051061A00A501BE0052061A00A501C80052061A00A501D20052061A00A501DC0052061A00A501E60052061A00A501F00052061A00A501FA0051061A00A501040152061A00A5010E0152061A00A501180152061A00A501220152061A00A5012C0152061A00A501360152061A00A501400152061A00A5014A0152061A00A501540152061A00A5015E0152061A00A501680152061A00A501720152061A00A5017C0152061A00A501860152061A00A501900152061A00A5019A0152061A00A501A40152061A00A501AE0152061A00A501B80152061A00A501C20152061A00A501CC0152061A00A501D60152061A00A501E00152061A00A501EA0152061A00A501F40152061A00A501FE0152061A00A501080252061A00A501120252061A00A5011C0253061A00A501260253061A00A501300252061A00A5013A0252061A00A501440253061A00A5014E0252061A00A501580253061A00A501620252061A00A5016C0252061A00A501760252061A00A501800252061A00A5018A0252061A00A501940252061A00A5019E0252061A00A501A80252061A00A501B20252061A00A501BC0252061A00A501C60253061A00A501D00252061A00A501DA0253061A00A501E40253061A00A501EE0253061A00A501F80253061A00A501020353061A00A5010C0353061A00A501160353061A00A501200353061A00A5012A0353061A00A501340353061A00A5013E0353061A00A501480353061A00A501520353061A00A5015C0353061A00A501660353061A00A501700353061A00A5017A0353061A00A501840353061A00A5018E0353061A00A501980353061A00A501A20353061A00A501AC0353061A00A501B60353061A00A501C00353061A00A501CA0353061A00A501D40353061A00A501DE0353061A00A501E80353061A00A501F20353061A00A501FC0353061A00A501060453061A00A501100453061A00A5011A0453061A00A501240453061A00A5012E0453061A00A501380453061A00A501420453061A00A5014C0453061A00A501560453061A00A501600453061A00A5016A0454061A00A501740453061A00A5017E0453061A00A501880453061A00A501920453061A00A5019C0453061A00A501A60453061A00A501B00453061A00A501BA0453061A00A501C40453061A00A501CE0453061A00A501D80453061A00A501E20453061A00A501EC0453061A00A501F60453061A00A501000553061A00A5010A0553061A00A501140553061A00A5011E0553061A00A501280553061A00A501320553061A00A5013C0553061A00A501460553061A00A501500553061A00A5015A0553061A00A501640553061A00A5016E0553061A00A501780553061A00A501820553061A00A5018C0553061A00A501960554061A00A501A00553061A00A501AA0553061A00A501B40553061A00A501BE0553061A00A501C80554061A00A501D20553061A00A501DC0554061A00A501E60553061A00A501F00553061A00A501FA0553061A00A501040654061A00A5010E0653061A00A501180654061A00A501220653061A00A5012C0654061A00A501360653061A00A501400654061A00A5014A0653061A00A501540653061A00A5015E0653061A00A501680654061A00A501720653061A00A5017C0653061A00A501860654061A00A501900653061A00A5019A0654061A00A501A40653061A00A501AE0654061A00A501B80654061A00A501C20654061A00A501CC0653061A00A501D60654061A00A501E00653061A00A501EA0653061A00A501F40654061A00A501FE0653061A00A501080754061A00A501120754061A00A5011C0754061A00A501260754061A00A501300753061A00A5013A0753061A00A501440753061A00A5014E0754061A00A501580754061A00A501620753061A00A5016C0753061A00A501760753061A00A501800753061A00A5018A0753061A00A501940753061A00A5019E0753061A00A501A80753061A00A501B20753061A00A501BC0754061A00A501C60754061A00A501D00754061A00A501DA0754061A00A501E40754061A00A501EE0753061A00A501F80754061A00A501020853061A00A5010C0854061A00A501160853061A00A501200854061A00A5012A0854061A00A501340853061A00A5013E0854061A00A501480853061A00A501520854061A00A5015C0854061A00A501660854061A00A501700854061A00A5017A0854061A00A501840854061A00A5018E0854061A00A501980854061A00A501A20854061A00A501AC0854061A00A501B60854061A00A501C00854061A00A501CA0853061A00A501D40854061A00A501DE0854061A00A501E80854061A00A501F20853061A00A501FC0854061A00A501060954061A00A501100954061A00A5011A0953061A00A501240954061A00A5012E0954061A00A501380954061A00A501420954061A00A5014C0954061A00A501560954061A00A501600954061A00A502600954061A00A5030A0054061A00A503140054061A00A5031E0054061A00A503280054061A00A503320054061A00A5033C0053061A00A503460053061A00A503500054061A00A5035A0054061A00A503640053061A00A5036E0054061A00A503780054061A00A503820054061A00A5038C0053061A00A503960054061A00A503A00054061A00A503AA0054061A00A503B40054061A00A503BE0054061A00A503C80054061A00A503D20054061A00A503DC0053061A00A503E60054061A00A503F00054061A00A503FA0053061A00A503040154061A00A5030E0154061A00A503180153061A00A503220154061A00A5032C0153061A00A503360154061A00A503400154061A00A5034A0154061A00A503540154061A00A5035E0154061A00A503680154061A00A503720154061A00A5037C0154061A00A503860154061A00A503900154061A00A5039A0154061A00A503A40154061A00A503AE0154061A00A503B80153061A00A503C20154061A00A503CC0154061A00A503D60154061A00A503E00154061A00A503EA0154061A00A503F40154061A00A503FE0154061A00A503080254061A00A503120254061A00A5031C0254061A00A503260254061A00A503300254061A00A5033A0254061A00A503440254061A00A5034E0254061A00A503580254061A00A503620254061A00A5036C0254061A00A503760253061A00A503800254061A00A5038A0254061A00A503940254061A00A5039E0254061A00A503A80254061A00A503B20254061A00A503BC0254061A00A503C60254061A00A503D00254061A00A503DA0254061A00A503E40254061A00A503EE0254061A00A503F80254061A00A503020354061A00A5030C0354061A00A503160354061A00A503200354061A00A5032A0354061A00A503340354061A00A5033E0354061A00A503480354061A00A503520354061A00A5035C0354061A00A503660354061A00A503700354061A00A5037A0354061A00A503840354061A00A5038E0354061A00A503980354061A00A503A20354061A00A503AC0354061A00A503B60354061A00A503C00354061A00A503CA0354061A00A503D40354061A00A503DE0354061A00A503E80354061A00A503F20354061A00A503FC0354061A00A503060454061A00A503100454061A00A5031A0454061A00A503240454061A00A5032E0454061A00A503380455061A00A503420454061A00A5034C0454061A00A503560454061A00A503600454061A00A5036A0454061A00A503740454061A00A5037E0454061A00A503880454061A00A503920452061A00A5039C0453061A00A503A60453061A00A503B00453061A00A503BA0453061A00A503C40453061A00A503CE0453061A00A503D80453061A00A503E20453061A00A503EC0454061A00A503F60453061A00A503000553061A00A5030A0553061A00A503140553061A00A5031E0553061A00A503280553061A00A503320553061A00A5033C0554061A00A503460553061A00A503500553061A00A5035A0553061A00A503640553061A00A5036E0552061A00A503780553061A00A503820553061A00A5038C0553061A00A503960553061A00A503A00553061A00A503AA0553061A00A503B40553061A00A503BE0553061A00A503C80553061A00A503D20553061A00A503DC0553061A00A503E60553061A00A503F00553061A00A503FA0553061A00A503040653061A00A5030E0653061A00A503180653061A00A503220653061A00A5032C0653061A00A503360653061A00A503400653061A00A5034A0653061A00A503540653061A00A5035E0653061A00A503680653061A00A503720653061A00A5037C0653061A00A503860653061A00A503900653061A00A5039A0653061A00A503A40653061A00A503AE0653061A00A503B80653061A00A503C20653061A00A503CC0653061A00A503D60653061A00A503E00653061A00A503EA0653061A00A503F40653061A00A503FE0653061A00A503080754061A00A503120753061A00A5031C0753061A00A503260753061A00A503300753061A00A5033A0753061A00A503440753061A00A5034E0753061A00A503580754061A00A503620753061A00A5036C0752061A00A503760753061A00A503800753061A00A5038A0753061A00A503940753061A00A5039E0752061A00A503A80753061A00A503B20753061A00A503BC0752061A00A503C60753061A00A503D00753061A00A503DA0753061A00A503E40753061A00A503EE0753061A00A503F80753061A00A503020853061A00A5030C0853061A00A503160853061A00A503200853061A00A5032A0853061A00A503340853061A00A5033E0853061A00A503480853061A00A503520853061A00A5035C0854061A00A503660853061A00A503700853061A00A5037A0854061A00A503840853061A00A5038E0853061A00A503980853061A00A503A20853061A00A503AC0853061A00A503B60853061A00A503C00853061A00A503CA0853061A00A503D40854061A00A503DE0853061A00A503E80853061A00A503F20853061A00A503FC0853061A00A503060953061A00A503100953061A00A5031A0953061A00A503240953061A00A5032E0953061A00A503380953061A00A503420953061A00A5034C0953061A00A503560953061A00A503600953061A00A504600953061A000000000000000000FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";
                ddr_raw_data = xddr.Replace(" ", "");
                ddrLogRecIndex = 483;		//bring up graph immediately - after load from unit.  SN from ddr=27000


            }
            if (textBoxBatterySN.Text == "invalid report A5bad")
            {
                string xddr = "A500000059050000" +
                    "A5010A0069061A00A50114004F061A00A5011E0050061A00A50128004F061A00A50132004F061A00A5013C00500A501500050061A00A5015A0050061A00A501640051061A00A5016E0051061A00A501780051061A00A501820051061A00A5018C0051061A00A501960051061A00A501A00051061A00A501AA0052061A00A501B40051061A00A501BE0052061A00A501C80052061A00A501D20052061A00A501DC0052061A00A501E60052061A00A501F00052061A00A501FA0051061A00A501040152061A00A5010E0152061A00A501180152061A00A501220152061A00A5012C0152061A00A501360152061A00A501400152061A00A5014A0152061A00A501540152061A00A5015E0152061A00A501680152061A00A501720152061A00A5017C0152061A00A501860152061A00A501900152061A00A5019A0152061A00A501A40152061A00A501AE0152061A00A501B80152061A00A501C20152061A00A501CC01520A501E00152061A00A501EA0152061A00A501F40152061A00A501FE0152061A00A501080252061A00A501120252061A00A5011C0253061A00A501260253061A00A501300252061A00A5013A0252061A00A501440253061A00A5014E0252061A00A501580253061A00A501620252061A00A5016C0252061A00A501760252061A00A501800252061A00A5018A0252061A00A501940252061A00A5019E0252061A00A501A80252061A00A501B20252061A00A501BC0252061A00A501C60253061A00A501D00252061A00A501DA0253061A00A501E40253061A00A501EE0253061A00A501F80253061A00A501020353061A00A5010C0353061A00A501160353061A00A501200353061A00A5012A0353061A00A501340353061A00A5013E0353061A00A501480353061A00A501520353061A00A5015C03530A501700353061A00A5017A0353061A00A501840353061A00A5018E0353061A00A501980353061A00A501A20353061A00A501AC0353061A00A501B60353061A00A501C00353061A00A501CA0353061A00A501D40353061A00A501DE0353061A00A501E80353061A00A501F20353061A00A501FC0353061A00A501060453061A00A501100453061A00A5011A0453061A00A501240453061A00A5012E0453061A00A501380453061A00A501420453061A00A5014C0453061A00A501560453061A00A501600453061A00A5016A0454061A00A501740453061A00A5017E0453061A00A501880453061A00A501920453061A00A5019C0453061A00A501A60453061A00A501B00453061A00A501BA0453061A00A501C40453061A00A501CE0453061A00A501D80453061A00A501E20453061A00A501EC04530A501000553061A00A5010A0553061A00A501140553061A00A5011E0553061A00A501280553061A00A501320553061A00A5013C0553061A00A501460553061A00A501500553061A00A5015A0553061A00A501640553061A00A5016E0553061A00A501780553061A00A501820553061A00A5018C0553061A00A501960554061A00A501A00553061A00A501AA0553061A00A501B40553061A00A501BE0553061A00A501C80554061A00A501D20553061A00A501DC0554061A00A501E60553061A00A501F00553061A00A501FA0553061A00A501040654061A00A5010E0653061A00A501180654061A00A501220653061A00A5012C0654061A00A501360653061A00A501400654061A00A5014A0653061A00A501540653061A00A5015E0653061A00A501680654061A00A501720653061A00A5017C06530A501900653061A00A5019A0654061A00A501A40653061A00A501AE0654061A00A501B80654061A00A501C20654061A00A501CC0653061A00A501D60654061A00A501E00653061A00A501EA0653061A00A501F40654061A00A501FE0653061A00A501080754061A00A501120754061A00A5011C0754061A00A501260754061A00A501300753061A00A5013A0753061A00A501440753061A00A5014E0754061A00A501580754061A00A501620753061A00A5016C0753061A00A501760753061A00A501800753061A00A5018A0753061A00A501940753061A00A5019E0753061A00A501A80753061A00A501B20753061A00A501BC0754061A00A501C60754061A00A501D00754061A00A501DA0754061A00A501E40754061A00A501EE0753061A00A501F80754061A00A501020853061A00A5010C08540A501200854061A00A5012A0854061A00A501340853061A00A5013E0854061A00A501480853061A00A501520854061A00A5015C0854061A00A501660854061A00A501700854061A00A5017A0854061A00A501840854061A00A5018E0854061A00A501980854061A00A501A20854061A00A501AC0854061A00A501B60854061A00A501C00854061A00A501CA0853061A00A501D40854061A00A501DE0854061A00A501E80854061A00A501F20853061A00A501FC0854061A00A501060954061A00A501100954061A00A5011A0953061A00A501240954061A00A5012E0954061A00A501380954061A00A501420954061A00A5014C0954061A00A501560954061A00A501600954061A00A502600954061A00A5030A0054061A00A503140054061A00A5031E0054061A00A503280054061A00A5033200540A503460053061A00A503500054061A00A5035A0054061A00A503640053061A00A5036E0054061A00A503780054061A00A503820054061A00A5038C0053061A00A503960054061A00A503A00054061A00A503AA0054061A00A503B40054061A00A503BE0054061A00A503C80054061A00A503D20054061A00A503DC0053061A00A503E60054061A00A503F00054061A00A503FA0053061A00A503040154061A00A5030E0154061A00A503180153061A00A503220154061A00A5032C0153061A00A503360154061A00A503400154061A00A5034A0154061A00A503540154061A00A5035E0154061A00A503680154061A00A503720154061A00A5037C0154061A00A503860154061A00A503900154061A00A5039A0154061A00A503A40154061A00A503AE0154061A00A503B80153061A00A503C201540A503D60154061A00A503E00154061A00A503EA0154061A00A503F40154061A00A503FE0154061A00A503080254061A00A503120254061A00A5031C0254061A00A503260254061A00A503300254061A00A5033A0254061A00A503440254061A00A5034E0254061A00A503580254061A00A503620254061A00A5036C0254061A00A503760253061A00A503800254061A00A5038A0254061A00A503940254061A00A5039E0254061A00A503A80254061A00A503B20254061A00A503BC0254061A00A503C60254061A00A503D00254061A00A503DA0254061A00A503E40254061A00A503EE0254061A00A503F80254061A00A503020354061A00A5030C0354061A00A503160354061A00A503200354061A00A5032A0354061A00A503340354061A00A5033E0354061A00A503480354061A00A5035203540A503660354061A00A503700354061A00A5037A0354061A00A503840354061A00A5038E0354061A00A503980354061A00A503A20354061A00A503AC0354061A00A503B60354061A00A503C00354061A00A503CA0354061A00A503D40354061A00A503DE0354061A00A503E80354061A00A503F20354061A00A503FC0354061A00A503060454061A00A503100454061A00A5031A0454061A00A503240454061A00A5032E0454061A00A503380455061A00A503420454061A00A5034C0454061A00A503560454061A00A503600454061A00A5036A0454061A00A503740454061A00A5037E0454061A00A503880454061A00A503920452061A00A5039C0453061A00A503A60453061A00A503B00453061A00A503BA0453061A00A503C40453061A00A503CE0453061A00A503D80453061A00A503E204530A503F60453061A00A503000553061A00A5030A0553061A00A503140553061A00A5031E0553061A00A503280553061A00A503320553061A00A5033C0554061A00A503460553061A00A503500553061A00A5035A0553061A00A503640553061A00A5036E0552061A00A503780553061A00A503820553061A00A5038C0553061A00A503960553061A00A503A00553061A00A503AA0553061A00A503B40553061A00A503BE0553061A00A503C80553061A00A503D20553061A00A503DC0553061A00A503E60553061A00A503F00553061A00A503FA0553061A00A503040653061A00A5030E0653061A00A503180653061A00A503220653061A00A5032C0653061A00A503360653061A00A503400653061A00A5034A0653061A00A503540653061A00A5035E0653061A00A503680653061A00A5037206530A503860653061A00A503900653061A00A5039A0653061A00A503A40653061A00A503AE0653061A00A503B80653061A00A503C20653061A00A503CC0653061A00A503D60653061A00A503E00653061A00A503EA0653061A00A503F40653061A00A503FE0653061A00A503080754061A00A503120753061A00A5031C0753061A00A503260753061A00A503300753061A00A5033A0753061A00A503440753061A00A5034E0753061A00A503580754061A00A503620753061A00A5036C0752061A00A503760753061A00A503800753061A00A5038A0753061A00A503940753061A00A5039E0752061A00A503A80753061A00A503B20753061A00A503BC0752061A00A503C60753061A00A503D00753061A00A503DA0753061A00A503E40753061A00A503EE0753061A00A503F80753061A00A5030208530A503160853061A00A503200853061A00A5032A0853061A00A503340853061A00A5033E0853061A00A503480853061A00A503520853061A00A5035C0854061A00A503660853061A00A503700853061A00A5037A0854061A00A503840853061A00A5038E0853061A00A503980853061A00A503A20853061A00A503AC0853061A00A503B60853061A00A503C00853061A00A503CA0853061A00A503D40854061A00A503DE0853061A00A503E80853061A00A503F20853061A00A503FC0853061A00A503060953061A00A503100953061A00A5031A0953061A00A503240953061A00A5032E0953061A00A503380953061A00A503420953061A00A5034C0953061A00A503560953061A00A503600953061A00A504600953061A000000000000000000FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";

                ddr_raw_data = xddr.Replace(" ", "");
            }

            #endregion

            // First pass: reads groups of 8 bytes. Groups that start with 0xA5 are skipped; the
            // first group that does not start with 0xA5 must have bytes that sum to 0x00 or
            // 0x0800, or the data is refused with -1.
            i = 0;
            k = 0;
            xsize = ddr_raw_data.Length;

            //Check if legit SN
            while (i < (xsize))
            {
                // Each call decodes the two hex characters at i into one byte, and i moves on by
                // 2.
                AscHexToByte_result = misc.AscHexToByte(ddr_raw_data, i);
                i += 2;
                t = AscHexToByte_result;


                t += misc.AscHexToByte(ddr_raw_data, i);
                i += 2;
                t += misc.AscHexToByte(ddr_raw_data, i);
                i += 2;
                t += misc.AscHexToByte(ddr_raw_data, i);
                i += 2;
                t += misc.AscHexToByte(ddr_raw_data, i);
                i += 2;
                t += misc.AscHexToByte(ddr_raw_data, i);
                i += 2;

                t += misc.AscHexToByte(ddr_raw_data, i);
                i += 2;

                t += misc.AscHexToByte(ddr_raw_data, i);
                i += 2;


                // Running out of data while every group starts with 0xA5 also leaves the loop with
                // no -1, so such data passes this check.
                if (AscHexToByte_result != 0xA5)
                {
                    //does not start with a5...
                    if (t != 0x00 && t != 0x0800) 
                    {
                        //This is not a legit SN
                        return -1;
                    }
                    else
                    {
                        //This is a legit SN
                        break;
                    }
                }
            }


            // Second pass: the array index k starts again at 0, so the arrays are filled from the
            // front and older entries past ddrRecordsRead are simply not used.
            i = 0;
            k = 0;
            xsize = ddr_raw_data.Length;
            ddrFlagByte.Initialize();
            ddrTimeStamp.Initialize();
            ddrAmps.Initialize();
            ddrVolts.Initialize();
            listBox2.Items.Add("RxLen " + ddr_raw_data.Length.ToString());

            while (i < xsize)
            {
                // Outside a record the scan moves one byte at a time until it finds 0xA5, so stray
                // bytes between records are skipped.
                AscHexToByte_result = misc.AscHexToByte(ddr_raw_data, i);
                i += 2;

                if (AscHexToByte_result == 0xA5)
                {
                    //starts with a5...

                    zeroByteCtr = 0;

                    // A record is 8 bytes: 0xA5, flag, then 16-bit time stamp, volts and amps,
                    // each low byte first.
                    ddrFlagByte[k] = misc.AscHexToByte(ddr_raw_data, i);

                    i += 2;

                    // A flag of 4 marks the final record; it is still stored, and the loop leaves
                    // after it is counted.
                    if (ddrFlagByte[k] == 4)   //last DDR record
                        lastDDRrecordFound = true;

                    ddrTimeStamp[k] = misc.AscHexToByte(ddr_raw_data, i);
                    i += 2;
                    t = misc.AscHexToByte(ddr_raw_data, i);
                    i += 2;
                    // Low byte first; for example, bytes 0A 00 give a time stamp of 10.
                    ddrTimeStamp[k] = ddrTimeStamp[k] + (t << 8);

                    ddrVoltst = misc.AscHexToByte(ddr_raw_data, i);
                    i += 2;
                    t = misc.AscHexToByte(ddr_raw_data, i);
                    i += 2;
                    // Hundredths of a volt; for example, bytes 2C 01 give 0x012C = 300, stored as
                    // 3.00 V. Amps below use the same scaling.
                    ddrVolts[k] = ((ddrVoltst + (t << 8))) * 0.01;          // In Volts
                    ddrAmpst = misc.AscHexToByte(ddr_raw_data, i);
                    i += 2;
                    t = misc.AscHexToByte(ddr_raw_data, i);
                    i += 2;
                    ddrAmps[k] = ((ddrAmpst+(t << 8)))*0.01;        // In Amps

                    k++;




                    // Caps k at DDR_MAX_RECORDS_SAFETY so the fixed-size arrays are never written
                    // past that count.
                    if (k >= DDR_MAX_RECORDS_SAFETY)            //safety lets not get too big
                        break;

                    // Keeps scanning until the record with flag 4 has been stored.
                    if (!lastDDRrecordFound)
                        continue;

                    listBox2.Items.Add("xindx1 " + i.ToString());

                    break;
                }
                else
                {
                    // Counts zero bytes seen since the last A5 record; a non-zero byte that is not
                    // 0xA5 does not reset the count, so the sixth such zero ends the scan.
                    if (AscHexToByte_result == 0x00)
                    {
                        zeroByteCtr++;
                        if (zeroByteCtr >= 6)
                        {
                            listBox2.Items.Add("xzeroByteCtr " + zeroByteCtr.ToString());
                            break;
                        }
                    }

                }
            }

            // ddrRecordsRead is the only count UpdateDDRresults trusts when it writes the CSV
            // rows.
            ddrRecordsRead = k;
            misc.RemoveAll_CRLFBELL(ref serialRxstring);

            ddr_raw_time = ddr_raw_time.Replace("$", "");
            misc.RemoveAll_CRLFBELL(ref ddr_raw_time);


            // The first 14 hex characters hold seven BCD bytes YYMMDDWWHHMMSS for the start time;
            // the two characters after them are skipped, and the end time starts at index 16.
            // ddr_raw_time must therefore be at least 30 characters long.
            string timestampstr = ddr_raw_time.Substring(0, 14);
            string DD=string.Empty;
            string HH=string.Empty;
            misc.Convert_BCD_YYMMDDWWHHMMSS_to_date_time_strings(timestampstr, ref DD, ref HH, true);
            ddr_start_time = DD + " " + HH;

            timestampstr = ddr_raw_time.Substring(16,14);
            DD = string.Empty;
            HH = string.Empty;
            misc.Convert_BCD_YYMMDDWWHHMMSS_to_date_time_strings(timestampstr, ref DD, ref HH, true);
            ddr_end_time = DD + " " + HH;

            // The BCD year has only two digits, so the century comes from the system clock to
            // build a four-digit year for the file name.
            int century = misc.GetSystemCentury();

            //ddr_raw_time: 140919151040
            ddrcsvFileName = ddr_raw_time.Substring(0, 14);
            // Drops the two WW characters at index 6, so YYMMDDWWHHMMSS becomes YYMMDDHHMMSS; with
            // century 20, that becomes 20YYMMDDHHMMSS.
            ddrcsvFileName = century.ToString() + ddrcsvFileName.Remove(6, 2);
            // Index 8 falls right after the eight-digit date, which gives 20YYMMDD_HHMMSS.csv.
            ddrcsvFileName = ddrcsvFileName.Insert(8, "_") + ".csv";

            // A relative path, resolved under the root folder made current in Form1_Load.
            ddrcsvFileName = _8000_DDRdataFileFolder + "\\" + ddrcsvFileName;

            // 0 only means the data passed the first check; ddrRecordsRead can still be 0.
            return 0;
        }

        // "cbDDRreport.Visible": a BC-8000 was found. "get DDR": its DDR download starts.
        // "parse DDR": the download is done and its records are written to the CSV file ddrcsvFileName.
        private void UpdateDDRresults(string text)
        {
            // Any call made off the UI thread is sent back through Invoke with the same text and
            // then returns; the UI-thread call does the work, so the controls are only touched
            // there.
            if (this.InvokeRequired)
            {
                this.Invoke(new UpdateDDRresultsCallBack(UpdateDDRresults), new object[] { text });
            }
            else if (text == "cbDDRreport.Visible")
            {
                cbDDRreport.Visible = true;
            }
            else if (text == "get DDR")
            {
                textBox1.AppendText("Getting DDR data\r\n");
            }
            else if (text == "parse DDR")
            {
                // Parsing runs on the UI thread, because Parse_DDR_hexascii writes to listBox2 and
                // reads textBoxBatterySN.
                if (Parse_DDR_hexascii() != 0)
                {
                    Updatelabel1("DDR data is not valid");
                    return;
                }

                // The CSV begins with four labelled lines for start, end, battery S/N and model,
                // then a column header, and then one row per record.
                string csv = "Start," + ddr_start_time + "\r\n" + "End," + ddr_end_time + "\r\n" +
                    "Battery S/N," + sbatterySN + "\r\n" + "Battery Model," + sbatteryModel + "\r\n" +
                    "Flag,Time Stamp,Volts,Amps\r\n";
                // Only the first ddrRecordsRead entries are written; volts and amps use two
                // decimals with a '.' point.
                for (int k = 0; k < ddrRecordsRead; k++)
                {
                    csv += ddrFlagByte[k].ToString() + "," + ddrTimeStamp[k].ToString() + "," +
                        ddrVolts[k].ToString("0.00", CultureInfo.InvariantCulture) + "," +
                        ddrAmps[k].ToString("0.00", CultureInfo.InvariantCulture) + "\r\n";
                }
                // WriteAllText replaces any file of the same name, so two downloads with the same
                // start time keep only the second.
                File.WriteAllText(ddrcsvFileName, csv);
                textBox1.AppendText("Written to " + ddrcsvFileName + "\r\n" + csv);
                btnPrintReport.Enabled = true;
            }
        }

        #endregion BatchDDRdownload
    }
}
