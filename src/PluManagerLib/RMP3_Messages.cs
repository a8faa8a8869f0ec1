/*
 * Builds three kinds of outgoing request frame and parses the three matching reply frames. Each
 * frame is laid out as a two-byte big-endian length prefix, a 13-byte terminal serial, a
 * three-byte message type, a size field, a run of tag-length-data groups and one LRC byte. Each
 * group is an RMPDataGroup subclass that either fills its own tag, length and data for sending or
 * offers a static Parse that checks one group at a ref offset and advances past it. Request
 * constructors build their groups and size fields, and ToByteArray lays them out and computes the
 * LRC over everything after the length prefix. Reply classes have only a static ParseByteArray
 * that walks the groups in one fixed order, throwing on any mismatch, then checks the consumed
 * byte count against the declared size.
 */
using System;

namespace Veltano.PluManager
{
    /// <summary>
    /// Holds the shared field sizes and all group and message types as nested classes; the group
    /// classes are private, so only the message classes here can create or parse them.
    /// </summary>
    class RMP3_Messages
    {
        
        /// <summary>
        /// Width of the big-endian length prefix at the head of each frame; the value it carries
        /// counts neither the prefix itself nor the LRC, and the LRC does not cover it.
        /// </summary>
        public const int MESSAGE_LENGTH_SIZE = 2;
        /// <summary>
        /// Character count required of the terminal serial by every request constructor and byte
        /// count copied from every reply header. The replies with a one-byte size field also reuse
        /// it as the expected size, because the 7-byte sequence group plus the 6-byte response-code
        /// group totals 13.
        /// </summary>
        public const int SERIAL_NO_LENGTH = 13;
        /// <summary>
        /// Byte width of the message type that follows the serial in every frame.
        /// </summary>
        public const int MESSAGE_TAG_SIZE = 3;
        /// <summary>
        /// Size of the single checksum byte that ends each frame.
        /// </summary>
        public const int LRC_LENGTH = 1;

        /// <summary>
        /// Every group tag here is three bytes, and the first byte is 0xDF in all of them.
        /// </summary>
        public const int GROUP_ELEMENT_TAG_SIZE = 3;
        /// <summary>
        /// Data width of the sequence group; with the 3-byte tag and 1-byte length the whole group
        /// is 7 bytes.
        /// </summary>
        public const int SEQ_NO_LENGTH = 3;
        /// <summary>
        /// Year offset, month and day, one byte each.
        /// </summary>
        public const int DATE_LENGTH = 3;
        /// <summary>
        /// Hour, minute and second, one byte each.
        /// </summary>
        public const int TIME_LENGTH = 3;
        /// <summary>
        /// The two response-code bytes that TransactionResponseCode.Parse reads and judges.
        /// </summary>
        public const int RESP_CODE_LENGTH = 2;
        /// <summary>
        /// Data width of the device IP group, which is sent as six zero bytes; the ECR IP group
        /// read from replies takes its width from its own length byte instead.
        /// </summary>
        public const int IP_LENGTH = 6;

        /// <summary>
        /// Data width of the modulus group, matching its long-form length bytes 0x82 0x01 0x00,
        /// where 0x0100 is 256.
        /// </summary>
        public const int PUBLIC_KEY_MODULUS_SIZE = 256;
        /// <summary>
        /// Data width of the exponent group, whose raw bytes GetPublicKeyExponent later converts
        /// from BCD.
        /// </summary>
        public const int EXPONENT_OF_PUB_KEY = 3;
        /// <summary>
        /// Exact byte count that DataEncryptionKey demands of its argument.
        /// </summary>
        public const int DATA_ENCRYPTION_KEY_SIZE = 256;
        /// <summary>
        /// Exact byte count that KeyCheckValue demands; its length byte 0x10 is the same 16.
        /// </summary>
        public const int KEY_CHECK_VALUE_SIZE = 16;

        /// <summary>
        /// Upper bound checked by the TransactionSeqNumber constructor, so a larger number throws
        /// ArgumentException both when a request is built and when a reply is parsed against that
        /// expected value.
        /// </summary>
        public const int SEQ_NO_MAX_VAL = 999999;

        /// <summary>
        /// Base for one tag-length-data group. Subclass constructors fill TAG and Length, and Data
        /// for outgoing groups. ToByteArray and ArrayLength read all three arrays, so calling them
        /// on a freshly constructed Ecr* group, whose Data is still null, throws
        /// NullReferenceException.
        /// </summary>
        private class RMPDataGroup
        {
            /// <summary>
            /// Tag bytes, GROUP_ELEMENT_TAG_SIZE long in every subclass here.
            /// </summary>
            public byte[] TAG;
            /// <summary>
            /// Either one length byte or the three-byte long form 0x82 followed by a big-endian
            /// 16-bit count; either way it gives the byte count of Data as sent or received.
            /// </summary>
            public byte[] Length;        
            public byte[] Data;

            /// <summary>
            /// Concatenates tag, length and data into a new array, so ToByteArray().Length always
            /// equals ArrayLength; the message classes rely on that when they copy ArrayLength
            /// bytes from the result.
            /// </summary>
            public byte[] ToByteArray()
            {
                byte[] data_out = new byte[this.TAG.Length + this.Length.Length + this.Data.Length];

                System.Buffer.BlockCopy(this.TAG, 0, data_out, 0, this.TAG.Length);

                System.Buffer.BlockCopy(this.Length, 0, data_out, this.TAG.Length, this.Length.Length);

                System.Buffer.BlockCopy(this.Data, 0, data_out, this.TAG.Length + this.Length.Length, this.Data.Length);

                return data_out;
            }

            /// <summary>
            /// Full wire size of the group, e.g. 3 + 1 + 3 = 7 for a sequence number; used for size
            /// fields, buffer sizes and write offsets.
            /// </summary>
            public int ArrayLength
            {
                get { return (this.TAG.Length + this.Length.Length + this.Data.Length); }
            }

        }

        /// <summary>
        /// Sequence number group with tag DF 82 08 and a three-byte BCD value; a reply must carry
        /// exactly the value that was sent.
        /// </summary>
        private class TransactionSeqNumber : RMPDataGroup
        {
            public TransactionSeqNumber(UInt32 number)
            {
                // Values above SEQ_NO_MAX_VAL, e.g. 1000000, throw here before the BCD conversion
                // runs.
                if (number > SEQ_NO_MAX_VAL)
                    throw new ArgumentException();

                this.TAG = new byte[GROUP_ELEMENT_TAG_SIZE];

                this.TAG[0] = 0xDF;
                this.TAG[1] = 0x82;
                this.TAG[2] = 0x08;

                this.Length = new byte[1];
                this.Length[0] = 0x03;

                this.Data = new byte[SEQ_NO_LENGTH];

                // DecimalToBCD fills the preallocated three-byte Data through ref; the cast to int
                // cannot overflow because number is at most 999999 at this point.
                DataConvertor.DecimalToBCD((int)number, ref this.Data);
            }
            
