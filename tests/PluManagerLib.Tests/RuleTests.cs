using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Veltano.PluManager;
using Veltano.PluManager.Exceptions;
using Xunit;
using Cmd = Veltano.PluManager.COMMUNICATION_COMMAND;

namespace PluManagerLib.Tests
{
    /// <summary>
    /// The rules those tests rest on: frame fields, item layouts, and what the register and the
    /// library refuse.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Item texts are encoded one byte per character in ISO-8859-2, so byte offsets below equal
        /// character offsets.
        /// </summary>
        static readonly Encoding Iso = Encoding.GetEncoding("ISO-8859-2");

        [Fact]
        public void LengthFieldsTakeOneTwoOrThreeBytesAndMoveThePosition()
        {
            // Up to 0x7F the length is its own single byte; larger values get a prefix byte 0x81
            // or 0x82 followed by one or two big-endian bytes.
            var expected = new Dictionary<uint, byte[]>
            {
                { 0x7F, new byte[] { 0x7F } },
                { 0x80, new byte[] { 0x81, 0x80 } },
                { 0x1234, new byte[] { 0x82, 0x12, 0x34 } },
            };
            foreach (var pair in expected)
            {
                byte[] field;
                DataConvertor.SetLength(out field, pair.Key);
                Assert.Equal(pair.Value, field);
                // The length field is placed at index 3 behind three fixed bytes and followed by a
                // 0xDF marker, so the read can be checked to stop exactly at the field's end.
                byte[] frame = new byte[] { 0xFF, 0x8F, 0x01 }.Concat(field).Concat(new byte[] { 0xDF }).ToArray();
                uint pos = 0;
                // The false flag is passed through as given; the check is that the decoded length
                // matches and pos ends on the marker.
                Assert.Equal(pair.Key, DataConvertor.GetFieldLenSizeAndNextPos(frame, 3, ref pos, false));
                Assert.Equal(0xDF, frame[pos]);
            }
        }

