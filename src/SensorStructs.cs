/*
 * Holds the data shapes shared between the sensor and the program: the sensor's parameter record
 * with its nested groups, the smaller set of SSI settings kept in a file, the enums that name
 * stored codes, and the list of sensor addresses. Every record is a struct of public fields, so
 * XmlSerializer writes and reads it with no further setup, and a copy carries its nested groups by
 * value. The fields hold plain ints, so enum values are cast in and out.
 */
namespace GBS_SSI_BT_Configurator
{
    // The sensor's parameters, as read from its addresses (see EEPROMData). Public fields so that
    // XmlSerializer writes them for the expert report.
    public struct PARAM_STRUCT
    {
        public int firmware;
        public int serialnumber;
        public int gradient;
        public int chargepump;
        public int cycletime;
        public int length;
        public int length_inverse;
        public int startwidth;
        public int blankwidth;
        public int triminterval;
        public int thresholdmulti;
        /// <summary>
        /// The model number is kept as five strings; unlike the int fields, each of them defaults
        /// to null.
        /// </summary>
        public string modelnumber1_4;
        public string modelnumber5_8;
        public string modelnumber9_12;
        public string modelnumber13_16;
        public string modelnumber17_20;
        /// <summary>
        /// The nested groups are structs too, so a new PARAM_STRUCT already has every nested number
        /// at 0, and a field can be set along its path, as in ssi.dataformat.coding, with no object
        /// to create first.
        /// </summary>
        public SSI_STRUCT ssi;
        public ALARM_STRUCT alarm;
        public HW_STRUCT hw;
        public BT_STRUCT bt;
        public TEMPERATURE_STRUCT temperature;
        public BT_ADRESS_STRUCT bt_adress;
        public AD_STRUCT ad_stuct;
    }

    public struct SSI_STRUCT
    {
        public int scalefactor;
        public int offset;
        public int resolution;
        public int errorcounter;
        public int errordata;
        public DATAFORMAT_STRUCT dataformat;
        public MEASMODE_STRUCT measmode;
    }

    public struct DATAFORMAT_STRUCT
    {
        public int coding;
        public int alarm;
        public int nbit;
        public int filter;
    }

    public struct MEASMODE_STRUCT
    {
        public int error;
        public int alarm;
        public int mode;
        public int nmagnet;
        public int direction;
    }

    public struct ALARM_STRUCT
    {
        public int voltagelow;
        public int voltagehigh;
        public int thresholdlow;
        public int thresholdhigh;
        public int updateinterval;
    }

    public struct HW_STRUCT
    {
        public int AutoDetection;
        public int BalluffBit;
        public int MTSminPeak;
        public int BalluffminPeak;
    }

    public struct BT_STRUCT
    {
        public int Mode;
        public int Password;
    }

    public struct TEMPERATURE_STRUCT
    {
        public int V25;
        public int AVG_Slope;
        public int BT_Max;
    }

    public struct BT_ADRESS_STRUCT
    {
        public int Address_h;
        public int Address_l;
    }

    public struct AD_STRUCT
    {
        public int AD_Max;
        public int AD_Slope;
    }

    // The SSI settings that File > Save writes and File > Open reads back.
    public struct USERSETTINGS_STRUCT
    {
        /// <summary>
        /// Each field is an int holding the stored code, so a file saved with coding set from
        /// SSIDataFormat.GRAY holds coding 1; coding, filter, mode and direction are filled from
        /// SSIDataFormat, SSIFilter, MeasuringMode and MeasuringDirection by casting.
        /// </summary>
        public int resolution;
        public int errorcounter;
        public int errordata;
        public int coding;
        public int nbit;
        public int filter;
        public int mode;
        public int direction;
    }

    public enum SSIDataFormat
    {
        BINARY = 0,
        GRAY = 1
    }

    public enum MeasuringMode
    {
        ASYNCHRON = 0,
        SYNCHRON = 1
    }

    public enum MeasuringDirection
    {
        Forward = 0,
        Reverse = 1
    }

    public enum Autodetection
    {
        OFF = 0,
        ON = 1
    }

    public enum Gain
    {
        Low = 0,
        High = 1
    }

    public enum BTMode
    {
        Disable = 0,
        Enable = 1
    }

    // The filter codes that the sensor stores and the filter combo maps to its indexes 0 to 3.
    public enum SSIFilter
    {
        /// <summary>
        /// The codes are 1, 2, 4 and 8, not 0 to 3, so a combo index and a code must be converted;
        /// casting index 0 or 3 straight to this enum gives a value with no name, and index 2 would
        /// read as FILTERGRAD2 rather than the third entry, FILTERGRAD4.
        /// </summary>
        NOFILTER = 1,
        FILTERGRAD2 = 2,
        FILTERGRAD4 = 4,
        FILTERGRAD8 = 8
    }

    // The sensor's addresses, in order: the address combo on Expert > COM lists these names and
    // sends the selected index as the address.
    public enum EEPROMData
    {
        /// <summary>
        /// The 48 values run from 0x00 to 0x2F with no gap, so a name's position in Enum.GetValues
        /// equals its address; SSIResolution, for example, is 0x12, the nineteenth name. Inserting,
        /// removing or renumbering a member shifts every later position, and the combo would then
        /// send the wrong address.
        /// </summary>
        FirmwareVersion = 0x00,
        SerialNumber = 0x01,
        Gradient = 0x02,
        ChargePumpStages = 0x03,
        CycleTime = 0x04,
        SensorLength = 0x05,
        InversLength = 0x06,
        StartWidth = 0x07,
        BlankWidth = 0x08,
        TrimInterval = 0x09,
        Threshold = 0x0A,
        Modelnumber1 = 0x0B,
        Modelnumber2 = 0x0C,
        Modelnumber3 = 0x0D,
        Modelnumber4 = 0x0E,
        Modelnumber5 = 0x0F,
        ScaleFactor = 0x10,
        SSIScaleOffset = 0x11,
        SSIResolution = 0x12,
        ErrorCounter = 0x13,
        ErrorValue = 0x14,
        FormatCoding = 0x15,
        FormatAlarmbit = 0x16,
        Bitlength = 0x17,
        SSIFilter = 0x18,
        ErrorBit = 0x19,
        AlarmBit = 0x1A,
        SSIMode = 0x1B,
        NoOfMagnets = 0x1C,
        SSIUnitDirection = 0x1D,
        AlarmVoltageLow = 0x1E,
        AlarmVoltageHigh = 0x1F,
        AlarmThresholdLow = 0x20,
        AlarmThresholdHigh = 0x21,
        UpdateTime = 0x22,
        AutodetectionActive = 0x23,
        Gain = 0x24,
        OBMENOMinimumPeak = 0x25,
        BalluffMinimumPeak = 0x26,
        BTStatus = 0x27,
        BTPassword = 0x28,
        V25RefVoltageValue = 0x29,
        TemperatureSensorAVGSlope = 0x2A,
        BTMaxSpeed = 0x2B,
        BTAddressHigh = 0x2C,
        BTAddressLow = 0x2D,
        ADMax = 0x2E,
        ADSlope = 0x2F
    }
}