            /// <summary>
            /// Does not decode the sequence number; it builds the group that expected_seq_no would
            /// produce and requires the reply bytes at offset to match it exactly, tag, length and
            /// all three value bytes. On success offset has moved 7 bytes and the returned object
            /// is that expected group. A mismatch throws a plain Exception, and a reply too short
            /// raises IndexOutOfRangeException from the array read.
            /// </summary>
            public static TransactionSeqNumber Parse(byte [] response_array, 
                                                        ref int offset, 
                                                        UInt32 expected_seq_no)
            {
                // Built first so its TAG, Length and Data serve as the reference bytes; an
                // expected_seq_no above SEQ_NO_MAX_VAL throws ArgumentException before any byte is
                // read.
                TransactionSeqNumber sn = new TransactionSeqNumber(expected_seq_no);

                int i;

                // Check the tag
                for (i = 0; i < sn.TAG.Length; i++, offset++)
                {
                    if (sn.TAG[i] != response_array[offset])
                    {
                        throw new Exception("Wrong sequence number tag" +
                                            "Parsing transaction sequence number failed" +
                                            "Function: Parse() / Wrong sequence number tag");
                    }
                }

                // Check the length
                for (i = 0; i < sn.Length.Length; i++, offset++)
                {
                    if (sn.Length[i] != response_array[offset])
                    {
                        throw new Exception("Wrong sequence number length" +
                                            "Parsing transaction sequence number failed" +
                                            "Function: Parse() / Wrong sequence number length");
                    }
                }

                // Check the value
                for (i = 0; i < sn.Data.Length; i++, offset++)
                {
                    if (sn.Data[i] != response_array[offset])
                    {
                        throw new Exception("Wrong sequence number" +
                                            "Parsing transaction sequence number failed" +
                                            "Function: Parse() / Wrong sequence number");
                    }
                }


                return sn;
            }
        }

        /// <summary>
        /// Date group DF 82 09, stamped from the local clock when the request is constructed, not
        /// when it is serialised.
        /// </summary>
        private class TransactionDate : RMPDataGroup
        {
            public TransactionDate()
            {

                this.TAG = new byte[GROUP_ELEMENT_TAG_SIZE];

                this.TAG[0] = 0xDF;
                this.TAG[1] = 0x82;
                this.TAG[2] = 0x09;

                this.Length = new byte[1];
                this.Length[0] = 0x03;

                // Read once so year, month and day come from the same instant; TransactionTime
                // reads the clock again on its own.
                DateTime time = DateTime.Now;

                byte [] year = new byte[1];
                // The year is sent as its offset from 2000 in one BCD byte.
                DataConvertor.DecimalToBCD(time.Year - 2000, ref year);

                byte [] month = new byte[1];
                DataConvertor.DecimalToBCD(time.Month, ref month);

                byte [] day = new byte[1];
                DataConvertor.DecimalToBCD(time.Day, ref day);

                this.Data = new byte[DATE_LENGTH];
                this.Data[0] = year[0];
                this.Data[1] = month[0];
                this.Data[2] = day[0];
            }
        }

        /// <summary>
        /// Time group DF 82 0A; like the date it is fixed at construction, so repeated ToByteArray
        /// calls repeat the same time.
        /// </summary>
        private class TransactionTime : RMPDataGroup
        {
            public TransactionTime()
            {

                this.TAG = new byte[GROUP_ELEMENT_TAG_SIZE];

                this.TAG[0] = 0xDF;
                this.TAG[1] = 0x82;
                this.TAG[2] = 0x0A;

                this.Length = new byte[1];
                this.Length[0] = 0x03;

                DateTime time = DateTime.Now;

                byte [] hour = new byte[1];
                DataConvertor.DecimalToBCD(time.Hour, ref hour);

                byte [] min = new byte[1];
                DataConvertor.DecimalToBCD(time.Minute, ref min);

                byte [] sec = new byte[1];
                DataConvertor.DecimalToBCD(time.Second, ref sec);

                // Hour, minute and second in that order; e.g. 14:05:09 gives DecimalToBCD inputs
                // 14, 5 and 9 for bytes 0, 1 and 2.
                this.Data = new byte[TIME_LENGTH];
                this.Data[0] = hour[0];
                this.Data[1] = min[0];
                this.Data[2] = sec[0];
            }
        }

        /// <summary>
        /// Response-code group DF 82 0D with two data bytes; it is only parsed, never sent.
        /// </summary>
        private class TransactionResponseCode : RMPDataGroup
        {
            public TransactionResponseCode()
            {
                this.TAG = new byte[GROUP_ELEMENT_TAG_SIZE];

                this.TAG[0] = 0xDF;
                this.TAG[1] = 0x82;
                this.TAG[2] = 0x0D;

                this.Length = new byte[1];
                this.Length[0] = 0x02;

                // Left zeroed; Parse overwrites both bytes from the reply.
                this.Data = new byte[RESP_CODE_LENGTH];

            }

            /// <summary>
            /// Checks tag and length against the constructor's bytes, copies the two code bytes,
            /// then accepts only 0x30 0x30, so a returned object always carries that code and any
            /// other code throws. offset ends 6 bytes further on.
            /// </summary>
            public static TransactionResponseCode Parse(byte [] response_array, ref int offset)
            {
                TransactionResponseCode resp_code = new TransactionResponseCode();

                int i;

                // Check the tag
                for (i = 0; i < resp_code.TAG.Length; i++, offset++)
                {
                    if (resp_code.TAG[i] != response_array[offset])
                    {
                        throw new Exception("Wrong response code tag" +
                                            "Parsing transaction response code failed" +
                                             "Function: Parse() / Wrong response code tag");
                    }
                }

                // Check the length
                for (i = 0; i < resp_code.Length.Length; i++, offset++)
                {
                    if (resp_code.Length[i] != response_array[offset])
                    {
                        throw new Exception("Wrong response code length" +
                                            "Parsing transaction response code failed" +
                                             "Function: Parse() / Wrong response code length");
                    }
                }

                // Get the response code
                for (i = 0; i < resp_code.Data.Length; i++, offset++)
                {
                    resp_code.Data[i] = response_array[offset];
                }

                // 0x30 0x30 is ASCII "00". The codes "03", "12" and "80" each get their own
                // message; the last branch appends the two byte values in decimal, e.g. 0x39 0x39
                // yields "5757".
                if (resp_code.Data[0] != 0x30 || resp_code.Data[1] != 0x30)
                {
                    if (resp_code.Data[0] == 0x30 && resp_code.Data[1] == 0x33)
                    {
                        throw new Exception("Bad response code" +
                                            "Unknown terminal serial number" +
                                            "Function: Parse()");
                    }
                    else if (resp_code.Data[0] == 0x31 && resp_code.Data[1] == 0x32)
                    {
                        throw new Exception("Bad response code" +
                                            "Invalid Transaction" +
                                            "Function: Parse()");
                    }
                    else if (resp_code.Data[0] == 0x38 && resp_code.Data[1] == 0x30)
                    {
                        throw new Exception("Bad response code" +
                                            "Non singular sequence number" +
                                            "Function: Parse()");
                    }
                    else
                    {
                      throw new Exception("Bad response code" +
                                          "Bad response code " + resp_code.Data[0].ToString() + resp_code.Data[1].ToString() +
                                          "Function: Parse()");
                    }
                }

                return resp_code;
            }

        }

        /// <summary>
        /// Modulus group DF C1 01 with the long-form length 0x82 0x01 0x00: 0x82 says two length
        /// bytes follow, and 0x0100 is 256.
        /// </summary>
        private class PublicKeyModulus : RMPDataGroup
        {
            public PublicKeyModulus()
            {
                this.TAG = new byte[GROUP_ELEMENT_TAG_SIZE];

                this.TAG[0] = 0xDF;
                this.TAG[1] = 0xC1;
                this.TAG[2] = 0x01;

                this.Length = new byte[3];
                this.Length[0] = 0x82;
                this.Length[1] = 0x01;
                this.Length[2] = 0x00;

                this.Data = new byte[PUBLIC_KEY_MODULUS_SIZE];
            }

