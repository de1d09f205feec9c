/*
 * Decides whether the application is licensed by deriving a 32-bit key from hardware identity and
 * checking a four-line hex license file against it. The hardware identity is a USB drive's WMI
 * UUID, signature and serial number, a physical Ethernet or Wi-Fi adapter address, or the BIOS
 * serial. The constructor tries USB drives first, then each adapter in turn, and every attempt
 * sets EncryptionCode before ReadLicenseFile verifies a checksum, decodes start and end dates and
 * product bits, and sets LStatus. LStatus, EncryptionCode, the decoded dates and the USB identity
 * fields are shared, so the key must be computed before any read. WinForms handlers install a
 * license or write a request file, and LicenseValid rechecks status, dates and USB presence.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Net.NetworkInformation;
using System.Drawing;
using System.Management;
using System.Globalization;

public class BRAVIRASecurity
{
    /// <summary>
    /// Values held in LStatus; ReadLicenseFile ends on LicenseValid or LicenseValidOnUSB only when
    /// every check passes, and LicenseValid and RetrieveLicenseText branch on them.
    /// </summary>
    enum LicenseStatus_e : byte {ValidNow, LicenseValid, LicenseExpired, ValidSoonButNotNow, InvalidLicenseFile, NoLicenseFile, ProductNotLicensed, Uninitialized, LicenseValidOnUSB, InvalidChangeOfDate, USBRemoved }
    /// <summary>
    /// Machine key added into the checksum and XORed into each decoded field; it stays zero until
    /// an adapter or USB identity is hashed and must be set before ReadLicenseFile runs.
    /// </summary>
    private uint EncryptionCode = 0;
    /// <summary>
    /// Both dates are replaced by DecryptLicense, which gives ValidEndDate the time 23:59:59 so the
    /// whole last day counts.
    /// </summary>
    private DateTime ValidStartDate = new DateTime(2000,1,1);
    private DateTime ValidEndDate = new DateTime(2000,1,1);
    /// <summary>
    /// Numeric values of the four license lines, stored once the checksum has passed.
    /// </summary>
    private uint SecCodeA,SecCodeB,SecCodeC,SecCodeD;
    /// <summary>
    /// Whole third decoded field; ReadLicenseFile requires the bit with value 8 to be set.
    /// </summary>
    private uint productKeyCodes;
    private LicenseStatus_e LStatus = LicenseStatus_e.Uninitialized;
    private const String DocumentsFolderName = "BRAVIRA\\IEC";
    private const String LicenseFileName     = "License.txt";
    /// <summary>
    /// Raw text of the four license lines, kept after the checksum passes and handed out by
    /// RetrieveLicenseText.
    /// </summary>
    private String SecurityA = "";
    private String SecurityB = "";
    private String SecurityC = "";
    private String SecurityD = "";
    /// <summary>
    /// Hyphenated hex form of the last address hashed into the key, shown to the user and used as
    /// the default license and request file name.
    /// </summary>
    private String AdapterText = "";

    /// <summary>
    /// When true, a successful ReadLicenseFile reports LicenseValidOnUSB instead of LicenseValid,
    /// licenses spanning under 16 days are refused, and LicenseValid checks that the drive is still
    /// attached.
    /// </summary>
    public bool LicenseOnUSBDrive = false;
    private byte[] USBMacAddress = new byte[6];
    /// <summary>
    /// Each call to Get runs the query again, so every enumeration sees the USB disks present at
    /// that moment.
    /// </summary>
    private ManagementObjectSearcher USBSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive WHERE InterfaceType='USB'");
    private string USBModel = "";
    private string USBSerialNumber = "";
    private string USBDeviceID = "";
    /// <summary>
    /// Identity of the last accepted USB drive; IsUSBStillThere compares live drives against these
    /// values.
    /// </summary>
    private string USBUUID = "";
    private string USBDriveLetter = "";
    private string USBSignature = "";

    public BRAVIRASecurity()
    {
        int MinimumAdapterIndex = 0;
        byte [] MacAdrs = new byte [6];
        LStatus  = LicenseStatus_e.Uninitialized;

        // USB is tried first, and the adapter loop runs only when no drive yields a valid license.
        FindAndOpenUSBLicense();

        if(LStatus != LicenseStatus_e.LicenseValidOnUSB)
        {
            while(LStatus != LicenseStatus_e.LicenseValid)
            {
                // GetAdapters returns the position after the adapter it used, StartAt+1 after the
                // BIOS fallback, or -1; the post-increment then moves the start one further for
                // the next call.
                MinimumAdapterIndex = GetAdapters(ref MacAdrs,MinimumAdapterIndex);
                if(MinimumAdapterIndex++ < 0)
                    break;

                // The key comes from this adapter before the two stored license copies are read.
                CalculateEncryptionCode(ref MacAdrs);
                LoadLicenseFile();
            }
        }
    }

    private void FindAndOpenUSBLicense()
    {
        int MinimumIndex = 0;
        USBSignature = USBDriveLetter = USBDeviceID = USBSerialNumber = USBUUID = "";
        // Set before reading so ReadLicenseFile reports the USB status; the last line leaves it
        // true only on success.
        LicenseOnUSBDrive = true;

        while(LStatus != LicenseStatus_e.LicenseValidOnUSB)
        {
            // Each call starts at the returned position, one past the drive just tried, so a drive
            // whose file fails is not retried and the loop ends at -1.
            if((MinimumIndex = LoadLicenseOnUSB(MinimumIndex))  < 0)
                break;
        }

        LicenseOnUSBDrive = LStatus == LicenseStatus_e.LicenseValidOnUSB;
    }


    /// <summary>
    /// Walks the USB disks from position MinimumIndex and accepts the first with a UUID qualifier,
    /// DeviceID, Signature and Model properties and a partition that has a logical disk. For that
    /// drive it stores the identity fields and the volume name, derives USBMacAddress and sets
    /// EncryptionCode. It returns the drive's position plus one, because Index is incremented
    /// before the skip test: with MinimumIndex 0 the first drive returns 1. It returns -1 when no
    /// drive qualifies.
    /// </summary>
    private int GetNthUSBFlashDriver(int MinimumIndex)
    {
        bool HaveSerialNumber = false;
        bool HaveUUID = false;
        bool HaveSignature = false;
        bool HaveModel = false;

        int Index = 0;
        foreach (ManagementObject drive in USBSearcher.Get())
        {
            if(Index++  < MinimumIndex)
                continue;

            // Flags are reset per drive so one drive's properties never satisfy another drive's
            // checks.
            HaveModel = HaveSignature = HaveUUID = HaveSerialNumber = false;
            PropertyDataCollection drive1 = drive.Properties;

            //Check the UUID is available in this USB we are looking at
            foreach (QualifierData data in drive.Qualifiers)
            {
                if(data.Name == "UUID")
                {
                    HaveUUID = true;
                    USBUUID = data.Value.ToString();
                }
            }

            if (!HaveUUID)
                continue;

            foreach(PropertyData data in drive1)
            {
                switch(data.Name)
                {
                    case "Model"          : USBModel         = data.Value.ToString(); HaveModel   = true;  break;
                    // The DeviceID case sets the flag named HaveSerialNumber; SerialNumber itself
                    // is stored but not required.
                    case "DeviceID"       : USBDeviceID      = data.Value.ToString(); HaveSerialNumber = true; break;
                    case "SerialNumber"   : USBSerialNumber  = data.Value.ToString(); break;
                    case "Signature"      : USBSignature     = data.Value.ToString(); HaveSignature    = true;  break;
                }
            }

            if(!HaveSerialNumber)
                continue;

            if(!HaveSignature)
                continue;

            if(!HaveModel)
                continue;

            //Now find its Drive letter and derive a MAC address and encryption key from the device
            foreach (ManagementObject partition in new ManagementObjectSearcher(
                "ASSOCIATORS OF {Win32_DiskDrive.DeviceID='" + USBDeviceID
                        + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition")
                    .Get())
            {
                foreach (ManagementObject volume in new ManagementObjectSearcher(
                    "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partition["DeviceID"]
                            + "'} WHERE AssocClass = Win32_LogicalDiskToPartition").Get())
                {
                    // Only the first logical disk of the first partition is used; the key is
                    // derived and the method returns before looking further.
                    USBDriveLetter = volume["Name"].ToString();
                    CalculateFakeUSBMacAddress();
                    CalculateEncryptionKey(USBMacAddress);
                    return Index;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// ORs each byte into the key, shifted five bits further than the one before, so neighbouring
    /// bytes overlap. For example, bytes 01 02 give 0x01 | (0x02 &lt;&lt; 5) = 0x41. A sixth byte
    /// at shift 25 loses its top bit past bit 31.
    /// </summary>
    private void CalculateEncryptionKey(byte [] MacAdrs)
    {
         EncryptionCode = 0;

        for(int Index = 0; Index < MacAdrs.Length;Index++)
        {
            uint EncryptPart = (uint)(MacAdrs[Index] & 0xff) << (Index * 5);
            EncryptionCode |= EncryptPart;
        }
    }

    /// <summary>
    /// Hashes UUID, signature and serial number, in that order, so a change to any of them changes
    /// the key.
    /// </summary>
    private void CalculateFakeUSBMacAddress()
    {
        CalculateAFakeMacAddress(ref USBMacAddress,(USBUUID + USBSignature + USBSerialNumber));
    }

    /// <summary>
    /// Builds six pseudo-address bytes from a string: each character is XORed with a running
    /// modifier and added into every byte, with byte sums wrapping modulo 256. The modifier grows
    /// by index+90 after each byte, 555 per character. For example, 'A' (65) gives byte0 = 65^1 =
    /// 64, then with modifier 91 gives byte1 = 65^91 = 26. AdapterText is rebuilt after each
    /// character, and an empty string leaves zeros and AdapterText unchanged.
    /// </summary>
    private void CalculateAFakeMacAddress(ref byte [] MacAdrs, string str)
    {
        int index;
        int XorModifier = 1;

        for(index = 0; index < 6; index++)
                MacAdrs[index] = 0;

        foreach(char c in str)
        {
            for(index = 0; index < 6; index++)
            {
                MacAdrs[index] += (byte)(c ^ XorModifier);
                XorModifier    += index + 90;
            }

            AdapterText = "";
            for(index = 0; index < 6; index++)
            {
                if(index != 0)
                    AdapterText += "-";

                AdapterText += MacAdrs[index].ToString("X2");
            }
        }
    }


    /// <summary>
    /// Finds the next qualifying drive from Index and reads the license file on its volume with the
    /// key GetNthUSBFlashDriver just set. It returns the drive position plus one, or -1, and clears
    /// LicenseOnUSBDrive when no drive is left.
    /// </summary>
    private int  LoadLicenseOnUSB(int Index)
    {
        LicenseOnUSBDrive = true;
        if((Index = GetNthUSBFlashDriver(Index)) >= 0)
        {
            ReadLicenseFile(USBDriveLetter + "BRAVIRALicense.txt");
        }
        else
            LicenseOnUSBDrive = false;

        return Index;
    }

    /// <summary>
    /// Re-enumerates USB disks for one whose UUID qualifier equals the stored UUID, then returns
    /// true once DeviceID, SerialNumber and Signature have all matched, in whatever order the
    /// properties come. When no drive matches, LStatus becomes USBRemoved.
    /// </summary>
    private bool IsUSBStillThere()
    {
        bool HaveSerialNumber;
        bool HaveDeviceID;
        bool HaveUUID;
        bool HaveSignature;

        foreach (ManagementObject drive in USBSearcher.Get())
        {
            HaveUUID = false;

            PropertyDataCollection drive1 = drive.Properties;
            //Check the UUID is available in this USB we are looking at
            foreach (QualifierData data in drive.Qualifiers)
            {
                if(data.Name == "UUID")
                {
                    // Only the first UUID qualifier is compared.
                    HaveUUID = (USBUUID == data.Value.ToString());
                    break;
                }
            }

            if(!HaveUUID)
                continue;

            HaveSignature = HaveDeviceID = HaveSerialNumber = false;
            foreach(PropertyData data in drive1)
            {
                switch(data.Name)
                {
                    case "DeviceID"       : HaveDeviceID      = (USBDeviceID     == data.Value.ToString()); break;
                    case "SerialNumber"   : HaveSerialNumber  = (USBSerialNumber == data.Value.ToString()); break;
                    case "Signature"      : HaveSignature     = (USBSignature    == data.Value.ToString()); break;
                }

                if(HaveDeviceID && HaveSerialNumber && HaveSignature)
                    return true;
            }
        }

        //No license USB found
        LStatus = LicenseStatus_e.USBRemoved;
        return false;
    }


    /// <summary>
    /// Parses hex text without a 0x prefix, allowing surrounding whitespace; null, empty or non-hex
    /// text, or a value too large for 32 bits, gives 0.
    /// </summary>
    private uint ConvertHexTextToInt32(String str)
    {
        uint val = 0;
        if(!uint.TryParse(str,NumberStyles.HexNumber,CultureInfo.InvariantCulture,out val))
            val = 0;

        return val;
    }

    /// <summary>
    /// Adds the eight 4-bit digits of Value, so the result lies in 0 to 120; for example, 0x1F
    /// gives 1 + 15 = 16.
    /// </summary>
    private uint SumOfHexDigits(uint Value)
    {
        uint sum = 0, i;
        for(i = 0; i < 32; i+=4)
            sum += ((Value >> (int)i) & 0xf);
        return sum;
    }

    /// <summary>
    /// Each input is XORed with its mask into chksum once per unit of its hex-digit sum, and the
    /// input advances by a constant between rounds, so a field of 0 adds nothing. The key is then
    /// added and XORed in, so the expected fourth line depends on EncryptionCode. ReadLicenseFile
    /// and CheckConsistency compare the result with that line.
    /// </summary>
    private uint GenerateChecksum(uint A, uint B, uint C)
    {
        const uint     CodeA = 0x4328BFE1;
        const uint     CodeB = 0xE43EA790;
        const uint     CodeC = 0x13679AAA;

        uint chksum = 0, i;
        uint count = SumOfHexDigits(A);

        for(i = 0; i < count; i++)
        {
            chksum ^= (A ^ CodeA);
            A += 0xE43EA790;
        }

        count = SumOfHexDigits(B);
        for(i = 0; i < count; i++)
        {
            chksum ^= (B ^ CodeB);
            B += 0x13679AAA;
        }

        count = SumOfHexDigits(C);
        for(i = 0; i < count; i++)
        {
            chksum ^= (C ^ CodeC);
            C += 0xD89EF27D;
        }

        // uint addition wraps on overflow; with a key of 0 the value passes through unchanged.
        chksum = (chksum + EncryptionCode) ^ EncryptionCode;

        return chksum;
    }

    /// <summary>
    /// Maps LStatus to text: the expired and USB-removed messages are appended to the caller's
    /// incoming text, and every other case replaces it. Dates use the dd-MMM-yyyy format with the
    /// current culture's month names.
    /// </summary>
    public void RetrieveLicenseText(ref string LicenseStatus)
    {
        switch(LStatus)
        {
            case LicenseStatus_e.InvalidChangeOfDate    : LicenseStatus = "License invalidated because message tiem detected outside of validatino period";                 break;
            case LicenseStatus_e.InvalidLicenseFile     : LicenseStatus = "Invalid license file";                                        break;
            case LicenseStatus_e.NoLicenseFile          : LicenseStatus = "No license file found";                                       break;
            case LicenseStatus_e.ProductNotLicensed     : LicenseStatus = "License is valid but this product is not licensed";   break;
            case LicenseStatus_e.LicenseValidOnUSB      : LicenseStatus = "USB license valid until " + ValidEndDate.ToString("dd-MMM-yyyy");     break;
            case LicenseStatus_e.LicenseValid           : LicenseStatus = "License valid until " + ValidEndDate.ToString("dd-MMM-yyyy");     break;
            case LicenseStatus_e.LicenseExpired         : LicenseStatus = LicenseStatus + "License expired on " + ValidEndDate.ToString("dd-MMM-yyyy");     break;
            case LicenseStatus_e.USBRemoved             : LicenseStatus = LicenseStatus + "USB device removed (will check again next time communication is started)";   break;
            default  : LicenseStatus = "Unknown license error " + LStatus.ToString();           break;
        }
    }

    /// <summary>
    /// Returns the four raw lines stored after the last checksum pass, the last hashed address text
    /// and the status text; the codes stay empty until a file passes.
    /// </summary>
    public void RetrieveLicenseText(ref string CodeA, ref string CodeB, ref string CodeC, ref string CodeD, ref string AdapterString, ref string LicenseStatus)
    {
        CodeA = SecurityA;
        CodeB = SecurityB;
        CodeC = SecurityC;
        CodeD = SecurityD;
        AdapterString = AdapterText;
        RetrieveLicenseText(ref LicenseStatus);
    }

    /// <summary>
    /// Concatenates the SerialNumber of each Win32_BIOS instance; if reading one throws, the text
    /// gathered so far is returned. An empty result disables the BIOS fallback in GetAdapters.
    /// </summary>
    public static String getSysInfo()
    {
        ManagementClass cimobject;
        cimobject = new ManagementClass("Win32_LogicalDisk");
        ManagementObjectCollection Info = cimobject.GetInstances();
        ManagementObjectSearcher objMOS = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_BIOS");
        ManagementObjectCollection info = objMOS.Get();
        string str = "";

        foreach (ManagementObject mIO in info)
        {
            try
            {
                String SerialNumberKey = mIO.GetPropertyValue("SerialNumber").ToString();
               
                str = str + SerialNumberKey;
            }
            catch
            {
                return str;
            }
        }

        return str;
    }

    /// <summary>
    /// Scans interfaces from StartAt for the first non-empty address on an Ethernet or Wi-Fi
    /// adapter whose description lacks "virtual", puts its bytes in MacAdrs and returns its
    /// position plus one. If the scan reaches the end exactly, the BIOS serial is hashed into
    /// MacAdrs instead and StartAt+1 is returned. With StartAt already past the end, or no BIOS
    /// serial, it returns -1.
    /// </summary>
    private int GetAdapters(ref byte [] MacAdrs, int StartAt)
    {
        int Index;

        // Get a list of all the network interfaces.
        NetworkInterface [] nics = NetworkInterface.GetAllNetworkInterfaces();
        for(Index = StartAt; Index < nics.Length; Index++)
        {
            byte [] addrbytes = new Byte[6];
            // Read the bytes from the NIC's Physical address.
            PhysicalAddress PhysicalAddrs = nics[Index].GetPhysicalAddress();
            addrbytes = PhysicalAddrs.GetAddressBytes();
                if(addrbytes.Length == 0)
                    continue;

            //Skip the adapter if it is a virtual one.
            if(VirtualAdapter(nics[Index].Description))
                continue;

            if(( nics[Index].NetworkInterfaceType != NetworkInterfaceType.Ethernet ) &&
               ( nics[Index].NetworkInterfaceType != NetworkInterfaceType.Wireless80211 ))
            {
                continue;
            }

            // The array is replaced, so its length is whatever the adapter reports.
            MacAdrs = addrbytes;
            return Index+1;
        }

        if(Index == nics.Length)
        {
            String umiID = BRAVIRASecurity.getSysInfo();
            if(umiID.Length > 0)
            {
                CalculateAFakeMacAddress(ref MacAdrs, umiID);
                return StartAt+1;
            }
        }

        return -1;
    }

    /// <summary>
    /// Case-insensitive match on "virtual" anywhere in the description.
    /// </summary>
    private bool VirtualAdapter(String Name)
    {
        return Name.ToLower().Contains("virtual");
    }


    //--------------------------------- External Calls ---------------------------------
    public void ReadLicenseFile(string path)
    {
        // Reads four lines as hex and accepts them only if the fourth equals GenerateChecksum of
        // the first three under the current EncryptionCode, then decodes dates and product bits.
        // Failures map in order: NoLicenseFile (open or read), InvalidLicenseFile (checksum or
        // dates), ProductNotLicensed (no bit 8), InvalidLicenseFile (USB span under 16 days),
        // LicenseExpired (past the end date). Otherwise the valid status matching
        // LicenseOnUSBDrive is set. A missing line reads as null and parses as 0.
        uint A,B,C,D;
        String Code1="";
        String Code2="";
        String Code3="";
        String Code4="";

        StreamReader str = null;
        // Set first so any early return reports a missing file.
        LStatus = LicenseStatus_e.NoLicenseFile;
        try {
            str = File.OpenText(path);
        } catch {
            return;
        }

        try {
            Code1 = str.ReadLine();
        } catch {
            str.Close();
            return;
        }
        try {
            Code2 = str.ReadLine();
        } catch {
            str.Close();
            return;
        }
        try {
            Code3 = str.ReadLine();
        } catch {
            str.Close();
            return;
        }
        try {
            Code4 = str.ReadLine();
        } catch {
            str.Close();
            return;
        }
        str.Close();

        A = ConvertHexTextToInt32(Code1);
        B = ConvertHexTextToInt32(Code2);
        C = ConvertHexTextToInt32(Code3);
        D = ConvertHexTextToInt32(Code4);

        if(D != GenerateChecksum(A,B,C))
        {
            LStatus = LicenseStatus_e.InvalidLicenseFile;
            return;
        }

        // Raw text is kept before decoding because DecryptLicense reparses SecurityA to SecurityC.
        SecurityA = Code1;
        SecurityB = Code2;
        SecurityC = Code3;
        SecurityD = Code4;

        SecCodeA = A;
        SecCodeB = B;
        SecCodeC = C;
        SecCodeD = D;
        if(!DecryptLicense())
        {
            LStatus = LicenseStatus_e.InvalidLicenseFile;
            return;
        }

        if((productKeyCodes & 8) != 8)
        {
            LStatus = LicenseStatus_e.ProductNotLicensed;
            return;
        }

        // The start has time 00:00:00 and the end 23:59:59, so an end 15 days after the start
        // spans just under 16 days and is refused, while 16 days is accepted.
        if(LicenseOnUSBDrive && (ValidEndDate - ValidStartDate) < new TimeSpan(16,0,0,0))
        {
            MessageBox.Show("Trial licenses not valid on USB Drive");
            LStatus = LicenseStatus_e.InvalidLicenseFile;
            return;
        }

        // Compared with local time, unlike the UTC check in LicenseValid.
        if(ValidEndDate < DateTime.Now)
        {
            LStatus = LicenseStatus_e.LicenseExpired;
            return;
        }
        LStatus = LicenseOnUSBDrive ? LicenseStatus_e.LicenseValidOnUSB : LicenseStatus_e.LicenseValid;
    }

    /// <summary>
    /// true gives the Documents folder and false the local application data folder, each with
    /// DocumentsFolderName appended.
    /// </summary>
    private string GetLicensePathName(bool first)
    {
        if(first)
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), DocumentsFolderName);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DocumentsFolderName); ;
    }
    private string GetLicenseFileName()
    {
        return GetLicenseFileName(true);
    }

    private string GetLicenseFileName(bool First)
    {
        return Path.Combine(GetLicensePathName(First), LicenseFileName);
    }

    /// <summary>
    /// Both copies must exist; lines are compared pairwise until a pair differs or either file
    /// ends, and the result is true only when both readers are then at their end. For example,
    /// copies of five and four matching lines give false.
    /// </summary>
    private bool ValidLicenseFilesExist()
    {
        bool Result = false;

        string FileName, FileName1;

        FileName  = GetLicenseFileName(true);
        FileName1 = GetLicenseFileName(false);

        if(File.Exists(FileName) && File.Exists(FileName1))
        {
            StreamReader str  = File.OpenText(FileName);
            StreamReader str1 = File.OpenText(FileName1);

            for(;!str.EndOfStream && !str1.EndOfStream;)
            {
                if(str.ReadLine() != str1.ReadLine())
                    break;
            }

            Result = str.EndOfStream && str1.EndOfStream;
            str.Close();
            str1.Close();
        }
        return Result;
    }

    /// <summary>
    /// Reads the Documents copy after the pair check, so the current EncryptionCode must already
    /// belong to this hardware.
    /// </summary>
    public void LoadLicenseFile()
    {
        if(!ValidLicenseFilesExist())
        {
            LStatus = LicenseStatus_e.NoLicenseFile;
            return;
        }

        ReadLicenseFile(GetLicenseFileName());
    }

    private bool CheckConsistency(uint A, uint B, uint C, uint D)
    {
        return GenerateChecksum(A,B,C) == D;
    }

    /// <summary>
    /// Each field is XORed with its mask and the key, then the mask is subtracted with uint
    /// wraparound. In the date fields, Value / 1,000,000 is Day, the remainder / 10,000 is Month
    /// and the last four digits are Year. They are passed to DateTime as (Year, Day, Month), so Day
    /// fills the month argument. Impossible dates, including a value above int.MaxValue that turns
    /// negative when cast, make the file invalid.
    /// </summary>
    private bool DecryptLicense()
    {
        uint Sta  = 0x4328BFE1;
        uint Stb  = 0xE43EA790;
        uint Stp  = 0x13679AAA;

        uint Value;
        int Day;
        int Month;
        int Year;

        Value = (ConvertHexTextToInt32(SecurityA) ^ Sta) ^ EncryptionCode;
        Value = Value - Sta;
        Day   = (int)Value / (1000000);         Value -= (uint )(Day   * 1000000);
        Month = (int)Value / (10000);
        Year  = (int)Value - (Month*10000);

        try {
            ValidStartDate = new DateTime(Year,Day,Month);
        } catch {
            SetKeysInvalid();
            return false;
        }

        Value = (ConvertHexTextToInt32(SecurityB) ^ Stb) ^ EncryptionCode;
        Value = Value - Stb;
        Day   = (int)Value / (1000000);         Value -= (uint )(Day   * 1000000);
        Month = (int)Value / (10000);
        Year  = (int)Value - (Month*10000);

        try {
            // The end time of 23:59:59 keeps the end day inside the valid period.
            ValidEndDate = new DateTime(Year,Day,Month,23,59,59);
        } catch {
            SetKeysInvalid();
            return false;
        }
        ValidEndDate = new DateTime(Year,Day,Month,23,59,59);

        Value = (ConvertHexTextToInt32(SecurityC) ^ Stp) ^ EncryptionCode;
        Value = Value - Stp;

        // The third field is stored whole; only its bit with value 8 is tested.
        productKeyCodes = Value;
        return true;
    }

    /// <summary>
    /// Lets the user pick a license file and tries it under each adapter's key, saving copies
    /// through SaveLicenseInformation when it validates. If no adapter key validates it, each USB
    /// drive's key is tried in turn with LicenseOnUSBDrive set, and the file is saved to that drive
    /// on success.
    /// </summary>
    public void InstallLicenseFile_Click(object sender, EventArgs e)
    {
        int Index=0;
        byte [] MacAdrs = new byte [6];
        OpenFileDialog opf = new OpenFileDialog();

        // Suggests a file named after the current address text.
        opf.FileName = AdapterText + ".txt";
        if(opf.ShowDialog() != DialogResult.OK)
            return;

        LStatus = LicenseStatus_e.Uninitialized;
        while(LStatus != LicenseStatus_e.LicenseValid)
        {
            Index = GetAdapters(ref MacAdrs,Index);
            if(Index < 0)
                break;

            AdapterText = "";
            EncryptionCode = 0;
            // Same key and address-text derivation as CalculateEncryptionCode.
            for(int i = 0; i < MacAdrs.Length;i++)
            {
                uint Bitmask = (uint)(MacAdrs[i] & 0xff) << (i * 5);
                EncryptionCode |= Bitmask;
                if(i!=0)
                    AdapterText += "-";
                AdapterText += MacAdrs[i].ToString("X2");
            }

            ReadLicenseFile(opf.FileName);
            if(LStatus == LicenseStatus_e.LicenseValid)
                SaveLicenseInformation();
        }

        if((LStatus != LicenseStatus_e.LicenseValid))
        {
            Index = 0;
            LicenseOnUSBDrive = true;
            while(LStatus != LicenseStatus_e.LicenseValidOnUSB)
            {
                if((Index = GetNthUSBFlashDriver(Index)) < 0)
                    break;

                ReadLicenseFile(opf.FileName);
                if(LStatus == LicenseStatus_e.LicenseValidOnUSB)
                    SaveLicenseInformation();
            }
        }
    }

    /// <summary>
    /// Marks the license file invalid, replacing whatever status was set before.
    /// </summary>
    void SetKeysInvalid()
    {
        LStatus = LicenseStatus_e.InvalidLicenseFile;
    }

    /// <summary>
    /// Rechecks before use. When the status is not valid, a USB license is searched for again and
    /// must be found. UTC now must then lie between the decoded dates, or the status becomes
    /// LicenseExpired. A USB license also needs the same drive attached, or the status becomes
    /// USBRemoved; a local license needs status LicenseValid.
    /// </summary>
    public bool LicenseValid()
    {
        DateTime UTCNow = DateTime.UtcNow;
        if((LStatus != LicenseStatus_e.LicenseValid) && (LStatus != LicenseStatus_e.LicenseValidOnUSB))
        {
            FindAndOpenUSBLicense();
            if(LStatus != LicenseStatus_e.LicenseValidOnUSB)
                return false;
        }

        if(UTCNow < ValidStartDate || UTCNow > ValidEndDate)
        {
            LStatus = LicenseStatus_e.LicenseExpired;
            return false;
        }

        if(LicenseOnUSBDrive)
        {
            if(LStatus != LicenseStatus_e.LicenseValidOnUSB)
                return false;

            if(!IsUSBStillThere())
            {
                LStatus = LicenseStatus_e.USBRemoved;
                return false;
            }
        }
        else if(LStatus != LicenseStatus_e.LicenseValid)
            return false;

        return true;
    }

    /// <summary>
    /// True for an empty string or one made only of spaces and control characters (code 32 or
    /// less); used to reject blank form fields.
    /// </summary>
    bool AllBlank(String str)
    {
        foreach(char c in str)
        {
            if(c > ' ')
                return false;
        }
        return true;
    }

    /// <summary>
    /// Rotates a 64-bit value left by one, moving the sign bit into bit 0; for example,
    /// long.MinValue becomes 1.
    /// </summary>
    long CircularShiftLeftProceduresEncryptionKey(long Key)
    {
        long MSB = Key < 0 ? 1 : 0;
        Key <<= 1;
        Key |= MSB;
        return Key;
    }

    /// <summary>
    /// Value of one hex digit in either case; any other character gives 0, the same as '0'. For
    /// example, 'b' gives 11.
    /// </summary>
    public long CharToHex(char c)
    {
        if(c   >= '0' && c   <= '9')
            return c-'0';
        else if(c >= 'A' && c <= 'F')
            return (c-'A')+10;
        else if(c >= 'a' && c <= 'f')
            return (c-'a')+10;
        return 0;
    }

    /// <summary>
    /// Sets EncryptionCode from the address bytes in the same way as CalculateEncryptionKey and
    /// rebuilds AdapterText as hyphenated two-digit hex.
    /// </summary>
    void CalculateEncryptionCode(ref byte [] MacAdrs)
    {
        AdapterText = "";
        EncryptionCode = 0;
        for(int i = 0; i < MacAdrs.Length;i++)
        {
            uint Bitmask = (uint)(MacAdrs[i] & 0xff) << (i * 5);
            EncryptionCode |= Bitmask;
            if(i!=0)
                AdapterText += "-";
            AdapterText += MacAdrs[i].ToString("X2");
        }
    }

    /// <summary>
    /// Opens a chosen .txt license. Inside the adapter loop, each key that validates the file
    /// triggers SaveLicenseInformation, and then the raw file is copied line by line into both
    /// license folders, which are created if needed. USB drive keys are tried as in
    /// InstallLicenseFile_Click, and finally LoadLicenseFile re-reads the Documents copy.
    /// </summary>
    void InstallLicenseFile(Object sender, EventArgs e)
    {
        int Index=0;
        OpenFileDialog opf = new OpenFileDialog();
        byte [] MacAdrs = new byte [6];

        opf.DefaultExt = "txt";
        opf.AddExtension = true;
        opf.Filter = "Text Files | *.txt";
        if(opf.ShowDialog() == DialogResult.OK)
        {
            StreamWriter str;
            StreamWriter str1;
            StreamReader strRead;

            try
            {
                strRead = File.OpenText(opf.FileName);
            } catch
            {
               MessageBox.Show("Cannot open " + opf.FileName);
                return;
            }

            Index = 0;

            while(LStatus == LicenseStatus_e.LicenseValid)
            {
                Index = GetAdapters(ref MacAdrs,Index);
                if(Index < 0)
                    break;

                CalculateEncryptionCode(ref MacAdrs);

                ReadLicenseFile(opf.FileName);
                if(LStatus == LicenseStatus_e.LicenseValid)
                {
                    SaveLicenseInformation();

                    string FolderName     = GetLicensePathName(true);
                    string LocalFolderName= GetLicensePathName(false);
                    string LicenseFile    = GetLicenseFileName(true);
                    string LicenseFile1   = GetLicenseFileName(false);

                    if(!Directory.Exists(FolderName))
                        Directory.CreateDirectory(FolderName);

                    if(!Directory.Exists(LocalFolderName))
                        Directory.CreateDirectory(LocalFolderName);

                    try
                    {
                        // Delete failures are ignored; File.CreateText below overwrites an
                        // existing file anyway.
                        File.Delete(LicenseFile);
                    } catch
                    {
                    }

                    try
                    {
                        File.Delete(LicenseFile1);
                    } catch
                    {
                    }
                    str  = File.CreateText(LicenseFile);
                    str1 = File.CreateText(LicenseFile1);

                    while(!strRead.EndOfStream)
                    {
                        string outstring = strRead.ReadLine();
                        str.WriteLine(outstring);
                        str1.WriteLine(outstring);
                    }
                    strRead.Close();
                    str.Close();
                    str1.Close();
                }
            }

            if((LStatus != LicenseStatus_e.LicenseValid))
            {
                Index = 0;
                while(LStatus != LicenseStatus_e.LicenseValidOnUSB)
                {
                    LicenseOnUSBDrive = true;
                    if((Index = GetNthUSBFlashDriver(Index)) < 0)
                        break;

                    ReadLicenseFile(opf.FileName);
                    if(LStatus == LicenseStatus_e.LicenseValidOnUSB)
                        SaveLicenseInformation();
                }
                // Left true only when a drive validated the file.
                LicenseOnUSBDrive = LStatus == LicenseStatus_e.LicenseValidOnUSB;
            }

            LoadLicenseFile();
        }
    }

    /// <summary>
    /// Formats the first six bytes as uppercase hex pairs joined by hyphens, the same shape as
    /// AdapterText.
    /// </summary>
    private String USBMacAddressString(ref byte [] MacAdrs)
    {
        String text = "";
        for(int index = 0; index < 6; index++)
        {
            if(index != 0)
                text += "-";

            text += MacAdrs[index].ToString("X2");
        }
        return text;
    }


    /// <summary>
    /// Collects contact details in a modal form and writes a request file named after the address
    /// text into a chosen folder, listing the fields and trial or permanent. If a USB drive
    /// qualifies and the user accepts it, the drive's derived address replaces the adapter one and
    /// only permanent can be chosen.
    /// </summary>
    public void RequestLicense_click(Object sender, EventArgs e)
    {
        bool USBRequested = false;
        Form frm = new Form();
        Label lblMac = new Label();
        Label lblName = new Label();
        Label lblEmail = new Label();
        Label lblPhone = new Label();
        Label lblCompany = new Label();
        Label lblDuration = new Label();
        TextBox txtMac = new TextBox();
        TextBox txtName = new TextBox();
        TextBox txtEmail = new TextBox();
        TextBox txtPhone = new TextBox();
        TextBox txtCompany = new TextBox();
        FolderBrowserDialog fls = new FolderBrowserDialog();
        Button btnSave = new Button();
        Button btnCancel= new Button();
        String msg;
        RadioButton rd = new RadioButton();
        RadioButton rd1 = new RadioButton();

        rd.Checked = true;
        rd.Text = "Trial";
        rd.SetBounds(100, 170, 50, 20);

        rd1.Text = "Permanent";
        rd1.SetBounds(155, 170, 80, 20);

        frm.Text = "Enter All Fields";
        lblMac.Text = "MAC Address";
        lblName.Text = "Name";
        lblEmail.Text = "Email";
        lblPhone.Text = "Phone";
        lblCompany.Text = "Company";
        lblDuration.Text = "Duration";
        txtMac.Text = AdapterText;

        txtName.Text = "";
        txtEmail.Text = "";
        txtPhone.Text = "";
        txtCompany.Text = "";
        btnSave.Text = "Save";
        btnCancel.Text = "Cancel";

        btnSave.DialogResult = DialogResult.OK;
        btnCancel.DialogResult = DialogResult.Cancel;

        lblMac.SetBounds(15, 20, 75, 20);
        lblName.SetBounds(15, 50, 75, 20);
        lblCompany.SetBounds(15, 80, 75, 20);
        lblEmail.SetBounds(15, 110, 75, 20);
        lblPhone.SetBounds(15, 140, 75, 20);
        lblDuration.SetBounds(15, 170, 75, 20);

        txtMac.SetBounds(100, 20, 200, 20);
        txtMac.Enabled = false;
        txtName.SetBounds(100, 50, 200, 20);
        txtCompany.SetBounds(100, 80, 200, 20);
        txtEmail.SetBounds(100, 110, 200, 20);
        txtPhone.SetBounds(100, 140, 200, 20);

        btnSave.SetBounds(50, 115, 75, 23);
        btnCancel.SetBounds(150, 115, 75, 23);
        btnSave.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
        btnCancel.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);

        frm.Controls.AddRange(new Control[] {lblMac, lblName, lblCompany, lblEmail, lblPhone, lblDuration, txtMac, txtName, txtCompany, txtEmail, txtPhone, rd, rd1, btnSave, btnCancel});
        frm.ClientSize = new Size(350, 350);
        frm.FormBorderStyle = FormBorderStyle.FixedDialog;
        frm.StartPosition = FormStartPosition.CenterParent;
        frm.MinimizeBox = false;
        frm.MaximizeBox = false;
        frm.AcceptButton = btnSave;
        frm.CancelButton = btnCancel;

        // GetNthUSBFlashDriver also stores the drive's identity and sets EncryptionCode to its
        // key, whatever the user answers.
        if(GetNthUSBFlashDriver(0) >= 0 
            && MessageBox.Show("Found USB Device " + USBModel + ", use This Device?","Trial licenses not valid on USB Device",MessageBoxButtons.YesNo) == DialogResult.Yes)
        {
            USBRequested = true;
            CalculateFakeUSBMacAddress();
            txtMac.Text = USBMacAddressString(ref USBMacAddress);
            rd1.Checked = true;
            rd.Enabled = false;
        }

        // Shows the form again until all four text fields hold a visible character; Cancel or
        // closing the window returns without writing.
        while(true)
        {
            if(frm.ShowDialog() == DialogResult.Cancel)
                return;

            if(!AllBlank(txtName.Text) && !AllBlank(txtCompany.Text) && !AllBlank(txtEmail.Text) && !AllBlank(txtPhone.Text))
                break;

            MessageBox.Show("All fields must be entered");
        }

        if(rd1.Checked)
        {
            // A permanent request tied to one computer needs confirmation, and answering No
            // abandons the request.
            if(!USBRequested && (MessageBox.Show("Permanent licenses can be installed on a USB flash drive to allow the application to run on multiple computers. Your request is linked to one computer only. Do you want to continue? (Note, this cannot be changed once the license is issued).","See www.licensing.example/getalicense for more information",MessageBoxButtons.YesNo) == DialogResult.No))
                return;
        }

        msg = txtMac.Text + "-Info.txt";
        fls.Description = "Select location to save file \"" + msg + "\"";
        fls.SelectedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal));

        if(fls.ShowDialog() == DialogResult.OK)
        {
            msg = fls.SelectedPath + "\\" + msg;

            // An existing file is deleted first, and a failure aborts with a message.
            if(File.Exists(msg))
            {
                try
                {
                    File.Delete(msg);
                } catch
                {
                    MessageBox.Show("Cannot acccess \"" + msg + "\"");
                    return;
                }
            }

            StreamWriter  str;
            try
            {
                str  = new StreamWriter(msg);
            } catch
            {
                MessageBox.Show("Cannot create \"" + msg + "\"");
                return; 
            }

            try
            {

                str.WriteLine("<User:" + txtName.Text + ">");
                str.WriteLine("<Company:" + txtCompany.Text + ">");
                str.WriteLine("<Phone:" + txtPhone.Text + ">");
                str.WriteLine("<Email:" + txtEmail.Text + ">");
                str.WriteLine("<IEC>");

                if(rd.Checked)
                    str.WriteLine("<Trial>");
                if(rd1.Checked)
                    str.WriteLine("<Permanent>");
            } catch
            {
                MessageBox.Show("Cannot write \"" + msg + "\"");
                str.Close();
                return;
            }
            str.Close();
            MessageBox.Show("Send request file to support@licensing.example",msg);
        }
    }

    /// <summary>
    /// Rechecks the stored raw codes against the current key, then writes them out. On USB they go
    /// to the drive's license file with its path and the drive's UUID, serial and signature.
    /// Otherwise identical five-line files go into both license folders, with the local-data path
    /// as the fifth line. DecryptLicense then refreshes dates and product bits, and a failed
    /// checksum leaves InvalidLicenseFile.
    /// </summary>
    void SaveLicenseInformation()
    {
        uint Sta  = 0x4328BFE1;

        uint A = ConvertHexTextToInt32(SecurityA);
        uint B = ConvertHexTextToInt32(SecurityB);
        uint C = ConvertHexTextToInt32(SecurityC);
        uint D = ConvertHexTextToInt32(SecurityD);

        if(CheckConsistency(A,B,C,D))
        {
            uint Value;

            Value = (A ^ Sta) ^ EncryptionCode;
            Value = Value - Sta;

            int Day   = (int)Value / (1000000);       Value -= (uint )(Day   * 1000000);
            int Month = (int)Value / (10000);
            int Hour  = (int)Value - (Month*10000);

            // The start date is decoded again in the same way, with Hour holding the four-digit
            // year. An earlier result sets InvalidChangeOfDate, which SetKeysInvalid then replaces
            // with InvalidLicenseFile.
            if(new DateTime(Hour,Day,Month) < ValidStartDate)
            {
                LStatus = LicenseStatus_e.InvalidChangeOfDate;
                SetKeysInvalid();
                return;
            }

            SecCodeA = A;
            SecCodeB = B;
            SecCodeC = C;
            SecCodeD = D;

            string LicenseFile;
            string LicenseFile1;
            StreamWriter str1;

            if(LicenseOnUSBDrive)
            {
                LicenseFile  = USBDriveLetter + "BRAVIRALicense.txt";

                if(File.Exists(LicenseFile))
                    File.Delete(LicenseFile);

                StreamWriter str2  = File.CreateText(LicenseFile);
                str2.WriteLine(SecurityA);
                str2.WriteLine(SecurityB);
                str2.WriteLine(SecurityC);
                str2.WriteLine(SecurityD);
                // ReadLicenseFile reads only the first four lines; the rest follow after them.
                str2.WriteLine(LicenseFile);
                str2.WriteLine(USBUUID);
                str2.WriteLine(USBSerialNumber);
                str2.WriteLine(USBSignature);
                str2.Close();
            }
            else
            {
                string LocalPathName = GetLicensePathName(false);
                {
                    string FolderName = GetLicensePathName(true);

                    if(!Directory.Exists(LocalPathName))
                        Directory.CreateDirectory(LocalPathName);

                    if(!Directory.Exists(FolderName))
                        Directory.CreateDirectory(FolderName);

                }

                LicenseFile  = GetLicenseFileName(false);
                LicenseFile1 = GetLicenseFileName(true);

                // Both copies are replaced together so ValidLicenseFilesExist finds a matching
                // pair.
                if(File.Exists(LicenseFile))
                    File.Delete(LicenseFile);
                if(File.Exists(LicenseFile1))
                    File.Delete(LicenseFile1);

                StreamWriter str3  = File.CreateText(LicenseFile);
                str1 = File.CreateText(LicenseFile1);
                str3.WriteLine(SecurityA);
                str3.WriteLine(SecurityB);
                str3.WriteLine(SecurityC);
                str3.WriteLine(SecurityD);
                str3.WriteLine(LicenseFile);
                str3.Close();

                str1.WriteLine(SecurityA);
                str1.WriteLine(SecurityB);
                str1.WriteLine(SecurityC);
                str1.WriteLine(SecurityD);
                str1.WriteLine(LicenseFile);
                str1.Close();
            }

            DecryptLicense();
            return;
        }

        LStatus = LicenseStatus_e.InvalidLicenseFile;
    }
}
