using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Diagnostics;
using Veltano.PluManager.Communication;
using Veltano.PluManager.Exceptions;


namespace Veltano.PluManager
{
    /// <summary>
    /// Nothing here synchronises access. Overlapping calls on one instance would therefore share
    /// the cached limits, the TimeOutOffset and the status memory.
    /// </summary>
    public class SerialCommunication
    {
        /// <summary>
        /// Carries four kinds of notification through SerialEventArgs.Message. UPDATE_STATUS
        /// carries text, UPDATE_PROGRESSBAR a percentage, forwarded low-level EXCEPTION messages
        /// their status, and COMMUNCATION_SUCCESSFUL ends an operation. Handlers run synchronously
        /// on the raising thread. A Cancel set during a status, progress or exception event is
        /// turned into an EcrCommunicationException by the raising helper.
        /// </summary>
        public event EventHandler<SerialEventArgs> SerialStateChanged;
        /// <summary>
        /// Marker character used inside header and footer strings; each occurrence toggles bold.
        /// Uploads replace it with m_escapes_bold_on or m_escapes_bold_off in alternation, and
        /// downloads turn either escape byte back into it. A text like "●Total●" therefore survives
        /// a download followed by an upload.
        /// </summary>
        private const string BOLD = "●";

        /// <summary>
        /// Escape bytes embedded in the line payload. A download maps both to the same marker, so
        /// the upload side recovers on versus off only from the order of the markers: the first,
        /// third, fifth marker become "on" and the others "off".
        /// </summary>
        private const byte m_escapes_bold_on  = 0x02;
        private const byte m_escapes_bold_off = 0x01;

        /// <summary>
        /// Speed selectors passed unchanged to the set-UART-speed command and to the low-level
        /// SetBaudRate. DownloadAllPlus and GetPluInfo raise the link to HIGH_SPEED for bulk reads.
        /// DownloadAllPlus drops back to LOW_SPEED in its finally block.
        /// </summary>
        private const byte LOW_SPEED = 0;
        private const byte HIGH_SPEED = 4;

        #region COMMAND CODES
        /// <summary>
        /// Command bytes for the device protocol. Each operation passes its byte to SendCommand
        /// and, when data comes back, the same byte to ReceiveCommand.
        /// </summary>
        private const byte m_cmd_plu_info = 0x00;
        private const byte m_cmd_dep_info = 0xD7;
        private const byte m_cmd_dep_list_upload = 0xD6;
        private const byte m_cmd_dep_list_download = 0xD5;
        private const byte m_cmd_set_clerk_password = 0x06;
        private const byte m_cmd_set_master_password = 0x07;
        private const byte m_cmd_head_footer_info = 0x08;
        private const byte m_cmd_header_upload = 0x09;
        private const byte m_cmd_header_download = 0x0A;
        private const byte m_cmd_footer_upload = 0x0B;
        private const byte m_cmd_footer_download = 0x0C;
        private const byte m_cmd_set_printer_intensity = 0x0E;
        private const byte m_cmd_get_printer_intensity = 0x0F;
        private const byte m_cmd_set_barcode_type = 0x10;
        private const byte m_cmd_get_barcode_type = 0x11;
        private const byte m_cmd_set_minus_percent_rate = 0x12;
        private const byte m_cmd_get_minus_percent_rate = 0x13;
        private const byte m_cmd_set_plus_percent_rate = 0x14;
        private const byte m_cmd_get_plus_percent_rate = 0x15;
        private const byte m_cmd_foreign_currency_info = 0x16;
        private const byte m_cmd_foreign_currency_upload = 0x17;
        private const byte m_cmd_foreign_currency_download = 0x18;
        private const byte m_cmd_codepage_info = 0x19;
        private const byte m_cmd_receipt_image_info = 0x1A;
        private const byte m_cmd_receipt_image_upload = 0x1B;
        private const byte m_cmd_receipt_image_download = 0x1C;
        private const byte m_cmd_tax_list_info = 0x1D;
        private const byte m_cmd_tax_list_upload = 0x1E;
        private const byte m_cmd_tax_list_download = 0x1F;
        private const byte m_cmd_get_fw_info = 0x20;
        private const byte m_cmd_set_uart_speed = 0x21;
        /// <summary>
        /// Bulk read used by DownloadAllPlus. Its 12-byte payload holds the first and last PLU
        /// number of a window as decimal text at offsets 0 and 6, and PluParser.ParseCsv parses the
        /// reply.
        /// </summary>
        private const byte m_cmd_plu_csv = 0x22;
        
        /// <summary>
        /// Used by DownloadPluRange with the same 12-byte first/last payload as the CSV read; the
        /// reply goes through PluParser.Parse instead.
        /// </summary>
        private const byte m_cmd_plu_many = 0x23;
        /// <summary>
        /// Used by SetPluItemsRange, which sends a caller-built byte array unchanged.
        /// </summary>
        private const byte m_cmd_plu_insert_many = 0x24;
        private const byte m_cmd_plu_stats = 0x25;
        private const byte m_cmd_get_master_password = 0x26;
        private const byte m_cmd_get_clerk_password = 0x27;
        /// <summary>
        /// Used by UpdatePluItems; the caller supplies the complete payload.
        /// </summary>
        private const byte m_cmd_update_price_stock = 0x28;
        /// <summary>
        /// Used by GetPluInfo in 40-number windows, with replies parsed by
        /// PluParser.ParsePluItemInfo.
        /// </summary>
        private const byte m_cmd_get_plu_info = 0x29;
        private const byte m_cmd_delete_all_plu_items = 0x2A;

        private const byte m_cmd_set_merchant_info = 0x2B;
        private const byte m_cmd_get_merchant_info = 0x2C;

        private const byte m_cmd_set_leasing_param = 0x2D;
        private const byte m_cmd_get_leasing_param = 0x2E;
        private const byte m_cmd_recycle_list_info = 0x30;
        private const byte m_cmd_recycle_list_upload = 0x31;
        private const byte m_cmd_recycle_list_download = 0x32;

        private const byte m_cmd_set_user_info = 0x33;
        private const byte m_cmd_get_user_info = 0x34;
        private const byte m_cmd_set_merchant_address_info = 0x35;
        private const byte m_cmd_get_merchant_address_info = 0x36;
        private const byte m_cmd_set_service_info = 0x37;
        private const byte m_cmd_get_service_info = 0x38;

        /// <summary>
        /// Sent by SetPassword with the PIN property as a two-byte payload.
        /// </summary>
        private const byte m_cmd_set_password = 0x80;
        #endregion

        /// <summary>
        /// Last speed handed to ChangeUartSpeed. It is written before the command is sent, so it
        /// holds the requested value even when the device rejects the change.
        /// </summary>
        private byte m_communication_speed;
        /// <summary>
        /// Cached receipt-header and footer limits, filled by GetHeaderFooterMsgInfo. A value of 0
        /// means "not yet known": HeaderUpload and FooterUpload re-query all six whenever any one
        /// of them is 0. ClearInfos zeroes them to force that query on the next upload.
        /// </summary>
        private int m_head_max_lines;
        /// <summary>
        /// HeaderUpload may raise this cached value to m_head_max_printable_chars. From then on the
        /// length check uses the larger of the two numbers the device reported.
        /// </summary>
        private int m_head_max_bytes;
        private int m_head_max_printable_chars;
        private int m_footer_max_lines;
        private int m_footer_max_bytes;
        private int m_footer_max_printable_chars;
        /// <summary>
        /// Number of currency slots and the maximum currency-name length, including the trailing
        /// NUL. ForeignCurrencyUpload calls ForeignCurrencyInfo to fill them only when either is 0.
        /// </summary>
        private byte m_no_of_currencies;
        private byte m_currency_name_length;
        /// <summary>
        /// PIN value; SetPassword is the only method here that sends it, as two bytes.
        /// </summary>
        private int m_password;
        /// <summary>
        /// Last progress percentage reported; OnProgressChanged(double, double) skips a repeat of
        /// this value. List operations reset it to 0 before starting so that earlier runs do not
        /// suppress their percentages.
        /// </summary>
        private int m_old_progress;
        /// <summary>
        /// Local copy of the cancel request. GetFirmwareInfo reads it to treat a timeout as a user
        /// cancel rather than an error. Other operations only clear the low-level copy when they
        /// start.
        /// </summary>
        private bool m_cancel_pending;
        /// <summary>
        /// Encoding for all device text. The constructor picks ISO-8859-2, a single-byte encoding.
        /// The header and footer code relies on that when it keeps only the first byte produced for
        /// each character.
        /// </summary>
        private Encoding m_encoding;
        /// <summary>
        /// Every command and raw transfer goes through this object. Its status events are forwarded
        /// through m_communication_StatusChanged.
        /// </summary>
        LowLevelCommunication m_low_level_communication;
        /// <summary>
        /// Last status string sent to listeners; OnProgressChanged(string) skips an identical
        /// string. It is null until ClearStatus sets it to empty.
        /// </summary>
        string m_old_com_status;

        /// <summary>
        /// Holds the result of GetFirmwareInfo: the device name and a two-part version read as
        /// decimal text.
        /// </summary>
        public struct FirmwareInfo
        {
            public string Name;
            public int VersionMajor;
            public int VersionMinor;
        }
        /// <summary>
        /// Reused storage for GetFirmwareInfo. Because FirmwareInfo is a struct, each return hands
        /// the caller a copy, and later calls overwrite only this field.
        /// </summary>
        private SerialCommunication.FirmwareInfo m_fw_info_struct;

        /// <summary>
        /// Argument object for SerialStateChanged. Message selects which of Status or Progress
        /// carries data. Cancel is the only field read back after the handlers return.
        /// </summary>
        public class SerialEventArgs : EventArgs
        {
            public SerialEventArgs() { }

            public COMMUNICATION_MESSAGE Message;
            public bool Cancel;
            public Exception Exception;
            public string Status;
            public int Progress;
        }

        /// <summary>
        /// Sets all local state before creating the low-level object, then subscribes to its status
        /// events. The TimeOutOffset of 1000.0 applies only until the first method that writes its
        /// own value.
        /// </summary>
        public SerialCommunication(string port)
        {
            m_cancel_pending = false;
            m_communication_speed = LOW_SPEED;
            m_encoding = Encoding.GetEncoding("ISO-8859-2"); 
            m_password = 0;
            // Zeroes the cached limits so the first header, footer or currency upload queries the
            // device.
            ClearInfos();

            m_low_level_communication = new LowLevelCommunication(port);
            m_low_level_communication.TimeOutOffset = 1000.0;
            //Register Callback
            m_low_level_communication.StatusChanged += m_communication_StatusChanged;
        }

        /// <summary>
        /// Bridges low-level status events to SerialStateChanged. UPDATE_STATUS becomes a
        /// status-text event, subject to duplicate suppression, and EXCEPTION becomes a full event;
        /// any other message is dropped. If a handler sets Cancel, the resulting exception is
        /// thrown inside the low-level code that raised the event. Unless that code catches it, it
        /// travels up through whatever call was running.
        /// </summary>
        void m_communication_StatusChanged(object sender, LowLevelCommunication.LowLevelEventArgs e)
        {
            switch (e.Message)
            {
                case COMMUNICATION_MESSAGE.UPDATE_STATUS:
                    OnProgressChanged(e.Status);
                    break;
                case COMMUNICATION_MESSAGE.EXCEPTION:
                    OnExceptionOccurred(e);
                    break;

                default:
                    break;
            }            
        }

        /// <summary>
        /// Passes straight through to the low-level object; nothing is cached here.
        /// </summary>
        public string Port
        {
            get
            {
                return m_low_level_communication.Port;
            }
            set
            {
                m_low_level_communication.Port = value;
            }
        }

        /// <summary>
        /// Stored only; SetPassword reads it when sending the password command.
        /// </summary>
        public int PIN
        {
            get
            {
                
                return m_password;
            }
            set
            {
                m_password = value;
            }
        }

        /// <summary>
        /// Write-only; sets both the local and the low-level flag. Most operations reset only the
        /// low-level flag to false as they start. The local flag therefore stays set until
        /// GetFirmwareInfo consumes a cancelled timeout or the caller writes false.
        /// </summary>
        public bool CancelPending
        {
            set
            {
                m_cancel_pending = value;
                m_low_level_communication.CancelPending = value;
            }
        }

