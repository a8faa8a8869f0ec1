/*
 * Drives a cash register over a serial link by running one command at a time on a
 * BackgroundWorker. StartCommunication stores the command, DoWork's switch hands it to a handler
 * that calls SerialCommunication, and each handler leaves COMPLETED or FAILED in the worker's
 * Result. Handlers turn the register's fixed-size byte records into item lists and settings
 * objects, or turn those back into records and packets for upload. Progress from handlers and from
 * the serial layer's events goes through ReportProgress to ProgressChanged, which raises
 * CommunicationManagerChanged; RunWorkerCompleted then raises CommunicationManagerCompleted with
 * the finished command and any stored exception. Fields and properties carry state between
 * commands, so a get command usually fills what the matching set command later sends, and
 * header/footer counts size the loops of later commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;

using Veltano.PluManager.Communication;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Veltano.PluManager
{
    /// <summary>
    /// This class runs one cash-register command at a time on a BackgroundWorker. It reports
    /// progress through CommunicationManagerChanged and the outcome through
    /// CommunicationManagerCompleted.
    /// </summary>
    public class CommunicationManager
    {
        /// <summary>
        /// Holds the register's receipt and sales settings between commands: header and footer
        /// limits and lines, printer intensity, barcode types, percent rates and foreign
        /// currencies. Get commands fill it and set commands send what it holds, so the arrays and
        /// the currency list stay null until a get command or the caller assigns them.
        /// </summary>
        public class ConfigurationData
        {
            /// <summary>
            /// The six Max fields are written by GetHeaderFooterMsgInfo through out arguments. The
            /// line counts size the line arrays and drive the upload and download loops, and they
            /// are divisors for the progress steps of those loops.
            /// </summary>
            public int HeaderMaxLines;
            public int HeaderMaxBytes;
            public int HeaderMaxPrintableChars;
            public string[] HeaderLinesArray = null;

            public int FooterMaxLines;
            public int FooterMaxBytes;
            public int FooterMaxPrintableChars;
            public string[] FooterLinesArray = null;


            public byte PrinterIntensity;
            /// <summary>
            /// GetAllConfigurations allocates this with BARCODE_TYPE_COUNT entries. GetBarcodeTypes
            /// and SetBarcodeTypes take its length as the number of barcode slots, and each array
            /// position is the slot number sent to the register.
            /// </summary>
            public byte[] BarcodeTypes = null;
            public ushort MinusPercentRate = 0;
            public ushort PlusPercentRate = 0;

            /// <summary>
            /// Rebuilt with ForeignCurrencyCount items by GetForeignCurrencies and
            /// GetAllConfigurations. The set commands upload one currency per list entry and use
            /// the list position as the currency slot.
            /// </summary>
            public List<ForeignCurrencyItem> ForeignCurrencyList = null;
            /// <summary>
            /// Both values are filled by ForeignCurrencyInfo. GetAllConfigurations keeps nonzero
            /// values from an earlier read, and every new ForeignCurrencyItem is constructed with
            /// the name length.
            /// </summary>
            public byte ForeignCurrencyCount;
            public byte ForeignCurrencyNameLength;
        }

        /// <summary>
        /// Input and output of the clerk password commands. ClerkNumber selects the clerk; Password
        /// is written by GET_CLERK_PASSWORD and sent by SET_CLERK_PASSWORD together with the
        /// number.
        /// </summary>
        public class ClerkPassword
        {
            public UInt32 ClerkNumber;
            public UInt16 Password { get; set;}
            public string Name;
            public ClerkPassword()
            {
            }
        }

        /// <summary>
        /// Result of a pairing session: the register's serial number and the symmetric key created
        /// for it. GetPairedDevice and SetPairedDevice keep both under the current user's registry
        /// hive, the key protected with ProtectedData.
        /// </summary>
        public class PairedDevice
        {
            public byte[] SerialNumber;
            public byte[] Key;
            public PairedDevice()
            {
            }
        }

        /// <summary>
        /// Payload of CommunicationManagerChanged. ProgressChanged copies it field by field from
        /// the serial layer's event args, after clamping Progress to 0..100 for progress bar
        /// messages.
        /// </summary>
        public class CommunicationManagerEventArgs : EventArgs
        {
            public COMMUNICATION_MESSAGE Message;
            public string Status;
            public int Progress;
            public Exception Exception;
            public CommunicationManagerEventArgs()
            {
            }
        }

        /// <summary>
        /// Payload of CommunicationManagerCompleted: the command that just finished,
        /// COMMUNCATION_SUCCESSFUL or EXCEPTION, and on failure the exception last stored in
        /// m_event_args.
        /// </summary>
        public class CommunicationManagerCompletedEventArgs : EventArgs
        {
            public COMMUNICATION_COMMAND CompletedCommand;
            public COMMUNICATION_MESSAGE Message;
            public Exception Exception;
            public CommunicationManagerCompletedEventArgs()
            {
            }
        }

        /// <summary>
        /// GET_LISTS_INFO fills all five fields and GET_PLU_STATS only the three PLU fields. The
        /// values are cast down to int from the long outputs of the serial layer.
        /// </summary>
        public struct ListInfos
        {
            public int TaxEntries;
            public int DepartmentEntries;
            public int PluEntries;
            public int PluFirstUsedEntry;
            public int PluLastUsedEntry;
        }


        /// <summary>
        /// Both events are raised from the worker's ProgressChanged and RunWorkerCompleted
        /// handlers, so they run on the synchronization context that was current when
        /// RunWorkerAsync was called, not on the worker thread.
        /// </summary>
        public event EventHandler<CommunicationManagerEventArgs> CommunicationManagerChanged;
        public event EventHandler<CommunicationManagerCompletedEventArgs> CommunicationManagerCompleted;

        /// <summary>
        /// Static, so every instance shares one counter. It starts at 0, so the first GetSequenceNo
        /// call returns 1.
        /// </summary>
        private static UInt32 m_sequence_number;

        /// <summary>
        /// Number of barcode slots GetAllConfigurations reads; it also contributes 10 steps to that
        /// command's progress divisor.
        /// </summary>
        public const int BARCODE_TYPE_COUNT = 10;
        /// <summary>
        /// Runs one command per RunWorkerAsync call. InitBackgroundWorker turns on progress reports
        /// and cancellation and attaches the three handlers.
        /// </summary>
        public BackgroundWorker m_bg_worker;
        /// <summary>
        /// Owns the serial link. DoWork, Cancel, the Port property and RunWorkerCompleted test it
        /// for null before they use it.
        /// </summary>
        private SerialCommunication m_communication = null;
        /// <summary>
        /// One shared args object for failures. SendFailedEvent and DoWork's catch store the
        /// exception here, and RunWorkerCompleted reads it back to fill the completed event.
        /// </summary>
        private SerialCommunication.SerialEventArgs m_event_args = new SerialCommunication.SerialEventArgs();
        /// <summary>
        /// Set by StartCommunication, read by DoWork's switch on the worker thread, and reset to
        /// NONE by RunWorkerCompleted when a completion handler is attached.
        /// </summary>
        private COMMUNICATION_COMMAND m_current_cmd;
        /// <summary>
        /// Counts ASK_PASSWORD messages from the serial layer; the constructor sets it to zero.
        /// </summary>
        private int m_password_count;
        /// <summary>
        /// CodePage returns this starting value until GET_ALL_CONFIG or GET_ALL_FISCALIZATION reads
        /// the register's code page, which are the only two commands that change it.
        /// </summary>
        private UInt32 m_code_page = 1254;
        /// <summary>
        /// Filled by GET_FIRMWARE_INFO and CASH_CONNECTION. CashRegisterName and
        /// CashRegisterVersion read it; the constructor gives it an empty name and version parts of
        /// 0, which show as "00.00".
        /// </summary>
        private SerialCommunication.FirmwareInfo m_fw_info;

        byte[] m_tax_array = null;
        byte[] m_dep_array = null;
        byte[] m_plu_array = null;

        /// <summary>
        /// ListInfos is a struct, so the ListsInfo getter hands out a copy; the worker writes this
        /// field directly.
        /// </summary>
        private ListInfos m_list_info_struct = new ListInfos();
        /// <summary>
        /// The receipt image at one bit per pixel. IMAGE_DOWNLOAD replaces it with the register's
        /// image and IMAGE_UPLOAD sends what it holds.
        /// </summary>
        private byte[] m_image_array = null;
        /// <summary>
        /// Image data moves in 512-byte chunks in both directions; upload packets carry one extra
        /// leading byte for the chunk index.
        /// </summary>
        private const int m_receipt_image_chunk = 512;

        private ConfigurationData m_config_struct = new ConfigurationData();
        /// <summary>
        /// The leasing value and the master password are exchanged by their get and set commands:
        /// the get commands overwrite these fields and the set commands send them.
        /// </summary>
        private byte m_leasing_param = 0;
        private UInt16 m_master_password = 0;
        private ClerkPassword m_clerk_password_struct = new ClerkPassword();

        /// <summary>
        /// The item lists are filled by get commands and read back by set commands. When filled by
        /// GetDepartmentList and GetRecycleItems, the department and recycle lists carry a
        /// placeholder at index 0 that the uploads skip.
        /// </summary>
        public List<DepartmentItem> DepartmentItemsList { get; set; }
        /// <summary>
        /// Each of these holds a single record read by its get command. The matching set command
        /// uploads its GetBytes output, so the property must be assigned before that command runs.
        /// </summary>
        public ServiceData ServiceInfoItemsList { get; set; }
        public UserInfo UserInfoItemsList { get; set; }
        public MerchantInfo MerchantInfoItemsList { get; set; }
        public MerchantAddressInfo MerchantAddressInfoItemsList { get; set; }

        public List<RecycleItem> RecycleItemsList { get; set; }
        public List<TaxItem> TaxItemsList { get; set; }
        public List<PluItem> PluItemsList { get; set; }

        /// <summary>
        /// The serial link must open before the worker is created. Any failure is rethrown to the
        /// caller.
        /// </summary>
        public CommunicationManager(string port)
        {

            // Clerk 0 with password 0 and an empty firmware name are the values seen before any
            // command runs.
            m_clerk_password_struct.ClerkNumber = 0;
            m_clerk_password_struct.Password = 0;
            m_fw_info.Name = "";
            m_fw_info.VersionMajor = 0;
            m_fw_info.VersionMinor = 0;

            try {
                InitSerialCommunication(port);
                InitBackgroundWorker();

                InitMasterPasswordDialog();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private void InitBackgroundWorker()
        {
            // WorkerReportsProgress is required by every ReportProgress call in this class, which
            // would otherwise throw InvalidOperationException, and WorkerSupportsCancellation is
            // required by the CancelAsync call in Cancel.
            m_bg_worker = new BackgroundWorker();

            m_bg_worker.WorkerReportsProgress = true;
            m_bg_worker.WorkerSupportsCancellation = true;
            m_bg_worker.DoWork += new DoWorkEventHandler(m_bg_worker_DoWork);
            m_bg_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_bg_worker_RunWorkerCompleted);
            m_bg_worker.ProgressChanged += new ProgressChangedEventHandler(m_bg_worker_ProgressChanged);

        }

        private void InitSerialCommunication(string port)
        {
            try
            {
                // The handler is attached right after construction, so the serial layer's
                // progress, exceptions and password requests reach
                // m_communication_SerialStateChanged during every later command.
                m_communication = new SerialCommunication(port);
                m_communication.SerialStateChanged += new EventHandler<SerialCommunication.SerialEventArgs>(m_communication_SerialStateChanged);
                m_communication.PIN = 9199;
            }catch(Exception e)
            {
                // The exception is stored in the shared failure args and then rethrown, so the
                // constructor or the Port setter that called this fails with it.
                m_event_args.Message = COMMUNICATION_MESSAGE.EXCEPTION;
                m_event_args.Exception = e;
                throw e;
            }
        }

        private void InitMasterPasswordDialog()
        {
            m_password_count = 0;
        }

        public string Port
        {
            set
            {
                // The first assignment creates the serial link; later assignments only retarget
                // the existing one.
                if (m_communication == null)
                    InitSerialCommunication(value);
                else
                    m_communication.Port = value;
            }
            get
            {
                // An empty string is returned while no serial link exists.
                return (m_communication == null) ? "" : m_communication.Port;
            }
        }

        /// <summary>
        /// Read-only from outside; only the configuration and fiscalization reads change the value.
        /// </summary>
        public UInt32 CodePage 
        {
            get
            {
                return m_code_page;
            }
        }

        public bool IsBusy
        {
            get { return m_bg_worker.IsBusy; }
        }

        /// <summary>
        /// The getter returns a copy of the struct, so changing one of its fields from outside has
        /// no effect here; only assigning a whole new value does.
        /// </summary>
        public ListInfos ListsInfo
        {
            get { return m_list_info_struct; }
            set { m_list_info_struct = value; }
        }

        public byte[] TaxArray
        {
            get { return m_tax_array; }
            set { m_tax_array = value; }
        }

        public byte[] DepartmentArray
        {
            get { return m_dep_array; }
            set { m_dep_array = value; }
        }

        public byte[] PluArray
        {
            get { return m_plu_array; }
            set { m_plu_array = value; }
        }

        public byte[] ImageData
        {
            get { return m_image_array; }
            set { m_image_array = value; }
        }

        /// <summary>
        /// The live object is returned, so field changes a caller makes are what the next set
        /// command sends.
        /// </summary>
        public ConfigurationData Config
        {
            get { return m_config_struct; }
            set { m_config_struct = value; }
        }

        public UInt16 MasterPassword
        {
            get { return m_master_password; }
            set { m_master_password = value; }
        }

        public byte Leasing
        {
            get { return m_leasing_param; }
            set { m_leasing_param = value; }
        }

        /// <summary>
        /// Returns the live object: a caller sets ClerkNumber, and Password for a write, before
        /// GET_CLERK_PASSWORD or SET_CLERK_PASSWORD.
        /// </summary>
        public ClerkPassword ClerkPass
        {
            get { return m_clerk_password_struct; }
            set { m_clerk_password_struct = value; }
        }

        public string CashRegisterName 
        {
            get { return m_fw_info.Name; }
        }

        public string CashRegisterVersion
        {
            // Each part is zero-padded to two digits, so major 1 and minor 5 give "01.05".
            get { return String.Format("{0:00}.{1:00}", m_fw_info.VersionMajor, m_fw_info.VersionMinor); }
        }

        /// <summary>
        /// Each read calls the serial layer on the caller's thread, outside the worker, so it does
        /// not go through the command and event path.
        /// </summary>
        public string CashRegisterSerialNumber
        {
            get { return m_communication.GetDeviceSerialNumber(); }
        }

        /// <summary>
        /// After a completion handler has run this reads NONE, since RunWorkerCompleted resets it
        /// there.
        /// </summary>
        public COMMUNICATION_COMMAND CurrentCmd
        {
            get { return m_current_cmd; }
        }

        public void StartCommunication(COMMUNICATION_COMMAND cmd)
        {
            // RunWorkerAsync throws while a previous command is still running; check IsBusy first.
            m_current_cmd = cmd;
            // The command is stored before the run starts because DoWork reads m_current_cmd on
            // the worker thread.
            m_bg_worker.RunWorkerAsync();
        }

        public void Cancel()
        {
            // The serial layer is flagged first so that a transfer in progress stops, even before
            // the worker sees the cancel.
            if (m_communication != null)
                m_communication.CancelPending = true;
            // CancelAsync only sets CancellationPending. It is read by the serial event handler,
            // which then asks the serial layer to cancel, and by ProgressChanged, which then drops
            // reports.
            if (m_bg_worker.IsBusy)
                m_bg_worker.CancelAsync();
        }



        /// <summary>
        /// This returns null when the registry key or its Serial value is missing. The stored key
        /// is unprotected with the same entropy SetPairedDevice used.
        /// </summary>
        public static PairedDevice GetPairedDevice()
        {
            // Only the current user's hive is read, so each Windows user keeps a separate pairing.
            RegistryKey regCurrentUser;
            regCurrentUser = Registry.CurrentUser;

            byte[] entropy = System.Text.Encoding.Default.GetBytes("ENTROPY_PLACEHOLDER");

            using RegistryKey softwareCompanyKey = regCurrentUser.OpenSubKey(@"Software\zalvoTia Systementwicklung GmbH\PluManager\Device");
            if (softwareCompanyKey == null)
                return null;

            PairedDevice device = new PairedDevice();
            // The value is expected to be REG_BINARY, as SetPairedDevice writes it; the cast to
            // byte[] would throw InvalidCastException for a value of another kind.
            device.SerialNumber = (byte[])softwareCompanyKey.GetValue(@"\Serial");
            if (device.SerialNumber == null)
                return null;

            byte[] encrypted_key = (byte[])softwareCompanyKey.GetValue(@"\Key");
            // Unprotect reverses ProtectedData.Protect for the current user; it throws
            // CryptographicException when the data was protected by another user or with other
            // entropy bytes.
            device.Key = ProtectedData.Unprotect(encrypted_key, entropy, DataProtectionScope.CurrentUser);

            return device;
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it with write access, so an earlier pairing is
        /// overwritten value by value.
        /// </summary>
        public static void SetPairedDevice(PairedDevice value)
        {
            // Nothing is written unless both SerialNumber and Key are set.
            if (value.SerialNumber == null || value.Key == null)
                return;
            RegistryKey regCurrentUser;
            regCurrentUser = Registry.CurrentUser;

            byte[] entropy = System.Text.Encoding.Default.GetBytes("ENTROPY_PLACEHOLDER");

            RegistryKey softwareCompanyKey = regCurrentUser.CreateSubKey(@"Software\zalvoTia Systementwicklung GmbH\PluManager\Device");
            if (softwareCompanyKey == null)
            {
                return;
            }
            // Both values are stored as REG_BINARY so GetPairedDevice can cast them back to
            // byte[]. Only the key is protected; the serial number is stored as it is.
            softwareCompanyKey.SetValue(@"\Serial", value.SerialNumber, RegistryValueKind.Binary);
            softwareCompanyKey.SetValue(@"\Key", ProtectedData.Protect(value.Key, entropy, DataProtectionScope.CurrentUser), RegistryValueKind.Binary);
            softwareCompanyKey.Close();
        }



        /// <summary>
        /// The result identifies this computer to the register in the pairing messages and the echo
        /// message.
        /// </summary>
        public static string GetMachineGuid()
        {
            RegistryKey hklm = Registry.LocalMachine;
            hklm = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            String machineGuidDefault = "1234567890123";
            String machineGuidStr = (string)hklm.GetValue("MachineGuid", machineGuidDefault);
            // The last 13 characters of the machine GUID are used. The fallback is exactly 13
            // characters, so Substring stays in range when the value is absent.
            return machineGuidStr.Substring(machineGuidStr.Length-13,13);
        }

        /// <summary>
        /// Runs on the caller's thread, not on the worker, so serial exceptions reach the caller
        /// directly. A download whose length is not a multiple of 21 gives an empty list.
        /// </summary>
        public List<DepartmentItem> GetDepartments()
        {
            List<DepartmentItem> departmentItemsList = new List<DepartmentItem>();
            byte[] byteArray = m_communication.DownloadDepartment();
            if (byteArray.Length % 21 == 0)
                for (int i = 0; i < byteArray.Length / 21; i++)
                {
                    DepartmentItem item = new DepartmentItem();
                    // Here the first byte of each 21-byte record is the in-use flag, and the name
                    // is the remaining 20 bytes in the system default encoding.
                    item.InUse = (byteArray[i * 21] == 0) ? false : true;
                    item.Index = i;
                    item.Name = System.Text.Encoding.Default.GetString(byteArray, i * 21 + 1, 20).TrimEnd('\0');
                    departmentItemsList.Add(item);
                }
            return departmentItemsList;
        }

        /// <summary>
        /// Runs on the caller's thread like GetDepartments. It reads the same 4-byte entries as
        /// GetTaxItemsList but leaves SpZw unset.
        /// </summary>
        public List<TaxItem> GetTaxRates()
        {
            List<TaxItem> taxItemsList = new List<TaxItem>();
            byte[] byteArray = m_communication.DownloadTax();
            if (byteArray.Length % 4 == 0)
                for (int i = 0; i < byteArray.Length / 4; i++)
                {
                    TaxItem item = new TaxItem();
                    item.InUse = (byteArray[i * 4] == 0) ? false : true;
                    item.Index = i;
                    // Bytes 2 and 3 of each entry hold the rate times 100, so a raw 800 becomes 8.
                    item.Rate = DataConvertor.ConvertByteArray2Data(byteArray, i * 4 + 2, 2) / 100;
                    taxItemsList.Add(item);
                }
            return taxItemsList;
        }

        /// <summary>
        /// Calls the serial layer directly on the caller's thread and returns its list unchanged,
        /// with no placeholder entry.
        /// </summary>
        public List<PluItem> GetPlus()
        {
            return m_communication.DownloadAllPlus(); ;
        }

        void m_communication_SerialStateChanged(object sender, SerialCommunication.SerialEventArgs serial_event_args)
        {
            // While the worker is being cancelled, the serial layer is told to cancel instead of
            // having its messages forwarded.
            if (m_bg_worker.CancellationPending)
            {
                serial_event_args.Cancel = true;
            }
            else
            {
                serial_event_args.Cancel = false;
                // Only exception and progress messages and password requests are acted on; any
                // other message is ignored here.
                switch (serial_event_args.Message)
                {
                    case COMMUNICATION_MESSAGE.EXCEPTION:
                    case COMMUNICATION_MESSAGE.SOCKET_EXCEPTION:
                    case COMMUNICATION_MESSAGE.UPDATE_PROGRESSBAR:
                        // Progress is reported only while the worker is running, since events can
                        // also arrive outside a background run.
                        if (m_bg_worker.IsBusy)
                            m_bg_worker.ReportProgress(serial_event_args.Progress, serial_event_args);
                        break;
                    case COMMUNICATION_MESSAGE.ASK_PASSWORD:
                        // The request is only counted; no password is supplied from this class.
                        PasswordEntry();
                        break;
                 }
            }

        }


        /// <summary>
        /// Runs on a thread-pool thread. Each handler must leave Result set to a
        /// COMMUNICATION_STATE, since RunWorkerCompleted unboxes it.
        /// </summary>
        void m_bg_worker_DoWork(object sender, DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                // With no serial link, the run fails at once without touching the device.
                if (m_communication == null)
                {
                    // The report at a fixed 100 percent carries the EXCEPTION message through
                    // ProgressChanged before the completed event.
                    m_event_args.Message = COMMUNICATION_MESSAGE.EXCEPTION;
                    m_event_args.Exception = new Exception("Bađlantý yok");
                    bg_worker_event_args.Result = COMMUNICATION_STATE.FAILED;
                    m_bg_worker.ReportProgress(100, m_event_args);
                    return;
                }
                switch (m_current_cmd)
                {
                    // NONE completes at once without touching the device.
                    case COMMUNICATION_COMMAND.NONE:
                        bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
                        break;
                    case COMMUNICATION_COMMAND.HEADER_DOWNLOAD:
                        HeaderDownload(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.FOOTER_DOWNLOAD:
                        FooterDownload(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.GET_HD_FD_MSG_INFO:
                        GetHeaderFooterInfo(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.GET_PERCENT_RATES:
                        GetPercentRates(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.GET_MINUS_PERCENT_RATE:
                        GetMinusPercentRate(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.GET_PLUS_PERCENT_RATE:
                        GetPlusPercentRate(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.GET_PRINTER_INTENSITY:
                        GetPrinterIntensity(bg_worker_event_args);
                        break;

                    case COMMUNICATION_COMMAND.GET_BARCODE_TYPE:
                        GetBarcodeTypes(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.GET_FOREIGN_CURRENCIES:
                        GetForeignCurrencies(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.GET_ALL_CONFIG:
                        GetAllConfigurations(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.GET_ALL_FISCALIZATION:
                        GetAllFiscalization(bg_worker_event_args);
                        break;

                    case COMMUNICATION_COMMAND.GET_TAX_RATES:
                        GetTaxRates(bg_worker_event_args);
                        break;

                    case COMMUNICATION_COMMAND.GET_GROUPS:
                        GetDepartments(bg_worker_event_args);
                        break;


                    case COMMUNICATION_COMMAND.GET_PLU_STATS:
                        GetPluStats(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.GET_LISTS_INFO:
                        GetListsInfo(bg_worker_event_args);
                        break;

                    case COMMUNICATION_COMMAND.GET_ALL_PLU_ITEMS:
                        GetAllPluItems(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.GET_IMAGE_INFO:
                        ImageInfo(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.IMAGE_DOWNLOAD:
                        ImageDownload(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.IMAGE_UPLOAD:
                        ImageUpload(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.SET_HEADER_INFO:
                        SetHeaderInfo(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.SET_FOOTER_INFO:
                        SetFooterInfo(bg_worker_event_args);
                        break;

                    case COMMUNICATION_COMMAND.SET_PERCENT_RATES:
                        SetPercentRates(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.SET_PLUS_PERCENT_RATE:
                        SetPlusPercentRate(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.SET_MINUS_PERCENT_RATE:
                        SetMinusPercentRate(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.SET_PRINTER_INTENSITY:
                        SetPrinterIntensity(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.SET_BARCODE_TYPES:
                        SetBarcodeTypes(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.SET_FOREIGN_CURRENCIES:
                        SetForeignCurrencies(bg_worker_event_args);
                        break;

                    case COMMUNICATION_COMMAND.SET_ALL_CONFIG:
                        SetAllConfigurations(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.SET_ALL_FISCALIZATION:
                        SetAllFiscalization(bg_worker_event_args);
                        break;

                    case COMMUNICATION_COMMAND.SET_TAX_RATES:
                        SetTaxRates(bg_worker_event_args);
                        break;

                    case COMMUNICATION_COMMAND.SET_DEPARTMENTS:
                        SetDepartments(bg_worker_event_args);
                        break;

                    // CLEAR_EDIT_PLU_ITEMS, SET_ALL_PLU_ITEMS and CLEAR_EDIT_PLU_ITEMS_ALL share
                    // one handler, so they behave identically here.
                    case COMMUNICATION_COMMAND.CLEAR_EDIT_PLU_ITEMS:
                        SetAllPluItems(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.SET_ALL_PLU_ITEMS:
                        SetAllPluItems(bg_worker_event_args);
                        break;

                    case COMMUNICATION_COMMAND.SET_MASTER_PASSWORD:
                        SetMasterPassword(bg_worker_event_args);
                        break;

                    case COMMUNICATION_COMMAND.SET_CLERK_PASSWORD:
                        SetClerkPassword(bg_worker_event_args);
                        break;

                    case COMMUNICATION_COMMAND.PAIRING_SESSION:
                        StartPairingSession(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.ECHO_MESSAGE:
                        SendEchoMessage(bg_worker_event_args);
                        break;

                    case COMMUNICATION_COMMAND.CLEAR_EDIT_PLU_ITEMS_ALL:
                        SetAllPluItems(bg_worker_event_args);
                        break;

                    // Two command pairs share handlers: both list downloads run GetAllItems and
                    // both list uploads run SetAllItems.
                    case COMMUNICATION_COMMAND.GET_ALL_PLU_DEP_TAX_ITEMS:
                    case COMMUNICATION_COMMAND.DOWNLOAD_LISTS:
                        GetAllItems(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.SET_ALL_PLU_DEP_TAX_ITEMS:
                    case COMMUNICATION_COMMAND.UPLOAD_LISTS:
                        SetAllItems(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.GET_FIRMWARE_INFO:
                        GetFirmwareInfo(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.GET_MASTER_PASSWORD:
                        GetMasterPassword(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.GET_CLERK_PASSWORD:
                        GetClerkPassword(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.UPDATE_PLU_PRICE_STOCK:
                        UpdatePluPriceAndStocks(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.DELETE_ALL_PLU_ITEMS:
                        DeleteAllPluItems(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.GET_RECYCLE_ITEMS:
                        GetRecycleItems(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.SET_RECYCLE_ITEMS:
                        SetRecycleRates(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.GET_MERCHANT_INFO:
                        GetMerchantInfo(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.SET_MERCHANT_INFO:
                        SetMerchantInfo(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.GET_MERCHANT_ADDRESS_INFO:
                        GetMerchantAddressInfo(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.SET_MERCHANT_ADDRESS_INFO:
                        SetMerchantAddressInfo(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.GET_USER_INFO:
                        GetUserInfo(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.SET_USER_INFO:
                        SetUserInfo(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.GET_SERVICE_INFO:
                        GetServiceInfo(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.SET_SERVICE_INFO:
                        SetServiceInfo(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.GET_LEASING_PARAM:
                        GetLeasingParam(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.SET_LEASING_PARAM:
                        SetLeasingParam(bg_worker_event_args);
                        break;
                    case COMMUNICATION_COMMAND.CASH_CONNECTION:
                        CashConnection(bg_worker_event_args);
                        break;
                    default:
                        // Unknown commands throw here. The catch below turns that into an ordinary
                        // failed run.
                        throw new NotImplementedException(String.Format("Command {0} has not been implemented yet.", m_current_cmd));
                }
            }
            catch (Exception e)
            {

                // This catch also receives exceptions thrown before a handler's own try block,
                // such as the progress divisions in SetHeaderInfo, SetFooterInfo, SetBarcodeTypes,
                // SetForeignCurrencies and SetAllConfigurations.
                m_event_args.Message = COMMUNICATION_MESSAGE.EXCEPTION;
                m_event_args.Exception = e;
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        /// <summary>
        /// Sends the value held in Leasing, so the caller sets that property or runs
        /// GET_LEASING_PARAM before SET_LEASING_PARAM.
        /// </summary>
        private void SetLeasingParam(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                m_communication.SetLeasing(m_leasing_param);
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }

        }
        /// <summary>
        /// The get and set wrappers for service, merchant, merchant address and user info share one
        /// shape: a try/catch that sets Result around a helper that talks to the device.
        /// </summary>
        private void SetServiceInfo(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                SetServiceInfos();

                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }

        }

        private void SetServiceInfos()
        {
            // ServiceInfoItemsList must be set first, by GET_SERVICE_INFO or the caller; a null
            // value throws inside the wrapper's try and the command ends as failed.
            m_communication.SetServiceInfos(ServiceInfoItemsList.GetBytes());
        }

        /// <summary>
        /// The property is replaced even when the download fails the length check, in which case
        /// the new object holds only default values.
        /// </summary>
        private void GetServiceInfo(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                ServiceInfoItemsList = GetServiceInfoList();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }

        }

        private ServiceData GetServiceInfoList()
        {
            ServiceData item = new ServiceData();
            byte[] byteArray = m_communication.DownloadServiceInfos();
            // The layout is five fixed 14-byte ISO-8859-2 fields, 70 bytes in all. On any other
            // length every field is left at its default.
            if (byteArray.Length % (14*5) == 0)
            {
                // Each field is NUL-padded on the device, so TrimEnd('\0') leaves just the text;
                // the field offsets step by 14.
                item.FirmwareName = System.Text.Encoding.GetEncoding("ISO-8859-2").GetString(byteArray, 0, 14).TrimEnd('\0');
                item.PersonelName = System.Text.Encoding.GetEncoding("ISO-8859-2").GetString(byteArray, 14, 14).TrimEnd('\0');
                item.Surname = System.Text.Encoding.GetEncoding("ISO-8859-2").GetString(byteArray, 14*2, 14).TrimEnd('\0');
                item.TelNo = System.Text.Encoding.GetEncoding("ISO-8859-2").GetString(byteArray, 14 * 3, 14).TrimEnd('\0');
                item.TelNo2 = System.Text.Encoding.GetEncoding("ISO-8859-2").GetString(byteArray, 14 * 4, 14).TrimEnd('\0');
            }
            return item;
        }

        /// <summary>
        /// One of the steps of SetAllFiscalization; its own try/catch lets that method go on to the
        /// merchant address after a failure here.
        /// </summary>
        private void SetMerchantInfo(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                SetMerchantInfos();

                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }

        }

        private void SetMerchantInfos()
        {
            // MerchantInfoItemsList must be assigned first, by GET_MERCHANT_INFO or the caller.
            m_communication.SetMerchantInfos(MerchantInfoItemsList.GetBytes());
        }

        /// <summary>
        /// The property is replaced with a new object on each run, unfilled if the download has the
        /// wrong length.
        /// </summary>
        private void GetMerchantInfo(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                MerchantInfoItemsList = GetMerchantInfoList();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }

        }

        private MerchantInfo GetMerchantInfoList()
        {
            MerchantInfo item = new MerchantInfo();
            byte[] byteArray = m_communication.DownloadMerchantInfos();
            // The fields are 10, 40 and 8 bytes, 58 in total. On any other length the item is
            // returned unfilled.
            if (byteArray.Length % 58 == 0)
            {
                // The fields lie at bytes 0-9, 10-49 and 50-57, each starting where the previous
                // one ends.
                item.ServiceProvider = System.Text.Encoding.GetEncoding("ISO-8859-2").GetString(byteArray, 0, 10).TrimEnd('\0');
                item.PersonelNameSurname = System.Text.Encoding.GetEncoding("ISO-8859-2").GetString(byteArray, 10, 40).TrimEnd('\0');
                item.PersonelLicenceId = System.Text.Encoding.GetEncoding("ISO-8859-2").GetString(byteArray, 50, 8).TrimEnd('\0');
            }
            return item;
        }



        /// <summary>
        /// The last step of SetAllFiscalization, so its Result stands for the whole run unless an
        /// earlier step failed.
        /// </summary>
        private void SetMerchantAddressInfo(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                SetMerchantAddressInfos();

                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }

        }

        private void SetMerchantAddressInfos()
        {
            m_communication.SetMerchantAddressInfos(MerchantAddressInfoItemsList.GetBytes());
        }

        private void GetMerchantAddressInfo(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                MerchantAddressInfoItemsList = GetMerchantAddressList();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }

        }

        private MerchantAddressInfo GetMerchantAddressList()
        {
            MerchantAddressInfo item = new MerchantAddressInfo();
            byte[] byteArray = m_communication.DownloadMerchantAddressInfos();
            // The fields are 40, 15, 15, 5, 40 and 40 bytes, 155 in total.
            if (byteArray.Length % 155 == 0)
            {
                // Each offset is the sum of the earlier field widths; PlaceName, for example,
                // starts at 40+15+15+5 = 75.
                item.StreetName = System.Text.Encoding.GetEncoding("ISO-8859-2").GetString(byteArray, 0, 40).TrimEnd('\0');
                item.BuildingNumber = System.Text.Encoding.GetEncoding("ISO-8859-2").GetString(byteArray, 40, 15).TrimEnd('\0');
                item.ApartmentNumber = System.Text.Encoding.GetEncoding("ISO-8859-2").GetString(byteArray, 55, 15).TrimEnd('\0');
                item.PostalCode = System.Text.Encoding.GetEncoding("ISO-8859-2").GetString(byteArray, 70, 5).TrimEnd('\0');
                item.PlaceName = System.Text.Encoding.GetEncoding("ISO-8859-2").GetString(byteArray, 75, 40).TrimEnd('\0');
                item.PostOffice = System.Text.Encoding.GetEncoding("ISO-8859-2").GetString(byteArray, 115, 40).TrimEnd('\0');
            }
            return item;
        }

        /// <summary>
        /// The third step of SetAllFiscalization. UserInfoItemsList must be set first, by
        /// GET_USER_INFO, GET_ALL_FISCALIZATION or the caller.
        /// </summary>
        private void SetUserInfo(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                SetUserInfos();

                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }

        }

        private void SetUserInfos()
        {
            m_communication.SetUserInfos(UserInfoItemsList.GetBytes());
        }

        private void GetUserInfo(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                // GetAllFiscalization fills the same property through GetUserInfoList without this
                // wrapper.
                UserInfoItemsList = GetUserInfoList();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }

        }

        private UserInfo GetUserInfoList()
        {
            UserInfo item = new UserInfo();
            byte[] byteArray = m_communication.DownloadUserInfos();
            // The fields are 10, 80, 10 and 2 bytes, 102 in total.
            if (byteArray.Length % 102 == 0)
            {
                // The fields lie at offsets 0, 10, 90 and 100; CashNo is the last 2 bytes of the
                // record.
                item.TaxIdentityNumber = System.Text.Encoding.GetEncoding("ISO-8859-2").GetString(byteArray, 0, 10).TrimEnd('\0');
                item.UserName = System.Text.Encoding.GetEncoding("ISO-8859-2").GetString(byteArray, 10, 80).TrimEnd('\0');
                item.HeadofTaxOffice = System.Text.Encoding.GetEncoding("ISO-8859-2").GetString(byteArray, 90, 10).TrimEnd('\0');
                item.CashNo = System.Text.Encoding.GetEncoding("ISO-8859-2").GetString(byteArray, 100, 2).TrimEnd('\0');
            }
            return item;
        }

        /// <summary>
        /// SetAllItems calls the parameterless helper directly as its last upload; this wrapper
        /// serves SET_RECYCLE_ITEMS alone.
        /// </summary>
        private void SetRecycleRates(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                SetRecycleRates();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        private void SetRecycleRates()
        {
            // The device table holds 100 records of 25 bytes. Entry 0 of RecycleItemsList is the
            // NO_RECYCLE placeholder, so the list must hold at least 101 entries and indices
            // 1..100 are copied.
            byte[] byteArray = new byte[100 * 25];
            System.Console.WriteLine("SetRecycleRates");
            for (int i = 1; i <= 100; i++)
            {
                System.Console.WriteLine("HEY " + RecycleItemsList[i].GetBytes().Length.ToString());
                // Only the first 25 bytes of each item's GetBytes output are copied, to offset
                // (i-1)*25, so list item 1 lands at 0 and item 100 at 2475.
                Array.Copy(RecycleItemsList[i].GetBytes(), 0, byteArray, (i - 1) * 25, 25);
            }
            m_communication.UploadRecycle(byteArray);
        }

        /// <summary>
        /// Replaces RecycleItemsList, including the NO_RECYCLE placeholder at index 0.
        /// </summary>
        private void GetRecycleItems(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                RecycleItemsList = GetRecycleItems();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        /// <summary>
        /// Each 25-byte record is a 21-byte name followed by a 4-byte price in hundredths; a raw
        /// value of 150 becomes 1.50. A synthetic NO_RECYCLE entry is placed at index 0 so that
        /// device records start at index 1. A length that is not a multiple of 25 yields an empty
        /// list without the placeholder.
        /// </summary>
        public List<RecycleItem> GetRecycleItems()
        {
            List<RecycleItem> recycleItemsList = new List<RecycleItem>();
            byte[] byteArray = m_communication.DownloadRecycle();
            if (byteArray.Length % 25 == 0)
            {
                RecycleItem item = new RecycleItem();
                item.Name = CommunicationManagerRes.NO_RECYCLE;
                item.Index = 0;
                item.UnitPrice = 0;
                recycleItemsList.Add(item);
                // A 2500-byte download holds 100 records, so the list ends up with 101 entries,
                // the count SetRecycleRates reads back.
                for (int i = 1; i <= byteArray.Length / 25; i++)
                {
                    item = new RecycleItem();
                    item.Name = System.Text.Encoding.GetEncoding("ISO-8859-2").GetString(byteArray, (i - 1) * 25, 21).TrimEnd('\0');
                    item.Index = i;
                    item.UnitPrice = DataConvertor.ConvertByteArray2Data(byteArray, (i - 1) * 25 + 21, 4) / 100.0;
                    recycleItemsList.Add(item);
                }
            }
            return recycleItemsList;
        }

        /// <summary>
        /// A single device call that reports no progress of its own.
        /// </summary>
        private void DeleteAllPluItems(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                m_communication.DeleteAllPluItems();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        private void UpdatePluPriceAndStocks(DoWorkEventArgs bg_worker_event_args)
        {
            // Unlike SetAllPluItems, every item is sent whether or not it is used. The chunking is
            // the same: 80 records of 73 bytes per packet, then the remainder.
            int number_of_chunks = ((PluItemsList.Count / 80) + 1);
            byte[] bytearray_80 = new byte[80 * PluItem.RECORD_SIZE];

            try
            {
                // The UART runs at speed 4 for the transfer. The finally block sets speed 0 on
                // every path, and a failure there marks the command failed even after a successful
                // transfer.
                m_communication.ChangeUartSpeed(4);
                for (int chunk_count = 0; chunk_count < number_of_chunks - 1; chunk_count++)
                {
                    for (int k = 0; k < 80; k++)
                    {
                        // All 80 items are copied each chunk, so every slot of the reused buffer
                        // is overwritten and no clearing is needed between packets.
                        Array.Copy(PluItemsList[(chunk_count * 80) + k].GetBytes(), 0, bytearray_80, k * PluItem.RECORD_SIZE, PluItem.RECORD_SIZE);
                    }
                    m_communication.UpdatePluItems(bytearray_80);
                    bytearray_80.Initialize();
                    double progress = (double)chunk_count / (double)number_of_chunks * 100.0;
                    UpdateProgressBar(Convert.ToInt32(progress));
                }
                // With exactly 160 items, last_completed_start is 160 and no tail is sent, so the
                // last progress report is the loop's 33 rather than 100.
                int last_completed_start = (number_of_chunks - 1) * 80;
                if (last_completed_start < PluItemsList.Count)
                {
                    // The tail buffer holds only the remaining records: 200 items leave 40 records
                    // of RECORD_SIZE bytes.
                    bytearray_80 = new byte[(PluItemsList.Count - last_completed_start) * PluItem.RECORD_SIZE];
                    for (int l = last_completed_start; l < PluItemsList.Count; l++)
                    {
                        Array.Copy(PluItemsList[l].GetBytes(), 0, bytearray_80, (l - last_completed_start) * PluItem.RECORD_SIZE, PluItem.RECORD_SIZE);
                    }
                    m_communication.UpdatePluItems(bytearray_80);
                    bytearray_80.Initialize();
                    UpdateProgressBar(100);
                }
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
            finally
            {
                try
                {
                    m_communication.ChangeUartSpeed(0);
                }
                catch (Exception e)
                {
                    SendFailedEvent(e, bg_worker_event_args);
                }
            }
        }

        /// <summary>
        /// Reads the password of the clerk number already in ClerkPass, so the caller sets
        /// ClerkNumber first; the result is visible through ClerkPass.Password.
        /// </summary>
        private void GetClerkPassword(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                ClerkPass.Password = m_communication.GetClerkPassword(ClerkPass.ClerkNumber);
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        /// <summary>
        /// The value read from the register becomes visible through the MasterPassword property.
        /// </summary>
        private void GetMasterPassword(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                MasterPassword = m_communication.GetMasterPassword();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }


        /// <summary>
        /// Uploads run in order: departments, taxes, PLUs, recycle. A failure stops the rest while
        /// earlier tables stay written. The parameterless SetAllPluItems is called, so the
        /// sold-item check and speed raise of the PLU command are not part of this path; only the
        /// speed reset in finally is.
        /// </summary>
        private void SetAllItems(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                SetDepartments();
                SetTaxRates();
                SetAllPluItems();
                SetRecycleRates();
                // Progress is set to 100 after the last upload, since only the PLU part reports
                // steps.
                UpdateProgressBar(100);
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
            finally
            {
                try
                {
                    m_communication.ChangeUartSpeed(0);
                }
                catch (Exception e)
                {
                    SendFailedEvent(e, bg_worker_event_args);
                }
            }
        }

        private void SetAllPluItems(DoWorkEventArgs bg_worker_event_args)
        {
            System.Console.WriteLine("SetAllPluItems");
            // An empty list completes at 100% without any exchange with the device.
            if (PluItemsList.Count == 0)
            {
                UpdateProgressBar(100);
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
                return;
            }

            // The Count check above also guards Min and Max below, which throw
            // InvalidOperationException on an empty sequence.
            try
            {
                // Example of the check below: with a device span of 10..50, rem_3 of 3 and list
                // indices 41..120, start_index is 40, inside the span, so the upload is refused;
                // indices 61..100 give 60..99, outside it, and the upload goes ahead.
                long rem_1, rem_2, alloc_items, min_start, min_end, max_end, rem_3;
                // min_start, max_end and rem_3 sit in the same out positions as sold_min, sold_max
                // and sold_count in the parameterless GetPluStats; the other outputs are not used
                // here.
                m_communication.GetPluStats(out rem_1, out alloc_items, out rem_2, out min_start, out max_end, out rem_3, out min_end);



                // PLU indices are 1-based in the list. Subtracting 1 puts them on the device's
                // 0-based scale used by min_start and max_end.
                int start_index = PluItemsList.Min(i => i.Index)-1;
                int end_index = PluItemsList.Max(i => i.Index)-1;
                // The upload is refused when rem_3 is nonzero and the list's index span touches
                // the device's used span in any way: either end falls inside it, or the list
                // covers it entirely.
                if (rem_3 != 0 && (
                        (min_start <= start_index && start_index <= max_end) ||
                        (min_start <= end_index && end_index <= max_end) ||
                        (start_index <= min_start && end_index >= max_end)
                    )
                    )
                {
                    // This failure is reported through SendFailedEvent, but the finally block
                    // still restores the UART speed.
                    Exception ex = new InvalidOperationException(CommunicationManagerRes.SOLD_PLU_ITEMS_EXIST);
                    SendFailedEvent(ex, bg_worker_event_args);
                    return;
                }
                // The faster UART speed is used only for the bulk transfer. Every path through the
                // finally block sets it back to 0, even when the transfer throws.
                m_communication.ChangeUartSpeed(4);
                // The bulk upload reports its own progress per chunk and ends at 100 when a tail
                // packet is sent.
                SetAllPluItems();

                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
            finally
            {
                try
                {
                    m_communication.ChangeUartSpeed(0);
                }
                catch (Exception e)
                {
                    SendFailedEvent(e, bg_worker_event_args);
                }
            }
        }

        private void SetAllPluItems()
        {
            // Records are 73 bytes and are sent 80 per packet. The loop sends every chunk except
            // the last; the remainder after it goes in a smaller packet. For 200 items there are 3
            // chunks: the loop sends items 0-79 and 80-159, and the tail sends 160-199. For
            // exactly 160 items the tail is empty and is skipped.
            int number_of_chunks = ((PluItemsList.Count / 80) + 1);
            // The buffer is reused for every full chunk and cleared after each, so slots of unused
            // items go out as zero records in a packet that is sent.
            byte[] bytearray_80 = new byte[80 * PluItem.RECORD_SIZE];
            int active_items_in_chunk = 0;
            for (int chunk_count = 0; chunk_count < number_of_chunks - 1; chunk_count++)
            {
                for (int k = 0; k < 80; k++)
                {
                    // Only items with IsUsed set are copied into their slot. A chunk with no used
                    // items is not sent at all.
                    if (PluItemsList[(chunk_count * 80) + k].IsUsed)
                    {
                        Array.Copy(PluItemsList[(chunk_count * 80) + k].GetBytes(), 0, bytearray_80, k * PluItem.RECORD_SIZE, PluItem.RECORD_SIZE);
                        active_items_in_chunk++;
                    }
                }
                // The counter is reset only when a packet is sent, which is valid because an
                // unsent chunk has a count of zero.
                if (active_items_in_chunk > 0)
                {
                    m_communication.SetPluItemsRange(bytearray_80);
                    active_items_in_chunk = 0;
                }
                Array.Clear(bytearray_80, 0, bytearray_80.Length);
                // Progress is reported before the tail is sent. With 3 chunks it shows 0, then 33,
                // then 100 after the tail.
                double progress = (double)chunk_count / (double)number_of_chunks * 100.0;
                UpdateProgressBar(Convert.ToInt32(progress));
            }
            // last_completed_start is the first item the loop did not handle: 160 for 200 items.
            int last_completed_start = (number_of_chunks - 1) * 80;
            active_items_in_chunk = 0;
            if (last_completed_start < PluItemsList.Count)
            {
                // The tail buffer is new, so slots of unused items in it stay zero; for 200 items
                // it holds 40 records.
                bytearray_80 = new byte[(PluItemsList.Count - last_completed_start) * PluItem.RECORD_SIZE];
                for (int l = last_completed_start; l < PluItemsList.Count; l++)
                {
                    if (PluItemsList[l].IsUsed)
                    {
                        Array.Copy(PluItemsList[l].GetBytes(), 0, bytearray_80, (l - last_completed_start) * PluItem.RECORD_SIZE, PluItem.RECORD_SIZE);
                        active_items_in_chunk++;
                    }
                }
                if (active_items_in_chunk > 0)
                {
                    m_communication.SetPluItemsRange(bytearray_80);
                    active_items_in_chunk = 0;
                }
                bytearray_80.Initialize();
                UpdateProgressBar(100);
            }
        }

        /// <summary>
        /// SetAllItems calls the helper directly as its first upload; this wrapper serves
        /// SET_DEPARTMENTS alone.
        /// </summary>
        private void SetDepartments(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                SetDepartments();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        private void SetDepartments()
        {
            // Entry 0 of DepartmentItemsList is the NO_GROUP placeholder added by
            // GetDepartmentList, so it is skipped. The list must have at least 21 entries: the
            // buffer is sized from Count-1 and slots 1..20 are copied at 21 bytes each.
            byte[] byteArray = new byte[(DepartmentItemsList.Count - 1) * 21];
            for (int i = 1; i <= 20; i++)
            {
                // List item i lands at offset (i-1)*21, so item 1 goes to offset 0 and item 20 to
                // offset 399.
                Array.Copy(DepartmentItemsList[i].GetBytes(), 0, byteArray, (i - 1) * 21, 21);
            }
            m_communication.UploadDepartment(byteArray);
        }

        private void SetTaxRates(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                SetTaxRates();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        private void SetTaxRates()
        {
            // The tax table is exactly 7 entries of 4 bytes each, so TaxItemsList must hold at
            // least 7 items.
            byte[] byteArray = new byte[7 * 4];
            System.Console.WriteLine("SetTaxRates");
            for (int i = 0; i < 7; i++)
            {
                // List entry i goes to offset i*4, in the same 4-byte entries GetTaxItemsList
                // reads.
                Array.Copy(TaxItemsList[i].GetBytes(), 0, byteArray, i * 4, 4);
            }
            m_communication.UploadTax(byteArray);
        }

        private void SetForeignCurrencies(DoWorkEventArgs bg_worker_event_args)
        {
            // An empty currency list divides by zero here, outside the try, so the
            // DivideByZeroException is reported by DoWork's handler.
            int currency_progress = 100 / m_config_struct.ForeignCurrencyList.Count;
            int progress = 0;

            try
            {
                UpdateProgressBar(progress);
                // The list position is the currency slot. With 3 currencies each step is 100/3 =
                // 33, so the bar ends at 99.
                for (byte j = 0; j < m_config_struct.ForeignCurrencyList.Count; j++)
                {
                    m_communication.ForeignCurrencyUpload(j, m_config_struct.ForeignCurrencyList[j].RawRate,
                        m_config_struct.ForeignCurrencyList[j].Name,
                        m_config_struct.ForeignCurrencyList[j].Code,
                        m_config_struct.ForeignCurrencyList[j].Sign,
                        m_config_struct.ForeignCurrencyList[j].SignDirection,
                        m_config_struct.ForeignCurrencyList[j].ThousandsSeparator,
                        m_config_struct.ForeignCurrencyList[j].CentSeparator,
                        m_config_struct.ForeignCurrencyList[j].CentDigitNumber
                        );
                    progress += currency_progress;
                    UpdateProgressBar(progress);
                }
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        private void SetBarcodeTypes(DoWorkEventArgs bg_worker_event_args)
        {
            // This is outside the try, so an empty or null BarcodeTypes throws into DoWork's
            // handler.
            int barcode_progress = 100 / m_config_struct.BarcodeTypes.Length;
            int progress = 0;
            try
            {
                UpdateProgressBar(progress);

                // Each array position is a barcode slot. With BARCODE_TYPE_COUNT entries the step
                // is 10 and the bar ends at 100.
                for (byte i = 0; i < m_config_struct.BarcodeTypes.Length; i++)
                {
                    m_communication.SetBarcodeType(i, m_config_struct.BarcodeTypes[i]);
                    progress += barcode_progress;
                    UpdateProgressBar(progress);
                }

                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        /// <summary>
        /// Sends Config.PrinterIntensity, read earlier by GET_PRINTER_INTENSITY or GET_ALL_CONFIG
        /// or set by the caller.
        /// </summary>
        private void SetPrinterIntensity(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                m_communication.SetPrintIntensity(m_config_struct.PrinterIntensity);
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }

        }
        /// <summary>
        /// Sends Config.MinusPercentRate as it stands; no progress is reported.
        /// </summary>
        private void SetMinusPercentRate(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                m_communication.SetMinusPercentRate(m_config_struct.MinusPercentRate);
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }

        }

        /// <summary>
        /// Sends Config.PlusPercentRate as it stands; no progress is reported.
        /// </summary>
        private void SetPlusPercentRate(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                m_communication.SetPlusPercentRate(m_config_struct.PlusPercentRate);
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }

        }
        private void SetPercentRates(DoWorkEventArgs bg_worker_event_args)
        {
            // The minus rate is written before the plus rate, so if the second write fails the
            // first stays on the device. Progress goes 0, 50, 100.
            int progress_100 = 50;
            int progress = 0;
            try
            {
                UpdateProgressBar(progress);
                m_communication.SetMinusPercentRate(m_config_struct.MinusPercentRate);
                progress += progress_100;
                UpdateProgressBar(progress);

                m_communication.SetPlusPercentRate(m_config_struct.PlusPercentRate);
                progress += progress_100;
                UpdateProgressBar(progress);

                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }

        }

        private void SetFooterInfo(DoWorkEventArgs bg_worker_event_args)
        {
            // Zero FooterMaxLines throws DivideByZeroException before the try; GetHeaderFooterInfo
            // should have run first.
            int footer_progress = (100) / m_config_struct.FooterMaxLines;
            int progress = 0;
            try
            {
                UpdateProgressBar(progress);

                for (byte i = 0; i < m_config_struct.FooterMaxLines; i++)
                {
                    // Missing or empty lines are sent as an empty string, so every slot up to
                    // FooterMaxLines is overwritten on the device.
                    if ((i < m_config_struct.FooterLinesArray.Length) && (!string.IsNullOrEmpty(m_config_struct.FooterLinesArray[i])))
                        m_communication.FooterUpload(i, m_config_struct.FooterLinesArray[i]);
                    else
                        m_communication.FooterUpload(i, "");
                    progress += footer_progress;
                    UpdateProgressBar(progress);
                }
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        private void SetHeaderInfo(DoWorkEventArgs bg_worker_event_args)
        {
            // Zero HeaderMaxLines makes this division throw before the try, so DoWork's handler
            // reports it. As the first step of SetAllFiscalization, such a throw also skips every
            // later step of that command.
            int header_progress = (100) / m_config_struct.HeaderMaxLines;
            int progress = 0;
            try
            {
                UpdateProgressBar(progress);

                for (byte i = 0; i < m_config_struct.HeaderMaxLines; i++)
                {
                    // Missing or empty lines are sent as an empty string, so every slot up to
                    // HeaderMaxLines is overwritten on the device.
                    if ((i < m_config_struct.HeaderLinesArray.Length) && (!string.IsNullOrEmpty(m_config_struct.HeaderLinesArray[i])))
                        m_communication.HeaderUpload(i, m_config_struct.HeaderLinesArray[i]);
                    else
                        m_communication.HeaderUpload(i, "");
                    progress += header_progress;
                    UpdateProgressBar(progress);
                }
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }



        /// <summary>
        /// Downloads taxes, departments, PLUs and recycle items in that order, replacing each list
        /// as it arrives; a failure leaves the earlier lists replaced and the later ones as before.
        /// </summary>
        private void GetAllItems(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                TaxItemsList = GetTaxItemsList();
                DepartmentItemsList = GetDepartmentList();
                PluItemsList = m_communication.DownloadAllPlus();
                RecycleItemsList = GetRecycleItems();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }

        }

        private void GetAllPluItems(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                // The list comes from the serial layer as it is, with no placeholder entry.
                PluItemsList = m_communication.DownloadAllPlus();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        /// <summary>
        /// Uses the private layout of GetDepartmentList, with its NO_GROUP entry, not the public
        /// GetDepartments.
        /// </summary>
        private void GetDepartments(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                DepartmentItemsList = GetDepartmentList();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }

        }

        /// <summary>
        /// In this layout the full 21 bytes are the name, decoded as ISO-8859-2. Indices start at 1
        /// behind a NO_GROUP entry at 0. The public GetDepartments reads the same download
        /// differently: a flag byte plus a 20-byte name, with 0-based indices and no placeholder.
        /// </summary>
        private List<DepartmentItem> GetDepartmentList()
        {
            List<DepartmentItem> departmentItemsList = new List<DepartmentItem>();
            byte[] byteArray = m_communication.DownloadDepartment();
            if (byteArray.Length % 21 == 0)
            {
                DepartmentItem item = new DepartmentItem();
                item.Index = 0;
                // The placeholder makes Count one more than the record count; 20 records give a
                // Count of 21, the minimum SetDepartments needs.
                item.Name = CommunicationManagerRes.NO_GROUP;
                departmentItemsList.Add(item);
                for (int i = 1; i <= byteArray.Length / 21; i++)
                {
                    item = new DepartmentItem();
                    item.Index = i;
                    item.Name = System.Text.Encoding.GetEncoding("ISO-8859-2").GetString(byteArray, (i - 1) * 21, 21).TrimEnd('\0');
                    departmentItemsList.Add(item);
                }
            }
            return departmentItemsList;
        }

        /// <summary>
        /// Replaces TaxItemsList with the register's entries, SpZw included.
        /// </summary>
        private void GetTaxRates(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                TaxItemsList = GetTaxItemsList();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }

        }

        /// <summary>
        /// Each 4-byte entry is an in-use flag, the SpZw byte, and a 2-byte rate scaled by 100 that
        /// starts at offset 2.
        /// </summary>
        private List<TaxItem> GetTaxItemsList()
        {
            List<TaxItem> taxItemsList = new List<TaxItem>();
            byte[] byteArray = m_communication.DownloadTax();
            if (byteArray.Length % 4 == 0)
            {
                for (int i = 0; i < byteArray.Length / 4; i++)
                {
                    TaxItem item = new TaxItem();
                    item.InUse = (byteArray[i * 4] == 0) ? false : true;
                    item.SpZw = byteArray[i * 4 + 1];
                    item.Index = i;
                    // The 2-byte value is divided by 100, so a raw 1800 becomes 18.
                    item.Rate = DataConvertor.ConvertByteArray2Data(byteArray, i * 4 + 2, 2) / 100;
                    taxItemsList.Add(item);
                }
            }
            return taxItemsList;
        }






        /// <summary>
        /// The value read is exposed through the Leasing property.
        /// </summary>
        private void GetLeasingParam(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                m_leasing_param = m_communication.GetLeasing();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }

        }

        /// <summary>
        /// The intensity is stored in the shared Config object.
        /// </summary>
        private void GetPrinterIntensity(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                Config.PrinterIntensity = m_communication.GetPrintIntensity();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        private void GetPlusPercentRate(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                Config.PlusPercentRate = m_communication.GetPlusPercentRate();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }

        }

        private void GetMinusPercentRate(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                Config.MinusPercentRate = m_communication.GetMinusPercentRate();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }

        }

        /// <summary>
        /// The plus rate is read before the minus rate, the opposite order from SET_PERCENT_RATES;
        /// no progress is reported.
        /// </summary>
        private void GetPercentRates(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                Config.PlusPercentRate = m_communication.GetPlusPercentRate();
                Config.MinusPercentRate = m_communication.GetMinusPercentRate();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }

        }

        private void GetPluStats(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                GetPluStats();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        /// <summary>
        /// Fills the PLU part of ListsInfo: how many PLUs the register holds and the first and
        /// last used one.
        /// </summary>
        private void GetPluStats()
        {
            long min, max, count, sold_min, sold_max, sold_count, plu_count;
            m_communication.GetPluStats(out min, out max, out count, out sold_min, out sold_max, out sold_count, out plu_count);
            // PluEntries takes the seventh output, and the first and last used entries take the
            // first two.
            m_list_info_struct.PluEntries = (int)plu_count;
            m_list_info_struct.PluFirstUsedEntry = (int)min;
            m_list_info_struct.PluLastUsedEntry = (int)max;
        }

        /// <summary>
        /// Fills all five ListsInfo fields; a failure part way leaves the fields already written
        /// updated.
        /// </summary>
        private void GetListsInfo(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                m_list_info_struct.TaxEntries = m_communication.GetTaxEntryCount();
                m_list_info_struct.DepartmentEntries = m_communication.GetDepartmentEntryCount();
                GetPluStats();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        /// <summary>
        /// Each ReportProgress call in this class passes a SerialCommunication.SerialEventArgs as
        /// UserState, which the cast below relies on.
        /// </summary>
        private void m_bg_worker_ProgressChanged(object sender, ProgressChangedEventArgs progress_changed_event_args)
        {
            // Once cancellation is requested, progress and error reports are dropped.
            if (m_bg_worker.CancellationPending)
            {
            }
            else
            {

                SerialCommunication.SerialEventArgs serial_event_args = (SerialCommunication.SerialEventArgs)progress_changed_event_args.UserState;
                switch (serial_event_args.Message)
                {
                    // Exception messages pass on unchanged, with the Exception set by whoever
                    // reported them; status messages pass on unchanged too.
                    case COMMUNICATION_MESSAGE.EXCEPTION:
                    case COMMUNICATION_MESSAGE.SOCKET_EXCEPTION:
                        break;

                    case COMMUNICATION_MESSAGE.UPDATE_PROGRESSBAR:
                        // Progress is clamped to 0..100. Summed integer steps, and the fixed 100
                        // used on failure, can otherwise leave that range.
                        if (serial_event_args.Progress < 0) serial_event_args.Progress = 0;
                        if (serial_event_args.Progress > 100) serial_event_args.Progress = 100;
                        break;

                    case COMMUNICATION_MESSAGE.UPDATE_STATUS:
                        break;
                }
                // Subscribers get a new args object with the copied values, not the serial layer's
                // own object; without a subscriber the report is dropped.
                if (CommunicationManagerChanged != null)
                {
                    CommunicationManagerEventArgs event_args = new CommunicationManagerEventArgs();
                    event_args.Message = serial_event_args.Message;
                    event_args.Status = serial_event_args.Status;
                    event_args.Exception = serial_event_args.Exception;
                    event_args.Progress = serial_event_args.Progress;
                    CommunicationManagerChanged(this, event_args);
                }
            }
        }

        /// <summary>
        /// Reads firmware info and then runs the same four downloads as GetAllItems, in the same
        /// order.
        /// </summary>
        private void CashConnection(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                // Firmware info is read before the item tables, so the name and version are set
                // even if a later download fails.
                m_fw_info = m_communication.GetFirmwareInfo();

                TaxItemsList = GetTaxItemsList();
                DepartmentItemsList = GetDepartmentList();
                PluItemsList = m_communication.DownloadAllPlus();
                RecycleItemsList = GetRecycleItems();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        void m_bg_worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs bg_worker_event_args)
        {
            // The serial status is cleared whether or not anyone is subscribed.
            if (m_communication != null)
                m_communication.ClearStatus();

            // The reset to NONE happens inside this block, so without a completion handler
            // m_current_cmd keeps the finished command.
            if (CommunicationManagerCompleted != null)
            {
                CommunicationManagerCompletedEventArgs event_args = new CommunicationManagerCompletedEventArgs();
                // The finished command is captured before it is reset to NONE, so handlers see
                // which command completed.
                event_args.CompletedCommand = m_current_cmd;
                m_current_cmd = COMMUNICATION_COMMAND.NONE;
                // Result is unboxed as COMMUNICATION_STATE: each handler sets it on success, and
                // SendFailedEvent sets FAILED on failure.
                if (((COMMUNICATION_STATE)bg_worker_event_args.Result) == COMMUNICATION_STATE.COMPLETED)
                {
                    event_args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                    
                }
                else
                {
                    event_args.Message = COMMUNICATION_MESSAGE.EXCEPTION;
                    // The exception is the one last stored by SendFailedEvent or DoWork in the
                    // shared m_event_args.
                    event_args.Exception = m_event_args.Exception;
                 }

                CommunicationManagerCompleted(this, event_args);
            }
        }

        /// <summary>
        /// Updates the name and version that CashRegisterName and CashRegisterVersion return.
        /// </summary>
        private void GetFirmwareInfo(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                m_fw_info = m_communication.GetFirmwareInfo();
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        /// <summary>
        /// The width and height are read into locals and not kept, so this command only reports
        /// whether the query succeeded.
        /// </summary>
        private void ImageInfo(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                Int32 image_width;
                Int32 image_height;
                m_communication.GetImageInfo(out image_width, out image_height);
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        private void ImageDownload(DoWorkEventArgs bg_worker_event_args)
        {
            byte[] bytearray_512;
            try
            {
                Int32 image_width;
                Int32 image_height;
                m_communication.GetImageInfo(out image_width, out image_height);
                // The mirror of ImageUpload: one bit per pixel, fetched in 512-byte chunks.
                m_image_array = new byte[(image_width * image_height) / 8];
                // A 384x100 image is 4800 bytes and takes chunks 0 to 9. Chunk 9 starts at 4608
                // and copies Math.Min(512, 192) = 192 bytes; Math.Min also caps a chunk the device
                // returns shorter than 512.
                for (byte chunk_count = 0; chunk_count * m_receipt_image_chunk < m_image_array.Length; chunk_count++)
                {
                    m_communication.ImageDownload(out bytearray_512, chunk_count);
                    Array.Copy(bytearray_512, 0, m_image_array, chunk_count * m_receipt_image_chunk,
                        Math.Min(bytearray_512.Length, m_image_array.Length - chunk_count * m_receipt_image_chunk));
                }
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        private void ImageUpload(DoWorkEventArgs bg_worker_event_args)
        {
            byte[] bytearray;
            byte chunk_count = 0;
            // The buffer is the index byte plus one 512-byte chunk of image data.
            bytearray = new byte[m_receipt_image_chunk + 1];
            try
            {

                Int32 image_width;
                Int32 image_height;

                // The width and height come from the device, not from ImageData, so m_image_array
                // must hold at least width*height/8 bytes.
                m_communication.GetImageInfo(out image_width, out image_height);


                while (true)
                {
                    // The first byte of every packet carries the chunk index. It is a byte, so an
                    // upload can address at most 256 chunks (131072 image bytes).
                    bytearray[0] = chunk_count;
                    // The image holds one bit per pixel, so its size in bytes is width*height/8;
                    // count is how far the end of this 512-byte chunk runs past that size. For
                    // 384x100 the image is 4800 bytes; at chunk 9, count = 10*512-4800 = 320, so
                    // only 512-320 = 192 bytes are copied and this is the final send.
                    int count = ((chunk_count + 1) * m_receipt_image_chunk) - ((image_width * image_height) / 8);
                    // A count of 0 means the image ends exactly at this chunk's end: for 4096
                    // bytes that is chunk 7, whose packet carries a full 512 bytes and is the
                    // last.
                    if (count >= 0)
                    {
                        Array.Copy(m_image_array, (chunk_count * m_receipt_image_chunk), bytearray, 1, (m_receipt_image_chunk - count));
                        m_communication.ImageUpload(bytearray);
                        break;
                    }
                    // Otherwise the whole chunk is sent and the next index follows.
                    Array.Copy(m_image_array, (chunk_count * m_receipt_image_chunk), bytearray, 1, m_receipt_image_chunk);
                    m_communication.ImageUpload(bytearray);
                    chunk_count++;
                }
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }

        }

        /// <summary>
        /// The six limits are written straight into Config through out arguments. Header and footer
        /// uploads and downloads divide by the line counts, so this or a combined read runs before
        /// them.
        /// </summary>
        private void GetHeaderFooterInfo(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                m_communication.GetHeaderFooterMsgInfo(out m_config_struct.HeaderMaxLines, out m_config_struct.HeaderMaxBytes, out m_config_struct.HeaderMaxPrintableChars, out m_config_struct.FooterMaxLines, out m_config_struct.FooterMaxBytes, out m_config_struct.FooterMaxPrintableChars);
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        private void HeaderDownload(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                int header_progress;
                // Zero header lines would divide by zero, so a fixed step of 10 is used and the
                // loop then runs no times.
                if (m_config_struct.HeaderMaxLines > 0)
                {
                    header_progress = 100 / m_config_struct.HeaderMaxLines;
                }
                else
                {
                    header_progress = 10;
                }


                int progress = 0;
                UpdateProgressBar(progress);
                // The array is rebuilt with one entry per line, replacing any edited header lines
                // held in Config.
                m_config_struct.HeaderLinesArray = new string[m_config_struct.HeaderMaxLines];
                for (byte i = 0; i < (m_config_struct.HeaderMaxLines); i++)
                {
                    m_config_struct.HeaderLinesArray[i] = m_communication.HeaderDownload(i);
                    progress += header_progress;
                    UpdateProgressBar(progress);

                }
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        private void FooterDownload(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                // Unlike HeaderDownload there is no zero guard. Zero footer lines throws inside
                // the try and the command ends as failed.
                int header_progress = 100 / m_config_struct.FooterMaxLines;
                int progress = 0;
                UpdateProgressBar(progress);
                // The footer array is rebuilt the same way, one entry per line.
                m_config_struct.FooterLinesArray = new string[m_config_struct.FooterMaxLines];
                for (byte i = 0; i < (m_config_struct.FooterMaxLines); i++)
                {
                    m_config_struct.FooterLinesArray[i] = m_communication.FooterDownload(i);
                    progress += header_progress;
                    UpdateProgressBar(progress);
                }
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        private void GetBarcodeTypes(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                // BarcodeTypes must already be allocated, which GetAllConfigurations does with
                // BARCODE_TYPE_COUNT entries. Null or empty arrays fail inside the try.
                int barcode_progress = 100 / m_config_struct.BarcodeTypes.Length;
                int progress = 0;
                UpdateProgressBar(progress);
                for (byte i = 0; i < m_config_struct.BarcodeTypes.Length; i++)
                {
                    m_config_struct.BarcodeTypes[i] = m_communication.GetBarcodeType(i);
                    progress += barcode_progress;
                    UpdateProgressBar(progress);
                }


                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        private void GetForeignCurrencies(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                UInt64 raw_rate;
                string name;
                Int16 code;
                string sign;
                byte sign_direction;
                char thous_separator;
                char cent_separator;
                byte cent_digit_number;
                int progress = 0;
                ForeignCurrencyItem item;
                UpdateProgressBar(progress);

                // The count and name length are read fresh on every run here, unlike
                // GetAllConfigurations, which reuses cached nonzero values.
                m_communication.ForeignCurrencyInfo(out m_config_struct.ForeignCurrencyCount, out m_config_struct.ForeignCurrencyNameLength);
                // A device reporting zero currencies divides by zero here and the command ends as
                // failed.
                int currency_progress = 100 / m_config_struct.ForeignCurrencyCount;
                // The list is replaced, not appended to, with the reported count as its capacity.
                m_config_struct.ForeignCurrencyList = new List<ForeignCurrencyItem>(m_config_struct.ForeignCurrencyCount);
                for (byte i = 0; i < m_config_struct.ForeignCurrencyCount; i++)
                {
                    m_communication.ForeignCurrencyDownload(i, out raw_rate, out name, out code, out sign, out sign_direction, out thous_separator, out cent_separator, out cent_digit_number);
                    // Each item is built with the name length the register reported and then
                    // filled from the outputs of ForeignCurrencyDownload.
                    item = new ForeignCurrencyItem(m_config_struct.ForeignCurrencyNameLength);
                    item.RawRate = raw_rate;
                    item.Name = name;
                    item.Code = code;
                    item.Sign = sign;
                    item.SignDirection = sign_direction;
                    item.ThousandsSeparator = thous_separator;
                    item.CentSeparator = cent_separator;
                    item.CentDigitNumber = cent_digit_number;
                    m_config_struct.ForeignCurrencyList.Add(item);
                    progress += currency_progress;
                    UpdateProgressBar(progress);
                }
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }

        }

        private void GetAllConfigurations(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {

                UInt64 raw_rate;
                string name;
                Int16 code;
                string sign;
                byte sign_direction;
                char thous_separator;
                char cent_separator;
                byte cent_digit_number;
                int progress = 0;
                ForeignCurrencyItem item;
                UpdateProgressBar(progress);


                // The code page is read first and then the header and footer limits, whose counts
                // size the loops and the progress divisor below.
                m_code_page = m_communication.GetCodePage();

                m_communication.GetHeaderFooterMsgInfo(out m_config_struct.HeaderMaxLines, out m_config_struct.HeaderMaxBytes, out m_config_struct.HeaderMaxPrintableChars,
                    out m_config_struct.FooterMaxLines, out m_config_struct.FooterMaxBytes, out m_config_struct.FooterMaxPrintableChars);

                
                // Currency count and name length are fetched only while either is still zero.
                // Otherwise the values cached from an earlier read are reused.
                if (m_config_struct.ForeignCurrencyCount == 0 || m_config_struct.ForeignCurrencyNameLength == 0)
                    m_communication.ForeignCurrencyInfo(out m_config_struct.ForeignCurrencyCount, out m_config_struct.ForeignCurrencyNameLength);

                // There is one progress step per device call. For example, with 8 header lines, 6
                // footer lines and 4 currencies the divisor is 8+6+1+10+1+1+4 = 31, giving steps
                // of 100/31 = 3. Header lines are counted in the divisor even though only footer
                // lines are fetched here.
                int item_progress = 100 / (m_config_struct.HeaderMaxLines + m_config_struct.FooterMaxLines + 1 + BARCODE_TYPE_COUNT + 1 + 1 + m_config_struct.ForeignCurrencyCount);

                // Only footer lines are downloaded; HeaderLinesArray keeps its earlier contents.
                m_config_struct.FooterLinesArray = new string[m_config_struct.FooterMaxLines];
                for (byte i = 0; i < (m_config_struct.FooterMaxLines); i++)
                {
                    m_config_struct.FooterLinesArray[i] = m_communication.FooterDownload(i);
                    progress += item_progress;
                    UpdateProgressBar(progress);

                }

                m_config_struct.PrinterIntensity = m_communication.GetPrintIntensity();
                progress += item_progress;
                UpdateProgressBar(progress);


                // A fresh array of BARCODE_TYPE_COUNT entries, which GET_BARCODE_TYPE and the set
                // commands then rely on.
                m_config_struct.BarcodeTypes = new byte[BARCODE_TYPE_COUNT];
                for (byte i = 0; i < m_config_struct.BarcodeTypes.Length; i++)
                {
                    m_config_struct.BarcodeTypes[i] = m_communication.GetBarcodeType(i);
                    progress += item_progress;
                    UpdateProgressBar(progress);
                }

                m_config_struct.MinusPercentRate = m_communication.GetMinusPercentRate();
                progress += item_progress;
                UpdateProgressBar(progress);
                m_config_struct.PlusPercentRate = m_communication.GetPlusPercentRate();
                progress += item_progress;
                UpdateProgressBar(progress);



                m_config_struct.ForeignCurrencyList = new List<ForeignCurrencyItem>(m_config_struct.ForeignCurrencyCount);
                for (byte i = 0; i < m_config_struct.ForeignCurrencyCount; i++)
                {
                    m_communication.ForeignCurrencyDownload(i, out raw_rate, out name, out code, out sign, out sign_direction, out thous_separator, out cent_separator, out cent_digit_number);
                    item = new ForeignCurrencyItem(m_config_struct.ForeignCurrencyNameLength);
                    item.RawRate = raw_rate;
                    item.Name = name;
                    item.Code = code;
                    item.Sign = sign;
                    item.SignDirection = sign_direction;
                    item.ThousandsSeparator = thous_separator;
                    item.CentSeparator = cent_separator;
                    item.CentDigitNumber = cent_digit_number;
                    m_config_struct.ForeignCurrencyList.Add(item);
                    progress += item_progress;
                    UpdateProgressBar(progress);
                }
                // With the divisor of 31 from the example above, 23 calls are made and the sum
                // reaches only 69, so the final report is a fixed 100.
                progress += item_progress;
                UpdateProgressBar(100);
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }


        }


        private void SetAllConfigurations(DoWorkEventArgs bg_worker_event_args)
        {
            // This runs outside the try, so null BarcodeTypes, a null ForeignCurrencyList or a
            // zero divisor throws into the handler in DoWork instead of SendFailedEvent. Both of
            // those fields are filled by GetAllConfigurations.
            int item_progress = 100 / (m_config_struct.HeaderMaxLines + m_config_struct.FooterMaxLines + 1 + m_config_struct.BarcodeTypes.Length + 1 + 1 + m_config_struct.ForeignCurrencyList.Count);
            int progress = 0;
            try
            {
                UpdateProgressBar(progress);
                // Stored info is cleared before anything is written, so a failure part-way leaves
                // the device with only the items already sent.
                m_communication.ClearInfos();

                for (byte i = 0; i < m_config_struct.FooterMaxLines; i++)
                {
                    // Only missing slots are padded with an empty line. A null entry inside the
                    // array is passed through as it is.
                    if (i < m_config_struct.FooterLinesArray.Length)
                        m_communication.FooterUpload(i, m_config_struct.FooterLinesArray[i]);
                    else
                        m_communication.FooterUpload(i, "");
                    progress += item_progress;
                    UpdateProgressBar(progress);
                }

                // After the footers come intensity, barcode slots, minus rate, plus rate and
                // currencies. Header lines are not sent by this command, though HeaderMaxLines
                // counts toward the divisor.
                m_communication.SetPrintIntensity(m_config_struct.PrinterIntensity);
                progress += item_progress;
                UpdateProgressBar(progress);


                for (byte i = 0; i < m_config_struct.BarcodeTypes.Length; i++)
                {
                    m_communication.SetBarcodeType(i, m_config_struct.BarcodeTypes[i]);
                    progress += item_progress;
                    UpdateProgressBar(progress);
                }

                m_communication.SetMinusPercentRate(m_config_struct.MinusPercentRate);
                progress += item_progress;
                UpdateProgressBar(progress);

                m_communication.SetPlusPercentRate(m_config_struct.PlusPercentRate);
                progress += item_progress;
                UpdateProgressBar(progress);


                for (byte j = 0; j < m_config_struct.ForeignCurrencyList.Count; j++)
                {
                    m_communication.ForeignCurrencyUpload(j, m_config_struct.ForeignCurrencyList[j].RawRate,
                        m_config_struct.ForeignCurrencyList[j].Name,
                        m_config_struct.ForeignCurrencyList[j].Code,
                        m_config_struct.ForeignCurrencyList[j].Sign,
                        m_config_struct.ForeignCurrencyList[j].SignDirection,
                        m_config_struct.ForeignCurrencyList[j].ThousandsSeparator,
                        m_config_struct.ForeignCurrencyList[j].CentSeparator,
                        m_config_struct.ForeignCurrencyList[j].CentDigitNumber
                        );
                    progress += item_progress;
                    UpdateProgressBar(progress);
                }
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        private void GetAllFiscalization(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                int progress = 0;
                UpdateProgressBar(progress);


                // The code page and header/footer limits are refreshed first because the header
                // loop needs HeaderMaxLines.
                m_code_page = m_communication.GetCodePage();

                m_communication.GetHeaderFooterMsgInfo(out m_config_struct.HeaderMaxLines, out m_config_struct.HeaderMaxBytes, out m_config_struct.HeaderMaxPrintableChars,
                    out m_config_struct.FooterMaxLines, out m_config_struct.FooterMaxBytes, out m_config_struct.FooterMaxPrintableChars);

                // Zero header lines makes this division throw, and the command ends as failed.
                int header_progress = 100 / m_config_struct.HeaderMaxLines;
                m_config_struct.HeaderLinesArray = new string[m_config_struct.HeaderMaxLines];
                for (byte i = 0; i < (m_config_struct.HeaderMaxLines); i++)
                {
                    m_config_struct.HeaderLinesArray[i] = m_communication.HeaderDownload(i);
                    progress += header_progress;
                    UpdateProgressBar(progress);

                }
                // Taxes, user info, merchant info and merchant address follow without progress
                // steps of their own; the bar jumps to 100 once all four are in.
                TaxItemsList = GetTaxItemsList();
                UserInfoItemsList = GetUserInfoList();
                MerchantInfoItemsList = GetMerchantInfoList();
                MerchantAddressInfoItemsList = GetMerchantAddressList();
                progress += header_progress;
                UpdateProgressBar(100);
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }


        }

        /// <summary>
        /// The order is header, tax rates, user info, merchant info, merchant address. Each step
        /// catches its own failure, so later steps still run after an earlier one fails.
        /// </summary>
        private void SetAllFiscalization(DoWorkEventArgs bg_worker_event_args)
        {
            // Each step writes Result itself; a failure in any step makes the whole run FAILED.
            bool StepFailed() => (COMMUNICATION_STATE)bg_worker_event_args.Result == COMMUNICATION_STATE.FAILED;
            // A later step that succeeds writes COMPLETED over an earlier FAILED, so each step's
            // result is folded into this flag right after it runs.
            bool failed = false;
            SetHeaderInfo(bg_worker_event_args);
            failed |= StepFailed();
            SetTaxRates(bg_worker_event_args);
            failed |= StepFailed();
            SetUserInfo(bg_worker_event_args);
            failed |= StepFailed();
            SetMerchantInfo(bg_worker_event_args);
            failed |= StepFailed();
            SetMerchantAddressInfo(bg_worker_event_args);
            // The last step needs no check: when nothing earlier failed, its own Result is the
            // run's result.
            if (failed)
                bg_worker_event_args.Result = COMMUNICATION_STATE.FAILED;
        }

        /// <summary>
        /// Sends the value held in MasterPassword, so the caller sets it before
        /// SET_MASTER_PASSWORD.
        /// </summary>
        private void SetMasterPassword(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                m_communication.SetMasterPassword(m_master_password);
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        /// <summary>
        /// Sends the number and password held in ClerkPass as one pair.
        /// </summary>
        private void SetClerkPassword(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                m_communication.SetClerkPassword(ClerkPass.ClerkNumber, ClerkPass.Password);
                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        private void StartPairingSession(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {
                byte[] nonce;
                int key_available;

                PairedDevice device = new PairedDevice();

                // Two consecutive sequence numbers are drawn, one for the introduction and one for
                // the key message.
                UInt32 sequence_no = GetSequenceNo();
                // The register answers with the nonce, an integer key_available and its serial
                // number, which goes straight into the device record.
                m_communication.DeviceIntroductionAndKeyExchange(sequence_no, GetMachineGuid(), out nonce, out key_available, out device.SerialNumber);
                sequence_no = GetSequenceNo();

                // A new data encryption key goes to the register encrypted with its public key
                // (the modulus and exponent of its introduction), with the key's check value: the
                // encryption of a zero block under the key.
                byte[] key_encrypted, key_check_value;
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                using (Aes aes = Aes.Create())
                {
                    // On a little-endian machine BitConverter gives 01 00 01 00 for 65537;
                    // reversed and stripped of leading zeros this becomes 01 00 01, the big-endian
                    // form RSAParameters expects.
                    byte[] exponent = BitConverter.GetBytes(key_available).Reverse().SkipWhile(b => b == 0).ToArray();
                    rsa.ImportParameters(new RSAParameters() { Modulus = nonce, Exponent = exponent });
                    aes.Mode = CipherMode.ECB;
                    aes.Padding = PaddingMode.None;
                    // Aes.Create makes a random key, 256 bits by default, and that key is the one
                    // stored for the device.
                    device.Key = aes.Key;
                    // Passing false selects PKCS#1 v1.5 padding for the RSA encryption.
                    key_encrypted = rsa.Encrypt(device.Key, false);
                    // ECB with no padding encrypts the zero block as it is, so
                    // KEY_CHECK_VALUE_SIZE must be a multiple of the 16-byte AES block or
                    // TransformFinalBlock throws.
                    key_check_value = aes.CreateEncryptor().TransformFinalBlock(new byte[RMP3_Messages.KEY_CHECK_VALUE_SIZE], 0, RMP3_Messages.KEY_CHECK_VALUE_SIZE);
                }
                m_communication.SendEncrytedKeyGeneratingMessage(sequence_no, GetMachineGuid(), device.SerialNumber, key_encrypted, key_check_value);

                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
                // The pairing is saved only after the key message has been sent; if saving fails,
                // the catch turns the COMPLETED result into FAILED.
                SetPairedDevice(device);
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        private void SendEchoMessage(DoWorkEventArgs bg_worker_event_args)
        {
            try
            {

                UInt32 sequence_no = GetSequenceNo();
                // The serial number comes from the stored pairing, so PAIRING_SESSION must have
                // run for this user first; otherwise GetPairedDevice returns null, the dereference
                // throws, and the command fails.
                m_communication.EchoMessage(sequence_no, GetMachineGuid(), GetPairedDevice().SerialNumber);

                bg_worker_event_args.Result = COMMUNICATION_STATE.COMPLETED;
            }
            catch (Exception e)
            {
                SendFailedEvent(e, bg_worker_event_args);
            }
        }

        /// <summary>
        /// Every failure takes this path. It raises an EXCEPTION progress event at 100 and marks
        /// the run FAILED. The exception stays in m_event_args, where RunWorkerCompleted reads it
        /// back.
        /// </summary>
        private void SendFailedEvent(Exception ex, DoWorkEventArgs bg_worker_event_args)
        {
            m_event_args.Message = COMMUNICATION_MESSAGE.EXCEPTION;
            m_event_args.Exception = ex;
            // The report goes out at 100 percent. ProgressChanged passes it on without clamping
            // and drops it if cancellation is pending.
            m_bg_worker.ReportProgress(100, m_event_args);
            bg_worker_event_args.Result = COMMUNICATION_STATE.FAILED;
        }



        private void PasswordEntry()
        {
            m_password_count++;
        }

        

        /// <summary>
        /// Each report carries its own event object, so the listener sees the progress of that
        /// report. Calls outside a running worker do nothing.
        /// </summary>
        private void UpdateProgressBar(int progress)
        {
            if (m_bg_worker.IsBusy)
            {
                SerialCommunication.SerialEventArgs progress_args = new SerialCommunication.SerialEventArgs();
                progress_args.Message = COMMUNICATION_MESSAGE.UPDATE_PROGRESSBAR;
                progress_args.Progress = progress;
                m_bg_worker.ReportProgress(progress_args.Progress, progress_args);
            }
        }

        /// <summary>
        /// The counter is shared by all instances because it is static. It cycles 1..999999 and
        /// then wraps to 0.
        /// </summary>
        private UInt32 GetSequenceNo()
        {
            // After 999998 the next calls return 999999, then 0, then 1.
            if (m_sequence_number == 999999)
                m_sequence_number = 0;
            else
                m_sequence_number++;
            return m_sequence_number;
        }


 
    }
}