            /// <summary>
            /// Requires the exact tag and all three length bytes, so only a 256-byte modulus is
            /// accepted, then copies those 256 bytes; offset advances 3 + 3 + 256 = 262 in total.
            /// </summary>
            public static PublicKeyModulus Parse(byte[] response_array, ref int offset)
            {
                PublicKeyModulus pk_modulus = new PublicKeyModulus();

                int i;

                // Check the tag
                for (i = 0; i < pk_modulus.TAG.Length; i++, offset++)
                {
                    if (pk_modulus.TAG[i] != response_array[offset])
                    {
                        throw new Exception("Wrong public key modulus tag" +
                                            "Parsing public key modulus failed" +
                                            "Function: Parse() / Wrong public key modulus tag");
                    }
                }

                // Check the length
                for (i = 0; i < pk_modulus.Length.Length; i++, offset++)
                {
                    if (pk_modulus.Length[i] != response_array[offset])
                    {
                        throw new Exception("Wrong public key modulus length" +
                                            "Parsing public key modulus failed" +
                                            "Function: Parse() / Wrong public key modulus length");
                    }
                }

                // Get the public key modulus
                for (i = 0; i < PUBLIC_KEY_MODULUS_SIZE; i++, offset++)
                {
                    pk_modulus.Data[i] = response_array[offset];
                }

                return pk_modulus;
            }
        }

        /// <summary>
        /// Exponent group DF C1 02 with a fixed three-byte value.
        /// </summary>
        private class ExponentOfPublicKey : RMPDataGroup
        {
            public ExponentOfPublicKey()
            {
                this.TAG = new byte[GROUP_ELEMENT_TAG_SIZE];

                this.TAG[0] = 0xDF;
                this.TAG[1] = 0xC1;
                this.TAG[2] = 0x02;

                this.Length = new byte[1];
                this.Length[0] = 0x03;

                this.Data = new byte[EXPONENT_OF_PUB_KEY];
            }

            /// <summary>
            /// Same fixed-shape check as PublicKeyModulus.Parse: the tag and length 0x03 must
            /// match, then three bytes are copied raw, and their BCD reading happens later in
            /// GetPublicKeyExponent. offset advances 7.
            /// </summary>
            public static ExponentOfPublicKey Parse(byte[] response_array, ref int offset)
            {
                ExponentOfPublicKey pk_exp = new ExponentOfPublicKey();

                int i;

                // Check the tag
                for (i = 0; i < pk_exp.TAG.Length; i++, offset++)
                {
                    if (pk_exp.TAG[i] != response_array[offset])
                    {
                        throw new Exception("Wrong exponent of public key tag" +
                                            "Parsing exponent of public key failed" +
                                            "Function: Parse() / Wrong exponent of public key tag");
                    }
                }

                // Check the length
                for (i = 0; i < pk_exp.Length.Length; i++, offset++)
                {
                    if (pk_exp.Length[i] != response_array[offset])
                    {
                        throw new Exception("Wrong exponent of public key length" +
                                            "Parsing exponent of public key failed" +
                                            "Function: Parse() / Wrong exponent of public key length");
                    }
                }

                // Get the exponent of public key
                for (i = 0; i < pk_exp.Data.Length; i++, offset++)
                {
                    pk_exp.Data[i] = response_array[offset];
                }

                return pk_exp;
            }

        }

        /// <summary>
        /// Outgoing 256-byte key group DF C1 03, using the same long-form length as the modulus
        /// group, so its wire size is 262.
        /// </summary>
        private class DataEncryptionKey : RMPDataGroup
        {
           
            public DataEncryptionKey(byte [] data)
            {
                if (data.Length != DATA_ENCRYPTION_KEY_SIZE)
                    throw new ArgumentException("Data encryption key wrong size");

                this.TAG = new byte[GROUP_ELEMENT_TAG_SIZE];

                this.TAG[0] = 0xDF;
                this.TAG[1] = 0xC1;
                this.TAG[2] = 0x03;

                this.Length = new byte[3];
                this.Length[0] = 0x82;
                this.Length[1] = 0x01;
                this.Length[2] = 0x00;

                // Stores the caller's array reference, so later changes the caller makes to that
                // array show up in ToByteArray.
                this.Data = data;
            }
        }

        /// <summary>
        /// Outgoing 16-byte check-value group DF C1 04, wire size 20; like DataEncryptionKey it
        /// keeps a reference to the caller's array.
        /// </summary>
        private class KeyCheckValue : RMPDataGroup
        {
            public KeyCheckValue(byte[] data)
            {
                if (data.Length != KEY_CHECK_VALUE_SIZE)
                    throw new ArgumentException("Key check value wrong size");

                this.TAG = new byte[GROUP_ELEMENT_TAG_SIZE];

                this.TAG[0] = 0xDF;
                this.TAG[1] = 0xC1;
                this.TAG[2] = 0x04;

                this.Length = new byte[1];
                this.Length[0] = 0x10;

                this.Data = data;
            }
        }

        /// <summary>
        /// ECR IP group DF C1 05 read from replies; its width comes from the reply, so the
        /// constructor leaves the length byte zero and Data null until Parse fills them.
        /// </summary>
        private class EcrLocalIP : RMPDataGroup
        {
            public EcrLocalIP()
            {
                this.TAG = new byte[GROUP_ELEMENT_TAG_SIZE];

                this.TAG[0] = 0xDF;
                this.TAG[1] = 0xC1;
                this.TAG[2] = 0x05;

                this.Length = new byte[1];
            }

            /// <summary>
            /// Checks only the tag; the single length byte is taken from the reply and sizes Data,
            /// e.g. 0x04 gives four data bytes and moves offset 3 + 1 + 4 = 8.
            /// </summary>
            public static EcrLocalIP Parse(byte [] response_array, ref int offset)
            {
                EcrLocalIP ecr_ip = new EcrLocalIP();
                int length = 0;

                int i;

                // Check the tag
                for (i = 0; i < ecr_ip.TAG.Length; i++, offset++)
                {
                    if (ecr_ip.TAG[i] != response_array[offset])
                    {
                        throw new Exception("Wrong ecr ip tag" +
                                            "Parsing EcrLocalIP failed" +
                                            "Function: Parse() / Wrong ecr ip tag");
                    }
                }

                // Check the length
                for (i = 0; i < ecr_ip.Length.Length; i++, offset++)
                {
                    ecr_ip.Length[i] = response_array[offset];
                    length = response_array[offset];
                }

                // Allocated only once the length byte is known; that byte is 0 to 255, so Data may
                // be empty.
                ecr_ip.Data = new byte[length];

                // Check the ip
                for (i = 0; i < length; i++, offset++)
                {
                    ecr_ip.Data[i] = response_array[offset];
                }

                return ecr_ip;
            }
        }

        /// <summary>
        /// Device IP group DF C1 06, always sent as six zero bytes, wire size 10.
        /// </summary>
        private class DeviceLocalIP : RMPDataGroup
        {
            public DeviceLocalIP()
            {
                this.TAG = new byte[GROUP_ELEMENT_TAG_SIZE];

                this.TAG[0] = 0xDF;
                this.TAG[1] = 0xC1;
                this.TAG[2] = 0x06;

                this.Length = new byte[1];
                this.Length[0] = 0x06;

                this.Data = new byte[IP_LENGTH];
                Array.Clear(this.Data, 0, 6);
            }
        }

        /// <summary>
        /// Brand group DF C1 07 built from a string of at most 20 characters; the limit counts
        /// characters, while the length byte counts the bytes Encoding.Default produces.
        /// </summary>
        private class DeviceVendorBrand : RMPDataGroup
        {
            public DeviceVendorBrand(string brand)
            {
                // A longer brand throws ArgumentException; a null brand throws
                // NullReferenceException at the Length access.
                if (brand.Length > 20)
                    throw new ArgumentException();

                this.TAG = new byte[GROUP_ELEMENT_TAG_SIZE];

                this.TAG[0] = 0xDF;
                this.TAG[1] = 0xC1;
                this.TAG[2] = 0x07;

                this.Length = new byte[1];
                // The length byte counts the data bytes, which come from Encoding.Default.
                this.Length[0] = (byte)System.Text.Encoding.Default.GetByteCount(brand);

                this.Data = System.Text.Encoding.Default.GetBytes(brand);
            }
        }