        /// <summary>
        /// Forces the next HeaderUpload, FooterUpload or ForeignCurrencyUpload to re-read the
        /// device limits instead of reusing cached ones.
        /// </summary>
        public void ClearInfos()
        {
            m_head_max_lines = 0;
            m_head_max_bytes = 0;
            m_head_max_printable_chars = 0;
            m_footer_max_lines = 0;
            m_footer_max_bytes = 0;
            m_footer_max_printable_chars = 0;
            m_no_of_currencies = 0;
            m_currency_name_length = 0;            
        }

        /// <summary>
        /// Resets duplicate suppression, so the next status string and progress value are raised
        /// even if they equal earlier ones. A status of "" would still be skipped.
        /// </summary>
        public void ClearStatus()
        {
            m_old_com_status = "";
            m_old_progress = 0;
        }

        /// <summary>
        /// Sends a three-byte payload: the clerk number in byte 0 and the password at offset 1,
        /// laid out by DataConvertor.InsertUInt16IntoByteArray. The cast keeps only the low 8 bits
        /// of clerk, so clerk 257 is sent as 1. Nothing is read back; success is signalled only by
        /// the event at the end.
        /// </summary>
        public void SetClerkPassword(uint clerk, ushort password)
        {                       
            try
            {
                // Raised before anything is sent, so if a handler cancels here the command never
                // goes out.
                OnProgressChanged(SerialCommunicationRes.SET_CLERK_PW);
                // Clears a cancel left over from an earlier operation so it cannot abort this one.
                m_low_level_communication.CancelPending = false;

                byte[] data = new byte[3];
                data[0] = (byte)clerk;
                DataConvertor.InsertUInt16IntoByteArray(data, 1, password);
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_set_clerk_password, data, true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    // CheckError throws a more specific exception for the device error codes it
                    // knows. Only when it returns does the generic connection-failure exception
                    // below apply.
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.SET_CLERK_PW_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: SetClerkPassword() / ErrorCode: " + error.ToString(), error);
                }
            }
            catch (TimeoutException e)
            {
                // TimeoutException is the only exception converted here. Exceptions from
                // CheckError, the generic throw above and event handlers propagate unchanged.
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: SetClerkPassword() / TimeoutException: " + e.StackTrace);
            }

            // Reached only when nothing above threw, so listeners receive COMMUNCATION_SUCCESSFUL
            // as the last event of the operation. The same block ends most public operations in
            // this class.
            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Sends the password as a two-byte value from DataConvertor.ConvertData2ByteArray. Like
        /// SetClerkPassword, it reads no reply data.
        /// </summary>
        public void SetMasterPassword(ushort password)
        {

            try
            {
                OnProgressChanged(SerialCommunicationRes.SET_MASTER_PW);
                m_low_level_communication.CancelPending = false;

                byte[] data = DataConvertor.ConvertData2ByteArray(password, 2);
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_set_master_password, data, true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.SET_MASTER_PW_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: SetMasterPassword() / ErrorCode: ", error);
                }
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: SetMasterPassword() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Writes one receipt-header line. It first makes sure the device limits are known and
        /// rejects a line index at or beyond the header line count. Lines are zero-based, so with 6
        /// lines the valid range is 0 to 5. It then rejects text longer than the larger of the byte
        /// and printable-character limits. The text is encoded one byte per character, bold markers
        /// become escape bytes, and the frame sent is the line index, the text bytes and a closing
        /// 0x00.
        /// </summary>
        public void HeaderUpload(byte line, string message)
        {

            // Done before the optional limit query, which is the first command this call may send.
            m_low_level_communication.CancelPending = false;
            //request info about maxbytes,maxlines and printablechars, if not already done
            if (m_head_max_lines == 0 || m_head_max_bytes == 0 || m_head_max_printable_chars == 0 || m_footer_max_lines == 0 || m_footer_max_bytes == 0 || m_footer_max_printable_chars == 0)
                GetHeaderFooterMsgInfo(out m_head_max_lines, out m_head_max_bytes, out m_head_max_printable_chars, out m_footer_max_lines, out m_footer_max_bytes, out m_footer_max_printable_chars);

            //if size of receipt header exceed or reached bounderies -> look for correct arguments
            if (line >= m_head_max_lines)
                throw new EcrCommunicationException(SerialCommunicationRes.INVALID_ARGUMENT, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: HeaderUpload() / Invalid Argument line (" + line + "/" + m_head_max_lines + ")");
            
            // The length limit becomes the larger of the two reported numbers, written back into
            // the cache. For example, with 24 bytes and 32 printable characters reported, the
            // cache now holds 32 and later uploads compare against 32.
            if (m_head_max_printable_chars > m_head_max_bytes)
                m_head_max_bytes = m_head_max_printable_chars;

            // Counts characters before encoding, bold markers included. With a limit of 32, thirty
            // letters plus two markers pass, and they become exactly 32 payload bytes because
            // every character, marker or not, turns into one byte.
            if (message.Length > m_head_max_bytes)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.INVALID_ARGUMENT, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: HeaderUpload() / Invalid Argument chars (" + message.Length + "/" + m_head_max_bytes + ")");
            }

            // Collects the encoded text without the line byte and terminator, which are added once
            // its length is known.
            List<byte> send_bytes_list = new List<byte>();
            bool bold_mode = false;               
            int i;

            for (i = 0; i < message.Length; i++)
            {
                // BOLD is a one-character string, so comparing the character's string form matches
                // exactly that marker.
                if (message[i].ToString() == BOLD)
                {
                    // Alternates escapes; the first marker switches bold on.
                    if (!bold_mode)
                        send_bytes_list.Add(m_escapes_bold_on);
                    else
                        send_bytes_list.Add(m_escapes_bold_off);
                    // An odd number of markers leaves bold switched on with no closing escape
                    // sent; nothing here adds one.
                    bold_mode = !bold_mode;
                }
                else
                {                    
                    // Only the first byte from GetBytes is kept. With the single-byte ISO-8859-2
                    // encoding that is the whole character. A character the encoding cannot
                    // represent comes out as the encoder's replacement byte.
                    send_bytes_list.Add(m_encoding.GetBytes(message[i].ToString())[0]);
                }
            }

            byte[] send_text = send_bytes_list.ToArray();
            byte[] send_bytes = new byte[send_text.Length + 2]; 
            send_bytes[0] = line;
            for (i = 0; i < send_text.Length; i++)
                send_bytes[1 + i] = send_text[i];
            // After the copy loop i equals send_text.Length, so 1 + i is the final slot of the
            // array.
            send_bytes[1+i] = 0x00; //termination


            try
            {
                OnProgressChanged(SerialCommunicationRes.HEADER_UPLOAD + (line + 1));
                // Sets no TimeOutOffset of its own. If the limit query ran, it left 250; otherwise
                // the previous operation's value applies.
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_header_upload, send_bytes, true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    // Reached only for codes that CheckError does not map.
                    throw new EcrCommunicationException(true, SerialCommunicationRes.HEADER_UPLOAD_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: HeaderUpload() / ErrorCode: " + error.ToString(), error);
                }
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: HeaderUpload() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }          
        }

        /// <summary>
        /// Reads one header line; the request is just the line index. Each reply byte is decoded
        /// separately, and either escape byte becomes the bold marker. All NUL characters are
        /// stripped afterwards, so the terminator and any zero padding disappear from the returned
        /// text.
        /// </summary>
        public string HeaderDownload(byte line_no)
        {           
            string message;

            try
            {
                OnProgressChanged(SerialCommunicationRes.HEADER_DOWNLOAD + (line_no + 1));
                m_low_level_communication.CancelPending = false;
                // This value stays in effect for later operations that do not set their own.
                m_low_level_communication.TimeOutOffset = 250;
                byte[] send_bytes = { line_no };
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_header_download, send_bytes, true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.HEADER_DOWNLOAD_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: HeaderDownload(line) / ErrorCode: " + error.ToString(), error);
                }
                // Read with the same command byte that was sent.
                List<byte> read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_header_download);
                message = "";
                for (int i = 0; i < read_bytes.Count; i++)
                {
                    // Checked before decoding, so the escape bytes never pass through m_encoding.
                    if (read_bytes[i] == m_escapes_bold_on || read_bytes[i] == m_escapes_bold_off)
                        message += BOLD;                        
                    else
                        message += m_encoding.GetString(read_bytes.ToArray(), i, 1);
                }
                // Removes NULs anywhere in the string, not only at the end.
                message = message.Replace("\0", "");
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: HeaderDownload() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

            return message;
        }

        /// <summary>
        /// Same flow and frame as HeaderUpload, checked against the footer limits. The status is
        /// raised before the limit query here, so when the limits are unknown the next status seen
        /// is the query's own.
        /// </summary>
        public void FooterUpload(byte line, string message)
        {
            OnProgressChanged(SerialCommunicationRes.FOOTER_UPLOAD + (line + 1));
            m_low_level_communication.CancelPending = false;
            //request info about maxbytes,maxlines and printablechars, if not already done
            if (m_head_max_lines == 0 || m_head_max_bytes == 0 || m_head_max_printable_chars == 0 || m_footer_max_lines == 0 || m_footer_max_bytes == 0 || m_footer_max_printable_chars == 0)
                GetHeaderFooterMsgInfo(out m_head_max_lines, out m_head_max_bytes, out m_head_max_printable_chars, out m_footer_max_lines, out m_footer_max_bytes, out m_footer_max_printable_chars);

            //if size of receipt header exceed or reached bounderies -> look for correct arguments
            if (line >= m_footer_max_lines)
                throw new EcrCommunicationException(SerialCommunicationRes.INVALID_ARGUMENT, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: FooterUpload() / Invalid Argument line (" + line + "/" + m_footer_max_lines + ")");

            // The larger of footer bytes and printable characters becomes the cached byte limit,
            // exactly as for the header.
            if (m_footer_max_printable_chars > m_footer_max_bytes)
                m_footer_max_bytes = m_footer_max_printable_chars;

            // A rejected footer throws before any byte is sent, though the limit query may already
            // have run.
            if (message.Length > m_footer_max_bytes)
                throw new EcrCommunicationException(SerialCommunicationRes.INVALID_ARGUMENT, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: FooterUpload() / Invalid Argument chars " + message.Length + "/" + m_footer_max_bytes + ")");

            List<byte> send_bytes_list = new List<byte>();
            bool bold_mode = false;
            int i;

            // Same bold toggling as the header: first marker on, second off, and so on.
            for (i = 0; i < message.Length; i++)
            {
                if (message[i].ToString() == BOLD)
                {
                    if (!bold_mode)
                        send_bytes_list.Add(m_escapes_bold_on);
                    else
                        send_bytes_list.Add(m_escapes_bold_off);
                    bold_mode = !bold_mode;
                }
                else
                {
                    send_bytes_list.Add(m_encoding.GetBytes(message[i].ToString())[0]);
                }
            }
            byte[] send_text = send_bytes_list.ToArray();
            // Line byte plus text plus terminator, so a 10-character footer is sent as 12 bytes.
            byte[] send_bytes = new byte[send_text.Length + 2];
            send_bytes[0] = line;
            for (i = 0; i < send_text.Length; i++)
                send_bytes[1 + i] = send_text[i];
            send_bytes[1 + i] = 0x00; //termination

            try
            {
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_footer_upload, send_bytes, true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.FOOTER_UPLOAD_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: FooterUpload() / ErrorCode: " + error.ToString(), error);
                }
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: FooterUpload() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Reads one footer line with the same decoding as HeaderDownload. Escape bytes become
        /// markers, other bytes go through m_encoding one at a time, and NULs are removed.
        /// </summary>
        public string FooterDownload(byte line_no)
        {
            OnProgressChanged(SerialCommunicationRes.FOOTER_DOWNLOAD + (line_no + 1).ToString());
            string message;

            try
            {
                m_low_level_communication.CancelPending = false;
                // Left at 250 for later calls that set nothing.
                m_low_level_communication.TimeOutOffset = 250;
                byte[] send_bytes = { line_no };
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_footer_download, send_bytes, true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.FOOTER_DOWNLOAD_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: FooterDownload() / ErrorCode: " + error.ToString(), error);
                }
                List<byte> read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_footer_download);
                message = "";
                for (int i = 0; i < read_bytes.Count; i++)
                {
                    if (read_bytes[i] == m_escapes_bold_on || read_bytes[i] == m_escapes_bold_off)
                        message += BOLD;
                    else
                        message += m_encoding.GetString(read_bytes.ToArray(), i, 1);
                }
                message = message.Replace("\0", "");
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: FooterDownload() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

            return message;
        }

        /// <summary>
        /// Sends the single leasing parameter byte. The TimeOutOffset of 30000 + 75000 = 105000
        /// matches the bulk uploads. It remains in force for any following operation that does not
        /// set its own.
        /// </summary>
        public void SetLeasing(byte leasing_param)
        {            
            byte[] send_bytes = { leasing_param };
            m_low_level_communication.CancelPending = false;
            try
            {
                OnProgressChanged(SerialCommunicationRes.SET_LEASING_PARAM);
                m_low_level_communication.TimeOutOffset = 30000 + 75000;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_set_leasing_param, send_bytes, true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.SET_LEASING_PARAM_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: SetPrintIntensity() / ErrorCode: " + error.ToString(), error);
                }
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: SetPrintIntensity() / TimeoutException: " + e.StackTrace);
            }
            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Sends one intensity byte with no range check here; an error reply from the device goes
        /// through CheckError. It sets no TimeOutOffset, so it inherits the previous one.
        /// </summary>
        public void SetPrintIntensity(byte intensity)
        {
            byte[] send_bytes = { intensity };
            m_low_level_communication.CancelPending = false;
            try
            {
                OnProgressChanged(SerialCommunicationRes.SET_PRINTER_INTENSITY);
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_set_printer_intensity, send_bytes, true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.SET_PRINTER_INTENSITY_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: SetPrintIntensity() / ErrorCode: " + error.ToString(), error);
                }
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: SetPrintIntensity() / TimeoutException: " + e.StackTrace);
            }
            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Returns the first reply byte. An empty reply makes the indexer at the end throw
        /// ArgumentOutOfRangeException, which is not wrapped because only TimeoutException is
        /// caught.
        /// </summary>
        public byte GetLeasing()
        {
            List<byte> read_bytes;
            try
            {
                OnProgressChanged(SerialCommunicationRes.GET_LEASING_PARAM);
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_get_leasing_param, new byte[0], true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.GET_LEASING_PARAM_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: GetPrintIntensity(line) / ErrorCode: " + error.ToString(), error);
                }
                read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_get_leasing_param);
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetPrintIntensity() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

            return read_bytes[0];
        }

