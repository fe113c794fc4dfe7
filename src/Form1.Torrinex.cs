/*
 * Holds the form's static settings and per-connection device state, the helpers that update its
 * controls from any thread, and three support classes. Each Update method checks InvokeRequired;
 * off the UI thread it calls itself again through Invoke with a matching delegate, so control
 * writes always run on the UI thread and the caller waits for them. Misc turns analyzer reply text
 * into values: it strips CR, LF and BEL, splits comma-separated arguments, decodes two-character
 * ASCII hex and BCD, expands two-digit years, and maps data-log multipliers to seconds, hours and
 * chart tick labels. Crc32 builds its 256-entry lookup table on the first checksum call and reuses
 * it afterwards. PrintReport draws a report page as stacked ruled boxes holding fixed text and a
 * plotted line.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.IO.Ports;
using System.Text;
using System.Security.AccessControl;

namespace BCReport
{
    public partial class Form1 : Form
    {
        // **********************************************

        static string usbDataVersionGeneration = String.Empty;
       
        static string usb_e001_string = String.Empty;
        static string usb_bcr001_string = String.Empty;
        
        static string firmwareVersion_string = String.Empty;
        static bool connectedToUnit = false;
        static bool closeFormForUSButility = false;
        static bool didRunSilabsUtil = false;
        static bool USBdriverAlreadyInstalled = false;
        /// <summary>
        /// Absolute paths: configFileName and the driver marker file below sit inside
        /// rootFolderName, and altRootFolderForData starts out with the same value as the root.
        /// </summary>
        static string rootFolderName = @"c:\Torrinex\";
        static string configFileName = @"c:\Torrinex\config.txt";
        static string altRootFolderForData = @"c:\Torrinex\";
        /// <summary>
        /// Model folders are relative and end in a backslash so a file name can be appended
        /// directly; the DDR folder has no trailing backslash, so anything appended to it needs its
        /// own separator.
        /// </summary>
        static string _8000_dataFileFolder = @"BC-8000\";
        static string _8000_DDRdataFileFolder = @"BC-8000\DDR_data";
        static string _7000_dataFileFolder = @"BC-7000\";
        static string _6000_dataFileFolder = @"BC-6000\";
        static string dataFileFolder = String.Empty;

        static string USBdriverAlreadyInstalledFileName = @"c:\Torrinex\USB_driver DO NOT DELETE THIS.txt";
      
        static string path = @"c:\MyDir";
        static string loadedFileName = String.Empty;
        /// <summary>
        /// Operating modes are numbered 0 to 4; OPERMODE_DDR shares the value 0 with
        /// OPERMODE_CONFIGURE, so a comparison against 0 alone cannot tell those two apart.
        /// </summary>
        static int OPERMODE_CONFIGURE = 0;
        static int OPERMODE_CAPACITY = 1;
        static int OPERMODE_DISCHARGE = 2;
        static int OPERMODE_CHARGE = 3;
        static int OPERMODE_POWERSUPPLY = 4;
        static int OPERMODE_DDR = 0;
        /// <summary>
        /// File-type tags and plain model names are separate strings; the model names also build
        /// the discovery prefixes further down.
        /// </summary>
        static string sCDorvorixBC6000FileTypeA = @"BC-6000 fileA";
        static string sCDorvorixBC6000FileTypeB = @"BC-6000 fileB";
        static string sCDorvorixBC7000FileTypeB = @"BC-7000 fileB";
        static string sCDorvorixBC8000FileTypeB = @"BC-8000 fileB";
        static string sCDorvorixBC6000ModelName = @"BC-6000";
        static string sCDorvorixBC7000ModelName = @"BC-7000";
        static string sCDorvorixBC8000ModelName = @"BC-8000";
        static bool printPreviewDialog1Busy = false;

        // ****************************************************
        static readonly int[] constIntArray = { 296, 237, 237, 237, 237, 237, 237, 237, 237, 237, 237, 237, 237, 237, 237,   
       237, 237, 237, 237, 237, 237, 237, 236, 237, 236, 236, 236, 236, 236, 236, 236, 236, 236, 236, 236, 235, 235, 235,   
       235, 235, 235, 235, 235, 234, 234, 234, 234, 234, 234, 234, 234, 234, 233, 233, 233, 233, 233, 233, 233, 232, 232,   
       232, 232, 232, 232, 231, 231, 231, 231, 231, 231, 231, 230, 230, 230, 230, 230, 230, 228, 228, 228, 227, 227, 227,   
       227, 227, 226, 226, 226, 226, 226, 225, 225, 225, 225, 225, 224, 224, 224, 224, 223, 223, 223, 223, 222, 222, 222,   
       221, 221, 221, 221, 220, 220, 220, 219, 219, 219, 218, 218, 218, 217, 217, 217, 216, 216, 216, 215, 215, 214, 214,   
       213, 213, 212, 212, 211, 211, 210, 209, 209, 208, 207, 206, 205, 204, 203, 202, 201, 200, -1, -1, -1, -1, -1 };
        /// <summary>
        /// 93 is also the PlotElementCount used for the sample curve in PrintReport.
        /// </summary>
        const int NUMBER_OF_RECORDS_TO_DOWNLOAD = 93;
        /// <summary>
        /// Sizes all four parallel DDR arrays below, so at most 1690 DDR records have a slot.
        /// </summary>
        const int DDR_MAX_RECORDS_SAFETY = 1690;
        /// <summary>
        /// 23 is the smallest count that fits: 22 replies of 16 give 352 values, fewer than 360,
        /// while 23 give 368, which is also the length of voltageDataPoints.
        /// </summary>
        const int STRDATALIMIT = 23;                    // 360 records at 16 per "D" reply
        /// <summary>
        /// Each prefix is a model name followed by " V", which comes just before the version number
        /// in the discovery reply; UpdateModelImage tests the raw reply for each prefix with
        /// Contains.
        /// </summary>
        static string discoveryReplyStrBC6000 = sCDorvorixBC6000ModelName + " V";
        static string discoveryReplyStrBC7000 = sCDorvorixBC7000ModelName + " V";
        static string discoveryReplyStrBC8000 = sCDorvorixBC8000ModelName + " V";
        static double picADvoltsPerCount = 0.1;

        /// <summary>
        /// One Misc and one Crc32 per form; keeping the Crc32 instance means its lookup table is
        /// built once and reused by every later checksum.
        /// </summary>
        Misc misc = new Misc();
        Crc32 crc32 = new Crc32();

        // state shared by the button handlers and the two background workers
        int chainState = 0;
        int stateMachine000 = 0;
        bool cancel_flag = false;
        bool button1Discover_Click_busy = false;
        /// <summary>
        /// Operations are held as pairs: a bool that requests the operation and an int that holds
        /// its result.
        /// </summary>
        bool startDiscoverLIN2412U = false;
        int startDiscoverResult = 0;
        bool startGetRecords = false;
        int startGetRecordsResult = 0;
        bool startMarkRecordPrinted = false;
        int markRecordPrintedResult = 0;
        bool startSetDateTime = false;
        int startSetDateTimeResult = 0;
        bool startGetDateTime = false;
        int startGetDateTimeResult = 0;
        bool startSetSerialNumber = false;
        int startSetSerialNumberResult = 0;
        bool startSetSeikoCal = false;
        int startSetSeikoCalResult = 0;
        bool startGetSeikoCal = false;
        int startGetSeikoCalResult = 0;
        bool startGetNumberDataLogRecs = false;
        int startGetNumberDataLogRecsResult = 0;
        bool startGetExtendedDischargerParams = false;
        int startGetExtendedDischargerParamsResult = 0;
        bool startGetDDRdata = false;
        int startGetDDRdataResult = 0;

        // serial receive
        string serialRxstring = String.Empty;
        /// <summary>
        /// BEL is the character RemoveAll_CRLFBELL strips from replies before they are shown.
        /// </summary>
        bool serialBellTrig = false;
        int serialBellTrigCtr = 0;
        int serialErrorCtr = 0;
        int prevSerialRxStringLength = 0;
        string selectedComport = String.Empty;

        // analyzer and its discovery reply
        string modelNumber = String.Empty;
        string sunit_cookie = String.Empty;
        string sunit_modelAndVersion = String.Empty;
        string sunit_ModelOnly = String.Empty;
        string sunit_VerPart1 = String.Empty;
        string sunit_VerPart2 = String.Empty;
        string sunit_UnitMode = String.Empty;
        string sunit_UnitOptions = String.Empty;
        bool unit_isBusyTesting = false;
        byte extraOptions1 = 0;

        // analyzer replies and commands
        string sgetDateTime = String.Empty;
        string sSetSerialNumber = String.Empty;
        string sseikoCal = String.Empty;
        string sgseikoCal = String.Empty;
        string sgetNumberDataLogRecs = String.Empty;
        string sgextendedDischargeParams = String.Empty;

        // test record and voltage log
        string[] data_records = new string[1];
        string sunit_data_record = String.Empty;
        string sunit_datafilename = String.Empty;
        string sunit_voltDataRecCount = String.Empty;
        /// <summary>
        /// strdataArray holds one reply string per slot, and voltageDataPoints has room for 16
        /// values from each of those slots.
        /// </summary>
        string[] strdataArray = new string[STRDATALIMIT];
        int strdataIndx1 = 0;
        int[] voltageDataPoints = new int[STRDATALIMIT * 16];
        int voltageRecordsRetrieved = 0;
        string sgiantDataRecord = String.Empty;
        string sbatterySN = String.Empty;
        string sbatteryModel = String.Empty;
        bool fileMayHaveBeenTampered = false;
        string sfileMayHaveBeenTampered = String.Empty;

        // fields of the test record
        string str_unit_SN = String.Empty;
        string str_unit_testyear = String.Empty;
        string str_unit_testmonth = String.Empty;
        string str_sunit_testdate_us = String.Empty;
        string str_sunit_testdate_dt = String.Empty;
        string str_unit_testhour = String.Empty;
        string str_unit_testmin = String.Empty;
        string str_rectype = String.Empty;
        string sunit_testdate_us = String.Empty;
        string sunit_testdate_dt = String.Empty;
        string sunit_testtime = String.Empty;
        int operatorMode = 0;
        int unit_testvolt = 0;
        int unit_testamps = 0;
        double ampsResolution = 0.1;
        int unit_C1percent = 0;
        double unit_EPV = 0;
        int unit_tenthsMins = -1;
        int unit_flags = 0;
        bool unit_C1_80percent = false;
        bool unit_C1_85percent = false;
        int C1_percentPassValue = 800;
        /// <summary>
        /// Starts at 1, which ExtendedDischargeMultiplierToSeconds maps to 15 seconds per sample.
        /// </summary>
        int dataloggerMultiplier = 1;

        // extended discharge parameters
        string extendedDischargeVerString = String.Empty;
        double dischrg_MinHrs = 0;
        bool userEntereddatalog_dischrg_mode_hrs = false;

        // DDR download
        string sgextDDRParams = String.Empty;
        int ddrVerCode = 0;
        int ddrLogRecIndex = 0;
        int ddrRecSize = 0;
        int ddrBaseEEPROMeeAddr = 0;
        int ddrDataTotalEEPROMbytes = 0;
        int ddrDataBytesPerBlock = 0;
        int ddrAsciiTotalCharsIncludingPreAndPost = 0;
        string ddr_raw_data = String.Empty;
        string ddr_raw_time = String.Empty;
        string ddr_start_time = String.Empty;
        string ddr_end_time = String.Empty;
        string ddrcsvFileName = String.Empty;
        int ddrRecordsRead = 0;
        /// <summary>
        /// The four DDR arrays are parallel: one index gives the flag, time stamp, volts and amps
        /// of the same record.
        /// </summary>
        int[] ddrFlagByte = new int[DDR_MAX_RECORDS_SAFETY];
        int[] ddrTimeStamp = new int[DDR_MAX_RECORDS_SAFETY];
        double[] ddrVolts = new double[DDR_MAX_RECORDS_SAFETY];
        double[] ddrAmps = new double[DDR_MAX_RECORDS_SAFETY];


        /// Update delegates.
        private delegate void Dlg_SerialStringReceived(string text);
        /// <summary>
        /// Each delegate's signature matches its Update method, so Invoke can call that method
        /// again on the UI thread with the same argument.
        /// </summary>
        private delegate void UpdateProgress1CallBack(int xvalue);
        private delegate void Updatelabel6Callback(string xtext);
        private delegate void Updatelabel16CallBack(string xtext);
        private delegate void Updatelabel7BellTrigCtrCallBack(string xtext);
        private delegate void Updatelabel8SerialErrorCtrCallBack(string xtext);
        private delegate void Updatelabel1Callback(string xtext);
        private delegate void UpdateModelImageCallBack(string xtext);
        private delegate void UpdatelistBoxRecordsCallBack(string text);
        private delegate void UpdateDDRresultsCallBack(string text);
        private delegate void UpdatelistBox2CallBack(string xtext);
        private delegate void UpdateButtonEnablesCallBack(string xtext);
        private delegate void Updatebutton1DiscoverEnableCallback();
        private delegate void UpdateTestDataFieldsCallBack(string xtext);
        private delegate void UpdateDebugScreenCallback(string text);

        /// <summary>
        /// Sets the form's bar and the status-strip bar to the same value; ProgressBar.Value throws
        /// ArgumentOutOfRangeException for values outside Minimum..Maximum, so callers must stay
        /// inside the range of both bars.
        /// </summary>
        private void UpdateProgress1(int xvalue)
        {
            if (this.InvokeRequired)
            {
                // Invoke is synchronous: the worker thread blocks until the UI thread has run this
                // method with xvalue.
                this.Invoke(new UpdateProgress1CallBack(UpdateProgress1), new object[] { xvalue });
            }
            else
            {
                progressBar1.Value = xvalue;
                toolStripProgressBar1.Value = xvalue;
            }
        }

        /// <summary>
        /// Mirrors the text into the status strip so both places always show the same status.
        /// </summary>
        private void Updatelabel1(string xtext)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Updatelabel1Callback(Updatelabel1), new object[] { xtext });
            }
            else
            {
                label1.Text = xtext;
                toolStripStatusLabel1.Text = xtext;
            }
        }

        /// <summary>
        /// Strips CR, LF and BEL before display; the ref call changes only this method's copy of
        /// the string, never the caller's.
        /// </summary>
        private void Updatelabel6(string xtext)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Updatelabel6Callback(Updatelabel6), new object[] { xtext });
            }
            else
            {
                misc.RemoveAll_CRLFBELL(ref xtext);
                label6.Text = xtext;
                label12.Text = xtext;
            }
        }

        /// <summary>
        /// Takes the counter already formatted as text, so the caller chooses the number format.
        /// </summary>
        private void Updatelabel7BellTrigCtr(string xtext)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Updatelabel7BellTrigCtrCallBack(Updatelabel7BellTrigCtr), new object[] { xtext });
            }
            else
            {
                label7.Text = xtext;
            }
        }

        /// <summary>
        /// Like the counter above, the caller passes ready-made text and this method only displays
        /// it.
        /// </summary>
        private void Updatelabel8SerialError(string xtext)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Updatelabel8SerialErrorCtrCallBack(Updatelabel8SerialError), new object[] { xtext });
            }
            else
            {
                label8.Text = xtext;
            }
        }

        // xtext is the discovery reply: "<any>,<model> V<x.yy>-<nn>,<mode>,<options>"
        private void UpdateModelImage(string xtext)
        {
            // Shows one model panel and the model/version text parsed from the discovery reply
            // passed in.
            if (this.InvokeRequired)
            {
                this.Invoke(new UpdateModelImageCallBack(UpdateModelImage), new object[] { xtext });
            }
            else
            {
                string reply = xtext;
                string modelAndVersion = String.Empty;
                misc.RemoveAll_CRLFBELL(ref reply);
                // The first call discards the leading field and the second keeps the model and
                // version: for "12,M V1.23-04,0,0" the first yields "12" and leaves "M
                // V1.23-04,0,0", the second yields "M V1.23-04". With no comma at all, the first
                // call empties reply and the second sets modelAndVersion to "", leaving the labels
                // blank.
                misc.ExtractNextArg(ref reply, ref modelAndVersion);
                misc.ExtractNextArg(ref reply, ref modelAndVersion);

                // Each panel is set on its own from the unstripped reply, so a reply matching none
                // of the prefixes hides all three panels.
                pnlBC6000.Visible = xtext.Contains(discoveryReplyStrBC6000);
                pnlBC7000.Visible = xtext.Contains(discoveryReplyStrBC7000);
                pnlBC8000.Visible = xtext.Contains(discoveryReplyStrBC8000);
                lblUnitVer.Text = modelAndVersion;
                lbl2UnitVer.Text = modelAndVersion;
            }
        }

        /// <summary>
        /// The exact text "clearListBox" works as a command that empties the list, so that string
        /// can never be added as an item; any other text is appended.
        /// </summary>
        private void UpdatelistBoxRecords(string text)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new UpdatelistBoxRecordsCallBack(UpdatelistBoxRecords), new object[] { text });
            }
            else if (text == "clearListBox")
            {
                listBoxRecords.Items.Clear();
            }
            else
            {
                listBoxRecords.Items.Add(text);
            }
        }

        /// <summary>
        /// Uses the same "clearListBox" sentinel as UpdatelistBoxRecords, here for listBox2.
        /// </summary>
        private void UpdatelistBox2(string xtext)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new UpdatelistBox2CallBack(UpdatelistBox2), new object[] { xtext });
            }
            else if (xtext == "clearListBox")
            {
                listBox2.Items.Clear();
            }
            else
            {
                listBox2.Items.Add(xtext);
            }
        }

        /// <summary>
        /// Only "enablePrint" is acted on and any other text is ignored; this method can enable the
        /// print button but never disable it.
        /// </summary>
        private void UpdateButtonEnables(string xtext)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new UpdateButtonEnablesCallBack(UpdateButtonEnables), new object[] { xtext });
            }
            else if (xtext == "enablePrint")
            {
                btnPrintReport.Enabled = true;
            }
        }

        /// <summary>
        /// Re-enables the discover button and clears its busy flag together on the UI thread, so
        /// the flag is reset only once the button is usable again.
        /// </summary>
        private void Updatebutton1DiscoverEnable()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Updatebutton1DiscoverEnableCallback(Updatebutton1DiscoverEnable));
            }
            else
            {
                button1Discover.Enabled = true;
                button1Discover_Click_busy = false;
            }
        }

        // xtext is the summary that ParseDataRecord made of the test record
        private void UpdateTestDataFields(string xtext)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new UpdateTestDataFieldsCallBack(UpdateTestDataFields), new object[] { xtext });
            }
            else
            {
                // str_unit_SN is read on the UI thread when the call runs, so it shows whatever
                // the field holds at that moment, not when the worker made the call.
                listBox2.Items.Add(xtext);
                label16.Text = str_unit_SN;
            }
        }

        /// <summary>
        /// Shows diagnostic text in label9 as given, with no stripping of control characters.
        /// </summary>
        private void UpdateDebugScreen(string text)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new UpdateDebugScreenCallback(UpdateDebugScreen), new object[] { text });
            }
            else
            {
                label9.Text = text;
            }
        }
    }

    // **********************************************
    class Misc
    {
        /// <summary>
        /// Tests to be run as needed at certain points in development.
        /// Method is public in this class and can be called from
        /// anywhere in the Form1 partial class as follows.
        /// miscClass.Test();
        /// </summary>
        public void Test()
        {
            // Decodes the characters 'A','F' at index 2 of "12AF" to 0xAF (175); the result is not
            // kept.
            string bs = "12AF";
            AsciiHextoByte(bs, 2);
        }

        /// <summary>
        /// Replace on a null string throws NullReferenceException, which the empty catch swallows,
        /// so a null input stays null and no error reaches the caller.
        /// </summary>
        public void RemoveAll_CRLFBELL(ref string xs1)
        {
            try
            {
                xs1 = xs1.Replace("\r", "");
                xs1 = xs1.Replace("\n", "");
                xs1 = xs1.Replace("\a",""); // bell
            }
            catch (Exception)
            {

            }
        }
        // *************************************************************
        // index == -1 means no sub string found
        // if index >= 0 then substr and xs1 have valid data
        // ***************************************************
        public int ExtractNextArg(ref string xs1, ref string xsubstr)
        {
            // The comma separator matches the comma-separated replies parsed in UpdateModelImage.
            return ExtractNextArg(ref xs1, ref xsubstr, ",");
        }

        /// <summary>
        /// Splits off the text before the first separator and removes it and the separator from
        /// xs1: "12,ab,c" gives xsubstr "12", xs1 "ab,c" and returns 1. For the last field, "c", it
        /// returns -1 but still puts "c" in xsubstr and empties xs1, so callers must read xsubstr
        /// even on -1 to get the final field.
        /// </summary>
        public int ExtractNextArg(ref string xs1, ref string xsubstr, string xseperator)
        {
            int index;

            // The separator length is read outside the try, so a null separator throws to the
            // caller instead of returning -1.
            int lenseperator = xseperator.Length;

            try
            {

                // An empty separator is found at index 0, which yields an empty xsubstr, leaves
                // xs1 unchanged and returns 1.
                index = xs1.IndexOf(xseperator);

                if (index < 0) // no seperator found
                {
                    
                    xsubstr = xs1;
                    xs1 = "";
                    return -1;
                }
                else // find seperator, valid data at [0 and ...index-1]
                {

                    xsubstr = xs1.Substring(0, index);
                    xs1 = xs1.Remove(0, index + lenseperator);
                    return 1;
                }
            }
            catch
            {
                
            }
            // Reached only when the try throws, for example when xs1 is null; xs1 and xsubstr are
            // then left as they were.
            return -1;
        }

        // end ***********************************************

        public int AscHexToByte(string xstr, int xindex)
        {
 
            // Decodes the two characters at xindex and xindex+1 into one byte value returned as
            // int, high nibble first: "3F" gives 3 and 15, returned as 0x3F (63).
            int v;
            int c;

            try
            { // only capital letters allowed
                v = xstr[xindex];
                c = xstr[xindex + 1];
                // Characters above '9' drop by 7 so that 'A' (0x41) becomes 0x3A and then 10 after
                // subtracting 0x30; the 0x0F mask keeps only the low nibble, so lowercase 'a'
                // (0x61) also ends at 0x0A and decodes like 'A'.
                if (v > 0x39) v -= 0x07;
                v -= 0x30;
                v &= 0x0F;

                if (c > 0x39) c -= 0x07;
                c -= 0x30;
                c &= 0x0F;

                return (byte)((v << 4) | c);
            }
            catch (Exception)
            {
                
                // An index past the end of the string lands here, so a short string gives 0, the
                // same value as a real "00".
                return 0;
            }
            
        }
        

        /// <summary>
        /// Decodes xnbrbytes hex pairs starting at xasciiStartIndex into xints[0] onward: "A1B2"
        /// with 2 bytes from index 0 gives 161 and 178. xints must have at least xnbrbytes slots; a
        /// count of 0 writes nothing, and pairs past the end of the text come back as 0 from
        /// AscHexToByte.
        /// </summary>
        public void ConvertAsciiHexToInts(string xrecstr, ref int[] xints,int xnbrbytes, int xasciiStartIndex)
        {
            int c = 0;

            while (xnbrbytes-- != 0)
            {
                xints[c] = AscHexToByte(xrecstr, xasciiStartIndex);
                xasciiStartIndex += 2;
                c++;
            }

        }

        /// <summary>
        /// Mirrors the bit order of a byte: bit 0 moves to bit 7 and so on, so 0x01 becomes 0x80
        /// and 0x06 becomes 0x60.
        /// </summary>
        public byte BitRev8(byte x1)
        {
            byte b1 = 0;
            if ((x1 & 0x01) != 0) b1 |= 0x80;
            if ((x1 & 0x02) != 0) b1 |= 0x40;
            if ((x1 & 0x04) != 0) b1 |= 0x20;
            if ((x1 & 0x08) != 0) b1 |= 0x10;
            if ((x1 & 0x10) != 0) b1 |= 0x08;
            if ((x1 & 0x20) != 0) b1 |= 0x04;
            if ((x1 & 0x40) != 0) b1 |= 0x02;
            if ((x1 & 0x80) != 0) b1 |= 0x01;

            return b1;
        }



        /// <summary>
        /// Unlike AscHexToByte there is no try and no nibble mask: an index past the end throws
        /// IndexOutOfRangeException, and only '0'-'9' and 'A'-'F' produce values that fit in a
        /// nibble.
        /// </summary>
        public byte AsciiHextoByte(string xs1, int xindex)
        {
            byte b1;
            byte b2;
            char c1;
            char c2;

            c1 = xs1[xindex];
            c2 = xs1[xindex + 1];

            b1 = (byte)(c1 - 0x30);
            if (b1 > 9)
                b1 -= 7;
            b2 = (byte)(c2 - 0x30);
            if (b2 > 9)
                b2 -= 7;

            // The high digit is scaled by 16 and ORed with the low one: 'A','F' gives 10*16 | 15 =
            // 175 (0xAF); the byte cast drops any bits above 8.
            b1 = (byte)(((b1) * 16) | b2);

            return b1;

        }

        /// <summary>
        /// Reads the low byte as two BCD digits: 0x59 gives 5*10 + 9 = 59; bits above the low byte
        /// are ignored.
        /// </summary>
        public int BCDtoInt(int x)
        {
            return ((((x & 0xF0) >> 4) * 10) + (x & 0x0F));
        }

        /// <summary>
        /// Every listed power of two from 1 to 256 maps to 15 seconds times the multiplier, and the
        /// default does the same for any other value unless the version string is empty, which
        /// yields 1: multiplier 3 gives 45 with a version string and 1 without. A null version
        /// string throws only on that default path.
        /// </summary>
        public int ExtendedDischargeMultiplierToSeconds(int xmultiplier, string xextendedDischargeVerString)
        {
            switch (xmultiplier)
            {
                case 1:
                    return 15;
                case 2:
                    return 30;
                case 4:
                    return 60;
                case 8:
                    return 120;
                case 16:
                    return 240;
                case 32:
                    return 480;
                case 64:
                    return 960;
                case 128:
                    return 1920;
                case 256:
                    return 3840;
                default:
                    if (xextendedDischargeVerString.Length == 0)
                        return 1;
                    return xmultiplier * 15;
            }
        }

        /// <summary>
        /// Builds six chart labels at 1/6 through 6/6 of the total run, joined by "|" with nothing
        /// after the last one; the format used depends on the multiplier.
        /// </summary>
        public string CreateExtendedDischargeTimePercentTicks(int xmultiplier, string xextendedDischargeVerString)
        {
            string tickData = String.Empty;
            string delimiter = String.Empty;
            // Despite its name this value is in hours: seconds per sample times 360 samples,
            // divided by 3600. Multiplier 1 gives 15*360/3600 = 1.5 hours.
            double totalSeconds = ExtendedDischargeMultiplierToSeconds(xmultiplier, xextendedDischargeVerString) * 360.0 / 3600.0;
            
            double labelTimeInSecondsTimes6 = totalSeconds / 6;
            double tickTimeInSecondsTimes2 = totalSeconds * 2 / 6;
            double tickTimeInSecondsTimes3 = totalSeconds * 3 / 6;
            double tickTimeInSecondsTimes4 = totalSeconds * 4 / 6;
            double tickTimeInSecondsTimes5 = totalSeconds * 5 / 6;
            double tickTimeInSecondsTimes6 = totalSeconds;

            // add decimal to all points except 0 decimal cases

            switch (xmultiplier)
            {
                case 1:
                case 5:
                    tickData += String.Format("{0:0.00}", labelTimeInSecondsTimes6); // add decimal 1
                    tickData += delimiter + "|";
                    tickData += String.Format("{0:0.00}", tickTimeInSecondsTimes2);
                    tickData += delimiter + "|";
                    tickData += String.Format("{0:0.00}", tickTimeInSecondsTimes3); // add decimal 2
                    tickData += delimiter + "|";
                    tickData += String.Format("{0:0.00}", tickTimeInSecondsTimes4);
                    tickData += delimiter + "|";
                    tickData += String.Format("{0:0.00}", tickTimeInSecondsTimes5); // add decimal 3
                    tickData += delimiter + "|";
                    tickData += String.Format("{0:0.00}", tickTimeInSecondsTimes6);
                    tickData += delimiter;
                    break;
                case 2:
                case 10:
                case 50:
                    tickData += String.Format("{0:0.0}", labelTimeInSecondsTimes6); // add decimal 1
                    tickData += delimiter + "|";
                    tickData += String.Format("{0:0.0}", tickTimeInSecondsTimes2);
                    tickData += delimiter + "|";
                    tickData += String.Format("{0:0.0}", tickTimeInSecondsTimes3); // add decimal 2
                    tickData += delimiter + "|";
                    tickData += String.Format("{0:0.0}", tickTimeInSecondsTimes4);
                    tickData += delimiter + "|";
                    tickData += String.Format("{0:0.0}", tickTimeInSecondsTimes5); // add decimal 3
                    tickData += delimiter + "|";
                    tickData += String.Format("{0:0.0}", tickTimeInSecondsTimes6);
                    tickData += delimiter;
                    break;
                default:
                    tickData += String.Format("{0:0}", labelTimeInSecondsTimes6); // add decimal 1
                    tickData += delimiter + "|";
                    tickData += String.Format("{0:0}", tickTimeInSecondsTimes2);
                    tickData += delimiter + "|";
                    tickData += String.Format("{0:0}", tickTimeInSecondsTimes3); // add decimal 2
                    tickData += delimiter + "|";
                    tickData += String.Format("{0:0}", tickTimeInSecondsTimes4);
                    tickData += delimiter + "|";
                    tickData += String.Format("{0:0}", tickTimeInSecondsTimes5); // add decimal 3
                    tickData += delimiter + "|";
                    tickData += String.Format("{0:0}", tickTimeInSecondsTimes6);
                    tickData += delimiter;
                    break;
            }

            return tickData;
        }

        /// <summary>
        /// Plain 15 seconds per multiplier unit, with no special case for an empty version string
        /// as ExtendedDischargeMultiplierToSeconds has.
        /// </summary>
        public double UnitDataLogTickSecondsFromMultiplier(int xmultiplier)
        {
            return xmultiplier * 15.0; // seconds per multiplier tick.
            
        }


        /// <summary>
        /// Counts samples as the highest index minus 2 and converts them to hours: multiplier 2 and
        /// index 122 give 120 samples * 30 s = 3600 s = 1.0 hour. An index below 2 clamps to 0
        /// samples and 0 hours.
        /// </summary>
        public double CalculateExtendedDischargeRuntimeFromDatapointCount_Ver200only(int xmultiplier, int xmaxDataIndex)
        {
            int sampleIndex = xmaxDataIndex - 2; // remove close marker and assume last tick count at 0;
            if (sampleIndex < 0) sampleIndex = 0; // no data
            return (UnitDataLogTickSecondsFromMultiplier(xmultiplier) * sampleIndex) / 3600.0; // convert to hours
        }



        /// <summary>
        /// Taken from the local clock, so any year from 2000 to 2099 gives 20.
        /// </summary>
        public int GetSystemCentury()
        {
            int year = System.DateTime.Now.Year;
            return year / 100;
        }

        /// <summary>
        /// Adds the current century to the two-digit year, so "24" becomes 2024 while the clock is
        /// in the 2000s. Non-numeric text throws FormatException, and an invalid month or day
        /// throws ArgumentOutOfRangeException from the DateTime constructor; the result is
        /// formatted as a short date in the current culture.
        /// </summary>
        public string Convert_yearmonthdateStringToDateTime(string xsyear, string xsmonth, string xsdate)
        {
            int centuryInt = GetSystemCentury();

            int yearInt = Convert.ToInt32(xsyear) + (centuryInt * 100); // century not included in data

            int monthInt = Convert.ToInt32(xsmonth);
            int dayInt = Convert.ToInt32(xsdate);
            DateTime myDateTime = new DateTime(yearInt, monthInt, dayInt);
            return myDateTime.ToShortDateString();
        }


        // convert BCD string YYMMDDWWHHMMSS to date and time strings
        public void Convert_BCD_YYMMDDWWHHMMSS_to_date_time_strings(string xsBCD, ref string xsdate, ref string xstime,bool xincludeSeconds)
        {

            // Layout is two characters each for year, month, day, weekday, hour, minute and
            // second; the weekday pair at 6-7 is skipped. The BCD digits are copied as text, so
            // "143005" at position 8 gives "14:30" and, with seconds, "14:30:05". The string needs
            // at least 12 characters, or 14 with seconds, or Substring throws.
            xsdate = Convert_yearmonthdateStringToDateTime(xsBCD.Substring(0, 2), xsBCD.Substring(2, 2), xsBCD.Substring(4, 2));
            xstime = xsBCD.Substring(8, 2) + ':' + xsBCD.Substring(10, 2); // don't use space
            if (xincludeSeconds)
                xstime = xstime +':'+ xsBCD.Substring(12, 2);


        }
    }

	// CRC32 Support
	// *********************************************************

	public class Crc32
	{

	    /// <summary>
	    /// Stays null until the first ComputeChecksum call builds it.
	    /// </summary>
	    private uint[] table;
        bool firstTime = true;

		/// Internal Class Methods
		/// <summary>
		/// create the lookup table for the polynomial
		/// </summary>
		private void CreateTable()
		{
            // The table is generated with right shifts: each entry starts as its own index and is
            // shifted eight times, XORing in this polynomial whenever the bit shifted out is 1.
            uint polynomial = 0xEDC84320;

			table = new uint[256];
			uint crc;
			// The flag is cleared before filling, so every later call skips the rebuild and reuses
			// this table.
			firstTime = false;
			for ( uint e = 0; e < table.Length; ++e )
			{
				crc = e;
				for ( int i = 8; i > 0; --i )
				{
					if ( ( crc & 1 ) == 1 )
						crc = ( crc >> 1 ) ^ polynomial;
					else
						crc >>= 1;
				}
				table[e] = crc;
			}
		}


		/// <summary>
		/// Starts the register at all ones and returns it without a final inversion; an empty array
		/// therefore returns 0xFFFFFFFF, and a null array throws NullReferenceException.
		/// </summary>
		public uint ComputeChecksum( byte[] bytes )
		{
			uint crc = UInt32.MaxValue;
			if ( firstTime)
				CreateTable();
			for ( int i = 0; i < bytes.Length; ++i )
			{
				byte index = (byte)( ( crc & 0xff ) ^ bytes[i] );
				crc = ( crc >> 8 ) ^ table[index];
			}
			return crc;
		}
        // *********************************************
        public uint ComputeChecksum(string xs1)
        {
            uint crc = UInt32.MaxValue;
            if (firstTime)
                CreateTable();
            for (int i = 0; i < xs1.Length; ++i)
            {
                // Each char is XORed with the low byte of the register and the result cast to
                // byte, so only the low 8 bits of a character count; for text with every char
                // below 0x80 the result matches the byte overload on the ASCII bytes of the
                // string.
                byte index = (byte)((crc & 0xff) ^ xs1[i]);
                crc = (crc >> 8) ^ table[index];
            }
            return crc;
        }

        // append crc to front of string
        public void ChecksumOnString(ref string xs)
        {
            // Prefixes the decimal checksum and a comma, e.g. "4294967295," for an empty string,
            // so ExtractNextArg can later split the checksum off as the first field.
            uint crc = ComputeChecksum(xs);
            xs = crc.ToString() +','+ xs;
        }
        
		// *********************************************
        public byte[] ComputeChecksumBytes(byte[] bytes)
        {
            // BitConverter writes the bytes in the machine's own order (little-endian on x86), so
            // the least significant byte comes first there.
            return BitConverter.GetBytes(ComputeChecksum(bytes));
        }
        // *********************************************
        public byte[] ComputeChecksumBytes(string xs1)
        {
            return BitConverter.GetBytes(ComputeChecksum(xs1));
        }
	} // end class Crc32
    

	// **************************************************
	// END CRC32
	public class PrintReport
	{

       

        /// <summary>
        /// Draws one page: an outer frame on the margin bounds, a title band above it, and four
        /// boxes stacked down the page with fixed text and a sample curve. Every font, pen and
        /// format it creates is disposed at the end of the call.
        /// </summary>
        private void printDocument1_PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e)
        {
           

            string headerString = Environment.UserName;

            // All fonts are sized in points, so their pixel Height depends on the printer
            // Graphics; the text rows below are spaced from those heights.
            System.Drawing.Font printFont = new System.Drawing.Font("Arial", 24,
               GraphicsUnit.Point);

            System.Drawing.Font printFont1 = new System.Drawing.Font("Lucida Console", 12,
               GraphicsUnit.Point);

            System.Drawing.Font printFont1b = new System.Drawing.Font("Lucida Console", 12,
               FontStyle.Bold, GraphicsUnit.Point);

            System.Drawing.Font printFont2 = new System.Drawing.Font("Lucida Console", 8,
               GraphicsUnit.Point);

           
            System.Drawing.Font printFont3 = new System.Drawing.Font("Arial", 24,
             GraphicsUnit.Point);


            //***************************************************
            // Sample of Making a Rectangle
            //**************************************************
            int l = e.MarginBounds.Left;
            int t = e.MarginBounds.Top;
            int w = e.MarginBounds.Width;
            int h = e.MarginBounds.Height;


            // The outer frame traces MarginBounds exactly, which for printing is measured in
            // hundredths of an inch.
            Rectangle rectangle1 = new Rectangle(l, t, w, h);
            Point topleft = new Point(rectangle1.Left, rectangle1.Top);
            Point topright = new Point(rectangle1.Right, rectangle1.Top);
            Point bottomleft = new Point(rectangle1.Left, rectangle1.Bottom);
            Point bottomright = new Point(rectangle1.Right, rectangle1.Bottom);
            Pen pen = new Pen(Color.Black, 1);

            e.Graphics.DrawLine(pen, topleft, topright); // top
            e.Graphics.DrawLine(pen, bottomleft, bottomright); // bottom
            e.Graphics.DrawLine(pen, topleft, bottomleft); // left
            e.Graphics.DrawLine(pen, topright, bottomright); // right


            //***************************************************
            // Sample of Making a Title Rectangle
            //**************************************************
            l = e.MarginBounds.Left;
            // The title band runs from the page top down to the top margin, with its height equal
            // to MarginBounds.Top.
            t = 0;
            w = e.MarginBounds.Width;
            h = e.MarginBounds.Height;
            Rectangle rectangleT = new Rectangle(l,t , w, e.MarginBounds.Top);
            Point toplefta = new Point(rectangleT.Left, rectangleT.Top);
            Point toprighta = new Point(rectangleT.Right, rectangleT.Top);
            Point bottomlefta = new Point(rectangleT.Left, rectangleT.Bottom);
            Point bottomrighta = new Point(rectangleT.Right, rectangleT.Bottom);
            Pen pena = new Pen(Color.Black,1);

            e.Graphics.DrawLine(pena, toplefta, toprighta); // top
            e.Graphics.DrawLine(pena, bottomlefta, bottomrighta); // bottom
            e.Graphics.DrawLine(pena, toplefta, bottomlefta); // left
            e.Graphics.DrawLine(pena, toprighta, bottomrighta); // right

            StringFormat drawFormat1 = new StringFormat(StringFormatFlags.LineLimit);

             // The title sits 10 units in from the left and 25 down inside the band.
             Point tt = new Point(rectangleT.Left+10, rectangleT.Top+25);
            string str1 = @"Torrinex BC-5000 Report";
            e.Graphics.DrawString(str1, printFont3, Brushes.Black,tt ); // 

            //***************************************************
            // Sample of Making a Test Details Rectangle
            //**************************************************
            l = e.MarginBounds.Left;
            // The details box starts at the top margin and is 150 units high.
            t = e.MarginBounds.Top;
            w = e.MarginBounds.Width;
            h = 150;


            Rectangle rectangleA = new Rectangle(l, t, w, h);
            Point topleftA = new Point(rectangleA.Left, rectangleA.Top);
            Point toprightA = new Point(rectangleA.Right, rectangleA.Top);
            Point bottomleftA = new Point(rectangleA.Left, rectangleA.Bottom);
            Point bottomrightA = new Point(rectangleA.Right, rectangleA.Bottom);
            Pen penA = new Pen(Color.Black, 1);

            e.Graphics.DrawLine(penA, topleftA, toprightA); // top
            e.Graphics.DrawLine(penA, bottomleftA, bottomrightA); // bottom
            e.Graphics.DrawLine(penA, topleftA, bottomleftA); // left
            e.Graphics.DrawLine(penA, toprightA, bottomrightA); // right

            //***************************************************
             // Sample of Making a Test Details Text
            //**************************************************
             Point pt = new Point(rectangleA.Left + 10, rectangleA.Top+10);
            string str = @"Battery Capacity Test";
            e.Graphics.DrawString(str, printFont1, Brushes.Black, pt);

            // Rows are placed at multiples of the bold font's height even though they are drawn in
            // the regular font; the serial number line is four rows down and the name line six
            // rows down.
            Point pt4  = new Point(rectangleA.Left + 10, rectangleA.Top + 10 + printFont1b.Height * 4);
            string str4 = @"Battery S/N:___________________________________";
            e.Graphics.DrawString(str4, printFont1, Brushes.Black, pt4);
            
            Point pt5  = new Point(rectangleA.Left + 10, rectangleA.Top + 10 + printFont1b.Height * 6);
            string str5 = @"Performed by:__________________________________";
            e.Graphics.DrawString(str5, printFont1, Brushes.Black,pt5);

            // The right-hand column starts 450 units, 4.5 inches, from the left margin.
            Point pt1 = new Point(rectangleA.Left + 450, rectangleA.Top + 10); // x,y
            string str2 = @"Date: 07/29/2009";
            e.Graphics.DrawString(str2, printFont1, Brushes.Black, pt1);

            Point pt2 = new Point(rectangleA.Left + 450, rectangleA.Top + 10 + printFont1.Height); // x,y
            string str3 = @"Time: 15:59";
            e.Graphics.DrawString(str3, printFont1, Brushes.Black, pt2);

             //***************************************************
            // Sample of Making another Rectangle
            //**************************************************
            l = e.MarginBounds.Left;
            // Box B starts exactly where the details box ends and is 125 high, so it ends at top
            // margin + 275.
            t = e.MarginBounds.Top + rectangleA.Height;
            w = e.MarginBounds.Width;
            h = 125;
            Rectangle rectangleB = new Rectangle(l, t, w, h);
            Point topleftB = new Point(rectangleB.Left, rectangleB.Top);
            Point toprightB = new Point(rectangleB.Right, rectangleB.Top);
            Point bottomleftB = new Point(rectangleB.Left, rectangleB.Bottom);
            Point bottomrightB = new Point(rectangleB.Right, rectangleB.Bottom);
            Pen penB = new Pen(Color.Black, 1);

            e.Graphics.DrawLine(penB, topleftB, toprightB); // top
            e.Graphics.DrawLine(penB, bottomleftB, bottomrightB); // bottom
            e.Graphics.DrawLine(penB, topleftB, bottomleftB); // left
            e.Graphics.DrawLine(penB, toprightB, bottomrightB); // right

            //***************************************************
             // Sample of Making a Test Report Text
            //**************************************************
             Point pt6 = new Point(rectangleB.Left + 10, rectangleB.Top+10);
            string str6 = @"Test Volts: 24.0V";
            e.Graphics.DrawString(str6, printFont1, Brushes.Black, pt6);

            Point pt7 = new Point(rectangleB.Left + 10, rectangleB.Top + 10 + (printFont1.Height+5));
            string str7 = @"Test Amps:  50.0A";
            e.Graphics.DrawString(str7, printFont1, Brushes.Black, pt7);

            // Each row of box B is one font height plus 5 units below the previous one.
            Point pt8 = new Point(rectangleB.Left + 10, rectangleB.Top + 10 + ((printFont1.Height+5) * 2));
            string str8 = @"Cutoff:     20.0V";
            e.Graphics.DrawString(str8, printFont1, Brushes.Black, pt8);

            Point pt9 = new Point(rectangleB.Left + 10, rectangleB.Top + 10 + ((printFont1.Height+5) * 3));
            string str9 = @"C1:         115.8%";
            e.Graphics.DrawString(str9, printFont1, Brushes.Black, pt9);

            Point pt10 = new Point(rectangleB.Left + 10, rectangleB.Top + 10 + ((printFont1.Height+5) * 4));
            string str10 = @"Result:     PASSED";
            e.Graphics.DrawString(str10, printFont1, Brushes.Black, pt10);

            //***************************************************
            // Sample of Making a Chart,Diagram Rectangle
            //**************************************************
            l = e.MarginBounds.Left;
            // Box C starts at top margin + 275, where box B ends, and its 350 height ends it at +
            // 625, where box D starts.
            t = e.MarginBounds.Top +275;
            w = e.MarginBounds.Width;
            h = 350;
            Rectangle rectangleC = new Rectangle(l, t, w, h);
            Point topleftC = new Point(rectangleC.Left, rectangleC.Top);
            Point toprightC = new Point(rectangleC.Right, rectangleC.Top);
            Point bottomleftC = new Point(rectangleC.Left, rectangleC.Bottom);
            Point bottomrightC = new Point(rectangleC.Right, rectangleC.Bottom);
            Pen penC = new Pen(Color.Black, 1);

            e.Graphics.DrawLine(penC, topleftC, toprightC); // top
            e.Graphics.DrawLine(penC, bottomleftC, bottomrightC); // bottom
            e.Graphics.DrawLine(penC, topleftC, bottomleftC); // left
            e.Graphics.DrawLine(penC, toprightC, bottomrightC); // right

            //***************************************************
            // Sample of Making a Graph Title in Diagram Rectangle
            //**************************************************
            Point ptGraphTitle = new Point(rectangleC.Left + 10, rectangleC.Top+10);
            e.Graphics.DrawString("Voltage Discharge Graph will go here:", printFont1, Brushes.Black, ptGraphTitle);
            
            //***************************************************
            // Sample of Making the X Y Axis in Diagram Rectangle
            //**************************************************

            // y axis
            Point ptY1 = new Point(rectangleC.Left + 50, rectangleC.Top + 50);
            // Both axes meet at (Left + 50, Top + 300) of box C; the y axis runs up to Top + 50
            // and the x axis runs out to Left + 600.
            Point ptY2 = new Point(rectangleC.Left + 50, rectangleC.Top + 300);
            // x axis
            Point ptY3 = new Point(rectangleC.Left + 600, rectangleC.Top + 300);



            Pen penCY = new Pen(Color.Black, 2);
            Pen penCY1 = new Pen(Color.Black, 2);

            e.Graphics.DrawLine(penCY, ptY1, ptY2);
            e.Graphics.DrawLine(penCY1, ptY2, ptY3);



            //***************************************************
            // Sample of Making the X Y Curve in Diagram 
            // Rectangle
            //**************************************************

            const int PlotElementCount = 93;
            // Only the first 93 points are filled; the remaining 27 slots stay at (0,0) and are
            // never drawn.
            Point[] pta = new Point[PlotElementCount + 27];

            for (int i = 0; i < PlotElementCount; i++)
            {
                // Each point moves 5 units right; Y grows down the page by 1 per step until index
                // 89 (Top + 189), then by 2 per step, so index 90 lands at Top + 280, and the last
                // point (index 92) is at Left + 510, Top + 284.
                if (i < 90)
                {
                    pta[i].X = (i * 5) + rectangleC.Left + 50;
                    pta[i].Y = rectangleC.Top + 100 + i;
                }
                else
                {
                    pta[i].X = (i * 5) + rectangleC.Left + 50;
                    pta[i].Y = rectangleC.Top + 100 + (i*2);
                }
            }
            // 93 points give 92 segments, each joining point i to point i + 1.
            for (int i = 0; i < PlotElementCount-1; i++)
            {
                e.Graphics.DrawLine(penC, pta[i], pta[i+1]);
            }

            //***************************************************
             // Sample of Making a Comments Rectangle
            //**************************************************
            l = e.MarginBounds.Left;
            // Box D is 275 high and ends at top margin + 900; with one-inch margins on letter
            // paper the margin height is 900, so its bottom meets the bottom of the outer frame.
            t = e.MarginBounds.Top + 625;
            w = e.MarginBounds.Width;
            h = 275;
            Rectangle rectangleD = new Rectangle(l, t, w, h);
            Point topleftD = new Point(rectangleD.Left, rectangleD.Top);
            Point toprightD = new Point(rectangleD.Right, rectangleD.Top);
            Point bottomleftD = new Point(rectangleD.Left, rectangleD.Bottom);
            Point bottomrightD = new Point(rectangleD.Right, rectangleD.Bottom);
            Pen penD = new Pen(Color.Black, 1);

            e.Graphics.DrawLine(penD, topleftD, toprightD); // top
            e.Graphics.DrawLine(penD, bottomleftD, bottomrightD); // bottom
            e.Graphics.DrawLine(penD, topleftD, bottomleftD); // left
            e.Graphics.DrawLine(penD, toprightD, bottomrightD); // right

            //***************************************************
            // Sample of Making the Comments Text
            //**************************************************
            Point pt11 = new Point(rectangleD.Left + 10, rectangleD.Top + 10);
            e.Graphics.DrawString("Comments:", printFont1, Brushes.Black, pt11);

            // Rows 1, 2 and 5 are left empty, which puts blank space between the heading, the two
            // note lines and the smaller footnote.
            Point pt12 = new Point(rectangleD.Left + 10, rectangleD.Top + 10 + ((printFont1.Height + 5) * 3));
            e.Graphics.DrawString("Printed by Dorvorix Electronics' battery capacity analyzer", printFont1, Brushes.Black, pt12);

            Point pt13 = new Point(rectangleD.Left + 10, rectangleD.Top + 10 + ((printFont1.Height + 5) * 4));
            e.Graphics.DrawString("tester report program currently under development.", printFont1, Brushes.Black, pt13);

            Point pt14 = new Point(rectangleD.Left + 10, rectangleD.Top + 10 + ((printFont1.Height + 5) * 6));
            e.Graphics.DrawString("Note: Reports option only on USB equipped analyzers.", printFont2, Brushes.Black, pt14);

            // Every font and pen created above is released here, along with the StringFormat,
            // because GDI+ objects hold native handles until disposed.
            foreach (IDisposable drawingTool in new IDisposable[] { printFont, printFont1, printFont1b, printFont2, printFont3,
                pen, pena, penA, penB, penC, penCY, penCY1, penD, drawFormat1 })
                drawingTool.Dispose();
		} // end printDocument1_PrintPage
	} // end public class PrintReport
}