        /// <summary>
        /// Model group DF C1 08, with the same construction and 20-character limit as the brand.
        /// </summary>
        private class DeviceVendorModel : RMPDataGroup
        {
            public DeviceVendorModel(string model)
            {
                if (model.Length > 20)
                    throw new ArgumentException();

                this.TAG = new byte[GROUP_ELEMENT_TAG_SIZE];

                this.TAG[0] = 0xDF;
                this.TAG[1] = 0xC1;
                this.TAG[2] = 0x08;

                this.Length = new byte[1];
                this.Length[0] = (byte)System.Text.Encoding.Default.GetByteCount(model);

                this.Data = System.Text.Encoding.Default.GetBytes(model);
            }
        }

        /// <summary>
        /// Serial group DF C1 09, with the same construction and a 16-character limit.
        /// </summary>
        private class DeviceSerialNumber : RMPDataGroup
        {
            public DeviceSerialNumber(string serial_no)
            {
                if (serial_no.Length > 16)
                    throw new ArgumentException();

                this.TAG = new byte[GROUP_ELEMENT_TAG_SIZE];

                this.TAG[0] = 0xDF;
                this.TAG[1] = 0xC1;
                this.TAG[2] = 0x09;

                this.Length = new byte[1];
                // Encoded byte count, cast to the single length byte.
                this.Length[0] = (byte)System.Text.Encoding.Default.GetByteCount(serial_no);

                this.Data = System.Text.Encoding.Default.GetBytes(serial_no);
            }
        }

        /// <summary>
        /// ECR brand group DF C1 0A read from replies; Parse gives it a variable width from its
        /// length byte.
        /// </summary>
        private class EcrVendorBrand : RMPDataGroup
        {
            public EcrVendorBrand()
            {
                this.TAG = new byte[GROUP_ELEMENT_TAG_SIZE];

                this.TAG[0] = 0xDF;
                this.TAG[1] = 0xC1;
                this.TAG[2] = 0x0A;

                this.Length = new byte[1];
            }

            /// <summary>
            /// Same shape as EcrLocalIP.Parse: a fixed tag, one length byte taken from the reply,
            /// then that many bytes copied; offset advances 4 plus that length.
            /// </summary>
            public static EcrVendorBrand Parse(byte[] response_array, ref int offset)
            {
                EcrVendorBrand ecr_brand = new EcrVendorBrand();
                int length = 0;

                int i;

                // Check the tag
                for (i = 0; i < ecr_brand.TAG.Length; i++, offset++)
                {
                    if (ecr_brand.TAG[i] != response_array[offset])
                    {
                        throw new Exception("Wrong ecr vendor brand tag" +
                                            "Parsing EcrVendorBrand failed" +
                                            "Function: Parse() / Wrong ecr vendor brand tag");
                    }
                }

                // Check the length
                for (i = 0; i < ecr_brand.Length.Length; i++, offset++)
                {
                    ecr_brand.Length[i] = response_array[offset];
                    length = response_array[offset];
                }

                ecr_brand.Data = new byte[length];

                // Check the string
                for (i = 0; i < length; i++, offset++)
                {
                    ecr_brand.Data[i] = response_array[offset];
                }

                return ecr_brand;
            }
        }

        /// <summary>
        /// ECR model group DF C1 0B, parsed exactly like EcrVendorBrand.
        /// </summary>
        private class EcrVendorModel : RMPDataGroup
        {
            public EcrVendorModel()
            {
                this.TAG = new byte[GROUP_ELEMENT_TAG_SIZE];

                this.TAG[0] = 0xDF;
                this.TAG[1] = 0xC1;
                this.TAG[2] = 0x0B;

                this.Length = new byte[1];
            }

            public static EcrVendorModel Parse(byte[] response_array, ref int offset)
            {
                EcrVendorModel ecr_model = new EcrVendorModel();
                int length = 0;

                int i;

                // Check the tag
                for (i = 0; i < ecr_model.TAG.Length; i++, offset++)
                {
                    if (ecr_model.TAG[i] != response_array[offset])
                    {
                        throw new Exception("Wrong ecr vendor model tag" +
                                            "Parsing EcrVendorModel failed" +
                                            "Function: Parse() / Wrong ecr vendor model tag");
                    }
                }

                // Check the length
                for (i = 0; i < ecr_model.Length.Length; i++, offset++)
                {
                    ecr_model.Length[i] = response_array[offset];
                    length = response_array[offset];
                }

                ecr_model.Data = new byte[length];

                // Check the string
                for (i = 0; i < length; i++, offset++)
                {
                    ecr_model.Data[i] = response_array[offset];
                }

                return ecr_model;
            }
        }

        /// <summary>
        /// ECR serial group DF C1 0C, parsed the same way; its value is kept in EcrSerNo, while
        /// GetEcrSerialNo returns the header serial instead.
        /// </summary>
        private class EcrSerialNumber : RMPDataGroup
        {
            public EcrSerialNumber()
            {
                this.TAG = new byte[GROUP_ELEMENT_TAG_SIZE];

                this.TAG[0] = 0xDF;
                this.TAG[1] = 0xC1;
                this.TAG[2] = 0x0C;

                this.Length = new byte[1];
            }

            public static EcrSerialNumber Parse(byte[] response_array, ref int offset)
            {
                EcrSerialNumber ecr_ser_no = new EcrSerialNumber();
                int length = 0;

                int i;

                // Check the tag
                for (i = 0; i < ecr_ser_no.TAG.Length; i++, offset++)
                {
                    if (ecr_ser_no.TAG[i] != response_array[offset])
                    {
                        throw new Exception("Wrong ecr serial number tag" +
                                            "Parsing EcrSerialNumber failed" +
                                            "Function: Parse() / Wrong ecr serial number tag");
                    }
                }

                // Check the length
                for (i = 0; i < ecr_ser_no.Length.Length; i++, offset++)
                {
                    ecr_ser_no.Length[i] = response_array[offset];
                    length = response_array[offset];
                }

                ecr_ser_no.Data = new byte[length];

                // Check the string
                for (i = 0; i < length; i++, offset++)
                {
                    ecr_ser_no.Data[i] = response_array[offset];
                }

                return ecr_ser_no;
            }
        }

        /// <summary>
        /// Outgoing message with type FF 8B 01 and a one-byte size field. The constructor builds
        /// every group and both size fields; ToByteArray writes them in a fixed order with a
        /// two-byte DF E0 marker ahead of the sequence group.
        /// </summary>
        public class DevIntroKeyExch_Request
        {
            private byte[] Length;
            private byte[] TerminalSerialNumber;
            private byte[] MessageType;
            private byte[] MessageSize;
            private TransactionSeqNumber SequenceNumber;
            private TransactionDate Date;
            private TransactionTime Time;
            private DeviceLocalIP DevIP;
            private DeviceVendorBrand DevBrand;
            private DeviceVendorModel DevModel;
            private DeviceSerialNumber DevSerNo;
            private byte LRC;