        [Fact]
        public void BcdAndLittleEndianNumbers()
        {
            byte[] sequence = new byte[3];
            DataConvertor.DecimalToBCD(7, ref sequence);
            Assert.Equal(new byte[] { 0x00, 0x00, 0x07 }, sequence);
            DataConvertor.DecimalToBCD(123456, ref sequence);
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56 }, sequence);
            Assert.Equal(65537, DataConvertor.BCDToDecimal(new byte[] { 0x06, 0x55, 0x37 }));
            Assert.Equal(12345678L, DataConvertor.BCDToLong(new byte[] { 0x12, 0x34, 0x56, 0x78 }));

            Assert.Equal(new byte[] { 0x34, 0x12 }, DataConvertor.ConvertData2ByteArray(0x1234, 2));
            // Reads two little-endian bytes from offset 1: 0xFC, 0x08 gives 0x08FC = 2300, and the
            // leading 9 is skipped.
            Assert.Equal(2300, DataConvertor.ConvertByteArray2Data(new byte[] { 9, 0xFC, 0x08 }, 1, 2));
            byte[] clerk = new byte[3];
            DataConvertor.InsertUInt16IntoByteArray(clerk, 1, 0xABCD);
            Assert.Equal(new byte[] { 0, 0xCD, 0xAB }, clerk);
        }

        [Fact]
        public async Task ReplyWithWrongChecksumIsRefusedAndTransmissionErrorsEndTheResending()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // socat links two raw pseudo-terminals, so the library's side ("program") and the fake
            // register's side ("register") form one serial line.
            Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + dir + "/program pty,raw,echo=0,link=" + dir + "/register");
            try
            {
                // Waits at most 50 × 100 ms = 5 s for socat to create the link.
                for (int i = 0; i < 50 && !File.Exists(dir + "/register"); i++) Thread.Sleep(100);
                var line = new LowLevelCommunication(dir + "/program");
                // A buffer size of 1 keeps the stream from holding back bytes the other side is
                // waiting for.
                using (var register = new FileStream(dir + "/register", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
                {
                    byte[] payload = { 0x10, 0x20, 0x31 };
                    // A two-byte big-endian length, the payload, then the XOR of the payload
                    // bytes: 0x10 ^ 0x20 ^ 0x31 = 0x01.
                    byte[] frame = { 0x00, 0x03, 0x10, 0x20, 0x31, 0x10 ^ 0x20 ^ 0x31 };
                    register.Write(frame, 0, frame.Length);
                    register.Flush();
                    // ReceiveRawArray hands back the whole frame, length and checksum included.
                    Assert.Equal(frame, line.ReceiveRawArray());

                    // Flipping the low bit turns the checksum 0x01 into 0x00, which no longer
                    // matches the payload.
                    frame[5] ^= 0x01;
                    register.Write(frame, 0, frame.Length);
                    register.Flush();
                    var refused = Assert.Throws<EcrCommunicationException>(() => line.ReceiveRawArray());
                    Assert.Contains("Wrong or missing checksum", refused.Message);

                    // A register that answers every command with the transmission error status.
                    List<byte> body = Encoding.ASCII.GetBytes("ECR2026000042").Concat(new byte[] { 0xFF, 0x8F, 0x01, 0x0C, 0xDF, 0xE0, 0xFF, 0x08, 0x01, 0x00, 0x01, 0, 0, 0, 0, 0 }).ToList();
                    // Framed like the reply above: a zero high byte, the body length as the low
                    // byte, the body, then the XOR of all body bytes.
                    byte[] transmissionError = new byte[] { 0, (byte)body.Count }.Concat(body).Concat(new[] { body.Aggregate((a, b) => (byte)(a ^ b)) }).ToArray();
                    int requests = 0;
                    // Fake register: reads a 3-byte request head whose bytes 1 and 2 give the
                    // big-endian length of the rest, skips that rest, counts the request and
                    // answers with the same error frame. The loop has no exit of its own and its
                    // task is discarded.
                    _ = Task.Run(() =>
                    {
                        while (true)
                        {
                            byte[] head = ReadExactly(register, 3);
                            ReadExactly(register, head[1] << 8 | head[2]);
                            requests++;
                            register.Write(transmissionError, 0, transmissionError.Length);
                            register.Flush();
                        }
                    });
                    var sending = Task.Run(() => line.SendCommand(0x15, new byte[0], true));
                    // A 30-second cap turns a hang in SendCommand into a test failure instead of a
                    // blocked run.
                    Assert.Same(sending, await Task.WhenAny(sending, Task.Delay(TimeSpan.FromSeconds(30))));
                    Assert.Equal(LowLevelCommunication.ErrorCode.TRANSMISSION_ERROR, await sending);
                    // Each request got the transmission error reply, and SendCommand sent the
                    // command four times in all before returning TRANSMISSION_ERROR.
                    Assert.Equal(4, requests);
                }
                line.Dispose();
            }
            finally
            {
                socat.Kill();
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so it loops until count bytes are in; a
        /// read of 0 means the line ended and throws.
        /// </summary>
        static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0, got; read < count; read += got)
                if ((got = stream.Read(buffer, read, count - read)) == 0) throw new EndOfStreamException();
            return buffer;
        }

        [Fact]
        public void TaxItemBytesAndTexts()
        {
            var tax = new TaxItem() { Index = 2, InUse = true, Rate = 23, SpZw = 0 };
            // Bytes are in-use flag, SpZw, then the rate in hundredths little-endian: 23 gives
            // 2300 = 0x08FC, stored as FC 08.
            Assert.Equal(new byte[] { 1, 0, 0xFC, 0x08 }, tax.GetBytes());
            // Index 2 shows as letter C.
            Assert.Equal(" C: 23%", tax.showRate);
            Assert.Equal("2;True;2300;0;PTU C", tax.ToCsvString());
            Assert.Equal("23%", tax.showRate_TAX);
            tax.Rate = 0;
            // The setter parses text with or without a trailing percent sign.
            tax.showRate_TAX = "23%";
            Assert.Equal(23, tax.Rate);
            tax.showRate_TAX = "8";
            Assert.Equal(8, tax.Rate);

            tax.SpZw = 1;
            Assert.Equal(" C: SP.ZW.", tax.showRate);
            tax.SpZw = 2;
            Assert.Equal(" C: 8", tax.showRate);
            tax.InUse = false;
            Assert.Equal(" C: --", tax.showRate);
            // After the changes, InUse false gives 0, SpZw 2, and rate 8 gives 800 = 0x0320,
            // stored as 20 03.
            Assert.Equal(new byte[] { 0, 2, 0x20, 0x03 }, tax.GetBytes());
        }

        [Fact]
        public void ItemFieldsAreCutToTheirSizeAndPricesRounded()
        {
            byte[] merchant = new MerchantInfo() { ServiceProvider = "Zakład Usług Kasowych", PersonelNameSurname = "Żaneta Ćwik", PersonelLicenceId = "1234567890" }.GetBytes();
            // 58 bytes are 10 for the provider, 40 for the name and 8 for the licence id. Longer
            // texts are cut, and shorter ones are padded with zero bytes.
            Assert.Equal(58, merchant.Length);
            Assert.Equal("Zakład Usł", Iso.GetString(merchant, 0, 10));
            Assert.Equal("Żaneta Ćwik", Iso.GetString(merchant, 10, 40).TrimEnd('\0'));
            Assert.Equal("12345678", Iso.GetString(merchant, 50, 8));

            byte[] recycle = new RecycleItem() { Name = "Skrzynka", UnitPrice = 12.35 }.GetBytes();
            // The unit price is stored in hundredths: 12.35 becomes 1235 in four bytes from offset
            // 21.
            Assert.Equal(1235, DataConvertor.ConvertByteArray2Data(recycle, 21, 4));

            // A 30-character department name still gives 21 bytes, so the record size is fixed.
            Assert.Equal(new[] { 21, 70, 102, 155 }, new[] {
                new DepartmentItem() { Name = new string('x', 30) }.GetBytes().Length, new ServiceData().GetBytes().Length,
                new UserInfo().GetBytes().Length, new MerchantAddressInfo().GetBytes().Length });
        }

        [Fact]
        public void PluParserReadsTheRegisterFormats()
        {
            // Row 7 has nine semicolon-separated pieces but row 8 only eight, so the name is
            // whatever lies between the index and the last six fields and may itself contain a
            // semicolon. The trailing NUL ends the data.
            string csv = "7;Sok; pomarańczowy;1;2;3;5901234000007;2.50;1.250\r\n8;Woda;0;0;0;0;1.00;0.000\r\n\0";
            var items = PluParser.ParseCsv(Iso.GetBytes(csv).ToList());
            Assert.Equal(new[] { 7, 8 }, items.Select(p => p.Index));
            Assert.Equal("Sok; pomarańczowy", items[0].Name);
            Assert.Equal(new object[] { 1, 2, 3, 5901234000007L, 2.5, 1.25, true },
                new object[] { items[0].Tax, items[0].ProductGroup, items[0].RecyclePackage, items[0].Barcode, items[0].UnitPrice, items[0].Stock, items[0].IsUsed });
            // A row with too few fields throws instead of being skipped.
            Assert.Throws<FormatException>(() => PluParser.ParseCsv(Iso.GetBytes("9;Chleb;1\r\n").ToList()));

            var plu = new PluItem() { Index = 321, Name = "Masło ekstra", Tax = 2, ProductGroup = 5, RecyclePackage = 1, Barcode = 5900000000321, IsUsed = true, UnitPrice = 6.79, Stock = 2.125 };
            byte[] record = plu.GetBytes();
            Assert.Equal(PluItem.RECORD_SIZE, record.Length);
            // Two records back to back parse as two items, and the second shows no state is
            // carried over from the first.
            var back = PluParser.Parse(record.Concat(record).ToList());
            Assert.Equal(2, back.Count);
            Assert.Equal(new object[] { 321, "Masło ekstra", 2, 5, 1, 5900000000321L, true, 6.79, 2.125 },
                new object[] { back[1].Index, back[1].Name, back[1].Tax, back[1].ProductGroup, back[1].RecyclePackage, back[1].Barcode, back[1].IsUsed, back[1].UnitPrice, back[1].Stock });
            // 72 bytes are less than one record, and a partial record is refused.
            Assert.Throws<FormatException>(() => PluParser.Parse(record.Take(72).ToList()));

            // Builds an info record from two ints, a long and a one-byte sold flag in
            // BitConverter's native byte order.
            byte[] info = BitConverter.GetBytes(12).Concat(BitConverter.GetBytes(11)).Concat(BitConverter.GetBytes(5900000000012L)).Concat(new byte[] { 1 }).ToArray();
            PluItemInfo parsed = PluParser.ParsePluItemInfo(info.ToList()).Single();
            Assert.Equal(new object[] { 12, 11, 5900000000012L, true }, new object[] { parsed.ItemNumber, parsed.Index, parsed.Barcode, parsed.IsSold });
        }

        [Fact]
        public void PluUploadIsRefusedWhileItOverlapsSoldPlus()
        {
            var ecr = Register.Connect();
            ecr.PluItemsList = new List<PluItem>
            {
                new PluItem() { Index = 2, Name = "Mleko 2%", IsUsed = true, UnitPrice = 3.10 },
                new PluItem() { Index = 3, Name = "Masło", IsUsed = true, UnitPrice = 7.20 },
            };
            Assert.Contains("Sold PLU items exist", ecr.Fails(Cmd.SET_ALL_PLU_ITEMS).Message);

            ecr.PluItemsList.RemoveAt(0);
            ecr.Ok(Cmd.SET_ALL_PLU_ITEMS);

            // Index 501 is sent to the register, which refuses it with INVALID_ARGUMENT.
            ecr.PluItemsList[0].Index = 501;
            var pastCapacity = Assert.IsType<EcrCommunicationException>(ecr.Fails(Cmd.SET_ALL_PLU_ITEMS));
            Assert.Equal(LowLevelCommunication.ErrorCode.INVALID_ARGUMENT, pastCapacity.ErrorCode);
        }

        [Fact]
        public void HeaderLineTooLongOrPastTheLastIsRefused()
        {
            var ecr = Register.Connect();
            // Loads the register's header settings into Config first, so only the fields changed
            // below differ from what the register holds.
            ecr.Ok(Cmd.GET_HD_FD_MSG_INFO);
            ecr.Config.HeaderLinesArray = new[] { new string('x', 41) };
            var tooLong = Assert.IsType<EcrCommunicationException>(ecr.Fails(Cmd.SET_HEADER_INFO));
            Assert.Contains("chars (41/40)", tooLong.Detail);

            ecr.Config.HeaderLinesArray = new[] { new string('x', 40) };
            // Asking for seven header lines makes the upload reach a line index the register
            // rejects, as the "line (6/6)" detail shows.
            ecr.Config.HeaderMaxLines = 7;
            var pastLast = Assert.IsType<EcrCommunicationException>(ecr.Fails(Cmd.SET_HEADER_INFO));
            Assert.Contains("line (6/6)", pastLast.Detail);
        }

        [Fact]
        public void RunEndsInExceptionWithTheStatusTextOrSucceedsWithNoCommand()
        {
            var ecr = Register.Connect();
            // NONE completes as successful.
            ecr.Ok(Cmd.NONE);
            // The register refuses clerk number 16. The refusal arrives as an
            // EcrCommunicationException whose message carries the status text.
            ecr.ClerkPass = new CommunicationManager.ClerkPassword() { ClerkNumber = 16, Password = 1111 };
            var refused = Assert.IsType<EcrCommunicationException>(ecr.Fails(Cmd.SET_CLERK_PASSWORD));
            Assert.Equal(LowLevelCommunication.ErrorCode.INVALID_ARGUMENT, refused.ErrorCode);
            Assert.Contains("Protocol error", refused.Message);
        }
    }
}
