/*
 * Sends settings to a USB-connected generator and reads back its replies, using 65-byte reports
 * written to HandleToUSBDevice1 and read from the overlapped ReadHandle. Each setter first checks
 * Status and fills a ByteBuffer whose byte01 command code the device echoes. It then waits up to a
 * second on the write and reads until that echo arrives or a read wait times out, in which case
 * both handles are closed and reopened on DeviceName1. Some models take frequency and power
 * through other routines or SCPI text instead. Serial-number listing opens each device in turn and
 * then restores the connected ReadHandle and DeviceName1. Disconnect closes the handles and zeroes
 * Status, so every later setter returns 0 at once.
 */
using System;
using System.Windows.Forms;
using System.Security.Permissions;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace teltaTia
{
	public partial class usb_gen
	{

    #region Functions

    /// <summary>
    /// Chooses the transport by the GenModel string: two sets of models go to their own routines,
    /// one model gets two SCPI text commands, and every other model gets raw report 103 built here.
    /// Returns 0 when Status is 0, on a read timeout, or on any exception, so a caller cannot tell
    /// these cases apart.
    /// </summary>
    public int SetFreqAndPower(ref double Fr, ref float pr, ref int TriggerOut) {

        ByteBuffer GWBuffer = new ByteBuffer();
        ByteBuffer GRBuffer = new ByteBuffer();
        int nBytesReturned = 0;
        int dReturn = 0;
        int functionReturnValue = 0;
        double X1 = 0;
        int Dummy = 0;
        SECURITY_ATTRIBUTES SecurityAttributes = new SECURITY_ATTRIBUTES();
        //set the security attributes of the created file handle

        if (Status == 0) { return functionReturnValue; }

        try {
            // The single & and | evaluate every comparison, and CompareString with false is a
            // case-sensitive match on the whole model string.
            if (Operators.CompareString(GenModel, "SSG-15G-RC", false) == 0 | Operators.CompareString(GenModel, "SSG-10G-RC", false) == 0) {
                functionReturnValue = SetFreqAndPowerAlter_SSG15(Fr: Fr, Pr: pr, TriggerOut: TriggerOut);
            } else if (Operators.CompareString(GenModel, "SSG-6000", false) == 0 | Operators.CompareString(GenModel, "SSG-6000RC", false) == 0 | Operators.CompareString(GenModel, "SSG-6001RC", false) == 0) {
                functionReturnValue = SetFreqAndPowerAlter(Fr: ref Fr, pr: ref pr, TriggerOut: ref TriggerOut);
            } else if (Operators.CompareString(GenModel, "SSG-6400HS", false) == 0) {
                // The frequency result is overwritten, so only the return of the power command
                // reaches the caller.
                Dummy = SCPI_Command(":FREQ:" + MyFormat(Fr, "0.000000###") + "MHz");
                Dummy = SCPI_Command(":PWR:" + MyFormat(pr , "0.000") + "dBm");
                functionReturnValue = Dummy;
            } else {
                //////!If you want to change uA430 firmware, please comment codes below。
                GWBuffer.byte00 = 0;
                GWBuffer.byte01 = 103;
                // The frequency in MHz becomes whole Hz split big-endian into byte02 to byte05.
                // Example: 2400.5 MHz gives 2,400,500,000, byte02 = 143, rest 1,358,112, byte03 =
                // 20, rest 47,392, byte04 = 185, byte05 = 32.
                X1 = Fr * 1000000;
                // Conversion.Int floors, and the 1E-07 nudge keeps a quotient that lands just
                // below a whole number from losing one. A frequency of about 4294.97 MHz or more
                // makes byte02 exceed 255, and the checked cast throws, which ends in a return of
                // 0.
                GWBuffer.byte02 = checked((byte)Math.Round(Conversion.Int(X1 / 16777216D + 1E-07D)));
                X1 -= GWBuffer.byte02 * 16777216D;
                GWBuffer.byte03 = checked((byte)Math.Round(Conversion.Int(X1 / 65536D + 1E-07D)));
                X1 -= GWBuffer.byte03 * 65536D;
                GWBuffer.byte04 = checked((byte)Math.Round(Conversion.Int(X1 / 256D + 1E-07D)));
                X1 -= 256 * GWBuffer.byte04;
                // Guards against a tiny negative remainder left by floating-point subtraction,
                // which would otherwise make byte05 overflow.
                if (X1 < 0D)
                    X1 = 0D;
                GWBuffer.byte05 = checked((byte)Math.Round(Conversion.Int(X1 + 1E-07D)));
                // Power is sent in hundredths of a dBm as sign-and-magnitude. Example: -12.34
                // gives sign byte06 = 1, magnitude 1234, byte07 = 4, byte08 = 210. Magnitudes of
                // 655.36 dBm or more overflow byte07 and throw.
                X1 = pr * 100F;
                if (X1 < 0D)
                {
                    X1 = -1D * X1;
                    GWBuffer.byte06 = (byte)1;
                }
                else
                    GWBuffer.byte06 = (byte)0;
                // The larger 0.0001 nudge absorbs the error of the float multiply, where pr * 100F
                // can come out as 1233.9999 instead of 1234.
                GWBuffer.byte07 = checked((byte)Math.Round(Conversion.Int(X1 / 256D + 0.0001D)));
                X1 -= 256 * GWBuffer.byte07;
                GWBuffer.byte08 = checked((byte)Math.Round(Conversion.Int(X1 + 0.0001D)));
                // Any positive TriggerOut sends 1, and zero or negative sends 0.
                if (TriggerOut > 0)
                    GWBuffer.byte09 = (byte)1;
                else
                    GWBuffer.byte09 = (byte)0;

                // Byte00 stays 0 ahead of the 64 payload bytes, which is why 65 bytes are written.
                Dummy = WriteFile(HandleToUSBDevice1, ref GWBuffer, (int)65, ref nBytesReturned, 0);
                dReturn = WaitForSingleObject(HandleToUSBDevice1, 1000);
                // Waits only when WriteFile returned exactly 1. If the write failed or its wait
                // timed out, the reply loop is skipped and the method returns 0.
                if (Dummy == 1 & dReturn != WAIT_TIMEOUT)
                {
                    // Replies that do not echo this command code in byte01 are read and discarded.
                    // The loop ends on the matching echo or when a one-second read wait times out.
                    do
                    {
                        ReadFile(ReadHandle, ref GRBuffer, (int)65, ref nBytesReturned, ref HIDOverlapped);
                        dReturn = WaitForSingleObject(ReadHandle, 1000);
                    }
                    while (!(GRBuffer.byte01 == GWBuffer.byte01 | dReturn == WAIT_TIMEOUT));
                    // After a timeout both handles are reopened, the write handle plain and the
                    // read handle with FILE_FLAG_OVERLAPPED, so the next command starts on fresh
                    // handles. This call still returns 0.
                    if (dReturn == WAIT_TIMEOUT)
                    {
                        Dummy = CloseHandle(HandleToUSBDevice1);
                        Dummy = CloseHandle(ReadHandle);
                        HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref SecurityAttributes, OPEN_EXISTING, 0, 0);
                        ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref SecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                    }
                    else {
                        // On success the result is WriteFile's return, which the check above has
                        // made equal to 1.
                        functionReturnValue = Dummy;
                        return functionReturnValue; }
                }
                functionReturnValue = 0;
            }
        }
        catch (Exception ex4)
        {
            // SetProjectError and ClearProjectError keep the VB Err object in step, and the
            // exception itself is dropped.
            ProjectData.SetProjectError(ex4);
            functionReturnValue = 0;
            ProjectData.ClearProjectError();
        }
        return functionReturnValue;
    }

    /// <summary>
    /// Turns RF output off, by SCPI text on one model and by report 104 with a zero sub-byte on the
    /// others. It returns 1 on an echoed reply and 0 for Status 0, a timeout, a failed write or an
    /// exception.
    /// </summary>
    public int SetPowerOFF() {

        ByteBuffer GWBuffer = new ByteBuffer();
        ByteBuffer GRBuffer = new ByteBuffer();
        int nBytesReturned = 0;
        int dReturn = 0;
        int functionReturnValue = 0;
        int Dummy = 0;
        SECURITY_ATTRIBUTES SecurityAttributes = new SECURITY_ATTRIBUTES(); //set the security attributes of the created file handle

        if (Status == 0) { return functionReturnValue; }

        try {

            ///!If you want to change uA430 firmware, please comment codes below!
            if (Operators.CompareString(GenModel, "SSG-6400HS", false) == 0)
            {
                Dummy = SCPI_Command(":PWR:RF:OFF");
                functionReturnValue = Dummy;
            }
            else
            {
                // Only byte01 has to come back in the reply. The reply's other bytes are not
                // examined here.
                GWBuffer.byte00 = 0;
                GWBuffer.byte01 = 104;
                GWBuffer.byte02 = 0;

                Dummy = WriteFile(HandleToUSBDevice1, ref GWBuffer, (int)65, ref nBytesReturned, (int)0);
                dReturn = WaitForSingleObject(HandleToUSBDevice1, (int)1000);
                if (Dummy == 1 & dReturn != WAIT_TIMEOUT)
                {
                    do
                    {
                        ReadFile(ReadHandle, ref GRBuffer, (int)65, ref nBytesReturned, ref HIDOverlapped);
                        dReturn = WaitForSingleObject(ReadHandle, (int)1000);
                    }
                    while (!(GRBuffer.byte01 == GWBuffer.byte01 | dReturn == WAIT_TIMEOUT));
                    if (dReturn == WAIT_TIMEOUT)
                    {
                        Dummy = CloseHandle(HandleToUSBDevice1);
                        Dummy = CloseHandle(ReadHandle);
                        HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref SecurityAttributes, OPEN_EXISTING, 0, 0);
                        ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref SecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                    }
                    else
                    {
                        functionReturnValue = Dummy;
                        return functionReturnValue;
                    }
                }
                functionReturnValue = 0;
            }
        }

        catch (Exception ex1) {
            ProjectData.SetProjectError(ex1);
            functionReturnValue = 0;
            ProjectData.ClearProjectError();
        }

        return functionReturnValue;
    }

    /// <summary>
    /// Sends the first six characters of ReminderDate after the fixed bytes 56, 57 and 58. It
    /// returns byte02 of the echoed reply, or 0 on a short string, a timeout or an exception.
    /// </summary>
    public int SetCALReminderDate(string ReminderDate) {

        ByteBuffer GWBuffer = new ByteBuffer();
        ByteBuffer GRBuffer = new ByteBuffer();
        int nBytesReturned = 0;
        int dReturn = 0;
        int functionReturnValue = 0;
        int Dummy = 0;

        SECURITY_ATTRIBUTES SecurityAttributes = new SECURITY_ATTRIBUTES();
        //set the security attributes of the created file handle

        if (Status == 0) { return functionReturnValue; }
        try {
            GWBuffer.byte00 = 0;
            GWBuffer.byte01 = 56;
            GWBuffer.byte02 = 57;
            GWBuffer.byte03 = 58;
            // Strings.Len gives 0 for null, so a null date returns 0 just as a short one does.
            // Characters after the sixth are ignored.
            if (Strings.Len(ReminderDate) < 6) {
                functionReturnValue = 0;
                return functionReturnValue;
            }
            string str_ReminderDate = ReminderDate;
            // Each character goes out as its character code. A code above 255 makes the checked
            // cast throw, which ends in a return of 0.
            GWBuffer.byte04 = checked((byte)Strings.Asc(Strings.Mid(str_ReminderDate, 1, 1)));
            GWBuffer.byte05 = checked((byte)Strings.Asc(Strings.Mid(str_ReminderDate, 2, 1)));
            GWBuffer.byte06 = checked((byte)Strings.Asc(Strings.Mid(str_ReminderDate, 3, 1)));
            GWBuffer.byte07 = checked((byte)Strings.Asc(Strings.Mid(str_ReminderDate, 4, 1)));
            GWBuffer.byte08 = checked((byte)Strings.Asc(Strings.Mid(str_ReminderDate, 5, 1)));
            GWBuffer.byte09 = checked((byte)Strings.Asc(Strings.Mid(str_ReminderDate, 6, 1)));
            // The zero after the six characters ends the text for the device.
            GWBuffer.byte10 = 0;
            Dummy = WriteFile(HandleToUSBDevice1, ref GWBuffer, (int)65, ref nBytesReturned, (int)0);
            dReturn = WaitForSingleObject(HandleToUSBDevice1, (int)1000);

            if (Dummy == 1 & dReturn != WAIT_TIMEOUT) {
                do {
                    ReadFile(ReadHandle, ref GRBuffer, (int)65, ref nBytesReturned, ref HIDOverlapped);
                    dReturn = WaitForSingleObject(ReadHandle, (int)1000);
                }
                while (!(GRBuffer.byte01 == GWBuffer.byte01 | dReturn == WAIT_TIMEOUT));
                if (dReturn == WAIT_TIMEOUT) {
                    Dummy = CloseHandle(HandleToUSBDevice1);
                    Dummy = CloseHandle(ReadHandle);
                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref SecurityAttributes, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref SecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else {
                    // Unlike the power setters, these calibration setters report the device's own
                    // status byte from the reply instead of the write result.
                    functionReturnValue = (int)GRBuffer.byte02;
                    return functionReturnValue;
                }
            }
            functionReturnValue = 0;
        }
        catch (Exception ex4) {
            ProjectData.SetProjectError(ex4);
            functionReturnValue = 0;
            ProjectData.ClearProjectError();
        }

        return functionReturnValue;
    }

    /// <summary>
    /// Sends a required flag after the fixed bytes 63, 64 and 65. It returns byte02 of the echoed
    /// reply, or 0 on failure. A value outside 0 to 255 throws on the checked cast and returns 0.
    /// </summary>
    public int SetCALReminderDateIsRequired(int ReminderIsrequired) {
        ByteBuffer GWBuffer = new ByteBuffer();
        ByteBuffer GRBuffer = new ByteBuffer();
        int nBytesReturned = 0;
        int dReturn = 0;
        int functionReturnValue = 0;
        int Dummy = 0;

        SECURITY_ATTRIBUTES SecurityAttributes = new SECURITY_ATTRIBUTES();
        // set the security attributes of the created file handle

        if (Status == 0) { return functionReturnValue; }

        try {
            GWBuffer.byte00 = 0;
            GWBuffer.byte01 = 63;
            //command byte0, It will be repeated in read back command.        
            GWBuffer.byte02 = 64;        
            //sub command        
            GWBuffer.byte03 = 65;        
            //sub command        
            GWBuffer.byte04 = checked((byte)ReminderIsrequired);        
            //Value        
            Dummy = WriteFile(HandleToUSBDevice1, ref GWBuffer, (int)65, ref nBytesReturned, (int)0);
            dReturn = WaitForSingleObject(HandleToUSBDevice1, (int)1000);
            if (Dummy == 1 & dReturn != WAIT_TIMEOUT) {
                do {
                    ReadFile(ReadHandle, ref GRBuffer, (int)65, ref nBytesReturned, ref HIDOverlapped);
                    dReturn = WaitForSingleObject(ReadHandle, (int)1000);
                }
                while (!(GRBuffer.byte01 == GWBuffer.byte01 | dReturn == WAIT_TIMEOUT));
                if (dReturn == WAIT_TIMEOUT) {

                    Dummy = CloseHandle(HandleToUSBDevice1);
                    Dummy = CloseHandle(ReadHandle);
                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref SecurityAttributes, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref SecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);

                }
                else {
                    functionReturnValue = (int)GRBuffer.byte02;
                    return functionReturnValue;
                }
            }
            functionReturnValue = 0;


            // Gives the same result as the final return below. It only leaves the try block early.
            return functionReturnValue;
        }
        catch (Exception ex4) {
            ProjectData.SetProjectError(ex4);
            functionReturnValue = 0;
            ProjectData.ClearProjectError();
        }

        return functionReturnValue;
    }

    /// <summary>
    /// Same exchange as SetCALReminderDateIsRequired, but with command bytes 62, 63 and 64. The
    /// flag must fit in a byte, or the call returns 0.
    /// </summary>
    public int SetCALReminderOTValIsRequired(int ReminderIsrequired) {
        ByteBuffer GWBuffer = new ByteBuffer();
        ByteBuffer GRBuffer = new ByteBuffer();
        int nBytesReturned = 0;
        int dReturn = 0;
        int functionReturnValue = 0;
        int Dummy = 0;

        SECURITY_ATTRIBUTES SecurityAttributes = new SECURITY_ATTRIBUTES(); // set the security attributes of the created file handle

        if (Status == 0) { return functionReturnValue; }

        try {
            GWBuffer.byte00 = 0;
            GWBuffer.byte01 = 62;
            GWBuffer.byte02 = 63;
            GWBuffer.byte03 = 64;
            GWBuffer.byte04 = checked((byte)ReminderIsrequired);
            Dummy = WriteFile(HandleToUSBDevice1, ref GWBuffer, (int)65, ref nBytesReturned, (int)0);
            dReturn = WaitForSingleObject(HandleToUSBDevice1, (int)1000);

            if (Dummy == 1 & dReturn != WAIT_TIMEOUT) {
                do {
                    ReadFile(ReadHandle, ref GRBuffer, (int)65, ref nBytesReturned, ref HIDOverlapped);
                    dReturn = WaitForSingleObject(ReadHandle, (int)1000);
                }
                while (!(GRBuffer.byte01 == GWBuffer.byte01 | dReturn == WAIT_TIMEOUT));
                if (dReturn == WAIT_TIMEOUT) {

                    Dummy = CloseHandle(HandleToUSBDevice1);
                    Dummy = CloseHandle(ReadHandle);
                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref SecurityAttributes, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref SecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);

                }
                else {
                    functionReturnValue = (int)GRBuffer.byte02;
                    return functionReturnValue;
                }
            }
            functionReturnValue = 0;
        }
        catch (Exception ex4) {
            ProjectData.SetProjectError(ex4);
            functionReturnValue = 0;
            ProjectData.ClearProjectError();
        }

        return functionReturnValue;
    }

    /// <summary>
    /// Sends ReminderVal as decimal ASCII text after the fixed bytes 58, 59 and 60. It returns
    /// byte02 of the echoed reply, or 0 on failure.
    /// </summary>
    public int SetCALReminderOTVal(long ReminderVal) {

        ByteBuffer GWBuffer = new ByteBuffer();
        ByteBuffer GRBuffer = new ByteBuffer();
        int nBytesReturned = 0;
        int dReturn = 0;
        int functionReturnValue = 0;
        // The array is built first and then copied into the report. The array has 66 entries, so
        // even a long value's digits, sign and terminator fit.
        byte[] TempArray = new byte[66];
        string StrVal;
        int i = 0;
        int Dummy = 0;

        SECURITY_ATTRIBUTES SecurityAttributes = new SECURITY_ATTRIBUTES();
        //set the security attributes of the created file handle

        if (Status == 0) { return functionReturnValue; }
        try {
            TempArray[0] = 0;           
            TempArray[1] = 58;        
            //command byte0, It will be repeated in read back command.        
            TempArray[2] = 59;        
            //sub command        
            TempArray[3] = 60;

            // Only the upper end is clamped. A negative value is sent with its minus sign.
            if (ReminderVal > 100000) { ReminderVal = 100000; }

            // The "0" format gives plain digits with no separators. Example: 2500 becomes "2500",
            // stored at TempArray[4] to [7] as 50, 53, 48, 48.
            StrVal = Strings.Format(ReminderVal, "0");
            for (i = 1; i <= Strings.Len(StrVal); i++) {
                TempArray[3 + i] = checked((byte)Strings.Asc(Strings.Mid(StrVal, i, 1)));
            }

            // After the loop i is one past the last digit, so for "2500" the zero terminator lands
            // in TempArray[8].
            TempArray[3 + i] = 0;
            // TempArray and GWBuffer are passed together so the report carries the bytes built
            // above.
            UpdateWriteBufferWithArray(ref TempArray, ref GWBuffer);
            Dummy = WriteFile(HandleToUSBDevice1, ref GWBuffer, (int)65, ref nBytesReturned, (int)0);
            dReturn = WaitForSingleObject(HandleToUSBDevice1, (int)1000);
            if (Dummy == 1 & dReturn != WAIT_TIMEOUT) {
                do {
                    ReadFile(ReadHandle, ref GRBuffer, (int)65, ref nBytesReturned, ref HIDOverlapped);
                    dReturn = WaitForSingleObject(ReadHandle, (int)1000);
                }
                while (!(GRBuffer.byte01 == GWBuffer.byte01 | dReturn == WAIT_TIMEOUT));
                if (dReturn == WAIT_TIMEOUT) {

                    Dummy = CloseHandle(HandleToUSBDevice1);
                    Dummy = CloseHandle(ReadHandle);
                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref SecurityAttributes, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref SecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);

                }
                else {
                    functionReturnValue = (int)GRBuffer.byte02;
                    return functionReturnValue;
                }
            }
            functionReturnValue = 0;
        }
	    catch (Exception ex4)
	    {
		    ProjectData.SetProjectError(ex4);
		    functionReturnValue = 0;
		    ProjectData.ClearProjectError();
	    }

	    return functionReturnValue;
    }

    /// <summary>
    /// Joins the serial numbers of the attached devices into one space-separated string in SN_List.
    /// It returns the device count from GetNoOfMyHid, not the number of serials read.
    /// </summary>
    public int Get_Available_SN_List(ref string SN_List) {
    	string tmpStr = null;
    	int functionReturnValue = 0;
    	
    	short FirstInd = 0;
    	short LastInd = 0;
    	short i = 0;
    	
    	// When the count is 0, SN_List is left untouched and 0 is returned.
    	long Number = GetNoOfMyHid();
    	
    	if (Number!=0) {
    		string[] SNArray = null;
    		SNArray = new string[0+1];
    		int[] DeviceNumbers = null;
    		DeviceNumbers = new int[0+1];
    		int[] ChipNoArray = null;
    		ChipNoArray = new int[0+1];
    		long TempHandle = 0;
    		
    		// A negative count skips the scan. FirstInd then stays 0, the join loop runs zero
    		// times, SN_List becomes "" and the negative count is returned.
    		if (Number > 0) {
    			LastInd = checked((short)Number);
    			int ArraySize = FirstInd;
    			// TempHandle is a throwaway handle for the scan, so the connected
    			// HandleToUSBDevice1 field is not passed in.
    			GetSNList(ref TempHandle, ref LastInd, ref ArraySize, ref SNArray, ref DeviceNumbers, ref ChipNoArray);
    			FirstInd = checked((short)ArraySize);
    			Number = LastInd;
    		}
    		
    		tmpStr = "";
    		// FirstInd holds how many serials were stored. The join loop reads indexes 0 through
    		// FirstInd - 1, which the spare slot in SNArray keeps in range.
    		LastInd =( short) (FirstInd - 1);
    		{
    			for (i = 0; i <= LastInd; i++) {
    				tmpStr = tmpStr + " " + SNArray[i];
    			}
    		}

    		// Trim removes the space placed before the first serial. Example: "A1" and "B2" give
    		// "A1 B2".
    		tmpStr = Strings.Trim(tmpStr);
    		
    		SN_List = tmpStr;
    		functionReturnValue = checked((int)Number);
    		
    	} else {
    		
    		functionReturnValue = (int)Number;
    		
    	}
    	
    	return functionReturnValue;
    }

		
		/// <summary>
		/// The parameter HandleToUSBDevice1 hides the field of the same name, so every open, close
		/// and reset in this method acts on the caller's temporary handle. ReadHandle and
		/// DeviceName1 here are still the fields.
		/// </summary>
		private void GetSNList(ref long HandleToUSBDevice1 , ref short NoOfDevices, 
            ref int ArraySize, ref string[] SNArray, ref int[] DeviceNumbers, ref int[] ChipNoArray)
    {
    	
    	ArraySize = 0;
    	string DevName = null;
    	long ConnectErr = 0;
    	short HIDNumber = 0;
    	
    	// IAP_Num is the total minus the current GetNoOfMyHid count. The loop bound NoOfDevices -
    	// IAP_Num - 1 therefore equals that count minus one. Example: 3 and 3 give IAP_Num 0 and
    	// indexes 0 to 2.
    	short IAP_Num = checked((short)(NoOfDevices - GetNoOfMyHid()));
    	string STringRead = null;
    	// opening each generator takes over the read handle and name of a connected one: keep them
    	int ConnectedReadHandle = ReadHandle;
    	string ConnectedDeviceName = DeviceName1;
    	long I = 0;
    	
    	{
    		// Application.DoEvents inside the loop lets the window process messages between the
    		// slow USB calls, so other UI code can run in the middle of the scan.
    		for (I = 0; I <= NoOfDevices - IAP_Num - 1; I++)
    		{
    			Application.DoEvents();
    			DevName = "";
    			// The index goes by reference and is copied back into I, so any change the callee
    			// makes to it moves the loop.
    			Microsoft.VisualBasic.VariantType ITemp = (Microsoft.VisualBasic.VariantType)checked((int)I);
    			long MyResult = ((GetMyHid_Info(ref HIDNumber,ref  ITemp,  ref DevName))?1:0);
    			I = (int) ITemp;
    			Application.DoEvents();
    			if (MyResult!=0) {
    	    		Application.DoEvents();
    				ConnectErr = 0;
    				// A handle of 0 or below counts as a failed open, and that device is skipped
    				// without an entry in the arrays.
    				HandleToUSBDevice1 = USBOpenDevice(ref DevName, ref ConnectErr);
    	    		Application.DoEvents();
    				if (HandleToUSBDevice1 > 0)
    				{
    					//Get the Serial number
    					ReadSN(ref HandleToUSBDevice1, ref STringRead);
    					// A serial shorter than five characters gets one more read, and whatever
    					// that second read returns is stored.
    					if (Strings.Len(STringRead) < 5)
    					{
    						//Get 2nd Serial number
    						ReadSN(ref HandleToUSBDevice1, ref STringRead);
    					}

    	    			Application.DoEvents();
    					//Close USB
    					CloseHandle(checked((int) HandleToUSBDevice1));
    					// Opening the device replaced the ReadHandle field, so that handle is
    					// closed here, and the connected one is put back after the loop.
    					CloseHandle(ReadHandle);
    					HandleToUSBDevice1 = 0;
    	    			Application.DoEvents();
    					ArraySize = ArraySize + 1;
    					// Each stored serial grows all three arrays to ArraySize + 1, which always
    					// leaves one spare slot. ChipNoArray is resized but not filled here.
    					Array.Resize(ref SNArray, ArraySize + 1);
    					Array.Resize(ref DeviceNumbers, ArraySize + 1);
    					Array.Resize(ref ChipNoArray, ArraySize + 1);
    					// DeviceNumbers keeps the enumeration index, so it can differ from the
    					// array position when devices were skipped.
    					DeviceNumbers[ArraySize - 1] = checked((int)I);
    					SNArray[ArraySize - 1] = STringRead;
    					
    				}
    				
    			}
    		}
    	}
    	// Restoring ReadHandle and DeviceName1 returns the fields to the device that was connected
    	// before the scan.
    	HandleToUSBDevice1 = 0;
    	ReadHandle = ConnectedReadHandle;
    	DeviceName1 = ConnectedDeviceName;
    	Application.DoEvents();
    }
		
		
		/// <summary>
		/// ReadSN takes a long handle, so a copy of the field is passed in and any change is
		/// written back. The result is converted to int with Conversions.ToInteger.
		/// </summary>
		public int Read_SN( ref string SN)
    {
      long TempHandle = HandleToUSBDevice1;
      int functionReturnValue = Conversions.ToInteger(ReadSN( ref TempHandle,ref  SN));
      HandleToUSBDevice1 = checked((int)TempHandle);
      return functionReturnValue;
    }

    /// <summary>
    /// The handles are closed only when HandleToUSBDevice1 is nonzero. Status is zeroed in every
    /// case.
    /// </summary>
    public void Disconnect()
    {
        //de-initialization
        if (HandleToUSBDevice1 != 0)
        {
            long usb_close_cr = CloseHandle(HandleToUSBDevice1);
            usb_close_cr = CloseHandle(ReadHandle);
            HandleToUSBDevice1 = 0;
            DeviceIsConnected = false;
        }
        // With Status 0, every setter in this class returns 0 without touching the device.
        Status = 0;
    }
    /// <summary>
    /// Reads Size bytes into Buffer only when both pw values match and Size is positive. Size is
    /// clamped to 6900, and the caller sees the clamp through ref. It returns 1 whatever
    /// ReadExternalEEPROM does.
    /// </summary>
    private int ReadHPGBuffer(ref int Size, ref byte[] Buffer, ref int pw1, ref int pw2)
    {
        int functionReturnValue = 0;
        // The single | means all three tests are always evaluated, and any failing one returns 0.
        if (!(pw1 == 8787) | !(pw2 == 7878) | Size <= 0)
        {
            functionReturnValue = 0;
            return functionReturnValue;
        }
        long TempInt = 23000;
        if (Size > 6900)
            Size = 6900;
        ReadExternalEEPROM(HandleToUSBDevice1, Size, Buffer, TempInt, false);
        functionReturnValue = 1;
        return functionReturnValue;
    }
    /// <summary>
    /// Writes Buffer under the same pw and Size rules, between two SetBit calls that clear a bit
    /// and then set it back to 1. Skipping the second call would leave the bit cleared after the
    /// write.
    /// </summary>
    private int WriteHPGBuffer(ref int Size, ref byte[] Buffer, ref int pw1, ref int pw2)
    {
        int functionReturnValue = 0;
        long NoByteWrite = 0;
        if (!(pw1 == 8787) | !(pw2 == 7878) | Size <= 0)
        {
            functionReturnValue = 0;
            return functionReturnValue;
        }
        string Model = GenModel;
        // The listed models and firmware type 1 use register 0x44 bit 0x0b, and all other devices
        // use 0x42 bit 0x02.
        if ((Model == "SSG-6000") | (Model == "SSG-6000RC") | (Model == "SSG-6001RC") | (Model == "SSG-6400HS")
            | (Model == "SSG-15G-RC") | (Model == "SSG-10G-RC"))
        {            //These Generator Model has no FW_TYPE_MODE
            SetBit(HandleToUSBDevice1, 0x44, 0x0b, 0);
        }
        else if (FirmwareType == 1)
        {            //USB_IO
            SetBit(HandleToUSBDevice1, 0x44, 0x0b, 0);
        }
        else
        {
            SetBit(HandleToUSBDevice1, 0x42, 0x02, 0);
        }
        // The same 23000 value and 6900 clamp as ReadHPGBuffer, so the two methods pass matching
        // arguments.
        long TempInt = 23000;
        if (Size > 6900)
            Size = 6900;
        NoByteWrite = Size;
        long TempHandle = HandleToUSBDevice1;
        // WriteEEPROM takes a long handle by reference, so the field is copied out and written
        // back with a checked cast.
        WriteEEPROM(ref TempHandle, ref NoByteWrite, ref Buffer, ref TempInt);
        HandleToUSBDevice1 = checked((int)TempHandle);
        Model = GenModel;
        // Model is read again from GenModel after the write, and the restoring bit follows the
        // same choice as the clearing one.
        if ((Model == "SSG-6000") | (Model == "SSG-6000RC") | (Model == "SSG-6001RC") | (Model == "SSG-6400HS")
            | (Model == "SSG-15G-RC") | (Model == "SSG-10G-RC"))
        {            //These Generator Model has no FW_TYPE_MODE
            SetBit(HandleToUSBDevice1, 0x44, 0x0b, 1);
        }
        else if (FirmwareType == 1)
        {            //USB_IO
            SetBit(HandleToUSBDevice1, 0x44, 0x0b, 1);
        }
        else
        {
            SetBit(HandleToUSBDevice1, 0x42, 0x02, 1);
        }
        // Returns 1 whatever WriteEEPROM and SetBit did.
        functionReturnValue = 1;
        return functionReturnValue;
    }
    /// <summary>
    /// Copies RArray[0] to [64] into the 65 report bytes in order. An array shorter than 65 entries
    /// throws IndexOutOfRangeException partway through, with the earlier bytes already copied.
    /// </summary>
    private void UpdateBufferByArray(ref ByteBuffer RBuffer, byte[] RArray)
    {
        RBuffer.byte00 = RArray[0];
        RBuffer.byte01 = RArray[1];
        RBuffer.byte02 = RArray[2];
        RBuffer.byte03 = RArray[3];
        RBuffer.byte04 = RArray[4];
        RBuffer.byte05 = RArray[5];
        RBuffer.byte06 = RArray[6];
        RBuffer.byte07 = RArray[7];
        RBuffer.byte08 = RArray[8];
        RBuffer.byte09 = RArray[9];
        RBuffer.byte10 = RArray[10];
        RBuffer.byte11 = RArray[11];
        RBuffer.byte12 = RArray[12];
        RBuffer.byte13 = RArray[13];
        RBuffer.byte14 = RArray[14];
        RBuffer.byte15 = RArray[15];
        RBuffer.byte16 = RArray[16];
        RBuffer.byte17 = RArray[17];
        RBuffer.byte18 = RArray[18];
        RBuffer.byte19 = RArray[19];
        RBuffer.byte20 = RArray[20];
        RBuffer.byte21 = RArray[21];
        RBuffer.byte22 = RArray[22];
        RBuffer.byte23 = RArray[23];
        RBuffer.byte24 = RArray[24];
        RBuffer.byte25 = RArray[25];
        RBuffer.byte26 = RArray[26];
        RBuffer.byte27 = RArray[27];
        RBuffer.byte28 = RArray[28];
        RBuffer.byte29 = RArray[29];
        RBuffer.byte30 = RArray[30];
        RBuffer.byte31 = RArray[31];
        RBuffer.byte32 = RArray[32];
        RBuffer.byte33 = RArray[33];
        RBuffer.byte34 = RArray[34];
        RBuffer.byte35 = RArray[35];
        RBuffer.byte36 = RArray[36];
        RBuffer.byte37 = RArray[37];
        RBuffer.byte38 = RArray[38];
        RBuffer.byte39 = RArray[39];
        RBuffer.byte40 = RArray[40];
        RBuffer.byte41 = RArray[41];
        RBuffer.byte42 = RArray[42];
        RBuffer.byte43 = RArray[43];
        RBuffer.byte44 = RArray[44];
        RBuffer.byte45 = RArray[45];
        RBuffer.byte46 = RArray[46];
        RBuffer.byte47 = RArray[47];
        RBuffer.byte48 = RArray[48];
        RBuffer.byte49 = RArray[49];
        RBuffer.byte50 = RArray[50];
        RBuffer.byte51 = RArray[51];
        RBuffer.byte52 = RArray[52];
        RBuffer.byte53 = RArray[53];
        RBuffer.byte54 = RArray[54];
        RBuffer.byte55 = RArray[55];
        RBuffer.byte56 = RArray[56];
        RBuffer.byte57 = RArray[57];
        RBuffer.byte58 = RArray[58];
        RBuffer.byte59 = RArray[59];
        RBuffer.byte60 = RArray[60];
        RBuffer.byte61 = RArray[61];
        RBuffer.byte62 = RArray[62];
        RBuffer.byte63 = RArray[63];
        RBuffer.byte64 = RArray[64];
    }
    /// <summary>
    /// Formats v with the current culture and then turns every comma into a dot, so the SCPI text
    /// always uses a dot. Example: 2400.5 with "0.000000###" in a decimal-comma culture gives
    /// "2400,500000", then "2400.500000".
    /// </summary>
    private string MyFormat(double v, string f)
    {
        string functionReturnValue = "";
        // A count of -1 replaces all commas, so a format with group separators would also turn
        // them into dots.
        functionReturnValue = Strings.Replace(Strings.Format(v, f), ",", ".", 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
        return functionReturnValue;
    }
    /// <summary>
    /// Changes only the first comma to a dot and then parses with Conversion.Val, which reads dot
    /// decimals and stops at the first character it cannot use. Example: "12,5" gives 12.5 as a
    /// boxed double.
    /// </summary>
    private object MyVal(object v)
    {
        object functionReturnValue = null;
        string Dummy = Conversions.ToString(v);
        int p = Strings.InStr(Dummy, ",", Microsoft.VisualBasic.CompareMethod.Binary);
        if (p > 0)
            StringType.MidStmtStr(ref Dummy, p, 1, ".");
        functionReturnValue = Conversion.Val(Dummy);
        return functionReturnValue;
    }

    #endregion
  }
}