            /// <summary>
            /// Throws ArgumentException if the serial is not exactly 13 characters, if seq_no
            /// exceeds SEQ_NO_MAX_VAL, if brand or model exceed 20 characters, or if the device
            /// serial exceeds 16.
            /// </summary>
            public DevIntroKeyExch_Request(UInt32 seq_no, string term_ser_no, 
                                            string dev_brand, string dev_model, string dev_ser_no)
            {
                if (term_ser_no.Length != RMP3_Messages.SERIAL_NO_LENGTH)
                    throw new ArgumentException("Wrong Terminal Serial Number Length");

                this.Length = new byte[MESSAGE_LENGTH_SIZE];
                // The check above counts characters, but the wire bytes come from
                // Encoding.Default, and the length prefix below uses this byte count.
                this.TerminalSerialNumber = System.Text.Encoding.Default.GetBytes(term_ser_no);
                this.MessageType = new byte[MESSAGE_TAG_SIZE];
                this.MessageType[0] = 0xFF;
                this.MessageType[1] = 0x8B;
                this.MessageType[2] = 0x01;

                this.MessageSize = new byte[1];
                this.SequenceNumber = new TransactionSeqNumber(seq_no);
                this.Date = new TransactionDate();
                this.Time = new TransactionTime();
                this.DevIP = new DeviceLocalIP();
                this.DevBrand = new DeviceVendorBrand(dev_brand);
                this.DevModel = new DeviceVendorModel(dev_model);
                this.DevSerNo = new DeviceSerialNumber(dev_ser_no);

                // Sum of the group wire sizes plus 2 for the DF E0 marker that ToByteArray writes.
                // With brand, model and serial of 5, 4 and 8 bytes: 7 + 7 + 7 + 10 + 9 + 8 + 12 +
                // 2 = 62. The cast keeps only the low byte of the sum.
                this.MessageSize[0] = (byte)(this.SequenceNumber.ArrayLength +
                                                this.Date.ArrayLength +
                                                this.Time.ArrayLength +
                                                this.DevIP.ArrayLength +
                                                this.DevBrand.ArrayLength +
                                                this.DevModel.ArrayLength +
                                                this.DevSerNo.ArrayLength + 
                                                2); /* 2 coming from default_ecr */

                // The prefix value counts serial, type, size field and group bytes; for the
                // example above 13 + 3 + 1 + 62 = 79, sent big-endian as 0x00 0x4F.
                int length_i = this.TerminalSerialNumber.Length +
                                this.MessageType.Length +
                                this.MessageSize.Length + 
                                this.MessageSize[0];

                this.Length[0] = (byte)(length_i >> 8);
                this.Length[1] = (byte)(length_i & 0x00FF);

                // Placeholder; ToByteArray computes the real LRC.
                this.LRC = 0x00;
            }

            /// <summary>
            /// Writes length, serial, type, size, the DF E0 marker and the seven groups in that
            /// order, then puts the LRC in the last slot. Each BlockCopy takes ArrayLength bytes
            /// from a fresh ToByteArray result, and offset tracks the write position. For the
            /// 62-byte example the buffer is 2 + 13 + 3 + 1 + 62 + 1 = 82 bytes.
            /// </summary>
            public byte[] ToByteArray()
            {
                int offset = 0;

                // Marker bytes sent between the size field and the first group; MessageSize
                // already counts them, so the buffer size adds nothing extra for them.
                byte[] default_ecr = new byte[2] { 0xDF, 0xE0 };

                byte[] data_out = new byte[this.Length.Length +
                                            this.TerminalSerialNumber.Length +
                                            this.MessageType.Length +
                                            this.MessageSize.Length +
                                            this.MessageSize[0] +
                                            1 /* LRC; default_ecr is counted in MessageSize */];

                System.Buffer.BlockCopy(this.Length, 0, data_out, 0, this.Length.Length);
                offset += this.Length.Length;
                System.Buffer.BlockCopy(this.TerminalSerialNumber, 0, data_out, offset, this.TerminalSerialNumber.Length);
                offset += this.TerminalSerialNumber.Length;
                System.Buffer.BlockCopy(this.MessageType, 0, data_out, offset, this.MessageType.Length);
                offset += this.MessageType.Length;
                System.Buffer.BlockCopy(this.MessageSize, 0, data_out, offset, this.MessageSize.Length);
                offset += this.MessageSize.Length;
                System.Buffer.BlockCopy(default_ecr, 0, data_out, offset, default_ecr.Length);
                offset += default_ecr.Length;
                System.Buffer.BlockCopy(this.SequenceNumber.ToByteArray(), 0, data_out, offset, this.SequenceNumber.ArrayLength);
                offset += this.SequenceNumber.ArrayLength;
                System.Buffer.BlockCopy(this.Date.ToByteArray(), 0, data_out, offset, this.Date.ArrayLength);
                offset += this.Date.ArrayLength;
                System.Buffer.BlockCopy(this.Time.ToByteArray(), 0, data_out, offset, this.Time.ArrayLength);
                offset += this.Time.ArrayLength;
                System.Buffer.BlockCopy(this.DevIP.ToByteArray(), 0, data_out, offset, this.DevIP.ArrayLength);
                offset += this.DevIP.ArrayLength;
                System.Buffer.BlockCopy(this.DevBrand.ToByteArray(), 0, data_out, offset, this.DevBrand.ArrayLength);
                offset += this.DevBrand.ArrayLength;
                System.Buffer.BlockCopy(this.DevModel.ToByteArray(), 0, data_out, offset, this.DevModel.ArrayLength);
                offset += this.DevModel.ArrayLength;
                System.Buffer.BlockCopy(this.DevSerNo.ToByteArray(), 0, data_out, offset, this.DevSerNo.ArrayLength);
                offset += this.DevSerNo.ArrayLength;

                // Calculate LRC
                this.LRC = 0x00;
                // The LRC starts from zero and Lrc.Calculate folds in each part through ref in
                // wire order, skipping the two-byte length prefix. The groups are serialised again
                // here, giving the same bytes as were copied above because none of their fields
                // change in between.
                Lrc.Calculate(this.TerminalSerialNumber, ref this.LRC);
                Lrc.Calculate(this.MessageType, ref this.LRC);
                Lrc.Calculate(this.MessageSize, ref this.LRC);
                Lrc.Calculate(default_ecr, ref this.LRC);
                Lrc.Calculate(this.SequenceNumber.ToByteArray(), ref this.LRC);
                Lrc.Calculate(this.Date.ToByteArray(), ref this.LRC);
                Lrc.Calculate(this.Time.ToByteArray(), ref this.LRC);
                Lrc.Calculate(this.DevIP.ToByteArray(), ref this.LRC);
                Lrc.Calculate(this.DevBrand.ToByteArray(), ref this.LRC);
                Lrc.Calculate(this.DevModel.ToByteArray(), ref this.LRC);
                Lrc.Calculate(this.DevSerNo.ToByteArray(), ref this.LRC);

                // offset now equals data_out.Length - 1, e.g. 81 in the 82-byte example, the slot
                // kept for the LRC.
                data_out[offset] = this.LRC;

                return data_out;
            }
        }

        /// <summary>
        /// Parsed reply with type FF 8D 01. Its size field is the long form, 0x82 plus two
        /// big-endian bytes, followed by the sequence group, the response code, four ECR groups,
        /// the modulus and exponent groups, and the LRC.
        /// </summary>
        public class DevIntroKeyExch_Response
        {
            private byte[] Length;
            private byte[] TerminalSerialNumber;
            private byte[] MessageType;
            private byte[] MessageSize;
            private TransactionSeqNumber SequenceNumber;
            private TransactionResponseCode ResponseCode;
            private EcrLocalIP EcrIP;
            private EcrVendorBrand EcrBrand;
            private EcrVendorModel EcrModel;
            private EcrSerialNumber EcrSerNo;
            private PublicKeyModulus PubKeyModulus;
            private ExponentOfPublicKey ExpOfPubKey;
            private byte LRC;

