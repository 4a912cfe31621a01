using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace TRXConfigurator
{
    internal static class AgVisa32Exception
    {
        /// <summary>
        /// Turns a negative VISA status into a VisaException that carries the code.
        /// </summary>
        internal static void Throw(int errorCode)
        {
            throw new VisaException(errorCode);
        }
    }

    /// <summary>
    ///   Represents a NI-VISA(tm) error condition.
    /// </summary>
    public class VisaException : Exception
    {
        public int ErrorCode;
        /// <overloads>
        /// <summary>
        ///   Initializes a new instance of a <see cref="VisaException"/> class.
        /// </summary>
        /// </overloads>
        public VisaException()
        {
        }

        /// <summary>
        ///   Initializes a new instance of a <see cref="VisaException"/> class.
        /// </summary>
        public VisaException(string msg) : base(msg)
        {
        }

        /// <summary>
        ///   Initializes a new instance of a <see cref="VisaException"/> class.
        /// </summary>
        public VisaException(string msg, Exception inner) : base(msg, inner)
        {
        }

        /// <summary>
        ///   Initializes a new instance of a <see cref="VisaException"/> class.
        /// </summary>
        /// <param name="errorCode">
        ///   The error code of the exception.
        /// </param>
        public VisaException(int errorCode) : base((Enum.IsDefined(typeof(StatusCodes), errorCode) == true) ? string.Format("Visa error: '{0}'.", Enum.GetName(typeof(StatusCodes), errorCode)) : string.Format("Visa error: '{0}'.", errorCode))
        {
            // Keeps the raw status so callers can test it without parsing the message, which holds
            // the StatusCodes name when one is defined and the number otherwise.
            ErrorCode = errorCode;
        }
    }

    /// <summary>
    ///   Implements a <see cref="ResourceManager"/> singleton that allows you to open various types of sessions
    /// optionally find NI-VISA(tm) resources. If you do not explicitly open the <see cref="ResourceManager"/> 
    /// singleton, it will be implicitly opened and closed when you open or close the first open instrument session.
    /// </summary>
    public sealed class ResourceManager
    {
        /// <summary>
        /// Lives until the process ends; no code here closes the default resource manager.
        /// </summary>
        static ResourceManager mThis;
        /// <summary>
        /// -1 until viOpenDefaultRM succeeds.
        /// </summary>
        int mSessionNum = -1;
        Dictionary<string, PxiSession> mSessions = new Dictionary<string,PxiSession>();

        /// <summary>
        /// Opening the default resource manager happens only when no singleton exists; a failed
        /// open throws and leaves mThis null, so the next GetLocalManager tries again.
        /// </summary>
        private ResourceManager()
        {
            if (mThis == null)
            {
                int status = AgVisa32.viOpenDefaultRM(out mSessionNum);
                if (status != AgVisa32.StatusCodes.OK)
                {   
                    AgVisa32Exception.Throw(status);
                }
                // Assigned only after the open succeeds, so the singleton never holds a manager
                // without a session.
                mThis = this;
            }
        }

        /// <summary>
        ///   Returns a ResourceManager singleton.
        /// </summary>
        /// <returns>
        ///   The resource manager for the local machine. </returns>
        public static ResourceManager GetLocalManager()
        {
            // Not synchronized; two threads calling at once could each open a default resource
            // manager.
            if (mThis == null)
            {
                // The constructor stores itself in mThis, so the new object does not need to be
                // kept here.
                new ResourceManager();
            }
            return mThis;
        }

        /// <summary>
        ///   Returns a list of VISA resource strings from the interface strings found on the local machine.
        /// </summary>
        /// <returns>
        ///   A string array with the VISA resource strings.  If no resources were found, the first string in the array
        /// will be a message instead of a resource string.
        /// </returns>
        public string[] FindResources(string searchExpression)
        {
            int status, findList, retCount;
            // The buffer is reused for every match, so each result is copied out with ToString
            // before the next viFindNext.
            System.Text.StringBuilder instrDesc = new System.Text.StringBuilder(1024); //256 is max filename 
            string[] driversFound = new string[] { "No resources found." };

            status = AgVisa32.viFindRsrc(mSessionNum, searchExpression, out findList, out retCount, instrDesc);

            // Only negative statuses throw; positive warning codes are treated as success.
            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }

            // The placeholder array is replaced here, so on success the result is always sized to
            // the match count.
            driversFound = new string[retCount];
            // The first match comes back from viFindRsrc itself; viFindNext fills in the rest,
            // giving retCount entries in all.
            driversFound[0] = instrDesc.ToString();

            for (int i = 1; i < retCount; i++)
            {
                // The status of viFindNext is not checked, so a failed step repeats the previous
                // resource string in that slot.
                AgVisa32.viFindNext(findList, instrDesc);
                driversFound[i] = instrDesc.ToString();
            }
            AgVisa32.viClose(findList);
            return driversFound;
        }


        /// <summary>
        ///   Returns a local <see cref="Session"/> instance with the specified interface string.
        /// </summary>
        public Session Open(string interfaceString)
        {
            int sessionID;
            // viOpen gets a zero open timeout.
            int timeout = 0; //ignored for now

            int status = AgVisa32.viOpen(mSessionNum, interfaceString, AgVisa32.AccessMode.NONE, timeout, out sessionID);
            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }
            Session vsession = new Session(sessionID, interfaceString);
            return vsession;

        }


        /// <summary>
        ///   Returns a local <see cref="PxiSession"/> instance with the specified interface string.
        /// </summary>
        internal PxiSession OpenPxi(string interfaceString)
        {
            int sessionID;
            int timeout = 0; //ignored for now

            int status = AgVisa32.viOpen(mSessionNum, interfaceString, AgVisa32.AccessMode.NONE, timeout, out sessionID);
            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }
            // A PXI session also keeps the resource manager session, which GetAlias and
            // GetAllAliases need for viParseRsrcEx.
            PxiSession vsession = new PxiSession(sessionID, mSessionNum, interfaceString);
            return vsession;
        }

        /// <summary>
        ///   Returns a local <see cref="UsbSession"/> instance with the specified interface string.
        /// </summary>
        internal UsbSession OpenUsb(string interfaceString)
        {
            int sessionID;
            int timeout = 0; //ignored for now

            int status = AgVisa32.viOpen(mSessionNum, interfaceString, AgVisa32.AccessMode.NONE, timeout, out sessionID);
            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }
            UsbSession vsession = new UsbSession(sessionID, interfaceString);
            return vsession;
        }

        /// <summary>
        ///   Returns a local <see cref="TcpipSession"/> instance with the specified interface string.
        /// </summary>
        internal TcpipSession OpenTcp(string interfaceString)
        {
            int sessionID;
            int timeout = 0; //ignored for now

            int status = AgVisa32.viOpen(mSessionNum, interfaceString, AgVisa32.AccessMode.NONE, timeout, out sessionID);
            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }
            // Unlike the other Open methods, building a TcpipSession talks to the instrument: the
            // constructor locks it, sends *IDN? and parses the reply.
            TcpipSession vsession = new TcpipSession(sessionID, interfaceString);
            return vsession;
        }

    }

    /// <summary>
    ///   Implements a <see cref="Session"/> that represents a NI-VISA(tm) session.
    /// </summary>
    public class Session
    {
        #region private data
        protected int mSessionID;
        protected string mInterfaceString;
        #endregion


        #region attributes
        /// <summary>
        /// For all cached attributes, -1 or an empty string means "not read yet", so a device that
        /// really reports that value is queried again on every access.
        /// </summary>
        protected short mModelCode = -1;
        protected string mModelName = string.Empty;
        protected string mResourceName = string.Empty;
        protected short mBusNumber = -1;
        protected short mDeviceNumber = -1;
        protected short mFunctionNumber = -1;
        protected short mSlotNumber = -1;
        protected string mSlotPath = "Unknown";
        #endregion

        #region constructor
        /// <overloads>
        /// <summary>
        ///   Initializes a new instance of a <see ref="Session"/> class.
        /// </summary>
        /// </overloads>
        public Session(int id, string interfaceString)
        {
            mSessionID = id;
            mInterfaceString = interfaceString;
        }
        #endregion

        #region accessors

        /// <summary>
        /// _kbhit from the C runtime checks for a pending console keystroke.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("crtdll.dll")]
        public extern static int _kbhit();

        /// <summary>
        ///   Gets the interface string used to create this session.
        /// </summary>
        public string ResourceString { get { return mInterfaceString; } }

        /// <summary>
        ///   Gets the session ID of this session.
        /// </summary>
        public int SessionID { get { return mSessionID; } }

        /// <summary>
        ///   Gets the model code of this device.
        /// </summary>
        public virtual short ModelCode
        {
            get
            {
                if (mModelCode == -1)
                {
                    // Out parameter writes straight into the cache field; the result is kept only
                    // when the status is not negative.
                    int status = AgVisa32.viGetAttribute(mSessionID, AgVisa32.viAttr.VI_ATTR_MODEL_CODE, out mModelCode);
                    if (status < AgVisa32.StatusCodes.OK)
                    {
                        AgVisa32Exception.Throw(status);
                    }
                }
                return mModelCode;
            }
        }

        /// <summary>
        ///  Gets the model name of this device.
        /// </summary>
        public virtual string ModelName
        {
            get
            {
                // Attribute strings are read into a 1024-character buffer.
                if (mModelName == string.Empty)
                {
                    System.Text.StringBuilder str = new System.Text.StringBuilder(1024);
                    int status = AgVisa32.viGetAttribute(mSessionID, AgVisa32.viAttr.VI_ATTR_MODEL_NAME, str);
                    if (status < AgVisa32.StatusCodes.OK)
                    {
                        AgVisa32Exception.Throw(status);
                    }
                    mModelName = str.ToString();
                }
                return mModelName;
            }
        }

        /// <summary>
        ///  Gets the VISA resource name of this device interface.
        /// </summary>
        public virtual string ResourceName
        {
            get
            {
                if (mResourceName == string.Empty)
                {
                    System.Text.StringBuilder str = new System.Text.StringBuilder(1024);
                    int status = AgVisa32.viGetAttribute(mSessionID, AgVisa32.viAttr.VI_ATTR_RSRC_NAME, str);
                    if (status < AgVisa32.StatusCodes.OK)
                    {
                        AgVisa32Exception.Throw(status);
                    }
                    mResourceName = str.ToString();
                }
                return mResourceName;
            }
        }

        /// <summary>
        ///  Gets the VISA resource name of Bus number.
        /// </summary>
        public virtual short BusNumber
        {
            get
            {
                // In the bus-device.function form the delimiters split "PXI0::2-3.0::INSTR" into
                // "PXI0", "", "2", "3", "0", "", "INSTR", so the bus is field 2. In the
                // bus::device::function form it is parsed from the first field by skipping three
                // characters: 12 in "PXI12::3::0::INSTR".
                if (mBusNumber == -1)
                {
                    char[] delimiterChars = { ':', '-', '.' };
                    string[] strings = mInterfaceString.Split(delimiterChars);
                    int firstFieldLength = strings[0].Length;
                    // A first field shorter than three characters makes Substring throw; one that
                    // does not parse leaves -1.
                    if (!short.TryParse(mInterfaceString.Contains("-") ? strings[2] : strings[0].Substring(3, firstFieldLength - 3), out mBusNumber))
                    {
                        mBusNumber = -1;
                    }
                }
                return mBusNumber;
            }
        }

        /// <summary>
        ///  Gets the VISA resource name of device number.
        /// </summary>
        public virtual short DeviceNumber
        {
            get
            {
                // Device number is field 3 of the same split in the bus-device.function form and
                // field 2 in the other; FunctionNumber uses field 4. Too few fields throw
                // IndexOutOfRangeException.
                if (mDeviceNumber == -1)
                {
                    char[] delimiterChars = { ':', '-', '.' };
                    string[] strings = mInterfaceString.Split(delimiterChars);
                    if (!short.TryParse(strings[mInterfaceString.Contains("-") ? 3 : 2], out mDeviceNumber))
                    {
                        mDeviceNumber = -1;
                    }
                }
                return mDeviceNumber;
            }
        }

        /// <summary>
        ///  Gets the VISA resource name of function number.
        /// </summary>
        public virtual short FunctionNumber
        {
            get
            {
                if (mFunctionNumber == -1)
                {
                    char[] delimiterChars = { ':', '-', '.' };
                    string[] strings = mInterfaceString.Split(delimiterChars);
                    if (!short.TryParse(strings[4], out mFunctionNumber))
                    {
                        mFunctionNumber = -1;
                    }
                }
                return mFunctionNumber;
            }
        }

        /// <summary>
        ///   Gets the PXI slot number of this device.
        /// </summary>
        public virtual short SlotNumber
        {
            get
            {
                if (mSlotNumber == -1)
                {
                    int outvalue;
                    // viGetAttribute may report -1 for the slot, so the slot is then read from the
                    // device's own BAR0 register.
                    int status = AgVisa32.viGetAttribute(mSessionID, AgVisa32.viAttr.VI_ATTR_SLOT, out mSlotNumber);
                    if (status < AgVisa32.StatusCodes.OK)
                    {
                        AgVisa32Exception.Throw(status);
                    }
                    if (mSlotNumber == -1)
                    {
                        // The status of this register read is not checked.
                        AgVisa32.viIn32(mSessionID, AgVisa32.AddressSpace.VI_PXI_BAR0_SPACE, 0x400, out outvalue);
                        // Only the low five bits hold the slot, which limits it to 0 to 31; for a
                        // register value of 0x25 this gives 5.
                        mSlotNumber = (short)(outvalue & 0x1F);
                    }
                }
                return mSlotNumber;
            }
        }

        /// <summary>
        ///   Gets the slot path to which this device is connected.
        /// </summary>
        public virtual string SlotPath
        {
            // Always "Unknown" here; nothing in these classes sets mSlotPath.
            get { return mSlotPath; }
        }
        #endregion

        #region methods

        /// <summary>
        ///   Disposes this session.
        /// </summary>
        public void Dispose() {  }

        /// <summary>
        ///   Returns the current value of the specified attribute.
        /// </summary>
        public int GetSessionAttribute(int attribute)
        {
            int result;
            int service_result;
            service_result = AgVisa32.viGetAttribute(mSessionID, attribute, out result);
            if (service_result < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(service_result);
            }
            return result;
        }

        /// <summary>
        ///   Sets an attribute for this session. An exception is thrown if the specified attribute is 
        ///   not supported for the specified session.
        /// </summary>
        public void SetSessionAttribute(int attribute, int attributeValue)
        {
            int status = AgVisa32.viSetAttribute(mSessionID, attribute, attributeValue);
            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }
        }

        /// <summary>
        ///   Sets an attribute for this session. An exception is thrown if the specified attribute is 
        ///   not supported for the specified session.
        /// </summary>
        public void SetSessionAttribute(int attribute, short attributeValue)
        {
            int status = AgVisa32.viSetAttribute(mSessionID, attribute, attributeValue);
            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }
        }

        /// <summary>
        ///   Sets an attribute for this session. An exception is thrown if the specified attribute is 
        ///   not supported for the specified session.
        /// </summary>
        public void SetSessionAttribute(int attribute, System.Byte attributeValue)
        {
            int status = AgVisa32.viSetAttribute(mSessionID, attribute, attributeValue);
            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }
        }


        /// <summary>
        ///   Writes an unsigned 64 bit value (writeValue) to a device’s register at a specified address (barOffset).
        /// </summary>
        public void Out64(AddressSpace bar, long barOffset, Int64 writeValue)
        {
            // The offset is cast to int, so offsets beyond the int range wrap.
            int status = AgVisa32.viOut64(mSessionID, (short)bar, (int)barOffset, writeValue);
            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }
        }

        /// <summary>
        ///   Writes an unsigned 32 bit value (writeValue) to a device’s register at a specified address (barOffset).
        /// </summary>
        public void Out32(AddressSpace bar, long barOffset, Int32 writeValue)
        {
            int status = AgVisa32.viOut32(mSessionID, (short)bar, (int)barOffset, writeValue);
            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }
        }


        /// <summary>
        ///   Moves a block of unsigned 64-bit elements (an array of type Int64) from the controller to a device’s register at the specified base address (barOffset).
        /// </summary>
        public void MoveOut64(AddressSpace bar, long barOffset, Int32 length, Int64[] dataArray)
        {
            // length is the element count passed to VISA; dataArray must hold at least that many
            // elements.
            int status = AgVisa32.viMoveOut64(mSessionID, (short)bar, (int)barOffset, length, dataArray);
            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }
        }

        /// <summary>
        ///   Moves a block of unsigned 32 bit elements (an array of type int) from the controller to a device’s register at the specified base address (barOffset).
        /// </summary>
        public void MoveOut32(AddressSpace bar, long barOffset, Int32 length, Int32[] dataArray)
        {
            int status = AgVisa32.viMoveOut32(mSessionID, (short)bar, (int)barOffset, length, dataArray);
            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }
        }

        /// <summary>
        ///   Moves a block of unsigned 8 bit elements (an array of type byte) from the controller to a device’s register at the specified base address (barOffset).
        /// </summary>
        public void MoveOut8(AddressSpace bar, long barOffset, int length, byte[] dataArray)
        {
            int status = AgVisa32.viMoveOut8(mSessionID, (short)bar, (int)barOffset, length, dataArray);
            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }
        }


        /// <summary>
        ///   Reads an unsigned 32 bit value from a device’s register at a specified address (BARoffset).
        /// </summary>
        public Int32 In32(AddressSpace bar, long BARoffset)
        {
            int status;
            int iRetData;
            status = AgVisa32.viIn32(mSessionID, (short)bar, (int)BARoffset, out iRetData);
            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }
            return iRetData;
        }

        /// <summary>
        ///   Reads an unsigned 64 bit value from a device’s register at a specified address (BARoffset).
        /// </summary>
        public Int64 In64(AddressSpace bar, long BARoffset)
        {
            int status;
            Int64 longRetData;
            status = AgVisa32.viIn64(mSessionID, (short)bar, (int)BARoffset, out longRetData);
            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }
            return longRetData;
        }

        /// <summary>
        ///   Reads in a block 64 bit unsigned values from a device’s register at the specified base address (BARoffset) and returns those values in the array longRetData.
        /// </summary>
        public Int64[] MoveIn64(AddressSpace bar, long BARoffset, int numToRead)
        {
            int status;
            // A new array of numToRead elements is filled by VISA and returned; the MoveIn32
            // overload with data reuses a buffer the caller supplies.
            Int64[] longRetData =  new Int64[numToRead];
            status = AgVisa32.viMoveIn64(mSessionID, (short)bar, (int)BARoffset, numToRead, longRetData );
            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }
            return longRetData;
        }

        /// <summary>
        ///   Reads in a block of unsigned 32 bit values from the device’s register at the specified base address (BARoffset) and returns those values in the array data.
        /// </summary>
        public int[] MoveIn32(AddressSpace bar, long BARoffset, int numToRead)
        {
            int status;
            int[] retData = new int [numToRead];
            status = AgVisa32.viMoveIn32(mSessionID, (short)bar, (int)BARoffset, numToRead, retData);
            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }
            return retData;
        }
        /// <summary>
        ///   Reads in a block of unsigned 32 bit values from the device’s register at the specified base address (BARoffset) and returns those values in the array data.
        /// </summary>
        public void MoveIn32(AddressSpace bar, long BARoffset,  int[] data, int numToRead)
        {
            int status;
             status = AgVisa32.viMoveIn32(mSessionID, (short)bar, (int)BARoffset, numToRead, data);
            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }
        }

        /// <summary>
        ///   Reads in a block of unsigned 8 bit values from the device’s register at the specified base address (BARoffset) and returns those values in the array data.
        /// </summary>
        public byte[] MoveIn8(AddressSpace bar, long BARoffset, int numBytesToRead)
        {
            int status;
            byte[] data = new byte [numBytesToRead];
            status = AgVisa32.viMoveIn8(mSessionID, (short)bar, (int)BARoffset, numBytesToRead, data);
            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }
            return data;
        }
        #endregion

        #region event handling
        /// <summary>
        ///   Installs a <see cref="EventHandler"/>
        /// </summary>
        public void InstallHandler (VisaEvents eventType, AgVisa32.viEventHandler eventHandler, int parm)
        {
            // VISA holds the delegate as a native callback, so the caller must keep eventHandler
            // referenced for as long as the handler is installed.
            int status = AgVisa32.viInstallHandler(mSessionID, (int)eventType, eventHandler, parm);
            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }
        }

        /// <summary>
        ///   Enables or disables event notification for Visa events.
        /// </summary>
        public void EnableEvent(VisaEvents eventType, EventMechanism mechanism)
        {
            int status = AgVisa32.viEnableEvent(mSessionID, (int)eventType, (short)mechanism, 0);

            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }
        }

        /// <summary>
        ///   Enables or disables event notification for Visa events.
        /// </summary>
        public void DisableEvent(VisaEvents eventType, EventMechanism mechanism)
        {
            int status = AgVisa32.viDisableEvent(mSessionID, (int)eventType, (short)mechanism);

            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }
        }

        /// <summary>
        ///   Waits for an event.
        /// </summary>
        public void WaitOnEvent (VisaEvents eventType, int timeout)
        {
            // The event type and context filled in by viWaitOnEvent are discarded; only the status
            // is checked, so a timeout surfaces as a VisaException.
            int status;
            int outEventType = 0;
            int outContext = 0;
            
            status = AgVisa32.viWaitOnEvent(mSessionID, (int)eventType, timeout, ref outEventType, ref outContext);
            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }
        }



        /// <summary>
        /// The flag values and VirtualAlloc/VirtualFree imports follow the Win32 memory API.
        /// </summary>
        [System.Flags]
        public enum AllocationType : uint
        {
            COMMIT = 0x1000,
            RESERVE = 0x2000,
            RESET = 0x80000,
            LARGE_PAGES = 0x20000000,
            PHYSICAL = 0x400000,
            TOP_DOWN = 0x100000,
            WRITE_WATCH = 0x200000
        }

        [System.Flags]
        public enum MemoryFreeType : uint
        {
            MEM_DECOMMIT = 0x4000,
            MEM_RELEASE = 0x8000
        }

        [System.Flags]
        public enum MemoryProtection : uint
        {
            EXECUTE = 0x10,
            EXECUTE_READ = 0x20,
            EXECUTE_READWRITE = 0x40,
            EXECUTE_WRITECOPY = 0x80,
            NOACCESS = 0x01,
            READONLY = 0x02,
            READWRITE = 0x04,
            WRITECOPY = 0x08,
            GUARD_Modifierflag = 0x100,
            NOCACHE_Modifierflag = 0x200,
            WRITECOMBINE_Modifierflag = 0x400
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr VirtualAlloc(IntPtr lpAddress, UIntPtr dwSize, AllocationType flAllocationType, MemoryProtection flProtect);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool VirtualFree(IntPtr lpAddress, UIntPtr dwSize, uint dwFreeType);
        #endregion
    }

    /// <summary>
    ///   Implements PxiSession class which inherits from the <see cref="Session"/> class. This class contains read-only properties for the PxiSession attributes.
    /// </summary>
    public sealed class PxiSession : Session
    {
        #region private data
        int mRsrcMgrId;
        #endregion

        #region constructors
        /// <overloads>
        /// <summary>
        ///   Initializes a new instance of a <see cref="PxiSession"/> class.
        /// </summary>
        /// </overloads>
        /// <summary>
        ///   Initializes a new instance of a <see cref="PxiSession"/> class.
        /// </summary>
        public PxiSession(int id, string interfaceString) :
            base(id, interfaceString)
        { }

        /// <summary>
        ///   Initializes a new instance of a <see cref="PxiSession"/> class.
        /// </summary>
        public PxiSession(int sessionId, int mgrId, string interfaceString) : base(sessionId, interfaceString)
        {
            mRsrcMgrId = mgrId;
        }
        #endregion

        #region accessors
        /// <summary>
        ///   Returns the VISA session ID of the NI-VISA(tm) driver's resource manager.
        /// </summary>
        public int RsrcMgrId { get { return mRsrcMgrId; } }
        #endregion

        #region methods
        /// <summary>
        ///   Returns the alias assigned to a Visa Session.
        /// </summary>
        public string GetAlias()
        {
            // viParseRsrcEx returns the alias in the last buffer; its status is not checked, so a
            // failure yields whatever is left in the buffer.
            short major = 0;
            short minor = 0;
            System.Text.StringBuilder expanded = new System.Text.StringBuilder(100);
            System.Text.StringBuilder aliasIfExists = new System.Text.StringBuilder(100);
            System.Text.StringBuilder alias = new System.Text.StringBuilder(100);

            AgVisa32.viParseRsrcEx(mRsrcMgrId, ResourceString, ref major, ref minor, expanded, aliasIfExists, alias);

            return alias.ToString();
        }

        /// <summary>
        ///   Returns all aliases assigned to a Visa Session.
        /// </summary>
        public string[] GetAllAliases()
        {
            short major = 0;
            short minor = 0;
            List<string> aliases = new List<string>();
            System.Text.StringBuilder expanded = new System.Text.StringBuilder(100);
            System.Text.StringBuilder aliasIfExists = new System.Text.StringBuilder(100);
            System.Text.StringBuilder alias;
            string aliasName = string.Empty;
            int index = 0;
            // Each call seeds the alias buffer with this prefix and a rising index, and the
            // aliases are read one at a time until an empty result or a failed call ends the loop.
            string prefix = "AGetAliasNumber#";

            do
            {
                index++;
                alias = new System.Text.StringBuilder(prefix + index.ToString(), 100);
                int status = AgVisa32.viParseRsrcEx(mRsrcMgrId, ResourceString, ref major, ref minor, expanded, aliasIfExists, alias);
                aliasName = status < AgVisa32.StatusCodes.OK ? string.Empty : alias.ToString();

                if (aliasName != string.Empty)
                {
                    aliases.Add(aliasName);
                }
            }
            while (aliasName != string.Empty);

            // Null, not an empty array, is returned when there are no aliases.
            string[] aliasList = null;
            int finalcount = aliases.Count;

            if (finalcount > 0)
            {
                aliasList = new string[finalcount];
                aliases.CopyTo(aliasList);
            }

            return aliasList;
        }
        #endregion
    }

    /// <summary>
    ///   Represents a USB session. An <see cref="UsbSession"/> instance inherits attributes of a <see cref="Session"/> instance.
    /// </summary>
    public sealed class UsbSession : Session
    {
        #region private data
        int mUsbInterfaceNumber = -1;
        int mUsbSerialNumber = -1;
        #endregion

        #region constructors
        /// <overloads>
        /// <summary>
        ///   Initializes a new instance of a <see cref="UsbSession"/> class.
        /// </summary>
        /// </overloads>
        /// <summary>
        ///   Initializes a new instance of a <see cref="UsbSession"/> class.
        /// </summary>
        public UsbSession(int id, string interfaceString) :
            base(id, interfaceString)
        { }
        #endregion

        #region accessors
        /// <summary>
        ///   Gets the USB Interface Number of the given VISA Session.
        /// </summary>
        public int UsbInterfaceNumber
        {
            get
            {
                if (mUsbInterfaceNumber == -1)
                {
                    // As in the base class, -1 doubles as "not read yet".
                    int status = AgVisa32.viGetAttribute(mSessionID, AgVisa32.viAttr.VI_ATTR_USB_INTFC_NUM, out mUsbInterfaceNumber);
                    if (status < AgVisa32.StatusCodes.OK)
                    {
                        AgVisa32Exception.Throw(status);
                    }
                }
                return mUsbInterfaceNumber;
            }
        }

        /// <summary>
        ///   Gets the USB Serial Number of the given VISA session.
        /// </summary>
        public int UsbSerialNumber
        {
            get
            {
                if (mUsbSerialNumber == -1)
                {
                    int status = AgVisa32.viGetAttribute(mSessionID, AgVisa32.viAttr.VI_ATTR_USB_SERIAL_NUM, out mUsbSerialNumber);
                    if (status < AgVisa32.StatusCodes.OK)
                    {
                        AgVisa32Exception.Throw(status);
                    }
                }
                return mUsbSerialNumber;
            }
        }

        #endregion
    }

    /// <summary>
    ///   Represents a Tcpip session. A <see cref="TcpipSession"/> instance inherits attributes of a <see cref="Session"/> instance.
    /// </summary>
    public sealed class TcpipSession : Session
    {
        #region private data
        string mSerialNumber = string.Empty;
        string mIPAddress = string.Empty;
        #endregion

        #region constructors
        /// <overloads>
        /// <summary>
        ///   Initializes a new instance of a <see cref="TcpipSession"/> class.
        /// </summary>
        /// </overloads>
        /// <summary>
        ///   Initializes a new instance of a <see cref="TcpipSession"/> class.
        /// </summary>
        public TcpipSession(int id, string interfaceString) :
            base(id, interfaceString)
        {
            string result; 
            string model = string.Empty;
            string serialNumber = string.Empty;
            string ipAddress = string.Empty;
            System.Text.StringBuilder str = new System.Text.StringBuilder(1024);

            // An exclusive lock with zero timeout keeps the *IDN? write and its reply from mixing
            // with other clients; if the lock cannot be taken right away the constructor throws.
            int status = AgVisa32.viLock(mSessionID, AgVisa32.AccessMode.EXCLUSIVE_LOCK, 0, string.Empty, str);

            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
                return;
            }
            status = AgVisa32.viPrintf(mSessionID, "*IDN?\n");

            if (status < AgVisa32.StatusCodes.OK)
            {
                // Every failure after the lock releases it before throwing, so a failed query does
                // not leave the instrument locked.
                AgVisa32.viUnlock(mSessionID);
                AgVisa32Exception.Throw(status);
                return;
            }
            // %t reads up to the terminator into str, which was also the lock's output buffer and
            // is reused for the reply.
            status = AgVisa32.viScanf(mSessionID, "%t", str);

            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32.viUnlock(mSessionID);
                AgVisa32Exception.Throw(status);
                return;
            }
            status = AgVisa32.viUnlock(mSessionID);
            if (status < AgVisa32.StatusCodes.OK)
            {
                AgVisa32Exception.Throw(status);
            }

            result = str.ToString();

            char[] delimiterChars = { ',' };

            // *IDN? replies are comma separated as maker, model, serial, firmware; model and
            // serial stay empty when the reply has fewer fields.
            string[] configStrings = result.Split(delimiterChars);
            int fieldCount = configStrings.Length;

            if (fieldCount > 1)
                model = configStrings[1];
            if (fieldCount > 2)
                serialNumber = configStrings[2];

            delimiterChars = new char[1] { ':' };

            configStrings = mInterfaceString.Split(delimiterChars);
            fieldCount = configStrings.Length;

            // More than three fields are needed, so a string with just "TCPIP0::host" leaves the
            // address empty.
            if (fieldCount > 3)
                ipAddress = configStrings[2];

            // The identity is read once here; the overrides below return these fields and never
            // query VISA.
            mModelName = model;
            mSerialNumber = serialNumber;
            mIPAddress = ipAddress;

        }
        #endregion

        #region accessors
        /// <summary>
        ///   Gets the model name of this device.
        /// </summary>
        public override string ModelName { get { return mModelName; } }

        /// <summary>
        ///   Gets the serial number name of this device.
        /// </summary>
        public string SerialNumber { get { return mSerialNumber; } }

        /// <summary>
        ///   Gets the IP Address string used to create this session.
        /// </summary>
        public string IPAddress { get { return mIPAddress; } }

        /// <summary>
        ///   Gets the model code of this device.
        /// </summary>
        public override short ModelCode { get { return mModelCode; } }

        /// <summary>
        ///  Gets the VISA resource name of this device interface.
        /// </summary>
        public override string ResourceName { get { return mResourceName; } }

        /// <summary>
        ///  Gets the VISA resource name of Bus number.
        /// </summary>
        public override short BusNumber { get { return mBusNumber; } }

        /// <summary>
        ///  Gets the VISA resource name of device number.
        /// </summary>
        public override short DeviceNumber { get { return mDeviceNumber; } }

        /// <summary>
        ///  Gets the VISA resource name of function number.
        /// </summary>
        public override short FunctionNumber { get { return mFunctionNumber; } }

        /// <summary>
        ///   Gets the PXI slot number of this device.
        /// </summary>
        public override short SlotNumber { get { return mSlotNumber; } }

        /// <summary>
        ///   Gets the slot path to which this device is connected.
        /// </summary>
        public override string SlotPath { get { return mSlotPath; } }
        #endregion

    }
}
