/*
 * Runs an endless serial-port state machine on a background worker that handles all talk with an
 * analyzer unit. The UI sets one of several start* flags. Idle state 0 picks one up every 500 ms,
 * clears it and its result field, and jumps to that command's block of states. Discovery walks the
 * entries of listBox1, opens each COM-named one at 38400 baud, and probes it with "\r" and
 * "?cofko\r" until a reply matches one of three model strings. The other blocks send a command,
 * wait on serialBellTrig or on a settling receive length, and leave a result field nonzero. Each
 * block finishes through state 90000 unless cancelled, and later blocks read modelNumber,
 * dataFileFolder, isBCmodelWandC and sunit_modelAndVersion, which only the discovery block sets
 * here.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BCReport
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// DoWork never returns. The while loop runs one state per pass: each case does a small
        /// piece of work, sets stateMachine000 and breaks. Locals such as discoverAttempts,
        /// analyzerCheckDelay, repliesLeft and i keep their values across passes, and that is how
        /// progress is carried from one state to the next.
        /// </summary>
        private void backgroundWorker_DiscoverLIN2412U_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // argstring and extstring are scratch buffers shared by the parsing in several states.
            // A value left in them by one state has no meaning to another.
            string argstring = string.Empty, extstring = string.Empty, versionStringPrecheck = string.Empty;
            string sget = string.Empty;
            int commport_index = 0, selectedComportIndex = 0;
            string currPortCandidate = string.Empty;
            // discoverAttempts counts full passes over the port list and is capped by
            // maxDiscoverAttempts at three. progress is recomputed in each state before its
            // UpdateProgress1 call.
            int discoverAttempts, maxDiscoverAttempts = 3, progress = 0;
            // analyzerCheckDelay counts probe transmissions on the current port. It is reset at
            // 221 and again on the first bell at 1000, and once it is above 3 the port is given
            // up. recordCount, repliesLeft, i and rxcount drive the discharge-data download, and i
            // also holds the list size in case 100.
            int analyzerCheckDelay = 0, recordCount = 0, repliesLeft = 0, i = 0, rxcount = 0;

            // alreadySwitched makes case 216 skip one extra candidate after a non-COM entry.
            // isBCmodelWandC is set by discovery and later adds a 100 ms pause after each "D"
            // request.
            bool alreadySwitched = false, isBCmodelWandC = false;

            discoverAttempts = 0;

            while (true)
            {
                // cancel_flag is checked at the top of every pass, so a cancel takes effect at the
                // next state boundary. The port is closed, progress and the label are reset, and
                // the machine returns to idle without passing through 90000. The current command's
                // result field keeps whatever value it had, and the same pass then runs the idle
                // state.
                if (cancel_flag == true)
                {
                    cancel_flag = false;
                    stateMachine000 = 0;
                    if (serialPort1.IsOpen)
                    {
                        serialPort1.Close();
                    }
                    UpdateProgress1(0);
                    Updatelabel1("Cancelled");
                    Updatebutton1DiscoverEnable();
                }

                // Every pass writes the port index, state and candidate to the debug view,
                // comma-separated, for example "1,221,COM4".
                UpdateDebugScreen(commport_index.ToString() + "," + stateMachine000.ToString() + "," + currPortCandidate.ToString());

                switch (stateMachine000)
                {
                    // Idle polls the start flags every 500 ms in a fixed priority order, and only
                    // the first set flag is taken per pass. A flag lower in the chain waits until
                    // the ones above it are clear. The taken flag is cleared and its result set to
                    // 0 before the jump, so a nonzero result afterwards belongs to this run.
                    case 0:
                        Thread.Sleep(500);
                        if (startDiscoverLIN2412U == true)
                        {
                            startDiscoverLIN2412U = false;
                            stateMachine000 = 100;
                            startDiscoverResult = 0;
                        }
                        else if (startGetRecords == true)
                        {
                            startGetRecords = false;
                            stateMachine000 = 2000;
                            startGetRecordsResult = 0;
                        }
                        else if (startMarkRecordPrinted == true)
                        {
                            startMarkRecordPrinted = false;
                            markRecordPrintedResult = 0;
                        }
                        else if (startSetDateTime == true)
                        {
                            startSetDateTime = false;
                            startSetDateTimeResult = 0;
                            stateMachine000 = 5000;
                        }
                        else if (startGetDateTime == true)
                        {
                            startGetDateTime = false;
                            startGetDateTimeResult = 0;
                            stateMachine000 = 6000;
                        }
                        else if (startSetSerialNumber == true)
                        {
                            startSetSerialNumber = false;
                            startSetSerialNumberResult = 0;
                            stateMachine000 = 7000;
                        }
                        else if (startSetSeikoCal == true)
                        {
                            startSetSeikoCal = false;
                            startSetSeikoCalResult = 0;
                            stateMachine000 = 8000;
                        }
                        else if (startGetSeikoCal == true)
                        {
                            startGetSeikoCal = false;
                            startGetSeikoCalResult = 0;
                            stateMachine000 = 9000;
                        }
                        else if (startGetNumberDataLogRecs == true)
                        {
                            startGetNumberDataLogRecs = false;
                            startGetNumberDataLogRecsResult = 0;
                            stateMachine000 = 10000;
                        }
                        else if (startGetExtendedDischargerParams == true)
                        {
                            startGetExtendedDischargerParams = false;
                            startGetExtendedDischargerParamsResult = 0;
                            stateMachine000 = 11000;
                        }
                        else if (startGetDDRdata == true)
                        {
                            startGetDDRdata = false;
                            startGetDDRdataResult = 0;
                            stateMachine000 = 12000;
                        }
                        break;
                    // Discovery starts by clearing the list box and resetting the port-walk
                    // counters. i holds the candidate count; because commport_index was just set
                    // to 0, progress is 0 either way, and the conditional only avoids a divide by
                    // zero on an empty list.
                    case 100:
                        currPortCandidate = string.Empty;
                        startDiscoverLIN2412U = false;
                        commport_index = 0;
                        selectedComportIndex = 0;
                        discoverAttempts = 0;
                        UpdatelistBoxRecords("clearListBox");
                        stateMachine000 = 200;
                        i = listBox1.Items.Count;
                        progress = (i == 0) ? 0 : (100 * commport_index) / i;
                        UpdateProgress1(progress);
                        Updatelabel1("Searching for Analyzer");
                        break;
                    // Each pass over the list costs one attempt. With three attempts and four
                    // entries, up to twelve ports are probed before failing. An empty list fails
                    // at once with result -1 and a modal message box that blocks this worker until
                    // it is dismissed, then exits through 90000.
                    case 200:
                        if (discoverAttempts < maxDiscoverAttempts && listBox1.Items.Count > 0)
                        {
                            discoverAttempts++;
                            stateMachine000 = 209;
                        }
                        else
                        {
                            startDiscoverResult = -1;
                            Updatelabel1("Can not find Analyzer");
                            System.Windows.Forms.MessageBox.Show("Can not find Analyzer");
                            stateMachine000 = 90000;
                        }
                        break;
                    // selectedComportIndex becomes the number of candidates left in this pass and
                    // commport_index the position within it. State 231 counts the first down and
                    // advances the second.
                    case 209:
                        selectedComportIndex = listBox1.Items.Count;
                        commport_index = 0;
                        stateMachine000 = 216;
                        break;
                    // A candidate whose text lacks "COM" is skipped and sets alreadySwitched.
                    // While that flag is set, the next candidate is also skipped without its name
                    // being checked, and the flag is cleared. Skipped candidates go through 231
                    // like failed ones so the counters stay in step, and selectedComport is
                    // emptied on every skip.
                    case 216:
                        currPortCandidate = listBox1.Items[commport_index].ToString();
                        if (alreadySwitched)
                        {
                            alreadySwitched = false;
                            selectedComport = string.Empty;
                            stateMachine000 = 231;
                            break;
                        }
                        if (currPortCandidate.Contains("COM"))
                        {
                            stateMachine000 = 221;
                            break;
                        }
                        alreadySwitched = true;
                        selectedComport = string.Empty;
                        stateMachine000 = 231;
                        break;
                    // The port is closed first because SerialPort rejects a PortName change while
                    // it is open. It is then set to 38400 baud, no parity, RTS on and a 1 s read
                    // timeout. Progress example: index 2 of 4 entries gives 50; the divide relies
                    // on state 200 having seen a nonempty list.
                    case 221:
                        if (serialPort1.IsOpen)
                        {
                            serialPort1.Close();
                        }

                        serialPort1.PortName = currPortCandidate;
                        serialPort1.BaudRate = 38400;
                        serialPort1.Parity = System.IO.Ports.Parity.None;
                        serialPort1.RtsEnable = true;
                        serialPort1.ReadTimeout = 1000;
                        serialPort1.Encoding = System.Text.Encoding.Default;

                        progress = (100 * commport_index) / listBox1.Items.Count;
                        UpdateProgress1(progress);
                        // If InitSerialRx throws, the candidate is abandoned through 231.
                        // Otherwise the probe starts at 1000 with analyzerCheckDelay back at 0.
                        try
                        {
                            InitSerialRx(true);
                            analyzerCheckDelay = 0;
                            stateMachine000 = 1000;
                        }
                        catch (Exception)
                        {
                            selectedComport = string.Empty;
                            stateMachine000 = 231;
                        }
                        Thread.Sleep(100);
                        break;
                    // This is the shared exit for a rejected or failed candidate. Trace with three
                    // entries: 209 sets 3. After entry 0 this gives 2 and moves to entry 1; after
                    // entry 1 it gives 1 and moves to entry 2; after entry 2 it gives 0 and
                    // returns to 200 for the next attempt.
                    case 231:
                        if (serialPort1.IsOpen)
                        {
                            serialPort1.Close();
                        }
                        Thread.Sleep(10);

                        selectedComportIndex--;
                        if (selectedComportIndex > 0)
                        {
                            commport_index++;
                            stateMachine000 = 216;
                        }
                        else
                        {
                            stateMachine000 = 200;
                        }
                        break;
                    // The first probe clears the unit fields left from an earlier connection, with
                    // the cookie set to "Error" until a match is found. It then sends a bare "\r"
                    // to see whether serialBellTrig gets set within WaitFor_serialBellTrig(2).
                    case 1000:
                        sunit_testdate_us = string.Empty;
                        sunit_testdate_dt = string.Empty;
                        sunit_testtime = string.Empty;
                        sunit_cookie = "Error";
                        unit_flags = 0;
                        unit_testvolt = 0;
                        unit_testamps = 0;
                        unit_C1percent = 0;
                        serialRxstring = string.Empty;
                        serialBellTrig = false;
                        try
                        {
                            analyzerCheckDelay++;
                            SerialTxPaced("\r");
                            Thread.Sleep(25);
                            stateMachine000 = 1020;
                        }
                        catch (Exception)
                        {
                            selectedComport = string.Empty;
                            stateMachine000 = 231;
                        }

                        // The wait runs even after a send failure, so a trigger here moves on to
                        // 1020 regardless. Without a trigger the state is usually already 1020
                        // from the try block, and the port is dropped only once analyzerCheckDelay
                        // passes 3. Since 221 reset the count, a first pass that sent without
                        // error proceeds to 1020.
                        WaitFor_serialBellTrig(2);

                        if (serialBellTrig == true)
                        {
                            stateMachine000 = 1020;
                            analyzerCheckDelay = 0;
                            break;
                        }
                            if (analyzerCheckDelay > 3)
                        {
                            stateMachine000 = 231;
                        }
                        break;
                    // Stale input is discarded so the reply checked below can only be the answer
                    // to "?cofko\r". The probe repeats from 1020 until a matching reply arrives or
                    // analyzerCheckDelay exceeds 3. For example, after a bell at 1000 reset it to
                    // 0, the fourth probe without a match raises it to 4 and moves to 231.
                    case 1020:
                        Thread.Sleep(5);
                        serialPort1.DiscardInBuffer();
                        Thread.Sleep(5);
                        serialRxstring = string.Empty;
                        serialBellTrig = false;
                        try
                        {
                            analyzerCheckDelay++;
                            SerialTxPaced("?cofko\r");
                        }
                        catch (Exception)
                        {
                            selectedComport = string.Empty;
                            stateMachine000 = 231;
                        }
                        WaitFor_serialBellTrig(2);

                        if (serialBellTrig == true)
                        {
                            serialBellTrig = false;
                            // The single | evaluates all three Contains calls, and any match
                            // counts as found. The reply is kept in sunit_cookie, stripped of CR,
                            // LF and BEL, and split with ExtractNextArg's default delimiter. The
                            // first field is dropped, the second is model and version, the third
                            // is the unit mode and the fourth the options.
                            if ((serialRxstring.Contains(discoveryReplyStrBC6000) == true) | (serialRxstring.Contains(discoveryReplyStrBC7000) == true) | (serialRxstring.Contains(discoveryReplyStrBC8000) == true))
                            {
                                sunit_cookie = serialRxstring;
                                UpdateModelImage(sunit_cookie);

                                misc.RemoveAll_CRLFBELL(ref sunit_cookie);

                                argstring = sunit_cookie;
                                misc.ExtractNextArg(ref argstring, ref sget);		// eliminate "BCFind|"
                                misc.ExtractNextArg(ref argstring, ref sunit_modelAndVersion);

                                // The model-and-version text is split into the model at the first
                                // space and then two version pieces at '-'.
                                extstring = sunit_modelAndVersion;
                                misc.ExtractNextArg(ref extstring, ref sunit_ModelOnly, " ");
                                misc.ExtractNextArg(ref extstring, ref sunit_VerPart1, "-");
                                misc.ExtractNextArg(ref extstring, ref sunit_VerPart2, "-");

                                misc.ExtractNextArg(ref argstring, ref sunit_UnitMode);
                                misc.ExtractNextArg(ref argstring, ref sunit_UnitOptions);
                                misc.RemoveAll_CRLFBELL(ref sunit_modelAndVersion);

                                Updatelabel1("Found it");
                                // WriteConfigFile is called here and again after the model
                                // branches. The second call therefore runs after modelNumber,
                                // dataFileFolder and the options below have been set.
                                WriteConfigFile();

                                // The three model checks are separate ifs, not else-if, so if a
                                // reply held more than one model string the later branch's
                                // settings would win. Each branch picks the model name, the data
                                // folder and isBCmodelWandC.
                                if (serialRxstring.Contains(discoveryReplyStrBC6000))
                                { 
                                    modelNumber = sCDorvorixBC6000ModelName;
                                    dataFileFolder = _6000_dataFileFolder;
                                    isBCmodelWandC = true;
                                }
                                if (serialRxstring.Contains(discoveryReplyStrBC7000))
                                {
                                    modelNumber = sCDorvorixBC7000ModelName;
                                    dataFileFolder = _7000_dataFileFolder;
                                    isBCmodelWandC = true;
                                    // This re-parses the raw reply rather than the cookie. Field 1
                                    // is dropped, field 2 is kept as versionStringPrecheck, and
                                    // field 3 is a status field where a "t" means the unit is
                                    // busy.
                                    argstring = serialRxstring;
                                    misc.RemoveAll_CRLFBELL(ref argstring);
                                    misc.ExtractNextArg(ref argstring, ref extstring);
                                    misc.ExtractNextArg(ref argstring, ref versionStringPrecheck);
                                    misc.ExtractNextArg(ref argstring, ref extstring);
                                    // On a busy unit the result is -2, the port is closed and the
                                    // exit goes through 90000. The break leaves the switch, so
                                    // connectedToUnit, result 1 and the second WriteConfigFile are
                                    // all skipped.
                                    if (extstring.Contains("t"))
                                    {
                                        unit_isBusyTesting = true;
                                        Updatelabel1("Busy testing");
                                        System.Windows.Forms.MessageBox.Show("Busy testing.  Try again after test is finished.");
                                        startDiscoverResult = -2;
                                        serialPort1.Close();
                                        stateMachine000 = 90000;
                                        break;
                                    }

                                    // The version is the text after the first space and before
                                    // '-', with every "V" removed, read with the invariant culture
                                    // so '.' is the decimal mark under any system locale.
                                    // versionString is both source and target at the second split,
                                    // so the parsed value is whatever ExtractNextArg leaves in
                                    // that one variable. "1.20" passes the 1.19 gate and takes the
                                    // next field's first character code as extraOptions1; "1.18"
                                    // leaves extraOptions1 unchanged.
                                    string versionString = versionStringPrecheck;

                                    misc.ExtractNextArg(ref versionString, ref extstring, " ");
                                    misc.ExtractNextArg(ref versionString, ref versionString, "-");
                                    versionString = versionString.Replace("V", "");
                                    double version = Convert.ToDouble(versionString, CultureInfo.InvariantCulture);

                                    if (version >= 1.19)
                                    {
                                        misc.ExtractNextArg(ref argstring, ref extstring);
                                        extraOptions1 = (byte)extstring[0];
                                    }
                                }
                                // This branch clears isBCmodelWandC, which drops the per-request
                                // pause in 10100. After the same busy check it always reads the
                                // options field and sets the OPERMODE_* values, with DDR sharing 0
                                // with configure. It takes firmwareVersion_string from
                                // versionStringPrecheck (after the space, before '-') and calls
                                // UpdateDDRresults with the cbDDRreport visibility request.
                                if (serialRxstring.Contains(discoveryReplyStrBC8000))
                                {
                                    modelNumber = sCDorvorixBC8000ModelName;
                                    dataFileFolder = _8000_dataFileFolder;
                                    isBCmodelWandC = false;

                                    argstring = serialRxstring;
                                    misc.RemoveAll_CRLFBELL(ref argstring);

                                    misc.ExtractNextArg(ref argstring, ref extstring);
                                    misc.ExtractNextArg(ref argstring, ref versionStringPrecheck);
                                    misc.ExtractNextArg(ref argstring, ref extstring);
                                    if (extstring.Contains("t"))
                                    {
                                        unit_isBusyTesting = true;
                                        Updatelabel1("Busy testing");
                                        System.Windows.Forms.MessageBox.Show("Busy testing.  Try again after test is finished.");
                                        startDiscoverResult = -2;
                                        serialPort1.Close();
                                        stateMachine000 = 90000;
                                        break;
                                    }

                                    misc.ExtractNextArg(ref argstring, ref extstring);
                                    extraOptions1 = (byte)extstring[0];
                                    OPERMODE_CONFIGURE = 0;
                                    OPERMODE_CAPACITY = 1;
                                    OPERMODE_DISCHARGE = 2;
                                    OPERMODE_CHARGE = 3;
                                    OPERMODE_POWERSUPPLY = 4;
                                    OPERMODE_DDR = 0;

                                    misc.ExtractNextArg(ref versionStringPrecheck, ref extstring, " ");
                                    misc.ExtractNextArg(ref versionStringPrecheck, ref firmwareVersion_string, "-");
                                    UpdateDDRresults("cbDDRreport.Visible");
                                }
                                // On success, progress is set to 100, a debug line is written, and
                                // connectedToUnit and result 1 are set before the final
                                // WriteConfigFile.
                                UpdateProgress1(100);
                                UpdateDebugScreen(commport_index.ToString() + "," + stateMachine000.ToString() + "," + currPortCandidate.ToString());
                                Thread.Sleep(10);
                                connectedToUnit = true;

                                startDiscoverResult = 1;
                                stateMachine000 = 90000;
                                WriteConfigFile();
                                break;
                            }
                            // A bell came but no model string matched. The state stays 1020, so
                            // the probe repeats until the count exceeds 3.
                            if (analyzerCheckDelay > 3)
                            {
                                stateMachine000 = 231;
                            }
                            break;
                        }
                        // No bell arrived at all. After more than three probes the receiver is
                        // re-initialised before the port is dropped; otherwise 1020 repeats.
                        if (analyzerCheckDelay > 3)
                        {
                            InitSerialRx(true);
                            stateMachine000 = 231;
                        }   
                        else
                        {
                            stateMachine000 = 1020;
                        }
                        break;
                    // The record fetch resets the receiver and then sends "r0\r" in 2010. A send
                    // failure goes straight to 2900 with result -1.
                    case 2000:
                        InitSerialRx(true);
                        progress = 0;
                        UpdateProgress1(0);
                        Updatelabel1("Retrieving battery test data from Analyzer");
                        stateMachine000 = 2010;
                        break;
                    case 2010:
                        serialRxstring = string.Empty;
                        serialBellTrig = false;
                        try
                        {
                            SerialTxPaced("r0\r");
                            stateMachine000 = 2020;
                        }
                        catch (Exception)
                        {
                            Updatelabel1("No response 2692");
                            startGetRecordsResult = -1;
                            stateMachine000 = 2900;
                            break;
                        }
                        break;
                    // This waits with a limit of 4 rather than discovery's 2. The stripped reply
                    // becomes data_records[0] and a list box line.
                    case 2020:
                        WaitFor_serialBellTrig(4);

                        if (serialBellTrig == true)
                        {
                            misc.RemoveAll_CRLFBELL(ref serialRxstring);
                            data_records[0] = serialRxstring;
                            UpdatelistBoxRecords(serialRxstring);
                            stateMachine000 = 2500;
                            Thread.Sleep(30);
                        }
                        else
                        {
                            Updatelabel1("No response 2714");
                            startGetRecordsResult = -1;
                            stateMachine000 = 2900;
                        }
                        break;
                    // The str_unit_* fields are blanked first, so any the parse does not set
                    // cannot carry an earlier record's values into the file name. A parse failure
                    // sets -1 and exits directly through 90000.
                    case 2500:
                        str_unit_SN = string.Empty;
                        str_unit_testmonth = string.Empty;
                        str_sunit_testdate_us = string.Empty;
                        str_sunit_testdate_dt = string.Empty;
                        str_unit_testyear = string.Empty;
                        str_unit_testhour = string.Empty;
                        str_unit_testmin = string.Empty;

                        argstring = data_records[0];
                        sunit_data_record = argstring;
                        if (ParseDataRecord(modelNumber, argstring, ref extstring) == false)
                        {
                            Updatelabel1("Data error 2736");
                            stateMachine000 = 90000;
                            startGetRecordsResult = -1;
                            break;
                        }
                        UpdateTestDataFields(extstring);
                        // The name takes the form SN_20YYMMDDpart_HHMM.tdf, built from serial,
                        // year, month, str_sunit_testdate_us, hour and minute in that order; the
                        // literal "20" fits a two-digit year. State 10500 writes to this name, so
                        // the record fetch has to run before the discharge-data download.
                        sunit_datafilename = str_unit_SN + "_20" + str_unit_testyear + str_unit_testmonth + str_sunit_testdate_us + "_" + str_unit_testhour + str_unit_testmin + ".tdf";
                        startGetRecordsResult = 1;
                        stateMachine000 = 2900;
                        break;
                    // 2900 gathers both outcomes of the fetch before the common exit.
                    case 2900:
                        stateMachine000 = 90000;
                        break;
                    case 5000:
                        UpdatelistBoxRecords("clearListBox");
                        InitSerialRx(true);
                        progress = 0;
                        UpdateProgress1(0);
                        Updatelabel1("Setting Date and Time");
                        stateMachine000 = 5010;
                        break;
                    // This builds a twelve-digit MMDDYYhhmmss string from local time. Each part
                    // shorter than two digits gets a leading zero, so month 3 becomes "03" and
                    // second 7 becomes "07". Substring(2) keeps the last two digits of the
                    // four-digit year.
                    case 5010:
                        DateTime todaysDate = DateTime.Now;
                        int day = todaysDate.Day;
                        int month = todaysDate.Month;
                        int year = todaysDate.Year;
                        int hour = todaysDate.Hour;
                        int minute = todaysDate.Minute;
                        int second = todaysDate.Second;
                        string stmonth, stday, styear, sthour, stminute, stsecond;
                        stmonth = month.ToString();
                        stday = day.ToString();
                        styear = year.ToString();
                        sthour = hour.ToString();
                        stminute = minute.ToString();
                        stsecond = second.ToString();
                        if (stmonth.Length < 2)
                        {
                            stmonth = "0" + stmonth;
                        }
                        if (stday.Length < 2)
                        {
                            stday = "0" + stday;
                        }
                        styear = styear.Substring(2);
                        if (sthour.Length < 2)
                        {
                            sthour = "0" + sthour;
                        }
                        if (stminute.Length < 2)
                        {
                            stminute = "0" + stminute;
                        }
                        if (stsecond.Length < 2)
                        {
                            stsecond = "0" + stsecond;
                        }
                        string setDateString;
                        // With checkBox1 ticked, twelve zeros are sent in place of the clock
                        // value.
                        if (checkBox1.Checked)
                        {
                            setDateString = "tparky000000000000" + "\r";
                        }
                        else
                        {
                            setDateString = "tparky" + stmonth + stday + styear + sthour + stminute + stsecond + "\r";
                        }
                        serialRxstring = string.Empty;
                        serialBellTrig = false;
                        try
                        {
                            SerialTxPaced(setDateString);
                            stateMachine000 = 5020;
                        }
                        catch (Exception)
                        {
                            Updatelabel1("No response 2836");
                            startSetDateTimeResult = -1;
                            stateMachine000 = 5090;
                            break;
                        }
                        break;
                    // Success needs the reply to contain "k" followed by CR, LF and BEL. Any other
                    // triggered reply is reported as an error and no reply as no response. All
                    // three paths pass through 5090, which sets progress to 100.
                    case 5020:
                        WaitFor_serialBellTrig(4);

                        if (serialBellTrig == true)
                        {
                            if (serialRxstring.Contains("k\r\n\u0007"))
                            {
                                startSetDateTimeResult = 1;
                                stateMachine000 = 5090;
                            }
                            else
                            {
                                Updatelabel1("Error in response 2856");
                                startSetDateTimeResult = -1;
                                stateMachine000 = 5090;
                            }
                        }
                        else
                        {
                            Updatelabel1("No response 2863");
                            startSetDateTimeResult = -1;
                            stateMachine000 = 5090;
                        }
                        break;
                    case 5090:
                        UpdateProgress1(100);
                        stateMachine000 = 90000;
                        break;
                    // The clock read sends "T\r" and stores the reply in sgetDateTime without
                    // stripping, so CR, LF and BEL are kept.
                    case 6000:
                        UpdatelistBoxRecords("clearListBox");
                        InitSerialRx(true);
                        progress = 0;
                        UpdateProgress1(0);
                        sgetDateTime = string.Empty;
                        Updatelabel1("Getting date time");
                        stateMachine000 = 6010;
                        break;
                    case 6010:
                        serialRxstring = string.Empty;
                        serialBellTrig = false;
                        try
                        {
                            SerialTxPaced("T\r");
                            stateMachine000 = 6020;
                        }
                        catch (Exception)
                        {
                            Updatelabel1("No response 2908");
                            startGetDateTimeResult = -1;
                            stateMachine000 = 6090;
                            break;
                        }
                        break;
                    case 6020:
                        WaitFor_serialBellTrig(4);
                        if (serialBellTrig == true)
                        {
                            Updatelabel1("Success");
                            sgetDateTime = serialRxstring;
                            startGetDateTimeResult = 1;
                            stateMachine000 = 6090;
                        }
                        else
                        {
                            Updatelabel1("No response 2927");
                            startGetDateTimeResult = -1;
                            stateMachine000 = 6090;
                        }
                        break;
                    case 6090:
                        stateMachine000 = 90000;
                        break;
                    // The serial-number set does not call InitSerialRx. It only clears
                    // serialRxstring and serialBellTrig before sending "sparky" plus
                    // sSetSerialNumber, and its acknowledgement check matches 5020.
                    case 7000:
                        progress = 0;
                        UpdateProgress1(0);
                        Updatelabel1("Setting serial number");
                        stateMachine000 = 7010;
                        break;
                    case 7010:
                        serialRxstring = string.Empty;
                        serialBellTrig = false;
                        try
                        {
                            SerialTxPaced("sparky" + sSetSerialNumber + "\r");
                            stateMachine000 = 7020;
                        }
                        catch (Exception)
                        {
                            Updatelabel1("No response 2970");
                            startSetSerialNumberResult = -1;
                            stateMachine000 = 7090;
                            break;
                        }
                        break;
                    case 7020:
                        WaitFor_serialBellTrig(4);
                        if (serialBellTrig == true)
                        {
                            if (serialRxstring.Contains("k\r\n\u0007"))
                            {
                                Updatelabel1("Success");
                                startSetSerialNumberResult = 1;
                                stateMachine000 = 7090;
                            }
                            else
                            {
                                Updatelabel1("Error in response 2990");
                                startSetSerialNumberResult = -1;
                                stateMachine000 = 7090;
                            }
                        }
                        else
                        {
                            Updatelabel1("No response 2997");
                            startSetSerialNumberResult = -1;
                            stateMachine000 = 7090;
                        }
                        break;
                    case 7090:
                        stateMachine000 = 90000;
                        break;
                    // The calibration set calls InitSerialRx(false) instead of clearing
                    // serialRxstring and serialBellTrig by hand, then sends "zparky" followed by
                    // the stored value. Its acknowledgement check matches 5020.
                    case 8000:
                        UpdateProgress1(0);
                        Updatelabel1("Setting Seiko clock calibration");
                        stateMachine000 = 8010;
                        break;
                    case 8010:
                        try
                        {
                            InitSerialRx(false);
                            SerialTxPaced("zparky" + sseikoCal + "\r");
                            stateMachine000 = 8020;
                        }
                        catch (Exception)
                        {
                            Updatelabel1("No response 3038");
                            startSetSeikoCalResult = -1;
                            stateMachine000 = 8090;
                            break;
                        }
                        break;
                    case 8020:
                        WaitFor_serialBellTrig(4);

                        if (serialBellTrig == true)
                        {
                            if (serialRxstring.Contains("k\r\n\u0007"))
                            {
                                Updatelabel1("Success");
                                startSetSeikoCalResult = 1;
                                stateMachine000 = 8090;
                            }
                            else
                            {
                                Updatelabel1("Error in response 3058");
                                startSetSeikoCalResult = -1;
                                stateMachine000 = 8090;
                            }
                        }
                        else
                        {
                            Updatelabel1("No response 3065");
                            startSetSeikoCalResult = -1;
                            stateMachine000 = 8090;
                        }
                        break;
                    case 8090:
                        stateMachine000 = 90000;
                        break;
                    // The calibration read sends "Z\r". The reply is stored unstripped and also
                    // shown through Updatelabel6.
                    case 9000:
                        UpdatelistBoxRecords("clearListBox");
                        UpdateProgress1(0);
                        sgseikoCal = string.Empty;
                        Updatelabel1("Setting Seiko clock calibration");
                        stateMachine000 = 9010;
                        break;
                    case 9010:
                        try
                        {
                            InitSerialRx(false);
                            SerialTxPaced("Z\r");
                            stateMachine000 = 9020;
                        }
                        catch (Exception)
                        {
                            Updatelabel1("No response 3106");
                            startGetSeikoCalResult = -1;
                            stateMachine000 = 9090;
                            break;
                        }
                        break;
                    case 9020:
                        WaitFor_serialBellTrig(4);

                        if (serialBellTrig == true)
                        {
                            Updatelabel1("Success");
                            sgseikoCal = serialRxstring;
                            Updatelabel6(sgseikoCal);
                            startGetSeikoCalResult = 1;
                            stateMachine000 = 9090;
                        }
                        else
                        {
                            Updatelabel1("No response 3126");
                            startGetSeikoCalResult = -1;
                            stateMachine000 = 9090;
                        }
                        break;
                    case 9090:
                        stateMachine000 = 90000;
                        break;
                    // The discharge-data download sends "d\r" to get a record count, then one
                    // "D\r" request for each group of up to 16 records.
                    case 10000:
                        progress = 0;
                        UpdateProgress1(0);
                        sgetNumberDataLogRecs = string.Empty;
                        Updatelabel1("Retrieving discharge data");
                        stateMachine000 = 10010;
                        break;
                    case 10010:
                        try
                        {
                            InitSerialRx(false);
                            SerialTxPaced("d\r");
                            stateMachine000 = 10020;
                        }
                        catch (Exception)
                        {
                            Updatelabel1("No response 3175");
                            startGetNumberDataLogRecsResult = -1;
                            stateMachine000 = 10900;
                        }
                        break;
                    // The count must parse as an int and be at most 360. Requests needed are the
                    // count divided by 16 and rounded up: 50 gives 3 remainder 2, so 4 requests;
                    // 32 gives 2; 0 gives 0 and goes straight to the file write. i keeps the total
                    // for the progress percentage, and strdataIndx1 restarts the store at slot 0.
                    case 10020:
                        WaitFor_serialBellTrig(4);
                        if (serialBellTrig == true)
                        {
                            misc.RemoveAll_CRLFBELL(ref serialRxstring);
                            sgetNumberDataLogRecs = serialRxstring;
                            if (!int.TryParse(sgetNumberDataLogRecs, out recordCount))
                            {
                                Updatelabel1("Data error 3190");
                                startGetNumberDataLogRecsResult = -1;
                                stateMachine000 = 10900;
                                break;
                            }
                            if(recordCount > 360)
                            {
                                Updatelabel1("Too many records 3194");
                                startGetNumberDataLogRecsResult = -1;
                                stateMachine000 = 10900;
                                break;
                            }
                            sunit_voltDataRecCount = recordCount.ToString();
                            repliesLeft = recordCount / 16;
                            if (recordCount % 16 != 0)
                            {
                                repliesLeft++;
                            }
                            i = repliesLeft;
                            rxcount = 0;
                            strdataIndx1 = 0;
                            stateMachine000 = 10100;
                        }
                        else
                        {
                            Updatelabel1("No response 3212");
                            startGetNumberDataLogRecsResult = -1;
                            stateMachine000 = 10900;
                        }
                        break;
                    // repliesLeft is decremented before sending, so a request that fails still
                    // counts as used. When it reaches 0 the download is done and 10500 writes the
                    // file. When isBCmodelWandC is set, a 100 ms sleep follows each send.
                    case 10100:
                        if (repliesLeft == 0)
                        {
                            stateMachine000 = 10500;
                            progress = 100;
                            UpdateProgress1(progress);

                            repliesLeft = 0;
                            break;
                        }
                        repliesLeft--;
                        try
                        {
                            InitSerialRx(false);
                            SerialTxPaced("D\r");
                            if (isBCmodelWandC)
                            {
                                Thread.Sleep(100);
                            }
                            stateMachine000 = 10120;
                        }
                        catch (Exception)
                        {
                            Updatelabel1("No response 3238");
                            startGetNumberDataLogRecsResult = -1;
                            stateMachine000 = 10900;
                        }
                        break;
                    // A reply that is empty after stripping is neither counted nor stored, but its
                    // request is already spent, so fewer than i slots may fill. Stored entries
                    // keep their CR, LF and BEL, and entries beyond STRDATALIMIT are counted for
                    // progress but dropped. Progress example: the 2nd of 4 replies gives 50. i is
                    // at least 1 here because 10100 only sends when repliesLeft was positive.
                    case 10120:
                        WaitFor_serialBellTrig(4);

                        if (serialBellTrig == true)
                        {
                            string s=serialRxstring;
                            misc.RemoveAll_CRLFBELL(ref s);
                            if (s.Length > 0)
                            {
                                rxcount++;
                                progress = (100 * rxcount) / i;
                                UpdateProgress1(progress);
                                if (strdataIndx1 < STRDATALIMIT)
                                {
                                    strdataArray[strdataIndx1++] = serialRxstring;
                                    UpdatelistBoxRecords(serialRxstring);
                                }
                            }
                            stateMachine000 = 10100;
                        }
                        else
                        {
                            Updatelabel1("No response 3265");
                            startGetNumberDataLogRecsResult = -1;
                            stateMachine000 = 10900;
                        }
                        break;
                    // The StreamWriter creates or overwrites dataFileFolder + sunit_datafilename
                    // before any content is built, and both parts come from earlier blocks.
                    // sgiantDataRecord starts with a header chosen by modelNumber; for one model,
                    // record type "00" selects the alternative file type. The data record and the
                    // record count follow, each section ending in CR, LF and BEL.
                    case 10500:
                        StreamWriter sw = new StreamWriter(dataFileFolder + sunit_datafilename);
                        if(modelNumber == sCDorvorixBC6000ModelName)
                        {
                            if (str_rectype == "00")    //old file type conversion
                            {
                                sgiantDataRecord = sCDorvorixBC6000FileTypeB + "|" + sbatterySN + "\r\n\u0007" +
                                    sunit_data_record + "\r\n\u0007" + sunit_voltDataRecCount + "\r\n\u0007";
                            }
                            else    //current file type
                            {
                                sgiantDataRecord = sCDorvorixBC6000FileTypeA + "|" + sbatterySN + "\r\n\u0007" +
                                    sunit_data_record + "\r\n\u0007" + sunit_voltDataRecCount + "\r\n\u0007";
                            }
                        }
                        if (modelNumber == sCDorvorixBC7000ModelName)
                        {
                            sgiantDataRecord = sCDorvorixBC7000FileTypeB + "|" + sbatterySN + "\r\n\u0007" +
                                sunit_data_record + "\r\n\u0007" + sunit_voltDataRecCount + "\r\n\u0007";
                        }
                        if (modelNumber == sCDorvorixBC8000ModelName) 
                        {
                            sgiantDataRecord = sCDorvorixBC8000FileTypeB + "|" + sbatterySN + "\r\n\u0007" +
                                sunit_data_record + "\r\n\u0007" + sunit_voltDataRecCount + "\r\n\u0007";
                        }

                        voltageRecordsRetrieved = Convert_strdataArrayTovoltageDataPoints(recordCount);

                        // The trailing lines carry the extended discharge parameters left by the
                        // last 11000 run, the model and version from discovery, a fixed marker
                        // line and the battery model.
                        sgiantDataRecord += "e001," + sgextendedDischargeParams + "\r\n\u0007";
                        sgiantDataRecord += "bcr001," + sunit_modelAndVersion + "\r\n\u0007";
                        
                        sgiantDataRecord += "==========20200405" + "\r\n\u0007";
                        sgiantDataRecord += "f001,batteryModel," + sbatteryModel + "\r\n\u0007";

                        // ChecksumOnString receives sgiantDataRecord by reference after every
                        // section is appended and before the write. The writer is then closed and
                        // the same file is re-read to produce the CSV.
                        crc32.ChecksumOnString(ref sgiantDataRecord);

                        sw.Write(sgiantDataRecord);                   

                        sw.Close();
                        sw.Dispose();

                        LoadAndParse_tdfFile_CreateCSVfile(dataFileFolder + sunit_datafilename);                      


                        startGetNumberDataLogRecsResult = 1;
                        stateMachine000 = 10900;
                        break;
                    case 10900:
                        stateMachine000 = 90000;
                        break;
                    // The extended-parameters block sends "e\r" and keeps the stripped reply in
                    // sgextendedDischargeParams for the e001 line at 10500.
                    case 11000:
                        progress = 0;
                        UpdateProgress1(0);
                        sgextendedDischargeParams = string.Empty;
                        Updatelabel1("Getting extended discharge parameters");
                        stateMachine000 = 11010;
                        break;
                    case 11010:
                        try
                        {
                            InitSerialRx(false);
                            SerialTxPaced("e\r");
                            stateMachine000 = 11020;
                        }
                        catch (Exception)
                        {
                            Updatelabel1("No response 3339");
                            startGetExtendedDischargerParamsResult = -1;
                            stateMachine000 = 11090;
                        }
                        break;
                    case 11020:
                        WaitFor_serialBellTrig(4);
                        if (serialBellTrig == true)
                        {
                            Updatelabel1("Success");
                            sgextendedDischargeParams = serialRxstring;
                            misc.RemoveAll_CRLFBELL(ref sgextendedDischargeParams);
                            startGetExtendedDischargerParamsResult = 1;
                            stateMachine000 = 11090;
                        }
                        else
                        {
                            Updatelabel1("No response 3360");
                            startGetExtendedDischargerParamsResult = -1;
                            stateMachine000 = 11090;
                        }
                        break;
                    case 11090:
                        stateMachine000 = 90000;
                        break;
                    // The DDR download starts by clearing both list boxes and the DDR strings.
                    case 12000:
                        progress = 0;
                        UpdateProgress1(0);
                        UpdatelistBoxRecords("clearListBox");
                        UpdatelistBox2("clearListBox");
                        sgextDDRParams = string.Empty;
                        ddr_raw_data = string.Empty;
                        Updatelabel1("Getting DDR params");
                        stateMachine000 = 12010;
                        break;
                    // UpdateDDRresults("get DDR") and the list box echo run before "Q?\r" is sent
                    // to request the DDR header.
                    case 12010:
                        try
                        {
                            InitSerialRx(false);
                            UpdateDDRresults("get DDR");
                            UpdatelistBox2("Sending Q?\\r");
                            SerialTxPaced("Q?" + "\r");
                            stateMachine000 = 12020;
                        }
                        catch (Exception)
                        {
                            Updatelabel1("No response 3403");
                            startGetDDRdataResult = -1;
                            stateMachine000 = 12990;
                        }
                        break;
                    // The stripped reply is read as four comma-separated integers, in order:
                    // version code, last log record index, record size and base address. The
                    // result is set to 1 before they are parsed. A version code of 255 means no
                    // data and goes to 12990; otherwise the data read starts at 12200.
                    case 12020:
                        WaitFor_serialBellTrig(4);
                        if (serialBellTrig == true)
                        {
                            sgextDDRParams = serialRxstring;
                            misc.RemoveAll_CRLFBELL(ref sgextDDRParams);
                            UpdatelistBox2(sgextDDRParams);
                            startGetDDRdataResult = 1;
                            stateMachine000 = 12200;

                            misc.ExtractNextArg(ref sgextDDRParams, ref extstring, ",");
                            ddrVerCode = int.Parse(extstring);
                            misc.ExtractNextArg(ref sgextDDRParams, ref extstring, ",");
                            ddrLogRecIndex = int.Parse(extstring);
                            misc.ExtractNextArg(ref sgextDDRParams, ref extstring, ",");
                            ddrRecSize = int.Parse(extstring);
                            misc.ExtractNextArg(ref sgextDDRParams, ref extstring, ",");
                            ddrBaseEEPROMeeAddr = int.Parse(extstring);
                            if (ddrVerCode == 255)
                            {
                                Updatelabel1("No Data");
                                stateMachine000 = 12990;
                            }
                            else
                            {
                                Updatelabel1("Getting DDR data");
                                stateMachine000 = 12200;
                            }
                        }
                        else
                        {
                            Updatelabel1("No response 3940");
                            startGetDDRdataResult = -1;
                            stateMachine000 = 12990;
                        }
                        break;
                    // This sends the fixed "QR0044001010\r" read and waits with
                    // WaitFor_serialLengthNotChangingTrig(100, false) rather than for a bell.
                    // Whatever arrived is kept in ddr_raw_time.
                    case 12200:
                        InitSerialRx(false);
                        prevSerialRxStringLength = 0; //Gotta cancel because input string is going to come back as someone elses.
                        SerialTxPaced("QR0044001010\r");
                        WaitFor_serialLengthNotChangingTrig(100, false);
                        ddr_raw_time = serialRxstring;
                        stateMachine000 = 12220;
                        break;
                    // The record count is the index plus one, capped at DDR_MAX_RECORDS_SAFETY
                    // records, and the byte total is rounded up past the next 256-byte boundary,
                    // always adding a block, so 512 becomes 768. Example: index 9 and size 20 give
                    // 200 bytes, rounded to 256. With 64-byte blocks that gives 256/64*2 + 256*2 =
                    // 520 expected characters.
                    case 12220:
                        InitSerialRx(false);
                        ddrLogRecIndex++;
                        ddrDataTotalEEPROMbytes = (ddrLogRecIndex * ddrRecSize);
                        if (ddrDataTotalEEPROMbytes > (DDR_MAX_RECORDS_SAFETY * ddrRecSize))
                        {
                            ddrDataTotalEEPROMbytes = (DDR_MAX_RECORDS_SAFETY * ddrRecSize);
                        }
                        ddrDataTotalEEPROMbytes = (((ddrDataTotalEEPROMbytes / 256) + 1) * 256);
                        ddrDataBytesPerBlock = 64;
                        ddrAsciiTotalCharsIncludingPreAndPost = (ddrDataTotalEEPROMbytes / ddrDataBytesPerBlock) * 2 + (ddrDataTotalEEPROMbytes * 2);

                        // The command packs the base address and the length as four uppercase hex
                        // digits each and the block size as two. Base 256, length 256 and block 64
                        // give "QR0100010040\r".
                        string cmdstr = "QR" + ddrBaseEEPROMeeAddr.ToString("X4") + (ddrDataTotalEEPROMbytes).ToString("X4") + (ddrDataBytesPerBlock).ToString("X2") + "\r";
                        prevSerialRxStringLength = 0; //Gotta cancel because input string is going to come back as someone elses.
                        SerialTxPaced(cmdstr);
                        UpdatelistBox2("Sending " + cmdstr);
                        stateMachine000 = 12230;
                        break;
                    // This waits with the true flag until the received length stops changing. It
                    // then hands the raw text to ddr_raw_data and empties serialRxstring.
                    case 12230:
                        WaitFor_serialLengthNotChangingTrig(100, true);
                        UpdatelistBox2("Rx Length" + serialRxstring.Length);
                        ddr_raw_data = serialRxstring;
                        serialRxstring = string.Empty;
                        stateMachine000 = 12240;
                        break;
                    // A 250 ms pause comes before UpdateDDRresults is asked to parse.
                    case 12240:
                        Thread.Sleep(250);
                        UpdateDDRresults("parse DDR");
                        stateMachine000 = 12990;
                        break;

                    case 12990:
                        UpdateProgress1(100);
                        stateMachine000 = 90000;
                        break;

                    // This is the common exit for every command block. It re-enables the discover
                    // button and returns to idle; a cancel skips this state.
                    case 90000:
                        Thread.Sleep(10);
                        Updatebutton1DiscoverEnable();
                        stateMachine000 = 0;
                        break;
                    // An unknown state value does nothing and is re-entered on the next pass.
                    default:
                        break;
                }
            }
        }

    }
}