            /// <summary>
            /// Private, so instances come only from ParseByteArray; MessageType holds the type the
            /// reply must carry.
            /// </summary>
            private DevIntroKeyExch_Response()
            {
                this.Length = new byte[MESSAGE_LENGTH_SIZE];
                this.TerminalSerialNumber = new byte[RMP3_Messages.SERIAL_NO_LENGTH];
                this.MessageType = new byte[MESSAGE_TAG_SIZE];
                this.MessageType[0] = 0xFF;
                this.MessageType[1] = 0x8D;
                this.MessageType[2] = 0x01;

                this.MessageSize = new byte[3];
                this.MessageSize[0] = 0x82;
            }

            /// <summary>
            /// Returns the array held by the modulus group, not a copy.
            /// </summary>
            public byte [] GetPublicKeyModulus()
            {
                return PubKeyModulus.Data;
            }

            /// <summary>
            /// Converts the three raw exponent bytes through DataConvertor.BCDToDecimal.
            /// </summary>
            public int GetPublicKeyExponent()
            {
                return DataConvertor.BCDToDecimal(this.ExpOfPubKey.Data);
            }

            /// <summary>
            /// Returns the 13 serial bytes copied from the frame header, not the EcrSerialNumber
            /// group.
            /// </summary>
            public byte [] GetEcrSerialNo()
            {
                return this.TerminalSerialNumber;
            }

            /// <summary>
            /// Walks the frame from offset 0: the length prefix is copied unchecked, the serial
            /// copied, the type compared, the 0x82 marker required and two size bytes read
            /// big-endian. Eight groups are then parsed in a fixed order, each advancing offset. A
            /// mismatch, a wrong sequence number or a response code other than "00" throws, and a
            /// short array throws IndexOutOfRangeException.
            /// </summary>
            public static DevIntroKeyExch_Response ParseByteArray(byte [] response_array, UInt32 expected_seq_no)
            {
                int offset = 0, msgsize = 0;
                DevIntroKeyExch_Response resp = new DevIntroKeyExch_Response();

                int i;

                // Don't check the length assuming function receive checked it already
                for (i = 0; i < MESSAGE_LENGTH_SIZE; offset++, i++) resp.Length[i] = response_array[offset];

                // Copy the serial number of the ECR for later use
                for (i = 0; i < RMP3_Messages.SERIAL_NO_LENGTH; offset++, i++) resp.TerminalSerialNumber[i] = response_array[offset];

                for (i = 0; i < MESSAGE_TAG_SIZE; offset++, i++)
                {
                    if (resp.MessageType[i] != response_array[offset])
                    {
                        throw new Exception("Wrong message type" +
                                            "Parsing device introduction key exchange response failed" +
                                            "Function: ParseByteArray() / Wrong message type");
                    }
                }

                // Requires the long-form size marker at offset 18, right after the type.
                if (response_array[offset] != 0x82)
                {
                    throw new Exception("Wrong message size" +
                                            "Parsing device introduction key exchange response failed" +
                                            "Function: ParseByteArray() / Wrong message size");
                }

                // Steps past the marker so the two size bytes are read next.
                offset++;

                // Builds msgsize big-endian: i = 0 shifts by 8 and i = 1 by 0, so bytes 0x01 0x2C
                // give 300.
                for (i = 0; i < 2; offset++, i++)
                {
                    resp.MessageSize[i] = response_array[offset];
                    msgsize |= resp.MessageSize[i] << (8 * (1 - i));
                }

                // Groups must arrive in exactly this order, because each Parse checks its own tag
                // at the current offset.
                resp.SequenceNumber = TransactionSeqNumber.Parse(response_array, ref offset, expected_seq_no);

                resp.ResponseCode = TransactionResponseCode.Parse(response_array, ref offset);

                resp.EcrIP = EcrLocalIP.Parse(response_array, ref offset);

                resp.EcrBrand = EcrVendorBrand.Parse(response_array, ref offset);

                resp.EcrModel = EcrVendorModel.Parse(response_array, ref offset);

                resp.EcrSerNo = EcrSerialNumber.Parse(response_array, ref offset);

                resp.PubKeyModulus = PublicKeyModulus.Parse(response_array, ref offset);

                resp.ExpOfPubKey = ExponentOfPublicKey.Parse(response_array, ref offset);

                // offset stays on the LRC byte, so it equals the number of bytes before it.
                resp.LRC = response_array[offset];

                // Bytes consumed, less the 2-byte prefix, 13-byte serial, 3-byte type and 3-byte
                // size field, must equal the declared group size; e.g. 300 group bytes put the LRC
                // at offset 2 + 13 + 3 + 3 + 300 = 321.
                if (offset - 2 - RMP3_Messages.SERIAL_NO_LENGTH - MESSAGE_TAG_SIZE - 3 != msgsize)
                {
                    throw new Exception("Inconsistent message size" +
                                            "Parsing device introduction key exchange response failed" +
                                            "Function: ParseByteArray() / Inconsistent message size");
                }

                return resp;
            }

        }

        /// <summary>
        /// Outgoing message FF 89 02 carrying a 256-byte key and a 16-byte check value; its group
        /// total is over 255, so the size field uses the long form, 0x82 plus two bytes.
        /// </summary>
        public class EncryptedKeyGen_Request
        {
            private byte[] Length;
            private byte[] TerminalSerialNumber;
            private byte[] MessageType;
            private byte[] MessageSize;
            private TransactionSeqNumber SequenceNumber;
            private TransactionDate Date;
            private TransactionTime Time;
            private DataEncryptionKey DataEncKey;
            private KeyCheckValue KeyCheckVal;
            private byte LRC;

            /// <summary>
            /// Throws ArgumentException for a serial not 13 characters, a seq_no above the limit,
            /// an enc_key not 256 bytes or an enc_key_check not 16 bytes.
            /// </summary>
            public EncryptedKeyGen_Request(UInt32 seq_no, 
                                            string term_ser_no,
                                            byte [] enc_key,
                                            byte [] enc_key_check)
            {
                if (term_ser_no.Length != RMP3_Messages.SERIAL_NO_LENGTH)
                    throw new ArgumentException("Wrong Terminal Serial Number Length");

                this.Length = new byte[MESSAGE_LENGTH_SIZE];
                this.TerminalSerialNumber = System.Text.Encoding.Default.GetBytes(term_ser_no);
                this.MessageType = new byte[MESSAGE_TAG_SIZE];
                this.MessageType[0] = 0xFF;
                this.MessageType[1] = 0x89;
                this.MessageType[2] = 0x02;

                this.MessageSize = new byte[3];
                this.SequenceNumber = new TransactionSeqNumber(seq_no);
                this.Date = new TransactionDate();
                this.Time = new TransactionTime();
                this.DataEncKey = new DataEncryptionKey(enc_key);
                this.KeyCheckVal = new KeyCheckValue(enc_key_check);

                // Every group here has a fixed size, so the total is always 7 + 7 + 7 + 262 + 20 =
                // 303, which is 0x012F, making the size field 0x82 0x01 0x2F.
                int length_i = this.SequenceNumber.ArrayLength +
                                this.Date.ArrayLength +
                                this.Time.ArrayLength +
                                this.DataEncKey.ArrayLength +
                                this.KeyCheckVal.ArrayLength;

                this.MessageSize[0] = 0x82;
                this.MessageSize[1] = (byte)(length_i >> 8);
                this.MessageSize[2] = (byte)(length_i & 0x00FF);

                // Reuses length_i for the prefix value; with a 13-byte serial that is 13 + 3 + 3 +
                // 303 = 322, sent as 0x01 0x42.
                length_i = this.TerminalSerialNumber.Length +
                                this.MessageType.Length +
                                this.MessageSize.Length +
                                length_i;

                this.Length[0] = (byte)(length_i >> 8);
                this.Length[1] = (byte)(length_i & 0x00FF);

                this.LRC = 0x00;
            }