        /// <summary>
        /// Same request-reply shape as GetLeasing: empty payload and a 250 offset. The first reply
        /// byte is returned and any further bytes are ignored.
        /// </summary>
        public byte GetPrintIntensity()
        {
            List<byte> read_bytes;
            try
            {
                OnProgressChanged(SerialCommunicationRes.GET_PRINTER_INTENSITY);
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_get_printer_intensity, new byte[0], true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.GET_PRINTER_INTENSITY_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: GetPrintIntensity(line) / ErrorCode: " + error.ToString(), error);
                }
                read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_get_printer_intensity);
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetPrintIntensity() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

            return read_bytes[0];
        }

        /// <summary>
        /// Payload is [start_code, type]. GetBarcodeType sends the same start_code alone to read
        /// the type back.
        /// </summary>
        public void SetBarcodeType(byte start_code, byte type)
        {
            m_low_level_communication.CancelPending = false;
            byte[] send_bytes = { start_code, type };
            try
            {
                OnProgressChanged(SerialCommunicationRes.SET_BARCODE_START_CODE);
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_set_barcode_type, send_bytes, true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.SET_BARCODE_TYPE_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: SetBarcodeType() / ErrorCode: " + error.ToString(), error);
                }
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: SetBarcodeType() / TimeoutException: " + e.StackTrace);
            }
            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Asks for the type bound to start_code and returns the first reply byte.
        /// </summary>
        public byte GetBarcodeType(byte start_code)
        {            
            List<byte> read_bytes;
            try
            {
                byte[] send_bytes = { start_code };
                OnProgressChanged(SerialCommunicationRes.GET_BARCODE_START_CODE);
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_get_barcode_type, send_bytes, true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {                    
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.GET_BARCODE_START_CODE, SerialCommunicationRes.CHECK_CONNECTION, "Function: GetBarcodeType() / ErrorCode: " + error.ToString(), error);
                }
                read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_get_barcode_type);
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetBarcodeType() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

