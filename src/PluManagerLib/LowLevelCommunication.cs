/*
 * Exchanges framed commands with a device over a serial port. SendCommand builds a request frame
 * and passes it to SendCommandArray, which writes it and reads the device's status reply through
 * ReceiveErrorSequence; transmission errors are retried and counted down in m_retries.
 * ReceiveCommand reads a further reply for an expected command and returns its payload. Both
 * readers use ReceiveRawArray, which reads the length-prefixed frame through ReadByte and checks
 * the LRC; ReadByte busy-polls against a per-byte deadline and stops early when CancelPending is
 * set. The shared state is the SerialPort in m_port, which CheckComPort and the Port setter
 * replace through InitPort, along with the retry counter, the cancel flag and the device serial
 * fixed by the first accepted reply.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using Veltano.PluManager.Exceptions;
using Veltano.PluManager.Communication;

namespace Veltano.PluManager
{
    public class LowLevelCommunication
    {
        /// <summary>
        /// Payload for StatusChanged: a message kind, optional status text and a progress value;
        /// the text starts as null and the progress as zero.
        /// </summary>
        public class LowLevelEventArgs : EventArgs
        {
            public COMMUNICATION_MESSAGE Message;
            public string Status = null;
            public int Progress = 0;
        }
        //error codes  
        public enum ErrorCode
        {
            /// <summary>
            /// Status values a device reports. ReceiveErrorSequence casts the reply's status byte
            /// straight to this type, so a byte with no named member comes back as its plain
            /// number. SendCommandArray also returns TRANSMISSION_ERROR by itself for timeouts and
            /// failed reads.
            /// </summary>
            OK = 0x00,
            TRANSMISSION_ERROR = 0x01,
            WRONG_PASSWORD = 0x02,
            UNKNOWN_COMMAND = 0x03,
            INVALID_NUMBER_OF_BYTES = 0x04,
            INVALID_ARGUMENT = 0x05,
                                                     
            REPLY_ERROR_OPEN_RECEIPT = 0x06,//Reply error opened fiscal receipt 	                            
            REPLY_ERROR_DAILY_SALES_NOT_EMPTY = 0x07,//Reply error DailySalesCnt not Empty  	                
            REPLY_ERROR_PLU_SALES_NOT_EMPTY = 0x08,//Reply error PLU-et not Empty 	                        
            REPLY_ERROR_TERM_DATA_NOT_EMPTY = 0x09,//Reply error TerminalData not Empty 	                    

            REPLY_ERROR_ECR_IN_FISCAL_MODE = 0x0D,//Reply error ECR in fiscal mode 	                        
            
            REPLY_ERROR_ECR_FISCALISATION_MENU_DATA_UPLOAD = 0x39,//Reply error fiscaliz. menu data didn't upload! 	    
                
            //ECR cmd codes
            REPLY_ERROR_SERVICE_MODE = 0x3A,//Reply error service mode! 	                        
            REPLY_ERROR_AUTHORIZATION_NEED = 0x3B,//Reply error authorization need! 	                    
            REPLY_ERROR_FISCALISATION_NEEDED = 0x3C,//Reply error fiscalisation is need! 	                
        };

        // Milliseconds for timeout.
        const int m_timeout = 100000;
        
        // ECR Communication workflow.        
        private ErrorCode ReceiveErrorSequence()
        {
            // Reads the status reply that follows a request and returns its status byte. The frame
            // is laid out as two length bytes (high byte first), a 13-byte serial, the three
            // response tag bytes, a length field, and then the group content: group tag, command
            // 0xFF, a second length field and the status block. Any mismatch throws
            // EcrCommunicationException.
            byte cmd;
            uint pos = 0, data_len, fields_size, rest_data_len;
            int i;
            byte[] ret_data_array, rest_data_array;
            byte[] dev_serial_number_array = new byte[13];

            // Each exchange starts again from the configured offset, which undoes the growth
            // SendCommand adds on earlier retries.
            m_time_out_init = m_time_out_offset;

            // Test Port open/close 
            if (!m_port.IsOpen)
            {
                try
                {
                    // Only IOException is mapped here; other failures to open reach the caller
                    // unchanged.
                    m_port.Open();
                }
                catch (System.IO.IOException ex)
                {
                    throw new EcrCommunicationException(true, LowLevelCommunicationRes.NO_COM_PORT, ex.Message,
                        "Function: ReceiveErrorSequence() / COM Port not available.");
                }
            }
            // Receive raw data    
            ret_data_array = ReceiveRawArray();
            //Get total data length
            data_len = (uint)(ret_data_array[0] << 8 | ret_data_array[1]);
            //Move pos ahead
            pos += 2;
            //Get device serial number
            for (i = 0; i < 13; i++, pos++)
            {
                // Bytes 2 to 14 hold the device serial. It is copied here but, unlike in
                // ReceiveCommand, it is not compared with DeviceSerialNumber.
                dev_serial_number_array[i] = ret_data_array[pos];
            }
            // Check if message begins with correct message type     
            for (i = 0; i < 3; i++)
            {
                // The response tag must follow the serial, at offsets 15 to 17; requests carry
                // m_req_msg_tag at the same place instead.
                if (m_res_msg_tag[i] != ret_data_array[pos + i])
                {
                    throw new EcrCommunicationException(true, "Parsing message failed", "Wrong message type", "Function: ReceiveErrorSequence()");
                }
            }

            //Get parsing length
            fields_size = DataConvertor.GetFieldLenSizeAndNextPos(ret_data_array, 3, ref pos, false);
            //Check for length
            if ((pos - 2) + fields_size != data_len)
            {
                //Error: incorrect message length
                throw new EcrCommunicationException(true, "Parsing message failed", "Inconsistent message size", "Function: ReceiveErrorSequence()");
            }

            //Check if next message begins correctly
            for (i = 0; i < 2; i++)
            {
                // After the size check above, pos points at the group content. The content must
                // begin with the two group tag bytes, and the command byte follows at pos+2.
                if (m_data_group_tag[i] != ret_data_array[pos + i])
                {
                    throw new EcrCommunicationException(true, "Parsing message failed", "Wrong group element type", "Function: ReceiveErrorSequence()");
                }
            }
            cmd = ret_data_array[pos + 2];
            // A status reply must carry command 0xFF. Any other command throws, and
            // SendCommandArray counts that as a spent retry.
            if (cmd != m_cmd_error)
            {
                throw new EcrCommunicationException(true, LowLevelCommunicationRes.TRANSMISSION_ERROR, LowLevelCommunicationRes.TRANSMISSION_ERROR,
                    "Function: ReceiveErrorSequence() / Wrong cmd received (" + cmd.ToString("X2") + "/" + m_cmd_error.ToString("X2") + ")");
            }

            // The second length field gives the size of the status block, which is copied out
            // starting at the pos the call leaves behind.
            rest_data_len = DataConvertor.GetFieldLenSizeAndNextPos(ret_data_array, 3, ref pos, false);
            rest_data_array = new byte[rest_data_len];
            for (i = 0; i < rest_data_len; i++)
            {
                rest_data_array[i] = ret_data_array[pos + i];
            }
            // Bytes 0 and 1 of the block are skipped and byte 2 is the status. For example, block
            // 01 00 02 yields WRONG_PASSWORD.
            return (ErrorCode)rest_data_array[2];
        }

        /// <summary>
        /// Number of attempts SendCommand allows per call. SendCommand copies this into m_retries,
        /// and SendCommandArray counts it down.
        /// </summary>
        private const int COMMUNICATION_RETRIES = 4;

        //Serial port
        private bool m_cancel_pending;
        //Serial port communication fields
        private const byte m_cmd_error = 0xFF;
        private const int m_error_code_length = sizeof(byte);
        /// <summary>
        /// The rate is kept apart from the port because CheckComPort and the Port setter rebuild
        /// the SerialPort through InitPort, which applies this value again.
        /// </summary>
        private int m_baud_rate = 9600; //default     
        private const Parity m_parity = Parity.None; //default
        private const int m_data_bits = 8; //default
        private const StopBits m_stop_bits = StopBits.One; //default
        private const Handshake m_handshake = Handshake.None; //default  
        /// <summary>
        /// InitPort replaces this with a new object rather than reconfiguring it, so references
        /// held elsewhere go stale.
        /// </summary>
        SerialPort m_port = null;
        /// <summary>
        /// Per-byte read deadline in milliseconds used by ReadByte. It is also the amount
        /// SendCommand adds to m_time_out_init after each transmission error.
        /// </summary>
        double m_time_out_offset = 25000;
        /// <summary>
        /// Set back to m_time_out_offset at the start of every send and every receive.
        /// </summary>
        double m_time_out_init = 25000;
        /// <summary>
        /// Attempts left for the current SendCommand call. SendCommand sets it and SendCommandArray
        /// decrements it.
        /// </summary>
        int m_retries = 0;

        //ECR commands parsing fields
        byte[] m_res_msg_tag = new byte[3] { 0xFF, 0x8F, 0x01 };
        /// <summary>
        /// Request tag written right after the serial number. Replies must carry m_res_msg_tag at
        /// that offset instead.
        /// </summary>
        byte[] m_req_msg_tag = new byte[3] { 0xFF, 0x8B, 0x01 };
        /// <summary>
        /// Group tag that comes before the command byte in both requests and replies.
        /// </summary>
        byte[] m_data_group_tag = new byte[2] { 0xDF, 0xE0 };
        /// <summary>
        /// Host identifier taken from CommunicationManager.GetMachineGuid and sent as the 13-byte
        /// serial field of every request.
        /// </summary>
        string m_serial_number = null;
        /// <summary>
        /// Device serial learned from the first reply that ReceiveCommand reads. Later replies must
        /// match it.
        /// </summary>
        string m_dev_serial_number = null;

        public event EventHandler<LowLevelEventArgs> StatusChanged;

        /// <summary>
        /// Rebuilt for each SendCommand call; it holds the frame while the frame is assembled.
        /// </summary>
        List<byte> m_command_sequence_list = null;		

        /**
         * Constructor that initializes and opens the port.
         * @param port Serial port name. If empty, the first available port is used.
         */
        public LowLevelCommunication(string port)
        {
            // Resets the cancel flag, the timeouts and the tags, then opens a port. A null or
            // empty name picks the first name that SerialPort.GetPortNames reports, and having no
            // ports at all throws.
            m_cancel_pending = false;
            m_time_out_offset = 25000;
            m_time_out_init = 25000;
            //Reset Request message tag
            m_req_msg_tag[0] = 0xFF;
            m_req_msg_tag[1] = 0x8B;
            m_req_msg_tag[2] = 0x01;
            //Reset Response message tag
            m_res_msg_tag[0] = 0xFF;
            m_res_msg_tag[1] = 0x8F;
            m_res_msg_tag[2] = 0x01;
            //Reset Group tag
            m_data_group_tag[0] = 0xDF;
            m_data_group_tag[1] = 0xE0;
            try
            {
                // SendCommand later reads the first 13 bytes of this value's encoding, so the
                // value must encode to at least 13 bytes.
                m_serial_number = CommunicationManager.GetMachineGuid();
                string[] port_names = SerialPort.GetPortNames();
                if (port_names.Length == 0)
                    throw new EcrCommunicationException(true, LowLevelCommunicationRes.SERIAL_PORT_ERROR, LowLevelCommunicationRes.NO_COM_PORT,
                        "Function: LowLevelCommunication() Serial Port class returns no port names.");

                if (string.IsNullOrEmpty(port))
                    InitPort(port_names[0]);
                else
                    InitPort(port);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Set specified baud rate
        /// </summary>
        /// <param name="rate">(0 = 9600, 1 = 19200 , 2 = 38400 , 3 = 57600 , 4 = 115200) </param>
        public int SetBaudRate
        {
            set 
            {
                // Closing first lets BaudRate change. The port is opened again below whatever
                // branch the switch takes.
                if (m_port.IsOpen)
                    m_port.Close();
                // Codes outside 0 to 4 leave the current rate unchanged; for example, 7 keeps
                // 9600. The port is still closed and reopened.
                switch (value)
                {
                    case 0: 
                        m_port.BaudRate = 9600; 
                        break;
                    case 1: 
                        m_port.BaudRate = 19200; 
                        break;
                    case 2: 
                        m_port.BaudRate = 38400; 
                        break;
                    case 3: 
                        m_port.BaudRate = 57600; 
                        break;
                    case 4: 
                        m_port.BaudRate = 115200; 
                        break;
                }
                // Set default value    
                m_baud_rate = m_port.BaudRate;

                //Open port if OK  
                try
                {
                    // m_baud_rate was set from the port just before this, so ports rebuilt later
                    // by CheckComPort keep the new rate. Only IOException is mapped to
                    // EcrCommunicationException.
                    m_port.Open();
                }
                catch (System.IO.IOException ex)
                {
                    throw new EcrCommunicationException(true, LowLevelCommunicationRes.NO_COM_PORT, ex.Message,
                        "Function: SetBaudRate() / COM Port not available.");
                }
            }
        }// Set baud rate
  
        public double TimeOutOffset
        {
            get { return m_time_out_offset; }
            // The new value applies from the next ReadByte call and also sets the step by which
            // SendCommand grows m_time_out_init.
            set { m_time_out_offset = value; }
        }// TimeOutOffset

        //Set port name.
        public string Port
        {
            get { return m_port.PortName; }
            set
            {
                // The port is closed before the name is checked. A name missing from the list
                // therefore leaves the port closed with its old PortName and raises no error.
                if (m_port.IsOpen)
                    m_port.Close();

                string[] port_names = SerialPort.GetPortNames();
                if (port_names.Length == 0)
                    throw new EcrCommunicationException(true, LowLevelCommunicationRes.WRONG_PORT, LowLevelCommunicationRes.PORT_NOT_AVAILABLE,
                        "Property: Port / Used port name is not available");

                for (int i = 0; i < port_names.Length; i++)
                {
                    if (port_names[i] == value)
                    {
                        try
                        {
                            // InitPort builds a new SerialPort with the stored settings and opens
                            // it.
                            InitPort(value);
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                        return;
                    }
                }
            }
        }//Port

        //set cancel pending
        public bool CancelPending
        {
            // ReadByte checks this flag on every poll, and setting it ends a pending read with a
            // TimeoutException. While it is set, SendCommandArray maps a caught TimeoutException
            // to OK. Apart from the constructor, only this setter clears it.
            set { m_cancel_pending = value; }
        } //CancelPending

        public string DeviceSerialNumber
        {
            // Null until ReceiveCommand has read a reply.
            get { return m_dev_serial_number; }
        } //DeviceSerialNumber

        /**
        * Reset port and internal members
        */
        public void Dispose()
        {
            // Afterwards m_port is null, so every member that touches the port needs a new
            // instance.
            if (m_port != null)
            {
                if (m_port.IsOpen)
                    m_port.Close();
                m_port.Dispose();
                m_port = null;
                Thread.Sleep(100);
            }
        } // Dispose

        /**
        * Sends a command to the serial port.
        * @param cmd Command code.
        * @param data Command specific data.
        * @param do_retries Specifies whether command should be retried in case of
        *		  transmission error.
        * @return Error code. OK means no error.
        */
        public ErrorCode SendCommand(byte cmd, byte[] data, bool do_retries)
        {
            byte[] command_sequence;
            byte[] fields_size_array, data_lenght_array;
            // Only the first 13 bytes of this encoding go into the frame.
            byte[] dev_serial_number_array =
                Encoding.Default.GetBytes(m_serial_number);
            byte lrc = 0;

            //Back to default timeout offset
            m_time_out_init = m_time_out_offset;

            // Create command sequence list
            m_command_sequence_list = new List<byte>();
            // Calculate real data lenght and if need add empty optional dada
            int zero_data_len = 0;
            // The two-byte length prefix plus the data is padded with zeros to a multiple of 8.
            // For example, 5 data bytes give 7, so 1 zero is added for 8 in total; 6 data bytes
            // give exactly 8 and get no padding.
            if ((data.Length + 2) % 8 != 0)
                zero_data_len = 8 - (data.Length + 2) % 8;

            byte[] tmp_data_array = new byte[data.Length + 2 + zero_data_len];
            // The data length is stored low byte first, while the frame length below is stored
            // high byte first. Lengths above 65535 lose their upper bits here.
            tmp_data_array[0] = (byte)(data.Length);
            tmp_data_array[1] = (byte)(data.Length >> 8);
            for (int i = 0; i < data.Length; i++)
                tmp_data_array[2 + i] = data[i];
            //Add empty optional data
            for (int i = 0; i < zero_data_len; i++)
                tmp_data_array[data.Length + 2 + i] = 0;

            //Get data lenght size array
            DataConvertor.SetLength(out fields_size_array, (uint)tmp_data_array.Length);
            //New size
            uint unit_size = (uint)(3 + fields_size_array.Length + tmp_data_array.Length);
            // unit_size covers the group tag, the command byte, the data length field and the
            // padded data (3 + field + data). The frame length computed next counts everything
            // after its own two bytes: 13 serial bytes plus 3 tag bytes (the 16), the unit length
            // field, the unit itself, and the LRC and end bytes (the 2).
            DataConvertor.SetLength(out data_lenght_array, unit_size);
            //Get real size    
            uint sequence_size = (uint)(16 +
                data_lenght_array.Length + unit_size + 2);

            // ---- Add prot_id
            m_command_sequence_list.Add(2);
            // ---- Add request_len
            m_command_sequence_list.Add((byte)(sequence_size >> 8));
            // Frame length goes high byte first.
            m_command_sequence_list.Add((byte)(sequence_size & 0xFF));

            // ---- Add dev_serial_number
            for (int i = 0; i < 13; i++)
            {
                // Every byte from the serial through the padded data is folded into lrc in frame
                // order. The protocol id, the frame length and the end byte are left out.
                m_command_sequence_list.Add(dev_serial_number_array[i]);
            }
            // calc lrc
            Lrc.Calculate(dev_serial_number_array, ref lrc);

            // ---- Add req_msg_tag
            for (int i = 0; i < 3; i++)
            {
                m_command_sequence_list.Add(m_req_msg_tag[i]);
            }
            Lrc.Calculate(m_req_msg_tag, ref lrc);
            // ---- Add group_ids
            for (int i = 0; i < data_lenght_array.Length; i++)
            {
                m_command_sequence_list.Add(data_lenght_array[i]);
            }
            Lrc.Calculate(data_lenght_array, ref lrc);

            // ---- Add tag
            for (int i = 0; i < 2; i++)
            {
                m_command_sequence_list.Add(m_data_group_tag[i]);
            }
            Lrc.Calculate(m_data_group_tag, ref lrc);

            // ---- Add cmd
            m_command_sequence_list.Add(cmd);
            Lrc.Calculate(cmd, ref lrc);

            // ---- Add cmd_specific_data_len
            for (int i = 0; i < fields_size_array.Length; i++)
            {
                m_command_sequence_list.Add(fields_size_array[i]);
            }
            Lrc.Calculate(fields_size_array, ref lrc);

            // ---- Add cmd_specific_data
            for (int i = 0; i < tmp_data_array.Length; i++)
            {
                m_command_sequence_list.Add(tmp_data_array[i]);
            }
            Lrc.Calculate(tmp_data_array, ref lrc);

            // ---- Add lrc
            m_command_sequence_list.Add(lrc);

            // ---- Add eom
            m_command_sequence_list.Add(3);

            // The finished frame is 02, length, serial, request tag, unit length, group tag,
            // command, data length, padded data, LRC, 03.
            command_sequence = m_command_sequence_list.ToArray();

            // Before the first attempt, CheckComPort either rebuilds an open port or opens a
            // closed one.
            CheckComPort();
            // With do_retries set, the send repeats while the result is TRANSMISSION_ERROR and
            // attempts remain. A device status of TRANSMISSION_ERROR or a caught timeout allows up
            // to four attempts. A failure that SendCommandArray rethrows on the third attempt ends
            // the loop with an exception. Without do_retries, the first result is returned.
            m_retries = COMMUNICATION_RETRIES;
            ErrorCode error_code;
            do
            {
                error_code = SendCommandArray(command_sequence);
                if (error_code == ErrorCode.TRANSMISSION_ERROR)
                {
                    // Grows m_time_out_init by one offset per failed attempt; with the defaults it
                    // goes 25000, 50000, 75000. It is reset on the next exchange.
                    m_time_out_init += m_time_out_offset;
                }
            } while (error_code == ErrorCode.TRANSMISSION_ERROR & do_retries && m_retries > 0);

            return error_code;
        } // SendCommand    

        public ErrorCode SendCommand(byte cmd, List<byte> data_list, bool do_retries)
        {
            // Overload that copies the list to an array and otherwise behaves the same.
            return SendCommand(cmd, data_list.ToArray(), do_retries);
        }// SendCommand        

        /// <summary>
        /// Send raw array to post
        /// </summary>
        /// <param name="raw_array"></param>
        public void SendRawArray(byte[] raw_array)
        {
            //Try to open port   
            CheckComPort();
            //Free buffer 
            ClearWriteBuffer();
            // Both buffers are emptied before writing so that leftover input is not read in place
            // of what comes next.
            ClearReadBuffer();
           
            //Write data to serial port
            m_port.Write(raw_array, 0, raw_array.Length);
            // Busy-waits at most 5 seconds for the output to drain, and stops sooner as soon as
            // any input is pending.
            DateTime dt = DateTime.Now.AddSeconds(5);
            while (m_port.BytesToWrite != 0 && DateTime.Now < dt && m_port.BytesToRead == 0)
            { }
        }

        public void StressSend()
        {               
            byte[] buff;            
       
            List<byte> b = new List<byte> ();
            
            try
            {
                ClearWriteBuffer();
                ClearReadBuffer();

                // Builds 2560 bytes holding 0 to 255 ten times over.
                for (int j = 0; j < 10; j++)
                {
                    for (int i = 0; i < 256; i++)                   
                        b.Add((byte)i);
                }
                buff = b.ToArray();

                // Writes without end; only an exception leaves the loop, and that exception is
                // rethrown.
                while (true)
                {                    
                    m_port.Write(buff, 0, buff.Length);
                    // Spins until the output queue has room for another 2560 bytes. With the
                    // 8192-byte buffer set in InitPort, that means 5632 bytes or fewer pending.
                    while (m_port.BytesToWrite > m_port.WriteBufferSize - buff.Length)
                    { }
                }
            }
            catch( Exception e)
            {
                //error while read serial port
              throw e;
            }

        }
        /// <summary>
        /// Receives a RAW message from the serial port.
        /// </summary>
        /// <returns>Return raw receive array.</returns>
        /// 
        public byte[] ReceiveRawArray()
        {
            // Reads one frame: two length bytes (high byte first), that many body bytes folded
            // into lrc, then one LRC byte. For example, 00 2A gives 42, so the array is 45 bytes,
            // the LRC is computed over indices 2 to 43 and compared with index 44. The returned
            // array keeps the length bytes and the LRC.
            byte lrc = 0;
            int ret_data_lenght_data = 0;
            byte[] ret_data_size_array = new byte[2];
            byte[] ret_data_array;

            if (!m_port.IsOpen)
            {
                // Opened without any mapping, so an exception from Open reaches the caller
                // unchanged.
                m_port.Open();
            }

            try
            {
                //Receive total data length
                for (int i = 0; i < 2; i++)
                {
                    ret_data_size_array[i] = ReadByte();
                }
                //Calculate total data len
                for (int i = 0; i < 2; i++)
                {
                    ret_data_lenght_data |= ret_data_size_array[i] << 8 * (1 - i);

                }
                //Create buffer
                ret_data_array = new byte[ret_data_lenght_data + 2 + 1];
                for (int i = 0; i < 2; i++)
                {
                    ret_data_array[i] = ret_data_size_array[i];
                }
                //Receive data 
                for (int i = 2; i < ret_data_lenght_data + 2; i++)
                {
                    ret_data_array[i] = ReadByte();
                    Lrc.Calculate(ret_data_array[i], ref lrc);
                }
                //Receive lrc
                byte[] ret_lrc_array = new byte[1];
                ret_lrc_array[0] = ReadByte();
                //Add received lrc value
                ret_data_array[ret_data_lenght_data + 2] = ret_lrc_array[0];  
 
                //Compare receive lrc with calculated lrc
                if(ret_lrc_array[0] != lrc)
                {
                    // A mismatch throws EcrCommunicationException, which callers handle as a
                    // failed read rather than as a timeout.
                    System.Diagnostics.Debug.WriteLine(string.Format("Received lrc: {0}, Calculated lrc: {1}",ret_lrc_array[0], lrc));
                    //Throw exception with reason wrong or missing СRC
                    throw new EcrCommunicationException(true, LowLevelCommunicationRes.TRANSMISSION_ERROR, LowLevelCommunicationRes.WRONG_CRC,
                        "Function: ReceiveRawArray() / Wrong LRC (" + ret_lrc_array[0].ToString() + "/" + lrc.ToString() + ")");
                }
            }
            catch (System.TimeoutException ex)
            {
                // Timeouts from ReadByte, including those caused by a cancel, leave this method as
                // EcrCommunicationException, so callers never see the raw TimeoutException.
                throw new EcrCommunicationException(true, LowLevelCommunicationRes.TRANSMISSION_ERROR, LowLevelCommunicationRes.TIME_OUT,
                    "Function: ReceiveRawArray() / TimeoutException " + ex.StackTrace);

            }
            return ret_data_array;
        }// ReceiveRawArray

        /// <summary>
        /// Receive ECR command
        /// </summary>
        /// <param name="excpeted_cmd"></param>
        /// <returns></returns>
        public List<byte> ReceiveCommand(byte excpeted_cmd)
        {
            // Reads a reply to a command and returns its payload. It checks the same frame layout
            // as ReceiveErrorSequence, but it also checks the device serial and compares the
            // command byte with the expected one.
            byte cmd;
            uint pos = 0;
            int i = 0;
            uint ret_code;
            uint rest_data_len;
            byte[] rest_data_array;
            List<byte> all_return_data = new List<byte>();
            byte[] ret_data_array;
            byte[] dev_serial_number_array = new byte[13];

            m_time_out_init = m_time_out_offset;

            if (!m_port.IsOpen)
            {
                try
                {
                    m_port.Open();
                }
                catch (System.IO.IOException ex)
                {
                    throw new EcrCommunicationException(true, LowLevelCommunicationRes.NO_COM_PORT, ex.Message,
                        "Function: ReceiveCommand() / COM Port not available.");
                }
            }

            try
            {
                // Receive raw array and parse it
                ret_data_array = ReceiveRawArray();
                //Get total data length
                uint ret_data_len = (uint)(ret_data_array[0] << 8 | ret_data_array[1]);
                //Move pos ahead
                pos += 2;
                for (i = 0; i < 13; i++, pos++)
                    dev_serial_number_array[i] = ret_data_array[pos];

                // The first reply read fixes the device serial, and later replies from another
                // serial are rejected. The serial is stored before the tag and size checks, so a
                // reply that fails those checks still sets it.
                if (string.IsNullOrEmpty(m_dev_serial_number))
                    m_dev_serial_number = Encoding.Default.GetString(dev_serial_number_array);

                if (!string.IsNullOrEmpty(m_dev_serial_number) && m_dev_serial_number != Encoding.Default.GetString(dev_serial_number_array))
                {
                    throw new EcrCommunicationException(true, "Parsing message failed", "Wrong serial number",
                        "Function: ReceiveCommand()");
                }

                // Check if message begins with correct message type               
                for (i = 0; i < 3; i++)
                {
                    if (m_res_msg_tag[i] != ret_data_array[pos + i])
                    {
                        throw new EcrCommunicationException(true, "Parsing message failed", "Wrong message type",
                        "Function: ReceiveCommand()");
                    }
                }

                //Get parsing length
                uint fields_size = DataConvertor.GetFieldLenSizeAndNextPos(ret_data_array, 3, ref pos, false);
                //Check for length
                if ((pos - 2) + fields_size != ret_data_len)
                {
                    //Error: incorrect messgae length
                    throw new EcrCommunicationException(true, "Parsing message failed", "Inconsistent message size",
                    "Function: ReceiveCommand()");
                }

                //Check if next message begins correctly
                for (i = 0; i < 2; i++)
                {
                    if (m_data_group_tag[i] != ret_data_array[pos + i])
                    {
                        throw new EcrCommunicationException(true, "Parsing message failed", "Wrong group element type",
                    "Function: ReceiveCommand()");

                    }
                }
                // pos now points at the group tag, so the command byte is at pos+2.
                cmd = ret_data_array[pos + 2];

                // A reply for a different command throws instead of being skipped.
                if (cmd != excpeted_cmd)
                {
                    throw new EcrCommunicationException(true, LowLevelCommunicationRes.TRANSMISSION_ERROR, LowLevelCommunicationRes.TRANSMISSION_ERROR,
                        "Function: ReceiveCommand() / Wrong message tag received (" + cmd.ToString("X2") + "/" + excpeted_cmd.ToString("X2") + ")");
                }


                //get rest_data
                rest_data_len = DataConvertor.GetFieldLenSizeAndNextPos(ret_data_array, 3, ref pos, false);
                // The content block starts with a two-byte count (low byte first) followed by the
                // payload. For example, block 03 00 AA BB CC returns AA BB CC, and a count of zero
                // returns an empty list.
                rest_data_array = new byte[rest_data_len];
                for (i = 0; i < rest_data_len; i++)
                {
                    rest_data_array[i] = ret_data_array[pos + i];
                }
                //Get Rest Data
                ret_code = (uint)(rest_data_array[0] & 0xFF);
                ret_code |= (uint)rest_data_array[1] << 8;
                for (i = 0; i < ret_code; i++)
                {
                    all_return_data.Add(rest_data_array[i + 2]);
                }
            }
            catch (System.TimeoutException ex)
            {
                throw new EcrCommunicationException(LowLevelCommunicationRes.TRANSMISSION_ERROR, LowLevelCommunicationRes.TIME_OUT,
                    "Function: ReceiveCommand() / TimeoutException " + ex.StackTrace);

            }
            return (all_return_data);
        }// ReceiveCommand       
        /// <summary>
        /// Check port before send command
        /// </summary>
        private void CheckComPort()
        {
            try
            {
                // An open port is closed and replaced by a new SerialPort through InitPort, which
                // also opens it; a closed port is only opened. InitPort maps its own errors to
                // EcrCommunicationException.
                if (m_port.IsOpen)
                {
                    string port = m_port.PortName;
                    m_port.Close();
                    InitPort(port);
                }
                if (!m_port.IsOpen)
                {
                    m_port.Open();
                }
            }
            catch( System.IO.IOException ex)
            {
                throw new EcrCommunicationException(true, LowLevelCommunicationRes.NO_COM_PORT, ex.Message,
                    "Function: SendCommand() / COM Port not available.");
            }
        }
       
        /// <summary>
        /// Send command array
        /// </summary>
        /// <param name="command_sequence">Command array</param>
        /// <returns>Command ERROR code or TransmissionError</returns>
        private ErrorCode SendCommandArray(byte[] command_sequence)
        {
            // Performs one attempt: clears the buffers, writes the frame, waits for it to drain,
            // then reads the status reply. It turns failures into TRANSMISSION_ERROR and charges
            // them to m_retries.
            ErrorCode error_code;
            try
            {
                // Reset buffer
                ClearWriteBuffer();
                ClearReadBuffer();
                // Write to serial port
                m_port.Write(command_sequence, 0, command_sequence.Length);
                DateTime dt = DateTime.Now.AddSeconds(5);
                while (m_port.BytesToWrite != 0 && DateTime.Now < dt && m_port.BytesToRead == 0)
                { }
                // Receive ECR status and translate it to ErrorCode
                error_code = ReceiveErrorSequence();

            }
            catch (System.TimeoutException)
            {
                // Reached only when a TimeoutException escapes the write or the status read. While
                // CancelPending is set, it reports OK.
                if (m_cancel_pending)
                    return ErrorCode.OK;
                else
                    error_code = ErrorCode.TRANSMISSION_ERROR;
            }
            catch (Exception ex)
            {
                // Retry to connect
                m_retries--;
                // Any other failure costs one retry. That includes read timeouts, a bad LRC or a
                // malformed status frame, which all arrive as EcrCommunicationException. The
                // exception is rethrown only when the counter lands on 1, for example going from 2
                // to 1; otherwise TRANSMISSION_ERROR is returned so that SendCommand can try
                // again.
                if (m_retries == 1)
                {
                    //General error when m_retries == 1!(m_retries != 0 => if there is one more retry, don't show error!)
                    throw ex;
                }
                else
                {
                    return ErrorCode.TRANSMISSION_ERROR;
                }
            }
            // A transmission error status or a write timeout uses up one retry as well.
            if (error_code == ErrorCode.TRANSMISSION_ERROR)
                m_retries--;
            return error_code;
        }    
    
        /// <summary>
        /// Clear read buffer
        /// </summary>
        private void ClearReadBuffer()
        {
            if (!m_port.IsOpen)
                return;
            // A fixed busy count of 65535 runs first. The loop after it repeats DiscardInBuffer
            // until the driver reports no pending input.
            int i = 0;
            while (i < 65535)
            {
                i++;
            }
            while (m_port.BytesToRead != 0)
            {
                m_port.DiscardInBuffer();
            }
        }
        /// <summary>
        /// Clear write buffer
        /// </summary>
        private void ClearWriteBuffer()
        {
            if (!m_port.IsOpen)
                return;
            // A second discard runs only if bytes are still pending after the first.
            m_port.DiscardOutBuffer();
            if (m_port.BytesToWrite == 0)
                return;
            else
                if (m_port.BytesToWrite > 0)
                    m_port.DiscardOutBuffer();
        }
        
        /// <summary>
        /// Initialize port with specified name
        /// </summary>
        /// <param name="port_name">port name</param>
        private void InitPort(string port_name)
        {
            // Each call replaces m_port with a new object built from the stored settings: both
            // timeouts at 100000 ms and both buffers at 8 KB. Open failures map to ACCESS_ERROR,
            // NO_COM_PORT or SERIAL_PORT_ERROR depending on the exception type.
            m_port = new SerialPort(port_name);
            // Set port    
            m_port.BaudRate = m_baud_rate;            
            m_port.Parity = m_parity;
            m_port.DataBits = m_data_bits;
            m_port.StopBits = m_stop_bits;
            m_port.Handshake = m_handshake;
            m_port.ReadTimeout = m_timeout;
            m_port.WriteTimeout = m_timeout;
            m_port.WriteBufferSize = 1024 * 8;
            m_port.ReadBufferSize = 1024 * 8;

            // Open port   
            try
            {
                m_port.Open();
            }
            catch (System.UnauthorizedAccessException ex)
            {
                throw new EcrCommunicationException(true, LowLevelCommunicationRes.ACCESS_ERROR, ex.Message,
                    "Function: InitPort() / COM Port not accessible.");
            }
            catch (System.IO.IOException ex)
            {
                throw new EcrCommunicationException(true, LowLevelCommunicationRes.NO_COM_PORT, ex.Message,
                    "Function: InitPort() / COM Port not available.");
            }
            catch (Exception ex)
            {
                throw new EcrCommunicationException(true, LowLevelCommunicationRes.SERIAL_PORT_ERROR, ex.Message,
                    "Function: InitPort() / COM Port not available.");
            }
        }
        
        /// <summary>
        /// Read one byte through the port
        /// </summary>
        /// <returns>Byte read</returns>
        private byte ReadByte()
        {
            // Each call gets its own deadline of m_time_out_offset milliseconds, so a reply of n
            // bytes can take up to n times that long. It busy-polls BytesToRead until a byte
            // arrives.
            DateTime end_timer = DateTime.Now.AddMilliseconds(m_time_out_offset);
            TimeSpan t;
            do
            {
                if (m_port.BytesToRead > 0)
                {
                    // A byte is already pending at this point, so this read returns without
                    // waiting on the port's own read timeout.
                    return (byte)m_port.ReadByte();
                }
                else
                {
                    t = end_timer.Subtract(DateTime.Now);
                    if (StatusChanged != null)
                    {
                        LowLevelEventArgs ea = new LowLevelEventArgs();
                        ea.Message = COMMUNICATION_MESSAGE.UPDATE_STATUS;
                        ea.Status = "ReadByte " + t.Seconds.ToString();
                    }
               }
            }
            while (DateTime.Now < end_timer && !m_cancel_pending);

            // Both a cancel and an expired deadline throw TimeoutException, each with its own
            // message. The cancel flag is checked on every pass, so a cancel ends the wait within
            // one poll.
            if (m_cancel_pending)
            {
                throw new System.TimeoutException(LowLevelCommunicationRes.TRANSMISSION_CANCELLED);
            }
            else
            {
                throw new System.TimeoutException(LowLevelCommunicationRes.TIME_OUT);
            }
        }// ReadByte
    }
}