            /// <summary>
            /// Same layout as the other requests but with no DF E0 marker. It recomputes the group
            /// total itself, giving a buffer of 2 + 13 + 3 + 3 + 303 + 1 = 325 bytes with a 13-byte
            /// serial.
            /// </summary>
            public byte[] ToByteArray()
            {
                int offset = 0;

                int length = this.SequenceNumber.ArrayLength +
                                this.Date.ArrayLength +
                                this.Time.ArrayLength +
                                this.DataEncKey.ArrayLength +
                                this.KeyCheckVal.ArrayLength;

                byte[] data_out = new byte[this.Length.Length +
                                            this.TerminalSerialNumber.Length +
                                            this.MessageType.Length +
                                            this.MessageSize.Length +
                                            length +
                                            1 /* LRC */];

                System.Buffer.BlockCopy(this.Length, 0, data_out, 0, this.Length.Length);
                offset += this.Length.Length;
                System.Buffer.BlockCopy(this.TerminalSerialNumber, 0, data_out, offset, this.TerminalSerialNumber.Length);
                offset += this.TerminalSerialNumber.Length;
                System.Buffer.BlockCopy(this.MessageType, 0, data_out, offset, this.MessageType.Length);
                offset += this.MessageType.Length;
                System.Buffer.BlockCopy(this.MessageSize, 0, data_out, offset, this.MessageSize.Length);
                offset += this.MessageSize.Length;
                System.Buffer.BlockCopy(this.SequenceNumber.ToByteArray(), 0, data_out, offset, this.SequenceNumber.ArrayLength);
                offset += this.SequenceNumber.ArrayLength;
                System.Buffer.BlockCopy(this.Date.ToByteArray(), 0, data_out, offset, this.Date.ArrayLength);
                offset += this.Date.ArrayLength;
                System.Buffer.BlockCopy(this.Time.ToByteArray(), 0, data_out, offset, this.Time.ArrayLength);
                offset += this.Time.ArrayLength;
                System.Buffer.BlockCopy(this.DataEncKey.ToByteArray(), 0, data_out, offset, this.DataEncKey.ArrayLength);
                offset += this.DataEncKey.ArrayLength;
                System.Buffer.BlockCopy(this.KeyCheckVal.ToByteArray(), 0, data_out, offset, this.KeyCheckVal.ArrayLength);
                offset += this.KeyCheckVal.ArrayLength;

                // Calculate LRC
                this.LRC = 0x00;
                // The LRC covers the serial, the type, all three size-field bytes and the groups,
                // but not the length prefix.
                Lrc.Calculate(this.TerminalSerialNumber, ref this.LRC);
                Lrc.Calculate(this.MessageType, ref this.LRC);
                Lrc.Calculate(this.MessageSize, ref this.LRC);
                Lrc.Calculate(this.SequenceNumber.ToByteArray(), ref this.LRC);
                Lrc.Calculate(this.Date.ToByteArray(), ref this.LRC);
                Lrc.Calculate(this.Time.ToByteArray(), ref this.LRC);
                Lrc.Calculate(this.DataEncKey.ToByteArray(), ref this.LRC);
                Lrc.Calculate(this.KeyCheckVal.ToByteArray(), ref this.LRC);

                // offset is 324 in the 325-byte example, the final slot.
                data_out[offset] = this.LRC;

                return data_out;
            }
        }

        /// <summary>
        /// Parsed reply FF 8D 02 holding only a sequence group and a response-code group, checked
        /// against the serial the caller expects.
        /// </summary>
        public class EncryptedKeyGen_Response
        {
            private byte[] Length;
            private byte[] TerminalSerialNumber;
            private byte[] MessageType;
            private byte[] MessageSize;
            private TransactionSeqNumber SequenceNumber;
            private TransactionResponseCode ResponseCode;
            private byte LRC;

            private EncryptedKeyGen_Response()
            {
                this.Length = new byte[MESSAGE_LENGTH_SIZE];
                this.TerminalSerialNumber = new byte[RMP3_Messages.SERIAL_NO_LENGTH];
                this.MessageType = new byte[MESSAGE_TAG_SIZE];
                this.MessageType[0] = 0xFF;
                this.MessageType[1] = 0x8D;
                this.MessageType[2] = 0x02;

                // The one-byte size field must be 13, the 7-byte sequence group plus the 6-byte
                // response-code group; SERIAL_NO_LENGTH supplies that number.
                this.MessageSize = new byte[1];
                this.MessageSize[0] = RMP3_Messages.SERIAL_NO_LENGTH;
            }


            /// <summary>
            /// Same walk as the other parsers, with a fixed 13-byte group size. expected_ecr_ser_no
            /// must hold at least 13 bytes, compared one by one with the header serial; a shorter
            /// array throws IndexOutOfRangeException and a null one NullReferenceException.
            /// </summary>
            public static EncryptedKeyGen_Response ParseByteArray(byte[] response_array, 
                                                                    UInt32 expected_seq_no,
                                                                    byte [] expected_ecr_ser_no)
            {
                int offset = 0;
                EncryptedKeyGen_Response resp = new EncryptedKeyGen_Response();

                int i;

                // Don't check the length assuming function receive checked it already
                for (i = 0; i < MESSAGE_LENGTH_SIZE; offset++, i++) resp.Length[i] = response_array[offset];

                // Copy the serial number of the ECR for later use
                for (i = 0; i < RMP3_Messages.SERIAL_NO_LENGTH; offset++, i++) resp.TerminalSerialNumber[i] = response_array[offset];

                // Check the serial number
                for (i = 0; i < RMP3_Messages.SERIAL_NO_LENGTH; i++)
                {
                    if (resp.TerminalSerialNumber[i] != expected_ecr_ser_no[i])
                    {
                        throw new Exception("Wrong serial number" +
                                            "Parsing ecrytped key generating response message failed" +
                                            "Function: ParseByteArray() / Wrong serial number");
                    }
                }

                for (i = 0; i < MESSAGE_TAG_SIZE; offset++, i++)
                {
                    if (resp.MessageType[i] != response_array[offset])
                    {
                        throw new Exception("Wrong message type" +
                                            "Parsing ecrytped key generating response message failed" +
                                            "Function: ParseByteArray() / Wrong message type");
                    }
                }

                // The size byte is compared with the preset 13 rather than read, so any other
                // value fails here.
                if (resp.MessageSize[0] != response_array[offset])
                {
                    throw new Exception("Wrong message size" +
                                            "Parsing ecrytped key generating response message failed" +
                                            "Function: ParseByteArray() / Wrong message size");
                }

                // Skips the size byte; the groups start at offset 19.
                offset++;

                resp.SequenceNumber = TransactionSeqNumber.Parse(response_array, ref offset, expected_seq_no);

                resp.ResponseCode = TransactionResponseCode.Parse(response_array, ref offset);

                // In a well-formed reply offset is 19 + 7 + 6 = 32 here.
                resp.LRC = response_array[offset];

                if (offset - 2 - SERIAL_NO_LENGTH - MESSAGE_TAG_SIZE - 1 != resp.MessageSize[0])
                {
                    throw new Exception("Inconsistent message size" +
                                            "Parsing device introduction key exchange response failed" +
                                            "Function: ParseByteArray() / Inconsistent message size");
                }

                return resp;
            }
        }

        /// <summary>
        /// Outgoing message FF 89 03 carrying only sequence, date and time groups, all fixed-size.
        /// </summary>
        public class Echo_Request
        {
            private byte[] Length;
            private byte[] TerminalSerialNumber;
            private byte[] MessageType;
            private byte[] MessageSize;
            private TransactionSeqNumber SequenceNumber;
            private TransactionDate Date;
            private TransactionTime Time;
            private byte LRC;