            return read_bytes[0];
        }

        /// <summary>
        /// The rate goes out as two bytes from ConvertData2ByteArray. GetMinusPercentRate decodes
        /// two bytes with ConvertByteArray2Data, so both directions follow DataConvertor's byte
        /// order.
        /// </summary>
        public void SetMinusPercentRate(ushort rate)
        {
            byte[] send_bytes = DataConvertor.ConvertData2ByteArray(rate, 2);
            m_low_level_communication.CancelPending = false;
            try
            {
                OnProgressChanged(SerialCommunicationRes.SET_MINUS_PERCENT_RATE);
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_set_minus_percent_rate, send_bytes, true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.SET_MINUS_PERCENT_RATE_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: SetMinusPercentRate() / ErrorCode: " + error.ToString(), error);
                }
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: SetMinusPercentRate() / TimeoutException: " + e.StackTrace);
            }
            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Decodes reply bytes 0 and 1 and narrows the result to ushort; any bytes after the first
        /// two are ignored.
        /// </summary>
        public ushort GetMinusPercentRate()
        {
            ushort rate;
            try
            {
                OnProgressChanged(SerialCommunicationRes.GET_MINUS_PERCENT_RATE);
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_get_minus_percent_rate, new byte[0], true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.GET_MINUS_PERCENT_RATE_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: GetMinusPercentRate() / ErrorCode: " + error.ToString(), error);
                }
                List<byte> read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_get_minus_percent_rate);
                rate = (ushort)(DataConvertor.ConvertByteArray2Data(read_bytes.ToArray(), 0, 2));
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetMinusPercentRate() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

            return rate;
        }

        /// <summary>
        /// Same two-byte encoding as SetMinusPercentRate, sent with the plus-rate command.
        /// </summary>
        public void SetPlusPercentRate(ushort rate)
        {
            byte[] send_bytes = DataConvertor.ConvertData2ByteArray(rate, 2);
            m_low_level_communication.CancelPending = false;

            try
            {
                OnProgressChanged(SerialCommunicationRes.SET_PLUS_PERCENT_RATE);
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_set_plus_percent_rate, send_bytes, true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.SET_PLUS_PERCENT_RATE_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: SetPlusPercentRate() / ErrorCode: " + error.ToString(), error);
                }
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: SetPlusPercentRate() / TimeoutException: " + e.StackTrace);
            }
            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Mirror of GetMinusPercentRate for the plus rate.
        /// </summary>
        public ushort GetPlusPercentRate()
        {
            ushort rate;
            try
            {
                OnProgressChanged(SerialCommunicationRes.GET_PLUS_PERCENT_RATE);
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_get_plus_percent_rate, new byte[0], true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.GET_PLUS_PERCENT_RATE_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: GetPlusPercentRate() / ErrorCode: " + error.ToString(), error);
                }
                List<byte> read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_get_plus_percent_rate);
                rate = (ushort)(DataConvertor.ConvertByteArray2Data(read_bytes.ToArray(), 0, 2));
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetPlusPercentRate() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

            return rate;
        }

        /// <summary>
        /// Writes one foreign-currency slot. The slot limits are queried once and cached, and the
        /// zero-based index must be below the slot count. The payload is 19 + name-length bytes
        /// built at fixed offsets: index at 0, rate at 1–8, name from 9, code at 13–14, sign from
        /// 15, sign_dir at 19, separators at 20 and 21, and cent_dig_no at 22. With a name length
        /// of 4 that is exactly 23 bytes, ending at offset 22.
        /// </summary>
        public void ForeignCurrencyUpload(byte index, ulong rate, string name, Int16 code, string sign, byte sign_dir, char th_separ, char cent_separ, byte cent_dig_no)
        {

            try
            {
                // The raw zero-based index is appended to the status text, unlike the header and
                // footer methods, which add 1.
                OnProgressChanged(SerialCommunicationRes.FOREIGN_CURRENCY_UPLOAD + index);
                m_low_level_communication.CancelPending = false;
                // Either cached value being 0 triggers a fresh query. ForeignCurrencyInfo writes
                // both cache fields directly through its out parameters.
                if (m_no_of_currencies == 0 || m_currency_name_length == 0)
                    ForeignCurrencyInfo(out m_no_of_currencies, out m_currency_name_length);

                if (index >= m_no_of_currencies)
                    throw new EcrCommunicationException(SerialCommunicationRes.INVALID_ARGUMENT, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: ForeignCurrencyUpload() / Invalid Argument index " + index + "/" + m_no_of_currencies + ")");

                // PadLeft never shortens a string. A name already longer than the limit is left
                // unchanged, and the length check below decides.
                if (name.Length > m_currency_name_length)
                {
                    name = name.PadLeft(m_currency_name_length - 1);
                }
                // Strips embedded NULs and appends exactly one, so the stored name is always
                // NUL-terminated. With a limit of 4, "EUR" becomes "EUR\0" (4 characters,
                // accepted), while "EURO" becomes "EURO\0" (5, rejected).
                name = name.Replace("\0", "");
                name += "\0";
                if (name.Length > m_currency_name_length)
                {
                    throw new EcrCommunicationException(SerialCommunicationRes.INVALID_ARGUMENT, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: ForeignCurrencyUpload() / Invalid Argument length " + name.Length + "/" + m_currency_name_length + ")");

                }
                byte[] bytes = new byte[19 + m_currency_name_length];
                
                bytes[0] = index;
                byte[] converted_bytes;
                // BitConverter uses the machine's byte order, so the eight rate bytes are
                // little-endian on the common .NET platforms.
                converted_bytes = BitConverter.GetBytes(rate);
                Array.Copy(converted_bytes, 0, bytes, 1, converted_bytes.Length);
                
                // Copies one byte per name character; with the single-byte encoding, the character
                // count equals the byte count.
                converted_bytes = m_encoding.GetBytes(name);
                int i;
                for(i = 0; i < name.Length; i++)
                {                                       
                    bytes[9 + i] = converted_bytes[i];
                }
                                
                // Two bytes of code at 13–14, again in machine byte order.
                converted_bytes = BitConverter.GetBytes(code);
                Array.Copy(converted_bytes, 0, bytes, 13, converted_bytes.Length);
                // Encoded sign bytes start at 15. Up to four bytes fit before sign_dir at 19, and
                // unused bytes keep the zero the new array started with.
                converted_bytes = m_encoding.GetBytes(sign);
                Array.Copy(converted_bytes, 0, bytes, 15, converted_bytes.Length);
                bytes[19] = sign_dir;
                // BitConverter.GetBytes(char) yields the two bytes of the UTF-16 code, not
                // m_encoding output. The copy at 20 is followed by cent_separ at 21, so each later
                // write overwrites the previous high byte. Byte 22 is finally set to cent_dig_no.
                // The frame therefore holds the low byte of each separator's code at 20 and 21.
                converted_bytes = BitConverter.GetBytes(th_separ);
                Array.Copy(converted_bytes, 0, bytes, 20, converted_bytes.Length);
                converted_bytes = BitConverter.GetBytes(cent_separ);
                Array.Copy(converted_bytes, 0, bytes, 21, converted_bytes.Length);
                bytes[22] = cent_dig_no;              

                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_foreign_currency_upload, bytes, true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.FOREIGN_CURRENCY_UPLOAD_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: ForeignCurrencyUpload() / ErrorCode: " + error.ToString(), error);
                }
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadDepartment() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Reads one foreign-currency slot and splits the reply at fixed widths: 8 bytes rate, 4
        /// name, 2 code, 4 sign, then one byte each for sign direction, thousands separator, cent
        /// separator and cent digits. That is 22 bytes in all, the upload layout without the
        /// leading index byte. Each field is removed from the list after reading, so every GetRange
        /// starts at 0.
        /// </summary>
        public void ForeignCurrencyDownload(byte index, out ulong rate, out string name, out Int16 code, out string sign, out byte sign_dir, out char th_separ, out char cent_separ, out byte cent_dig_no)
        {

            try
            {
                OnProgressChanged(SerialCommunicationRes.FOREIGN_CURRENCY_DOWNLOAD + index);
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;
                byte[] send_bytes = { index };
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_foreign_currency_download, send_bytes, true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.FOREIGN_CURRENCY_DOWNLOAD_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: ForeignCurrencyDownload() / ErrorCode: " + error.ToString(), error);
                }

                List<byte> read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_foreign_currency_download);

                // Rate read in machine byte order, matching how ForeignCurrencyUpload wrote it.
                rate = BitConverter.ToUInt64(read_bytes.GetRange(0, 8).ToArray(), 0);
                read_bytes.RemoveRange(0, 8);
                name = m_encoding.GetString(read_bytes.GetRange(0, 4).ToArray());
                // NUL padding is removed, so a three-letter name comes back without its
                // terminator.
                name = name.Replace("\0", "");                 
                read_bytes.RemoveRange(0, 4);
                code = BitConverter.ToInt16(read_bytes.GetRange(0, 2).ToArray(), 0);
                read_bytes.RemoveRange(0, 2);
                sign = m_encoding.GetString(read_bytes.GetRange(0, 4).ToArray());
                sign = sign.Replace("\0", "");
                read_bytes.RemoveRange(0, 4);
                sign_dir = read_bytes.GetRange(0, 1)[0];
                read_bytes.RemoveRange(0, 1);
                th_separ = m_encoding.GetChars(read_bytes.GetRange(0, 1).ToArray())[0];
                read_bytes.RemoveRange(0, 1);
                cent_separ = m_encoding.GetChars(read_bytes.GetRange(0, 1).ToArray())[0];
                read_bytes.RemoveRange(0, 1);
                // A reply shorter than 22 bytes makes one of the GetRange calls throw
                // ArgumentException, which is not caught here.
                cent_dig_no = read_bytes.GetRange(0, 1)[0];
                read_bytes.RemoveRange(0, 1);
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: ForeignCurrencyDownload() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Reads a four-byte value and only returns it. m_encoding is not changed here; SetCodePage
        /// is the method that switches it.
        /// </summary>
        public UInt32 GetCodePage()
        {
            uint code_page;
            try
            {
                OnProgressChanged(SerialCommunicationRes.GET_CODE_PAGE);
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_codepage_info, new byte[0], true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.GET_CODE_PAGE_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: GetCodePage() / ErrorCode: " + error.ToString(), error);
                }
                List<byte> read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_codepage_info);
                // Four bytes from offset 0, decoded by DataConvertor and cast to uint.
                code_page = (uint)DataConvertor.ConvertByteArray2Data(read_bytes.ToArray(), 0, 4); 
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetCodePage() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

            return code_page;
        }

        /// <summary>
        /// Width comes from reply bytes 0–1 and height from bytes 2–3, both decoded by
        /// ConvertByteArray2Data.
        /// </summary>
        public void GetImageInfo(out int width, out int height)
        {            
            try
            {
                OnProgressChanged(SerialCommunicationRes.GET_RECEIPT_IMAGE_INFO);
                m_low_level_communication.CancelPending = false;                
                m_low_level_communication.TimeOutOffset = 250;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_receipt_image_info, new byte[0], true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.GET_RECEIPT_IMAGE_INFO_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: GetImageInfo() / ErrorCode: " + error.ToString(), error);
                }
                List<byte> read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_receipt_image_info);
                width = DataConvertor.ConvertByteArray2Data(read_bytes.ToArray(), 0, 2);
                height = DataConvertor.ConvertByteArray2Data(read_bytes.ToArray(), 2, 2);                
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetImageInfo() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Sends the caller's array as the whole payload, with no size check against GetImageInfo.
        /// </summary>
        public void ImageUpload(byte[] image_array)
        {

            try
            {
                OnProgressChanged(SerialCommunicationRes.RECEIPT_IMAGE_UPLOAD);
                m_low_level_communication.CancelPending = false;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_receipt_image_upload, image_array, true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.RECEIPT_IMAGE_UPLOAD_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: ImageUpload() / ErrorCode: " + error.ToString(), error);
                }
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: ImageUpload() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Requests one chunk of the stored receipt image by its index byte and returns the raw
        /// reply bytes; combining chunks is left to the caller.
        /// </summary>
        public void ImageDownload(out byte[] image_array, byte chunk)
        {
            byte[] bytes = { chunk };

            try
            {
                OnProgressChanged(SerialCommunicationRes.RECEIPT_IMAGE_DOWNLOAD);
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_receipt_image_download, bytes, true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.RECEIPT_IMAGE_DOWNLOAD_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: ImageDownload() / ErrorCode: " + error.ToString(), error);
                }
                List<byte> read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_receipt_image_download);
                // The reply list is copied as-is into a new array.
                image_array = read_bytes.ToArray();

            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: ImageDownload() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Resets the progress memory, runs GetTaxInfo and returns only the entry count. Listeners
        /// see COMMUNCATION_SUCCESSFUL twice, once from GetTaxInfo and once from here.
        /// </summary>
        public int GetTaxEntryCount()
        {
            int tax_entries;
            int tax_size;
            try
            {
                OnProgressChanged(SerialCommunicationRes.GET_TAX_LIST_COUNT);
                m_low_level_communication.CancelPending = false;
                m_old_progress = 0;

                GetTaxInfo(out tax_entries, out tax_size);
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetTaxEntryCount() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

            return tax_entries;
        }

        /// <summary>
        /// Downloads the whole tax table as raw bytes. The device must first report exactly 7
        /// entries of 4 bytes, and the reply must then be exactly 7 × 4 = 28 bytes. Any other shape
        /// is rejected with TAX_LIST_INVALID, so a returned array always has 28 bytes.
        /// </summary>
        public byte[] DownloadTax()
        {
            Console.WriteLine("DownloadTax");
            List<byte> read_bytes;
            try
            {
                OnProgressChanged(SerialCommunicationRes.TAX_LIST_DOWNLOAD);
                // Replaced by the ReceiveCommand result below.
                read_bytes = new List<byte>();
                read_bytes.Clear();
                m_low_level_communication.CancelPending = false;
                // GetTaxInfo sends its own query under this 250 and then sets 2000, so the
                // download command below actually runs with 2000.
                m_low_level_communication.TimeOutOffset = 250;

                int tax_entries;                
                int tax_size;
                int expected_bytes;
                GetTaxInfo(out tax_entries, out tax_size);

                Console.WriteLine("Tax size: " + tax_entries);

                // The fixed counts are checked before the download is requested, so an
                // incompatible device fails without a table transfer.
                if (tax_entries != 7)
                    throw new EcrCommunicationException(true, SerialCommunicationRes.TAX_LIST_INVALID, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: DownloadTax() / Tax info differs (Entries " + tax_entries + "/" + 7 + ")");

                if (tax_size != 4)
                    throw new EcrCommunicationException(true, SerialCommunicationRes.TAX_LIST_INVALID, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: DownloadTax() / Tax info differs (Size " + tax_size + "/" + 4 + ")");

                expected_bytes = tax_size * tax_entries;

                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_tax_list_download, new byte[0], true);

                if (error != LowLevelCommunication.ErrorCode.OK)
                {                    
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.TAX_LIST_DOWNLOAD_FAILED, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: DownloadTax() / ErrorCode: " + error.ToString());
                }             
                read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_tax_list_download);

                // The received table is checked against the 28 bytes only after the transfer, so a
                // reply of the wrong size still costs the full exchange.
                if (read_bytes.Count != expected_bytes)
                    throw new EcrCommunicationException(true, SerialCommunicationRes.TAX_LIST_INVALID, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: DownloadTax() / Received Tax has wrong size (Size " + expected_bytes + "/" + read_bytes.Count + ")");

            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadTax() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

            return read_bytes.ToArray();
        }

        /// <summary>
        /// Same shape as DownloadTax, for the recycle table. The device must report 100 entries of
        /// 25 bytes, and the reply must be 100 × 25 = 2500 bytes. Errors reuse the tax-list
        /// resource strings.
        /// </summary>
        public byte[] DownloadRecycle()
        {
            System.Console.WriteLine("Downloadrecycle");
            List<byte> read_bytes;
            try
            {
                OnProgressChanged(SerialCommunicationRes.TAX_LIST_DOWNLOAD);
                read_bytes = new List<byte>();
                read_bytes.Clear();
                m_low_level_communication.CancelPending = false;
                // As in DownloadTax, GetRecycleInfo replaces this with 2000 after its own send.
                m_low_level_communication.TimeOutOffset = 250;

                int recycle_entries;
                int recycle_size;
                int expected_bytes;
                GetRecycleInfo(out recycle_entries,out recycle_size);
                System.Console.WriteLine("recycle_entries: " + recycle_entries.ToString());

                if (recycle_entries != 100)
                    throw new EcrCommunicationException(true, SerialCommunicationRes.TAX_LIST_INVALID, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: DownloadTax() / Tax info differs (Entries " + recycle_entries + "/" + 100 + ")");

                if (recycle_size != 25)
                    throw new EcrCommunicationException(true, SerialCommunicationRes.TAX_LIST_INVALID, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: DownloadTax() / Tax info differs (Size " + recycle_size + "/" + 21 + ")");

                expected_bytes = recycle_size * recycle_entries;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_recycle_list_download, new byte[0], true);

                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.TAX_LIST_DOWNLOAD_FAILED, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: DownloadTax() / ErrorCode: " + error.ToString());
                }
                read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_recycle_list_download);

                if (read_bytes.Count != expected_bytes)
                    throw new EcrCommunicationException(true, SerialCommunicationRes.TAX_LIST_INVALID, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: DownloadTax() / Received Tax has wrong size (Size " + expected_bytes + "/" + read_bytes.Count + ")");

            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadTax() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

            return read_bytes.ToArray();
        }

        /// <summary>
        /// Checks the device layout (100 entries of 25 bytes) and that the caller's array is
        /// exactly 2500 bytes, then sends it unchanged. The send runs with the 2000 offset that
        /// GetRecycleInfo leaves behind.
        /// </summary>
        public void UploadRecycle(Byte[] recycle_array)
        {
            try
            {
                m_low_level_communication.CancelPending = false;

                int recycle_entries;
                int recycle_size;
                int expected_bytes;
                GetRecycleInfo(out recycle_entries, out recycle_size);
                // Raised after the info query, so the query's own status appears first.
                OnProgressChanged(SerialCommunicationRes.RECYCLE_LIST_UPLOAD);
                
                if (recycle_entries != 100) 
                    throw new EcrCommunicationException(true, SerialCommunicationRes.INVALID_ARGUMENT, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: UploadTax() / Tax info differs (Entries " + recycle_entries + "/" + 7 + ")");

                if (recycle_size != 25)
                    throw new EcrCommunicationException(true, SerialCommunicationRes.INVALID_ARGUMENT, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: UploadTax() / Tax info differs (Size " + recycle_size + "/" + 4 + ")");

                expected_bytes = recycle_size * recycle_entries;

                // The caller's array is checked before anything is sent, so an array of the wrong
                // size never reaches the device.
                if(expected_bytes != recycle_array.Length)
                    throw new EcrCommunicationException(true, SerialCommunicationRes.INVALID_ARGUMENT, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: UploadTax() / Received Tax has wrong size (Size " + expected_bytes + "/" + recycle_array.Length + ")");

                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_recycle_list_upload, recycle_array, true);

                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.TAX_LIST_UPLOAD_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: UploadTax() / ErrorCode: " + error.ToString(), error);
                }
                
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: UploadTax() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Uploads the tax table after the same layout checks as DownloadTax, plus a check that
        /// tax_array is exactly 28 bytes. The array is sent unchanged under the 2000 offset that
        /// GetTaxInfo leaves.
        /// </summary>
        public void UploadTax(Byte[] tax_array)
        {
            try
            {
                m_low_level_communication.CancelPending = false;

                int tax_entries;
                int tax_size;
                int expected_bytes;
                GetTaxInfo(out tax_entries, out tax_size);
                OnProgressChanged(SerialCommunicationRes.TAX_LIST_UPLOAD);

                if (tax_entries != 7)
                {
                    Console.WriteLine("TAX SIZE 2: "+tax_size);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.INVALID_ARGUMENT, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: UploadTax() / Tax info differs (Entries " + tax_entries + "/" + 7 + ")");
                }
                if (tax_size != 4)
                {
                    Console.WriteLine("TAX SIZE 3 : " + tax_size);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.INVALID_ARGUMENT, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: UploadTax() / Tax info differs (Size " + tax_size + "/" + 4 + ")");
                }

                
                expected_bytes = tax_size * tax_entries;

                // Length check against the 28 bytes computed from the reported shape, done before
                // the send.
                if (expected_bytes != tax_array.Length)
                {
                    Console.WriteLine("TAX SIZE 4: "+tax_size);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.INVALID_ARGUMENT, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: UploadTax() / Received Tax has wrong size (Size " + expected_bytes + "/" + tax_array.Length + ")");
                }

                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_tax_list_upload, tax_array, true);

                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    Console.WriteLine("TAX SIZE 5: " + tax_size);
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.TAX_LIST_UPLOAD_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: UploadTax() / ErrorCode: " + error.ToString(), error);
                }

            }
            catch (TimeoutException e)
            {
                Console.WriteLine("TAX SIZE 6: ");
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: UploadTax() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Resets the progress memory and returns the department entry count from GetDepInfo. Like
        /// GetTaxEntryCount, it raises the success event twice.
        /// </summary>
        public int GetDepartmentEntryCount()
        {
            int department_size;
            int department_entries;
            try
            {

                OnProgressChanged(SerialCommunicationRes.GET_DEP_LIST_COUNT);
                m_old_progress = 0;
                m_low_level_communication.CancelPending = false;

                // GetDepInfo returns the size first and the entries second, the reverse of the
                // reply byte order.
                GetDepInfo(out department_size, out department_entries);
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetDepartmentEntryCount() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

            return department_entries;
        }


        /// <summary>
        /// Downloads the department table. The device must report 20 entries of 21 bytes, and the
        /// reply must be 20 × 21 = 420 bytes. GetDepInfo sets 2000 before its own send, so both the
        /// query and this download run with 2000 despite the 250 set here.
        /// </summary>
        public byte[] DownloadDepartment()
        {
            List<byte> read_bytes;

            try
            {
                OnProgressChanged(SerialCommunicationRes.DEP_LIST_DOWNLOAD);
                read_bytes = new List<byte>();
                read_bytes.Clear();
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;

                int department_size;
                int entries;
                int expected_bytes;
                GetDepInfo(out department_size, out entries);
                Console.WriteLine("Sizeler: " + department_size + ", " + entries);
              
                if (entries != 20) 
                    throw new EcrCommunicationException(true, SerialCommunicationRes.DEP_LIST_INVALID, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: DownloadDepartment() / Department info differs (Entries " + entries + "/" + 20 + ")");

                if (department_size != 21) 
                    throw new EcrCommunicationException(true, SerialCommunicationRes.DEP_LIST_INVALID, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: DownloadDepartment() / Department info differs (Size " + department_size + "/" + 21 + ")");

                expected_bytes = department_size * entries;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_dep_list_download, new byte[0], true);

                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.DEP_LIST_DOWNLOAD_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: DownloadDepartment() / ErrorCode: " + error.ToString());
                }
                else
                    read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_dep_list_download);

                // Checked after the transfer against the 420 bytes computed from the reported
                // shape.
                if(read_bytes.Count != expected_bytes)
                    throw new EcrCommunicationException(true, SerialCommunicationRes.DEP_LIST_INVALID, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: DownloadDepartment() / Received Department has wrong size (Size " + expected_bytes + "/" + read_bytes.Count + ")");
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadDepartment() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

            return read_bytes.ToArray();
        }

        /// <summary>
        /// Uploads a caller-built department table after checking the device layout (20 × 21) and
        /// that dep_array is exactly 420 bytes; the bytes are sent unchanged.
        /// </summary>
        public void UploadDepartment(byte[] dep_array)
        {            
            try
            {
                m_low_level_communication.CancelPending = false;

                int department_size;
                int entries;                
                int expected_bytes;
                GetDepInfo(out department_size, out entries);
                OnProgressChanged(SerialCommunicationRes.DEP_LIST_UPLOAD);

                if (entries != 20)
                    throw new EcrCommunicationException(true, SerialCommunicationRes.INVALID_ARGUMENT, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: UploadDepartment() / Department info differs (Entries " + entries + "/" + 20 + ")");

                if (department_size != 21)
                    throw new EcrCommunicationException(true, SerialCommunicationRes.INVALID_ARGUMENT, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: UploadDepartment() / Department info differs (Size " + department_size + "/" + 21 + ")");

                expected_bytes = department_size * entries;

                // Size check on the caller's array before the send, so a wrong length never
                // reaches the device.
                if (expected_bytes != dep_array.Length)
                   throw new EcrCommunicationException(true, SerialCommunicationRes.INVALID_ARGUMENT, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: UploadDepartment() / Received Department has wrong size (Size " + expected_bytes + "/" + dep_array.Length + ")");


                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_dep_list_upload, dep_array, true);

                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.DEP_LIST_UPLOAD_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: UploadDepartment() / ErrorCode: " + error.ToString(), error);
                }

            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: UploadDepartment() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }
        /// <summary>
        /// Returns the service-info reply as raw bytes with no length or layout check; decoding is
        /// up to the caller. The user, merchant and merchant-address downloads below follow the
        /// same pattern with their own command bytes.
        /// </summary>
        public byte[] DownloadServiceInfos()
        {
            List<byte> read_bytes;
            try
            {
                OnProgressChanged(SerialCommunicationRes.SERVICE_INFO_DOWNLOAD);
                read_bytes = new List<byte>();
                read_bytes.Clear();
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;

                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_get_service_info, new byte[0], true);

                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.SERVICE_INFO_DOWNLOAD_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: DownloadServiceInfos() / ErrorCode: " + error.ToString());
                }
                else
                    read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_get_service_info);
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadServiceInfos() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

            return read_bytes.ToArray();
        }
        /// <summary>
        /// Same as DownloadServiceInfos, with the get-user-info command.
        /// </summary>
        public byte[] DownloadUserInfos()
        {
            List<byte> read_bytes;
            try
            {
                OnProgressChanged(SerialCommunicationRes.USER_INFO_DOWNLOAD);
                read_bytes = new List<byte>();
                read_bytes.Clear();
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;

                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_get_user_info, new byte[0], true);

                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.USER_INFO_DOWNLOAD_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: DownloadUserInfos() / ErrorCode: " + error.ToString());
                }
                else
                    read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_get_user_info);
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadUserInfos() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

            return read_bytes.ToArray();
        }

        /// <summary>
        /// Same raw download, with the get-merchant-info command.
        /// </summary>
        public byte[] DownloadMerchantInfos()
        {
            List<byte> read_bytes;
            try
            {
                OnProgressChanged(SerialCommunicationRes.MERCHANT_INFO_DOWNLOAD);
                read_bytes = new List<byte>();
                read_bytes.Clear();
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;

                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_get_merchant_info, new byte[0], true);

                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.MERCHANT_INFO_DOWNLOAD_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: DownloadMerchantInfos() / ErrorCode: " + error.ToString());
                }
                else
                    read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_get_merchant_info);
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadMerchantInfos() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

            return read_bytes.ToArray();
        }

        /// <summary>
        /// Same raw download, with the get-merchant-address command.
        /// </summary>
        public byte[] DownloadMerchantAddressInfos()
        {
            List<byte> read_bytes;
            try
            {
                OnProgressChanged(SerialCommunicationRes.MERCHANT_ADDRESS_DOWNLOAD);
                read_bytes = new List<byte>();
                read_bytes.Clear();
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;

                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_get_merchant_address_info, new byte[0], true);

                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.MERCHANT_ADDRESS_DOWNLOAD_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: DownloadMerchantAddressInfos() / ErrorCode: " + error.ToString());
                }
                else
                    read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_get_merchant_address_info);
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadMerchantAddressInfos() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

            return read_bytes.ToArray();
        }

        /// <summary>
        /// Sends the caller's bytes unchanged with a 105000 TimeOutOffset and reads no reply.
        /// Unlike the download methods, it leaves the low-level cancel flag as the previous
        /// operation left it.
        /// </summary>
        public void SetServiceInfos(byte[] pluItemsArray)
        {
            List<byte> read_bytes = new List<byte>();
            try
            {
                OnProgressChanged(SerialCommunicationRes.SERVICE_INFO_UPLOAD);                
                m_low_level_communication.TimeOutOffset = 105000;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_set_service_info, pluItemsArray, true);
                                
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.SERVICE_INFO_UPLOAD_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: SetServiceInfos() / ErrorCode: " + error.ToString(), error);
                }                
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: SetServiceInfos() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Same shape as SetServiceInfos, with the set-user-info command.
        /// </summary>
        public void SetUserInfos(byte[] pluItemsArray)
        {
            List<byte> read_bytes = new List<byte>();
            try
            {
                OnProgressChanged(SerialCommunicationRes.USER_INFO_UPLOAD);
                m_low_level_communication.TimeOutOffset = 105000;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_set_user_info, pluItemsArray, true);

                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.USER_INFO_UPLOAD_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: SetUserInfos() / ErrorCode: " + error.ToString(), error);
                }
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: SetUserInfos() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Same shape as SetServiceInfos, with the set-merchant-info command.
        /// </summary>
        public void SetMerchantInfos(byte[] pluItemsArray)
        {
            List<byte> read_bytes = new List<byte>();
            try
            {
                OnProgressChanged(SerialCommunicationRes.MERCHANT_INFO_UPLOAD);
                m_low_level_communication.TimeOutOffset = 105000;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_set_merchant_info, pluItemsArray, true);

                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.MERCHANT_INFO_UPLOAD_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: SetMerchantInfos() / ErrorCode: " + error.ToString(), error);
                }
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: SetMerchantInfos() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Same shape as SetServiceInfos, with the set-merchant-address command.
        /// </summary>
        public void SetMerchantAddressInfos(byte[] pluItemsArray)
        {
            List<byte> read_bytes = new List<byte>();
            try
            {
                OnProgressChanged(SerialCommunicationRes.MERCHANT_ADDRESS_UPLOAD);
                m_low_level_communication.TimeOutOffset = 105000;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_set_merchant_address_info, pluItemsArray, true);

                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.MERCHANT_ADDRESS_UPLOAD_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: SetMerchantAddressInfos() / ErrorCode: " + error.ToString(), error);
                }
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: SetMerchantAddressInfos() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Reads every PLU item in 40-number windows. It fetches the device statistics and prefills
        /// a list with plu_count placeholder items whose Index and Barcode equal their 1-based
        /// position. For each window it sends the first and last number and writes each parsed item
        /// over the placeholder at Index - 1. The link runs at HIGH_SPEED for the transfer, and the
        /// finally block switches back to LOW_SPEED whatever happened. A non-OK reply ends the loop
        /// without an exception, so the result may keep placeholders for windows never read.
        /// </summary>
        public List<PluItem> DownloadAllPlus() { 
            long min, max, count, sold_min, sold_max, sold_count, plu_count;
            List<PluItem> pluItemList;
            byte[] send_bytes = new byte[12];

            try
            {
                try
                {
                    List<byte> read_bytes = new List<byte>();
                    m_old_progress = 0;
                    m_low_level_communication.CancelPending = false;

                    GetPluStats(out min, out max, out count, out sold_min, out sold_max, out sold_count, out plu_count);
                    if (min < 0)
                        throw new EcrCommunicationException(true, SerialCommunicationRes.PLU_LIST_INVALID, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: DownloadPlu() / unexpected value for PLU info (Min " + min + ")");

                    if (max < min)                                
                        throw new EcrCommunicationException(true, SerialCommunicationRes.PLU_LIST_INVALID, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: DownloadPlu() / unexpected value for PLU info (Max " + max + ")");
                    
                    if (count < 0)
                        throw new EcrCommunicationException(true, SerialCommunicationRes.PLU_LIST_INVALID, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: DownloadPlu() / unexpected value for PLU info (Count: " + count + ")");

                    pluItemList = new List<PluItem>();
                    // Window width; each request covers at most 40 consecutive numbers.
                    long step = 40;

                    // Windows are aligned to multiples of 40. Example: min 5 and max 95 give
                    // from_divided 0 and to_divided 3. Three requests then cover 5–39, 40–79 and
                    // 80–95, and progress reports 33, 66 and 100 percent.
                    long from_divided = min / step;
                    // The +1 includes the window containing max, even when max is itself a
                    // multiple of 40: max 80 still gets an 80–80 window.
                    long to_divided = max / step + 1;
                    long divided_count = to_divided - from_divided;

                    LowLevelCommunication.ErrorCode error;

                    // ChangeUartSpeed sets TimeOutOffset to 2000, replacing the 10000 left by
                    // GetPluStats, so every window request below runs with 2000.
                    ChangeUartSpeed(HIGH_SPEED);
                    OnProgressChanged( SerialCommunicationRes.PLU_LIST_DOWNLOAD);

                    //Workaround: PLU items, that were not in the plu list, but available, can be read with the ID
                    for (int i = 1; i <= plu_count; i++)
                    {
                        // Placeholder for number i: empty name, zero tax, group and recycle
                        // package, and barcode equal to i. With plu_count 0 the list is empty, and
                        // the first parsed item makes the assignment at Index - 1 throw
                        // ArgumentOutOfRangeException. Any item whose Index exceeds plu_count does
                        // the same.
                        PluItem item = new PluItem();
                        item.Index = i;
                        item.Tax = 0;
                        item.ProductGroup = 0;
                        item.RecyclePackage = 0;
                        item.Name = "";
                        item.Barcode = i;
                        pluItemList.Add(item);                   
                    }

                    for (long i = from_divided; i < to_divided; i++)
                    {                 
                        // Start of the window as decimal text at offset 0, clamped up to min for
                        // the first window. Encoding.Default gives one byte per digit, and six
                        // bytes lie before the second field at offset 6, so six digits fit.
                        Encoding.Default.GetBytes(Math.Max(i * step, min).ToString()).CopyTo(send_bytes, 0);
                        // End of the window at offset 6, clamped down to max for the last window;
                        // the bytes after the digits stay zero.
                        Encoding.Default.GetBytes(Math.Min((i + 1) * step - 1, max).ToString()).CopyTo(send_bytes, 6);
                        error = m_low_level_communication.SendCommand(m_cmd_plu_csv, send_bytes, true);

                        // A failed window stops the loop silently. CheckError is not called here,
                        // so device error codes are not reported.
                        if (error != LowLevelCommunication.ErrorCode.OK)
                            break;

                        read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_plu_csv);
                        List<PluItem> items = PluParser.ParseCsv(read_bytes);
                        foreach (PluItem item in items)
                        {
                            // Items are placed by their own Index, not in reply order, so numbers
                            // missing from a reply keep their placeholders.
                            pluItemList[item.Index-1] = item;
                        }
                        // Fresh zeroed buffer for the next window, so no digits from this request
                        // remain.
                        send_bytes = new byte[12];
                        // Progress is windows done over windows total. A Cancel set by a handler
                        // throws here, and the finally block still restores LOW_SPEED.
                        OnProgressChanged(divided_count, i + 1 - from_divided);
                    }
                }
                catch (TimeoutException e)
                {
                    throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadPlu() / TimeoutException: " + e.StackTrace);
                }
            }
            finally {
                // Errors from restoring the speed are swallowed so they cannot replace an
                // exception already propagating from the try block.
                try {
                    ChangeUartSpeed(LOW_SPEED);
                }
                catch (Exception) { }
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

            return pluItemList;
        }

        /// <summary>
        /// Reads PLU items first to last in one request and returns them in reply order. It sets no
        /// TimeOutOffset and does not touch the cancel flag or the UART speed. It returns an empty
        /// list without throwing when the device answers with a non-OK code. A timeout is rethrown
        /// as a plain Exception rather than EcrCommunicationException.
        /// </summary>
        public List<PluItem> DownloadPluRange(int first, int last)
        {
            List<PluItem> pluItemList;
            byte[] send_bytes = new byte[12];

            try
            {
                
                OnProgressChanged(SerialCommunicationRes.PLU_LIST_DOWNLOAD);
                pluItemList = new List<PluItem>();
                LowLevelCommunication.ErrorCode error;

                // Same 12-byte layout as the windowed reads: first at offset 0, last at offset 6,
                // as decimal text with zero fill.
                Encoding.Default.GetBytes(first.ToString()).CopyTo(send_bytes, 0);
                Encoding.Default.GetBytes(last.ToString()).CopyTo(send_bytes, 6);
                error = m_low_level_communication.SendCommand(m_cmd_plu_many, send_bytes, true);

                if (error == LowLevelCommunication.ErrorCode.OK)
                {
                    // Parsed items are appended in reply order; nothing is placed by index.
                    List<byte> receive_bytes = m_low_level_communication.ReceiveCommand(m_cmd_plu_many);
                    pluItemList.AddRange(PluParser.Parse(receive_bytes));
                }
            }
            catch (TimeoutException e)
            {
                throw new Exception("Function: DownloadPlu() / TimeoutException: " + e.StackTrace);
            }         
            
            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

            return pluItemList;
        }

        /// <summary>
        /// Sends a caller-built block of PLU items with a 105000 TimeOutOffset. The reply is read,
        /// but its contents are not examined.
        /// </summary>
        public void SetPluItemsRange(byte[] pluItemsArray)
        {
            List<byte> read_bytes = new List<byte>();
            try
            {
                OnProgressChanged(SerialCommunicationRes.PLU_LIST_UPLOAD);
                m_low_level_communication.TimeOutOffset = 105000;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_plu_insert_many, pluItemsArray, true);
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.PLU_LIST_UPLOAD_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: SetPluItemsRange() / ErrorCode: " + error.ToString(), error);
                }
                read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_plu_insert_many);
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadDepartment() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }


        /// <summary>
        /// Reads the firmware name and version. The reply holds 30 bytes of name, then two ASCII
        /// digits for the major version and two for the minor, so a reply shorter than 34 bytes
        /// makes GetRange throw. On success the method returns from inside the try. The
        /// COMMUNCATION_SUCCESSFUL event at the end is therefore raised only on the
        /// cancelled-timeout path.
        /// </summary>
        public FirmwareInfo GetFirmwareInfo()
        {

            try
            {
                OnProgressChanged(SerialCommunicationRes.GET_FW_INFO);
                m_low_level_communication.CancelPending = false;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_get_fw_info, new byte[0], true);
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.GET_FW_INFO_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: GetFirmwareInfo() / ErrorCode: " + error.ToString(), error);
                }
                List<byte> read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_get_fw_info);

                string tmp = m_encoding.GetString(read_bytes.GetRange(0, 30).ToArray());
                // NUL padding removed and surrounding spaces trimmed.
                m_fw_info_struct.Name = tmp.Replace("\0", "").Trim();
                // TryParse leaves 0 when the two bytes are not a number; "07" parses as 7.
                int.TryParse(m_encoding.GetString(read_bytes.GetRange(30, 2).ToArray()), out m_fw_info_struct.VersionMajor);
                int.TryParse(m_encoding.GetString(read_bytes.GetRange(32, 2).ToArray()), out m_fw_info_struct.VersionMinor);
                return m_fw_info_struct;
            }
            catch(TimeoutException e)
            {
                // A timeout after the caller requested a cancel is treated as a cancel, not an
                // error. Listeners get an UPDATE_PROGRESSBAR event with Progress 0, and the method
                // returns an empty FirmwareInfo.
                if (m_cancel_pending)
                {
                    SerialEventArgs args;
                    if (SerialStateChanged != null)
                    {
                        args = new SerialEventArgs();
                        args.Message = COMMUNICATION_MESSAGE.UPDATE_PROGRESSBAR;
                        SerialStateChanged(this, args);
                        // Clears both cancel flags, but only when a listener is attached; without
                        // listeners, m_cancel_pending stays true for the next call.
                        CancelPending = false;
                    }
                    m_fw_info_struct.Name = "";
                    m_fw_info_struct.VersionMajor = 0;
                    m_fw_info_struct.VersionMinor = 0;
                }                    
                else
                    throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetFirmwareInfo() / TimeoutException: " + e.StackTrace);
            }
        
            SerialEventArgs args_1;
            if (SerialStateChanged != null)
            {
                args_1 = new SerialEventArgs();
                args_1.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this,args_1);
            }
            return m_fw_info_struct;
        }

        /// <summary>
        /// Queries the six header and footer limits, one byte each at reply offsets 0 to 5: header
        /// lines, header bytes and header printable characters, then the same three for the footer.
        /// HeaderUpload and FooterUpload pass their cache fields as the out arguments, so the cache
        /// is written directly.
        /// </summary>
        public void GetHeaderFooterMsgInfo(out int head_max_lines, out int head_max_bytes, out int head_max_printable_chars, out int footer_max_lines, out int footer_max_bytes, out int footer_max_printable_chars)
        {

            try
            {
                OnProgressChanged(SerialCommunicationRes.GET_FOOTER_HEADER_INFO);
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_head_footer_info, new byte[0], true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.GET_FOOTER_HEADER_INFO_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: GetHeaderFooterMsgInfo() / ErrorCode: " + error.ToString(), error);
                }

                List<byte> read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_head_footer_info);
                
                head_max_lines = DataConvertor.ConvertByteArray2Data(read_bytes.ToArray(), 0, 1);
                head_max_bytes = DataConvertor.ConvertByteArray2Data(read_bytes.ToArray(), 1, 1);
                head_max_printable_chars = DataConvertor.ConvertByteArray2Data(read_bytes.ToArray(), 2, 1);
                footer_max_lines = DataConvertor.ConvertByteArray2Data(read_bytes.ToArray(), 3, 1);
                footer_max_bytes = DataConvertor.ConvertByteArray2Data(read_bytes.ToArray(), 4, 1);
                footer_max_printable_chars = DataConvertor.ConvertByteArray2Data(read_bytes.ToArray(), 5, 1);

            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetHeaderFooterMsgInfo() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Reads the number of currency slots from reply byte 0 and the name length from byte 1; a
        /// reply shorter than two bytes makes the indexer throw.
        /// </summary>
        public void ForeignCurrencyInfo(out byte no_of_currencies, out byte length)
        {

            try
            {
                OnProgressChanged(SerialCommunicationRes.GET_FOREIGN_CURRENCY_INFO);
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_foreign_currency_info, new byte[0], true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.GET_FOREIGN_CURRENCY_INFO_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: ForeignCurrencyInfo() / ErrorCode: " + error.ToString(), error);
                }

                List<byte> read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_foreign_currency_info);

                no_of_currencies = read_bytes[0];
                length = read_bytes[1];
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: ForeignCurrencyInfo() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// First step of the pairing handshake, bypassing the command framing. The request object
        /// is serialised and sent raw, and DevIntroKeyExch_Response parses the raw reply and checks
        /// it against seq_no. It yields the device's public key modulus and exponent. It also
        /// yields the device serial bytes that SendEncrytedKeyGeneratingMessage and EchoMessage
        /// take as ecr_serial_no. No exception is rewrapped and no success event is raised.
        /// </summary>
        public void DeviceIntroductionAndKeyExchange(uint seq_no, string serial_no, out byte[] pub_key_modulus, out int pub_key_exponent, out byte[] ecr_serial_no)
        {
            byte[] received_bytes;
            RMP3_Messages.DevIntroKeyExch_Request req = new RMP3_Messages.DevIntroKeyExch_Request(seq_no, serial_no, "PLU Manager", "", "");

            OnProgressChanged("Device Introduction and Key Exchange");
            m_low_level_communication.CancelPending = false;
            RMP3_Messages.DevIntroKeyExch_Response res;
            try
            {
                m_low_level_communication.SendRawArray(req.ToByteArray());
                received_bytes = m_low_level_communication.ReceiveRawArray();
                res = RMP3_Messages.DevIntroKeyExch_Response.ParseByteArray(received_bytes, seq_no);
            }
            catch (Exception e)
            {
                // Any failure resets the status text to the bare prefix and is rethrown.
                OnProgressChanged("Status: ");
                throw e;
            }                        
            pub_key_modulus = res.GetPublicKeyModulus();
            pub_key_exponent = res.GetPublicKeyExponent();
            ecr_serial_no = res.GetEcrSerialNo();
            
        }

        /// <summary>
        /// Sends the encrypted key and its check value as a raw request and parses the reply
        /// against seq_no and ecr_serial_no. The parsed response only validates the reply, and
        /// success is reported as status text only.
        /// </summary>
        public void SendEncrytedKeyGeneratingMessage(uint seq_no, string serial_no, byte[] ecr_serial_no, byte[] key_encrypted, byte[] key_check_val)
        {
            byte[] received_bytes;
            RMP3_Messages.EncryptedKeyGen_Request req = new RMP3_Messages.EncryptedKeyGen_Request(seq_no, serial_no, key_encrypted, key_check_val);

            OnProgressChanged("Status: Send encrypted key generating message");
            m_low_level_communication.CancelPending = false;
            try
            {
                m_low_level_communication.SendRawArray(req.ToByteArray());
                received_bytes = m_low_level_communication.ReceiveRawArray();
                RMP3_Messages.EncryptedKeyGen_Response res = RMP3_Messages.EncryptedKeyGen_Response.ParseByteArray(received_bytes, seq_no, ecr_serial_no);
            }
            catch (Exception e)
            {
                OnProgressChanged("Status: ");
                throw e;
            }

            OnProgressChanged("Status: Pairing successful");
        }

        /// <summary>
        /// Sends a caller-built block with the update-price-stock command and reads the reply
        /// without examining it. It sets no TimeOutOffset and leaves the low-level cancel flag as
        /// it is.
        /// </summary>
        public void UpdatePluItems(byte[] pluItemsArray)
        {
            List<byte> read_bytes = new List<byte>();
            try
            {
                OnProgressChanged(SerialCommunicationRes.UPDATE_PLU_ITEMS);
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_update_price_stock, pluItemsArray, true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.UPDATE_PLU_ITEMS_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: SetClerkPassword() / ErrorCode: " + error.ToString(), error);
                }

                read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_update_price_stock);
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: UpdatePluItems() / TimeoutException: " + e.StackTrace);
            }


            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

        }

        /// <summary>
        /// Reads PLU item info for min..max using the same 40-number windows as DownloadAllPlus,
        /// appending parsed results in window order. It switches the UART to HIGH_SPEED and does
        /// not switch back itself; ChangeUartSpeed(LOW_SPEED) is internal and can be called
        /// afterwards. There is no try block, so a TimeoutException reaches the caller unwrapped. A
        /// non-OK reply ends the loop with the items read so far.
        /// </summary>
        public List<PluItemInfo> GetPluInfo(long min, long max)
        {
            List<PluItemInfo> pluItemList = new List<PluItemInfo>();

            List<byte> read_bytes = new List<byte>();
            long step = 40;
            // Example: min 45 and max 130 give from_divided 1 and to_divided 4, so windows 45–79,
            // 80–119 and 120–130 are requested.
            long from_divided = min / step;
            long to_divided = max / step + 1;
            long divided_count = to_divided - from_divided;

            LowLevelCommunication.ErrorCode error;
            byte[] send_bytes = new byte[12];

            ChangeUartSpeed(HIGH_SPEED);
            OnProgressChanged(SerialCommunicationRes.PLU_LIST_UPLOAD);

            for (long i = from_divided; i < to_divided; i++)
            {                
                Encoding.Default.GetBytes(Math.Max(i * step, min).ToString()).CopyTo(send_bytes,0);
                Encoding.Default.GetBytes(Math.Min((i + 1) * step - 1, max).ToString()).CopyTo(send_bytes,6);
                error = m_low_level_communication.SendCommand(m_cmd_get_plu_info, send_bytes, true);

                // CheckError is not consulted, so a device error simply shortens the result.
                if (error != LowLevelCommunication.ErrorCode.OK)
                    break;
                else
                {
                    read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_get_plu_info);                            
                    // Results from each window are appended in the order received; nothing is
                    // merged or placed by index.
                    pluItemList.AddRange(PluParser.ParsePluItemInfo(read_bytes));
                    send_bytes = new byte[12];
                }


                OnProgressChanged(divided_count, i + 1 - from_divided);
            }

            return pluItemList;
        }

        /// <summary>
        /// Sends the delete command with no payload and a 10000 TimeOutOffset; no reply data is
        /// read.
        /// </summary>
        public void DeleteAllPluItems()
        {
            try
            {
                OnProgressChanged(SerialCommunicationRes.DELETE_ALL_PLU_ITEMS);
                m_low_level_communication.TimeOutOffset = 10000;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_delete_all_plu_items, new byte[0], true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.DELETE_ALL_PLU_ITEMS_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: DeleteAllPluItems() / ErrorCode: " + error.ToString(), error);
                }
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DeleteAllPluItems() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

        }

        /// <summary>
        /// Sends an echo request over the raw channel and validates the reply against seq_no and
        /// ecr_serial_no. Like the other handshake methods, it raises only status text, never the
        /// success event.
        /// </summary>
        public void EchoMessage(uint seq_no, string serial_no, byte[] ecr_serial_no)
        {
            byte[] received_bytes;
            RMP3_Messages.Echo_Request req = new RMP3_Messages.Echo_Request(seq_no, serial_no);

            OnProgressChanged("Status: Send echo message");
            m_low_level_communication.CancelPending = false;
            try
            {
                m_low_level_communication.SendRawArray(req.ToByteArray());
                received_bytes = m_low_level_communication.ReceiveRawArray();
                RMP3_Messages.Echo_Response res = RMP3_Messages.Echo_Response.ParseByteArray(received_bytes, seq_no, ecr_serial_no);
            }
            catch (Exception e)
            {
                OnProgressChanged("Status: Echo message failed");
                throw e;
            }

            OnProgressChanged("Status: Echo response received");
        }


        /// <summary>
        /// Queries the tax table shape. The reply must be exactly two bytes: the entry count in
        /// byte 0 and the bytes per entry in byte 1. TimeOutOffset is set to 2000 only after
        /// SendCommand returns, so it applies from the ReceiveCommand onward and to every later
        /// call that sets nothing.
        /// </summary>
        private void GetTaxInfo(out int tax_entries, out int tax_size)
        {

            try
            {
                OnProgressChanged(SerialCommunicationRes.GET_TAX_INFO);

                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_tax_list_info, new byte[0], true);

                m_low_level_communication.TimeOutOffset = 2000;

                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.GET_TAX_INFO_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: GetTaxInfo() / ErrorCode: " + error.ToString(), error);
                }
                List<byte> read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_tax_list_info);

                

                // Any other length throws TAX_LIST_INVALID before either out value is assigned.
                if (read_bytes.Count != 2)
                    throw new EcrCommunicationException(SerialCommunicationRes.TAX_LIST_INVALID, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: GetTaxInfo() / Received size is wrong (" + 2 + "/" + read_bytes.Count + ")");

                //size in entries $00 XX
                tax_entries = read_bytes[0];

                //size in bytes -> first byte ignored
                tax_size = read_bytes[1];
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadDepartment() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Same two-byte query as GetTaxInfo for the recycle table, with the same 2000 offset set
        /// after the send; it reuses the tax error texts.
        /// </summary>
        private void GetRecycleInfo(out int recycle_entries, out int recycle_size)
        {
            try
            {
                OnProgressChanged(SerialCommunicationRes.GET_RECYCLE_INFO);

                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_recycle_list_info, new byte[0], true);

                m_low_level_communication.TimeOutOffset = 2000;

                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.GET_TAX_INFO_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: GetTaxInfo() / ErrorCode: " + error.ToString(), error);
                }
                List<byte> read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_recycle_list_info);

                if (read_bytes.Count != 2)
                    throw new EcrCommunicationException(SerialCommunicationRes.TAX_LIST_INVALID, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: GetTaxInfo() / Received size is wrong (" + 25 + "/" + read_bytes.Count + ")");

                //size in entries $00 XX
                recycle_entries = read_bytes[0];

                //size in bytes -> first byte ignored
                recycle_size = read_bytes[1];
                System.Console.WriteLine("Recycle Entries: {0} : {1}",recycle_entries,recycle_size);
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadDepartment() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Department table shape: byte 0 is the entry count and byte 1 the bytes per entry. Here
        /// the 2000 offset is set before the send, unlike GetTaxInfo and GetRecycleInfo.
        /// </summary>
        private void GetDepInfo(out int department_size, out int department_entries)
        {

            try
            {

                OnProgressChanged(SerialCommunicationRes.GET_DEP_INFO);

                m_low_level_communication.TimeOutOffset = 2000;
               
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_dep_info, new byte[0], true);

                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.GET_DEP_INFO_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: GetDepInfo() / ErrorCode: " + error.ToString(), error);
                }
                List<byte> read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_dep_info);
                

                if (read_bytes.Count != 2)
                    throw new EcrCommunicationException(true, SerialCommunicationRes.DEP_LIST_INVALID, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: GetDepInfo() / Received size is wrong (" + 2 + "/" + read_bytes.Count + ")");

                //size in entries $00 XX
                department_entries = read_bytes[0];

                //size in bytes -> first byte ignored
                department_size = read_bytes[1];
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadDepartment() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }

        /// <summary>
        /// Reads seven PLU statistics as 4-byte BCD fields, 28 bytes in the order min, max, count,
        /// sold_min, sold_max, sold_count and plu_count. Range checks throw a plain Exception, not
        /// EcrCommunicationException, and plu_count is not checked. No status is raised and the
        /// cancel flag is not cleared.
        /// </summary>
        public void GetPluStats(out long min, out long max, out long count, out long sold_min, out long sold_max, out long sold_count, out long plu_count)
        {
            try
            {

                // This 10000 stays in force until a later call sets its own; in DownloadAllPlus
                // that is ChangeUartSpeed.
                m_low_level_communication.TimeOutOffset = 10000;
                
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_plu_stats, new byte[0], true);

                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.GET_PLU_STATS_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: GetPluInfo() / ErrorCode: " + error.ToString(), error);
                }
                List<byte> read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_plu_stats);
                
                // Any length other than 28 rejects the reply before decoding.
                if (read_bytes.Count != 7 * 4)
                {
                    throw new EcrCommunicationException(true, SerialCommunicationRes.PLU_LIST_INVALID, SerialCommunicationRes.PLU_MANAGER_INCOMPATIBLE, "Function: GetPluInfo() / Received data length is wrong (" + 7 * 4 + "/" + read_bytes.Count + ")");
                }

                // Each field is four bytes decoded by DataConvertor.BCDToLong, taken at offsets 0,
                // 4, 8 and so on up to 24.
                min = DataConvertor.BCDToLong(read_bytes.GetRange(0, 4).ToArray());
                max = DataConvertor.BCDToLong(read_bytes.GetRange(4, 4).ToArray());
                count = DataConvertor.BCDToLong(read_bytes.GetRange(8, 4).ToArray());
                sold_min = DataConvertor.BCDToLong(read_bytes.GetRange(12, 4).ToArray());
                sold_max = DataConvertor.BCDToLong(read_bytes.GetRange(16, 4).ToArray());
                sold_count = DataConvertor.BCDToLong(read_bytes.GetRange(20, 4).ToArray());
                plu_count = DataConvertor.BCDToLong(read_bytes.GetRange(24, 4).ToArray());

                if (min < 0)
                    throw new Exception("Function: DownloadPlu() / unexpected value for PLU info (Min " + min + ")");
                
                if (max < min)
                    throw new Exception("Function: DownloadPlu() / unexpected value for PLU info (Max " + max + ")");
                
                if (count < 0)
                    throw new Exception("Function: DownloadPlu() / unexpected value for PLU info (Count " + count + ")");

                if (sold_min < 0)
                    throw new Exception("Function: DownloadPlu() / unexpected value for PLU info (Sold min " + sold_min + ")");                
                
                if (sold_max < sold_min)
                    throw new Exception("Function: DownloadPlu() / unexpected value for PLU info (Sold max " + sold_max + ")");
                
                if (sold_count < 0)
                    throw new Exception("Function: DownloadPlu() / unexpected value for PLU info (Sold count " + sold_count + ")");
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadDepartment() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }
        }



        /// <summary>
        /// Sends the PIN as a two-byte value and returns the raw error code without calling
        /// CheckError, leaving interpretation to the caller.
        /// </summary>
        private LowLevelCommunication.ErrorCode SetPassword()
        {            
            m_low_level_communication.CancelPending = false;
            LowLevelCommunication.ErrorCode error;
            byte[] msg = DataConvertor.ConvertData2ByteArray(m_password, 2);
            try
            {
                OnProgressChanged(SerialCommunicationRes.SET_CLERK_PW);
                error = m_low_level_communication.SendCommand(m_cmd_set_password, msg, true);
            }            
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: DownloadDepartment() / TimeoutException: " + e.StackTrace);
            }
            return error;
        }
        
        /// <summary>
        /// Switches the text encoding to the given code page number, falling back to ASCII when the
        /// runtime does not support it. Only NotSupportedException is caught; other exceptions from
        /// GetEncoding propagate.
        /// </summary>
        private void SetCodePage(uint code_page)
        {
            try
            {
                m_encoding = Encoding.GetEncoding((int)code_page);
            }
            catch (NotSupportedException)
            {
                m_encoding = Encoding.ASCII;
            }
        }

        /// <summary>
        /// Changes the link speed in a fixed order. The request goes out at the current rate with a
        /// 2000 offset. Only after an OK reply is the local port switched through SetBaudRate, so
        /// the local side changes only when the device accepted. A failed request leaves the local
        /// rate unchanged, but m_communication_speed is already updated. The 2000 offset remains
        /// for the commands that follow.
        /// </summary>
        internal void ChangeUartSpeed(byte speed)
        {
            byte[] send_bytes = new byte[1];
            send_bytes[0] = speed;
            m_communication_speed = speed;

            try
            {
                m_low_level_communication.TimeOutOffset = 2000;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_set_uart_speed, send_bytes, true);

                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.CHANGE_UART_SPEED_ERROR, SerialCommunicationRes.CHECK_CONNECTION, "Function: ChangeUartSpeed() ErrorCode: " + error.ToString(), error);
                }
                else
                    m_low_level_communication.SetBaudRate = speed;

                //give the OS some time to change the data rate and to flush the buffers -> allocates some CPU time to other tasks
                DateTime exit_time = DateTime.Now.AddMilliseconds(10);
                while (DateTime.Now < exit_time) { };

            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetClerkPassword() / TimeoutException: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Maps ten device reply codes to EcrCommunicationException with a specific hint text. Any
        /// other code, OK included, returns normally, and the caller throws its own generic
        /// exception.
        /// </summary>
        private void CheckError(LowLevelCommunication.ErrorCode error)
        {
            switch (error)
            {
#region Error Messages
                case LowLevelCommunication.ErrorCode.REPLY_ERROR_DAILY_SALES_NOT_EMPTY:
                    throw new EcrCommunicationException(true, SerialCommunicationRes.ERROR, SerialCommunicationRes.PRINT_DAILY_SALES_REPORT, "Function: CheckError(LowLevelCommunication.ErrorCode error) / ErrorCode: " + error.ToString(), error);
                case LowLevelCommunication.ErrorCode.REPLY_ERROR_OPEN_RECEIPT:
                    throw new EcrCommunicationException(true, SerialCommunicationRes.ERROR, SerialCommunicationRes.CLOSE_OPEN_RECEIPT, "Function: CheckError(LowLevelCommunication.ErrorCode error) / ErrorCode: " + error.ToString(), error);
                case LowLevelCommunication.ErrorCode.REPLY_ERROR_PLU_SALES_NOT_EMPTY:
                    throw new EcrCommunicationException(true, SerialCommunicationRes.ERROR, SerialCommunicationRes.PRINT_PLU_SALES_REPORT, "Function: CheckError(LowLevelCommunication.ErrorCode error) / ErrorCode: " + error.ToString(), error);
                case LowLevelCommunication.ErrorCode.REPLY_ERROR_TERM_DATA_NOT_EMPTY:
                    throw new EcrCommunicationException(true, SerialCommunicationRes.ERROR, SerialCommunicationRes.PRINT_TERM_DATA, "Function: CheckError(LowLevelCommunication.ErrorCode error) / ErrorCode: " + error.ToString(), error);
                case LowLevelCommunication.ErrorCode.INVALID_ARGUMENT:
                    throw new EcrCommunicationException(true, SerialCommunicationRes.ERROR, SerialCommunicationRes.PROTOCOL_ERROR, "Function: CheckError(LowLevelCommunication.ErrorCode error) / ErrorCode: " + error.ToString(), error);
                case LowLevelCommunication.ErrorCode.REPLY_ERROR_ECR_IN_FISCAL_MODE:
                    throw new EcrCommunicationException(true, SerialCommunicationRes.ERROR, SerialCommunicationRes.ECR_ALREADY_IN_FISCAL_MODE, "Function: CheckError(LowLevelCommunication.ErrorCode error) / ErrorCode: " + error.ToString(), error);
                case LowLevelCommunication.ErrorCode.REPLY_ERROR_ECR_FISCALISATION_MENU_DATA_UPLOAD:
                    throw new EcrCommunicationException(true, SerialCommunicationRes.ERROR, SerialCommunicationRes.ECR_IN_WRONG_MODE, "Function: CheckError(LowLevelCommunication.ErrorCode error) / ErrorCode: " + error.ToString(), error);
                case LowLevelCommunication.ErrorCode.REPLY_ERROR_SERVICE_MODE:
                    throw new EcrCommunicationException(true, SerialCommunicationRes.ERROR, SerialCommunicationRes.ECR_NOT_IN_SERVICE_MODE, "Function: CheckError(LowLevelCommunication.ErrorCode error) / ErrorCode: " + error.ToString(), error);
                case LowLevelCommunication.ErrorCode.REPLY_ERROR_AUTHORIZATION_NEED:
                    throw new EcrCommunicationException(true, SerialCommunicationRes.ERROR, SerialCommunicationRes.ECR_NOT_AUTHORIZED, "Function: CheckError(LowLevelCommunication.ErrorCode error) / ErrorCode: " + error.ToString(), error);
                case LowLevelCommunication.ErrorCode.REPLY_ERROR_FISCALISATION_NEEDED:
                    throw new EcrCommunicationException(true, SerialCommunicationRes.ERROR, SerialCommunicationRes.ECR_NOT_FISCALISED, "Function: CheckError(LowLevelCommunication.ErrorCode error) / ErrorCode: " + error.ToString(), error);
#endregion
                default:
                    break;
            }
        }
        
       /// <summary>
       /// Reports progress as a truncated whole percentage: 1 of 3 gives 33, 2 of 3 gives 66. A
       /// value equal to the last reported one is skipped. With no listeners, nothing is computed
       /// or remembered. After the event, a Cancel set by a handler becomes an
       /// EcrCommunicationException.
       /// </summary>
       private void OnProgressChanged(double maximum, double progress)
        {
            if (SerialStateChanged == null)
                return;

            SerialEventArgs args;
            int new_progress = (int)(100.0 * progress / maximum);
            if(new_progress == m_old_progress)
                return;
            if(new_progress < 0 && new_progress > 100)
                return;

            m_old_progress = new_progress;
            args = new SerialEventArgs() { Message = COMMUNICATION_MESSAGE.UPDATE_PROGRESSBAR, Progress = new_progress, Exception = null };
            SerialStateChanged(this, args);
            if (args.Cancel)
                throw new EcrCommunicationException(SerialCommunicationRes.TRANSMISSION_CANCELLED, ".", "Function: OnProgressChanged()");
        }

       /// <summary>
       /// Raises a status text unless it equals the previous one. Several calls in a row that
       /// report the same text therefore produce one event until ClearStatus resets the memory. A
       /// Cancel set by a handler throws.
       /// </summary>
       private void OnProgressChanged(string status)
       {
           if (SerialStateChanged == null)
               return;

           if (status == m_old_com_status)
               return;

           m_old_com_status = status;
           SerialEventArgs args = new SerialEventArgs() { Message = COMMUNICATION_MESSAGE.UPDATE_STATUS, Status = status, Exception = null };
           SerialStateChanged(this, args);
           if (args.Cancel)
               throw new EcrCommunicationException(false, SerialCommunicationRes.TRANSMISSION_CANCELLED, ".", "Function: OnProgressChanged()");
       }

       /// <summary>
       /// Forwards a low-level event's message, status and progress unchanged. A Cancel from a
       /// handler throws here, inside the low-level event raise.
       /// </summary>
       private void OnExceptionOccurred(LowLevelCommunication.LowLevelEventArgs args)
       {
           if (SerialStateChanged == null)
               return;

           SerialEventArgs eventargs = new SerialEventArgs() { Message = args.Message, Status = args.Status, Progress = args.Progress };
           SerialStateChanged(this, eventargs);
           if (eventargs.Cancel)
               throw new EcrCommunicationException(false, SerialCommunicationRes.TRANSMISSION_CANCELLED, ".", "Function: OnExceptionOccurred()");
       }

        #region Communication Protocol

        
        /// <summary>
        /// Sends the low byte of clerk_number and decodes the first two reply bytes as BCD into the
        /// password. A reply shorter than two bytes makes GetRange throw.
        /// </summary>
        internal UInt16 GetClerkPassword(UInt32 clerk_number)
        {
            ushort password;
            try
            {
                OnProgressChanged(SerialCommunicationRes.GET_CLERK_PASSWORD);
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_get_clerk_password, new byte[]{ (byte)clerk_number } , true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.GET_CLERK_PASSWORD, SerialCommunicationRes.CHECK_CONNECTION, "Function: GetClerkPassword(line) / ErrorCode: " + error.ToString(), error);
                }
                List<byte> read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_get_clerk_password);
                // Two reply bytes decoded as BCD, then narrowed to ushort.
                password = (ushort)DataConvertor.BCDToDecimal(read_bytes.GetRange(0, 2).ToArray());
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetClerkPassword() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

            return password;
        }

        /// <summary>
        /// Same as GetClerkPassword, without a clerk byte in the request.
        /// </summary>
        internal UInt16 GetMasterPassword()
        {
            ushort password;
            try
            {
                OnProgressChanged(SerialCommunicationRes.GET_MASTER_PASSWORD);
                m_low_level_communication.CancelPending = false;
                m_low_level_communication.TimeOutOffset = 250;
                LowLevelCommunication.ErrorCode error = m_low_level_communication.SendCommand(m_cmd_get_master_password, new byte[0], true);

                //if received message does not contain any readable text
                if (error != LowLevelCommunication.ErrorCode.OK)
                {
                    CheckError(error);
                    throw new EcrCommunicationException(true, SerialCommunicationRes.GET_MASTER_PASSWORD_FAILED, SerialCommunicationRes.CHECK_CONNECTION, "Function: GetClerkPassword(line) / ErrorCode: " + error.ToString(), error);
                }
                List<byte> read_bytes = m_low_level_communication.ReceiveCommand(m_cmd_get_master_password);
                password = (ushort)DataConvertor.BCDToDecimal(read_bytes.GetRange(0, 2).ToArray());
            }
            catch (TimeoutException e)
            {
                throw new EcrCommunicationException(SerialCommunicationRes.COMMUNICATION_ERROR, SerialCommunicationRes.COMMUNICATION_TIME_OUT, "Function: GetClerkPassword() / TimeoutException: " + e.StackTrace);
            }

            SerialEventArgs args;
            if (SerialStateChanged != null)
            {
                args = new SerialEventArgs();
                args.Message = COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL;
                SerialStateChanged(this, args);
            }

            return password;
        }

        
        /// <summary>
        /// Returns the serial number held by the low-level object; no command is sent here.
        /// </summary>
        public string GetDeviceSerialNumber()
        {
            return m_low_level_communication.DeviceSerialNumber;
        }

        
        #endregion
    }
}