            /// <summary>
            /// Throws ArgumentException for a serial not 13 characters or a seq_no above
            /// SEQ_NO_MAX_VAL; date and time are fixed here.
            /// </summary>
            public Echo_Request(UInt32 seq_no, string term_ser_no)
            {
                if (term_ser_no.Length != RMP3_Messages.SERIAL_NO_LENGTH)
                    throw new ArgumentException("Wrong Terminal Serial Number Length");

                this.Length = new byte[MESSAGE_LENGTH_SIZE];
                this.TerminalSerialNumber = System.Text.Encoding.Default.GetBytes(term_ser_no);
                this.MessageType = new byte[MESSAGE_TAG_SIZE];
                this.MessageType[0] = 0xFF;
                this.MessageType[1] = 0x89;
                this.MessageType[2] = 0x03;

                this.MessageSize = new byte[1];
                this.SequenceNumber = new TransactionSeqNumber(seq_no);
                this.Date = new TransactionDate();
                this.Time = new TransactionTime();

                // Always 7 + 7 + 7 = 21, so with a 13-byte serial the prefix value is 13 + 3 + 1 +
                // 21 = 38, sent as 0x00 0x26.
                this.MessageSize[0] = (byte)(this.SequenceNumber.ArrayLength +
                                                this.Date.ArrayLength +
                                                this.Time.ArrayLength);

                int length_i = this.TerminalSerialNumber.Length +
                                this.MessageType.Length +
                                this.MessageSize.Length +
                                this.MessageSize[0];

                this.Length[0] = (byte)(length_i >> 8);
                this.Length[1] = (byte)(length_i & 0x00FF);

                this.LRC = 0x00;
            }

            /// <summary>
            /// Writes a frame of 2 + 13 + 3 + 1 + 21 + 1 = 41 bytes; as in the other requests, the
            /// LRC covers everything after the length prefix.
            /// </summary>
            public byte[] ToByteArray()
            {
                int offset = 0;

                byte[] data_out = new byte[this.Length.Length +
                                            this.TerminalSerialNumber.Length +
                                            this.MessageType.Length +
                                            this.MessageSize.Length +
                                            this.MessageSize[0] +
                                            1 /* LRC */];

                System.Buffer.BlockCopy(this.Length, 0, data_out, 0, this.Length.Length);
                offset += this.Length.Length;
                System.Buffer.BlockCopy(this.TerminalSerialNumber, 0, data_out, offset, this.TerminalSerialNumber.Length);
                offset += this.TerminalSerialNumber.Length;
                System.Buffer.BlockCopy(this.MessageType, 0, data_out, offset, this.MessageType.Length);
                offset += this.MessageType.Length;
                System.Buffer.BlockCopy(this.MessageSize, 0, data_out, offset, this.MessageSize.Length);
                offset += this.MessageSize.Length;
                System.Buffer.BlockCopy(this.SequenceNumber.ToByteArray(), 0, data_out, offset, this.SequenceNumber.ArrayLength);
                offset += this.SequenceNumber.ArrayLength;
                System.Buffer.BlockCopy(this.Date.ToByteArray(), 0, data_out, offset, this.Date.ArrayLength);
                offset += this.Date.ArrayLength;
                System.Buffer.BlockCopy(this.Time.ToByteArray(), 0, data_out, offset, this.Time.ArrayLength);
                offset += this.Time.ArrayLength;

                // Calculate LRC
                this.LRC = 0x00;
                Lrc.Calculate(this.TerminalSerialNumber, ref this.LRC);
                Lrc.Calculate(this.MessageType, ref this.LRC);
                Lrc.Calculate(this.MessageSize, ref this.LRC);
                Lrc.Calculate(this.SequenceNumber.ToByteArray(), ref this.LRC);
                Lrc.Calculate(this.Date.ToByteArray(), ref this.LRC);
                Lrc.Calculate(this.Time.ToByteArray(), ref this.LRC);

                // offset is 40 here, the last index.
                data_out[offset] = this.LRC;

                return data_out;
            }
        }

        /// <summary>
        /// Parsed reply FF 8D 03 with the same shape and checks as EncryptedKeyGen_Response; only
        /// the message type differs.
        /// </summary>
        public class Echo_Response
        {
            private byte[] Length;
            private byte[] TerminalSerialNumber;
            private byte[] MessageType;
            private byte[] MessageSize;
            private TransactionSeqNumber SequenceNumber;
            private TransactionResponseCode ResponseCode;
            private byte LRC;

            private Echo_Response()
            {
                this.Length = new byte[MESSAGE_LENGTH_SIZE];
                this.TerminalSerialNumber = new byte[RMP3_Messages.SERIAL_NO_LENGTH];
                this.MessageType = new byte[MESSAGE_TAG_SIZE];
                this.MessageType[0] = 0xFF;
                this.MessageType[1] = 0x8D;
                this.MessageType[2] = 0x03;

                this.MessageSize = new byte[1];
                this.MessageSize[0] = RMP3_Messages.SERIAL_NO_LENGTH;
            }


            /// <summary>
            /// Throws, in this order, on a serial other than expected_ecr_ser_no, a wrong type, a
            /// size byte other than 13, a sequence mismatch or a response code other than "00".
            /// </summary>
            public static Echo_Response ParseByteArray(byte[] response_array,
                                                                    UInt32 expected_seq_no,
                                                                    byte[] expected_ecr_ser_no)
            {
                int offset = 0;
                Echo_Response resp = new Echo_Response();

                int i;

                // Don't check the length assuming function receive checked it already
                for (i = 0; i < MESSAGE_LENGTH_SIZE; offset++, i++) resp.Length[i] = response_array[offset];

                // Copy the serial number of the ECR for later use
                for (i = 0; i < RMP3_Messages.SERIAL_NO_LENGTH; offset++, i++) resp.TerminalSerialNumber[i] = response_array[offset];

                // Check the serial number
                for (i = 0; i < RMP3_Messages.SERIAL_NO_LENGTH; i++)
                {
                    if (resp.TerminalSerialNumber[i] != expected_ecr_ser_no[i])
                    {
                        throw new Exception("Wrong serial number" +
                                            "Parsing echo message failed" +
                                            "Function: ParseByteArray() / Wrong serial number");
                    }
                }

                for (i = 0; i < MESSAGE_TAG_SIZE; offset++, i++)
                {
                    if (resp.MessageType[i] != response_array[offset])
                    {
                        throw new Exception("Wrong message type" +
                                            "Parsing echo message failed" +
                                            "Function: ParseByteArray() / Wrong message type");
                    }
                }

                if (resp.MessageSize[0] != response_array[offset])
                {
                    throw new Exception("Wrong message size" +
                                            "Parsing echo message failed" +
                                            "Function: ParseByteArray() / Wrong message size");
                }

                // Skips the size byte, so the sequence group starts at offset 19.
                offset++;

                resp.SequenceNumber = TransactionSeqNumber.Parse(response_array, ref offset, expected_seq_no);

                resp.ResponseCode = TransactionResponseCode.Parse(response_array, ref offset);

                // For a well-formed reply the LRC is read at offset 32.
                resp.LRC = response_array[offset];

                // Same consumed-bytes test as the other replies: 32 - 2 - 13 - 3 - 1 = 13.
                if (offset - 2 - SERIAL_NO_LENGTH - MESSAGE_TAG_SIZE - 1 != resp.MessageSize[0])
                {
                    throw new Exception("Inconsistent message size" +
                                            "Parsing echo response failed" +
                                            "Function: ParseByteArray() / Inconsistent message size");
                }

                return resp;
            }
        }

    }
}
