// Stand-in for the fiscal cash register, a device that is not here. It sits on the register's
// end of a serial line (a pty of stubs/ecr/with-ecr) and answers the frames that
// LowLevelCommunication writes: a status frame after every command, then a data frame for a
// command that returns data, plus the three raw RMP3 pairing messages. It keeps what is set and
// gives it back on the next get, and refuses with the register's status codes what a register
// refuses. It starts as a small register with a few PLUs, two of them sold.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

static class Program
{
    // Status codes of the register (LowLevelCommunication.ErrorCode).
    const byte OK = 0x00, TRANSMISSION_ERROR = 0x01, UNKNOWN_COMMAND = 0x03, INVALID_NUMBER_OF_BYTES = 0x04, INVALID_ARGUMENT = 0x05;

    const int PLU_RECORD = 73, PLU_CAPACITY = 500, CLERKS = 16, BARCODE_START_CODES = 10;
    const int HEADER_LINES = 6, FOOTER_LINES = 4, LINE_BYTES = 40, LINE_PRINTABLE = 32;
    const int CURRENCY_NAME_LENGTH = 4, CURRENCY_RECORD = 22, IMAGE_WIDTH = 384, IMAGE_HEIGHT = 32, IMAGE_CHUNK = 512;

    static readonly Encoding Text = Encoding.GetEncoding("ISO-8859-2");
    static readonly byte[] Serial = Encoding.ASCII.GetBytes("ECR2026000042");
    static Stream line;

    static ushort masterPassword = 1234;
    static readonly ushort[] clerkPasswords = new ushort[CLERKS];
    static readonly byte[][] header = new byte[HEADER_LINES][], footer = new byte[FOOTER_LINES][];
    static byte printerIntensity = 3, leasing = 0;
    static readonly byte[] barcodeTypes = new byte[BARCODE_START_CODES];
    static ushort minusRate = 500, plusRate = 1000;
    static readonly byte[][] currencies = new byte[2][];
    static readonly byte[] image = new byte[IMAGE_WIDTH * IMAGE_HEIGHT / 8];
    static byte[] taxes = new byte[7 * 4], departments = new byte[20 * 21], recycles = new byte[100 * 25];
    static byte[] merchant = new byte[58], address = new byte[155], user = new byte[102], service = new byte[70];
    static readonly SortedDictionary<int, byte[]> plus = new SortedDictionary<int, byte[]>();
    static readonly HashSet<int> sold = new HashSet<int> { 1, 2 };
    static readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
    static readonly Dictionary<string, byte[]> pairedTerminals = new Dictionary<string, byte[]>();

    static void Main(string[] args)
    {
        Start();
        rsa.ExportParameters(false); // makes the key pair now, not while the first pairing waits
        line = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        Console.WriteLine("ECR stand-in listening on " + args[0]);
        while (true)
        {
            byte first = ReadBytes(1)[0];
            try
            {
                if (first == 0x02)
                    Command();
                else
                    RawMessage(first);
            }
            catch (ArgumentException e)
            {
                Console.WriteLine("ECR stand-in: dropped a malformed message: " + e.Message);
            }
        }
    }

    static void Start()
    {
        for (int i = 0; i < CLERKS; i++) clerkPasswords[i] = (ushort)(1001 + i);
        header[0] = Text.GetBytes("\u0002SKLEP SPOŻYWCZY\u0001");
        header[1] = Text.GetBytes("ul. Długa 1, Gdańsk");
        footer[0] = Text.GetBytes("Dziękujemy!");
        for (int i = 0; i < HEADER_LINES; i++) header[i] = header[i] ?? new byte[0];
        for (int i = 0; i < FOOTER_LINES; i++) footer[i] = footer[i] ?? new byte[0];
        for (int i = 0; i < BARCODE_START_CODES; i++) barcodeTypes[i] = (byte)(i % 3);
        currencies[0] = Currency(43100, "EUR", 978, "EUR");
        currencies[1] = Currency(40200, "USD", 840, "$");
        for (int i = 0; i < image.Length; i++) image[i] = (byte)(i % 7 == 0 ? 0xFF : 0);
        int[] rates = { 23, 8, 5, 0, 0, 0, 0 };
        for (int i = 0; i < 7; i++)
        {
            taxes[i * 4] = (byte)(i < 5 ? 1 : 0);
            taxes[i * 4 + 1] = (byte)(i == 4 ? 1 : 0);
            taxes[i * 4 + 2] = (byte)(rates[i] * 100);
            taxes[i * 4 + 3] = (byte)(rates[i] * 100 >> 8);
        }
        for (int i = 0; i < 20; i++) Put(departments, i * 21, 21, "Dział " + (i + 1));
        for (int i = 0; i < 5; i++)
        {
            Put(recycles, i * 25, 21, "Butelka " + (i + 1));
            LittleEndian(recycles, i * 25 + 21, 4, 10 * (i + 1));
        }
        string[] names = { "Chleb", "Mleko", "Masło", "Jabłka", "Woda" };
        for (int n = 1; n <= names.Length; n++)
            plus[n] = PluRecord(n, names[n - 1], n % 3, n, 0, 5900000000000 + n, 100 * n + 99, 10000 * n);
        Put(merchant, 0, 10, "Serwis"); Put(merchant, 10, 40, "Jan Kowalski"); Put(merchant, 50, 8, "L-123");
        Put(address, 0, 40, "Długa"); Put(address, 40, 15, "1"); Put(address, 70, 5, "80831"); Put(address, 75, 40, "Gdańsk"); Put(address, 115, 40, "Gdańsk");
        Put(user, 0, 10, "5840000000"); Put(user, 10, 80, "Sklep Spożywczy sp. z o.o."); Put(user, 90, 10, "2206"); Put(user, 100, 2, "01");
        Put(service, 0, 14, "Serwis Kas"); Put(service, 14, 14, "Anna"); Put(service, 28, 14, "Nowak"); Put(service, 42, 14, "585550100");
    }

    // ---- Command frames: 0x02, length (2, high first), serial (13), FF 8B 01, unit length,
    // DF E0, command, data length, data (2-byte little-endian count, data, zero padding), LRC, 0x03.
    static void Command()
    {
        byte[] size = ReadBytes(2);
        byte[] frame = ReadBytes(size[0] << 8 | size[1]);
        int lrcPos = frame.Length - 2;
        byte lrc = 0;
        for (int i = 0; i < lrcPos; i++) lrc ^= frame[i];
        int pos = 16;
        ReadLength(frame, ref pos);
        byte cmd = frame[pos + 2];
        pos += 3;
        int dataLength = ReadLength(frame, ref pos);
        byte[] data = new byte[0];
        if (dataLength >= 2 && pos + dataLength <= lrcPos)
            data = frame.Skip(pos + 2).Take(frame[pos] | frame[pos + 1] << 8).ToArray();
        if (lrc != frame[lrcPos] || frame[frame.Length - 1] != 0x03)
        {
            Reply(0xFF, new byte[] { TRANSMISSION_ERROR });
            return;
        }
        byte[] answer;
        byte status = Execute(cmd, data, out answer);
        Reply(0xFF, new byte[] { status });
        if (answer != null && (status == OK || cmd == 0x24))
            Reply(cmd, answer);
    }

    static byte Execute(byte cmd, byte[] d, out byte[] answer)
    {
        answer = null;
        int n = d.Length;
        switch (cmd)
        {
            case 0x06: // set clerk password
                if (n != 3) return INVALID_NUMBER_OF_BYTES;
                if (d[0] >= CLERKS || (d[1] | d[2] << 8) > 9999) return INVALID_ARGUMENT;
                clerkPasswords[d[0]] = (ushort)(d[1] | d[2] << 8);
                return OK;
            case 0x07: // set master password
                if (n != 2) return INVALID_NUMBER_OF_BYTES;
                if ((d[0] | d[1] << 8) > 9999) return INVALID_ARGUMENT;
                masterPassword = (ushort)(d[0] | d[1] << 8);
                return OK;
            case 0x26: // get master password
                answer = Bcd(masterPassword, 2);
                return OK;
            case 0x27: // get clerk password
                if (n != 1) return INVALID_NUMBER_OF_BYTES;
                if (d[0] >= CLERKS) return INVALID_ARGUMENT;
                answer = Bcd(clerkPasswords[d[0]], 2);
                return OK;
            case 0x80: // log in with the PIN
                return n == 2 ? OK : INVALID_NUMBER_OF_BYTES;
            case 0x08: // header and footer limits
                answer = new byte[] { HEADER_LINES, LINE_BYTES, LINE_PRINTABLE, FOOTER_LINES, LINE_BYTES, LINE_PRINTABLE };
                return OK;
            case 0x09: return SetLine(header, d);
            case 0x0B: return SetLine(footer, d);
            case 0x0A: return GetLine(header, d, out answer);
            case 0x0C: return GetLine(footer, d, out answer);
            case 0x0E: return SetByte(ref printerIntensity, d);
            case 0x0F: answer = new[] { printerIntensity }; return OK;
            case 0x2D: return SetByte(ref leasing, d);
            case 0x2E: answer = new[] { leasing }; return OK;
            case 0x10: // set barcode type of a start code
                if (n != 2) return INVALID_NUMBER_OF_BYTES;
                if (d[0] >= BARCODE_START_CODES) return INVALID_ARGUMENT;
                barcodeTypes[d[0]] = d[1];
                return OK;
            case 0x11:
                if (n != 1) return INVALID_NUMBER_OF_BYTES;
                if (d[0] >= BARCODE_START_CODES) return INVALID_ARGUMENT;
                answer = new[] { barcodeTypes[d[0]] };
                return OK;
            case 0x12: return SetRate(ref minusRate, d);
            case 0x14: return SetRate(ref plusRate, d);
            case 0x13: answer = BitConverter.GetBytes(minusRate); return OK;
            case 0x15: answer = BitConverter.GetBytes(plusRate); return OK;
            case 0x16: answer = new byte[] { (byte)currencies.Length, CURRENCY_NAME_LENGTH }; return OK;
            case 0x17: // currency upload: index, then its record
                if (n != 1 + CURRENCY_RECORD) return INVALID_NUMBER_OF_BYTES;
                if (d[0] >= currencies.Length) return INVALID_ARGUMENT;
                currencies[d[0]] = d.Skip(1).ToArray();
                return OK;
            case 0x18:
                if (n != 1) return INVALID_NUMBER_OF_BYTES;
                if (d[0] >= currencies.Length) return INVALID_ARGUMENT;
                answer = currencies[d[0]];
                return OK;
            case 0x19: answer = BitConverter.GetBytes(28592); return OK; // ISO-8859-2
            case 0x1A:
                answer = BitConverter.GetBytes((ushort)IMAGE_WIDTH).Concat(BitConverter.GetBytes((ushort)IMAGE_HEIGHT)).ToArray();
                return OK;
            case 0x1B: // logo upload: chunk number, then 512 bytes
                if (n != 1 + IMAGE_CHUNK) return INVALID_NUMBER_OF_BYTES;
                if (d[0] * IMAGE_CHUNK >= image.Length) return INVALID_ARGUMENT;
                Array.Copy(d, 1, image, d[0] * IMAGE_CHUNK, Math.Min(IMAGE_CHUNK, image.Length - d[0] * IMAGE_CHUNK));
                return OK;
            case 0x1C:
                if (n != 1) return INVALID_NUMBER_OF_BYTES;
                if (d[0] * IMAGE_CHUNK >= image.Length) return INVALID_ARGUMENT;
                answer = image.Skip(d[0] * IMAGE_CHUNK).Take(IMAGE_CHUNK).ToArray();
                return OK;
            case 0x1D: answer = new byte[] { 7, 4 }; return OK;
            case 0x1E: return SetTable(ref taxes, d);
            case 0x1F: answer = taxes; return OK;
            case 0x30: answer = new byte[] { 100, 25 }; return OK;
            case 0x31: return SetTable(ref recycles, d);
            case 0x32: answer = recycles; return OK;
            case 0xD7: answer = new byte[] { 20, 21 }; return OK;
            case 0xD6: return SetTable(ref departments, d);
            case 0xD5: answer = departments; return OK;
            case 0x2B: return SetTable(ref merchant, d);
            case 0x2C: answer = merchant; return OK;
            case 0x33: return SetTable(ref user, d);
            case 0x34: answer = user; return OK;
            case 0x35: return SetTable(ref address, d);
            case 0x36: answer = address; return OK;
            case 0x37: return SetTable(ref service, d);
            case 0x38: answer = service; return OK;
            case 0x20: // firmware: 30-byte name, then major and minor version as two ASCII digits each
                answer = new byte[34];
                Put(answer, 0, 30, "Stand-in ECR");
                Put(answer, 30, 4, "0105");
                return OK;
            case 0x21: return n == 1 && d[0] <= 4 ? OK : INVALID_ARGUMENT;
            case 0x22: return PluRange(d, out answer, r => Text.GetBytes(Csv(r)));
            case 0x23: return PluRange(d, out answer, r => r);
            case 0x29: return PluRange(d, out answer, PluInfo);
            case 0x24: return StorePlus(d, out answer);
            case 0x28: return UpdatePlus(d, out answer);
            case 0x25: return PluStats(out answer);
            case 0x2A: // a sold PLU stays until its sales are reported
                foreach (int number in plus.Keys.Where(k => !sold.Contains(k)).ToList()) plus.Remove(number);
                return OK;
            default:
                return UNKNOWN_COMMAND;
        }
    }

    static byte SetLine(byte[][] lines, byte[] d)
    {
        if (d.Length < 2 || d[d.Length - 1] != 0) return INVALID_NUMBER_OF_BYTES;
        if (d[0] >= lines.Length || d.Length - 2 > LINE_BYTES) return INVALID_ARGUMENT;
        lines[d[0]] = d.Skip(1).Take(d.Length - 2).ToArray();
        return OK;
    }

    static byte GetLine(byte[][] lines, byte[] d, out byte[] answer)
    {
        answer = null;
        if (d.Length != 1) return INVALID_NUMBER_OF_BYTES;
        if (d[0] >= lines.Length) return INVALID_ARGUMENT;
        answer = lines[d[0]].Concat(new byte[] { 0 }).ToArray();
        return OK;
    }

    static byte SetByte(ref byte value, byte[] d)
    {
        if (d.Length != 1) return INVALID_NUMBER_OF_BYTES;
        value = d[0];
        return OK;
    }

    static byte SetRate(ref ushort rate, byte[] d)
    {
        if (d.Length != 2) return INVALID_NUMBER_OF_BYTES;
        if ((d[0] | d[1] << 8) > 10000) return INVALID_ARGUMENT;
        rate = (ushort)(d[0] | d[1] << 8);
        return OK;
    }

    static byte SetTable(ref byte[] table, byte[] d)
    {
        if (d.Length != table.Length) return INVALID_NUMBER_OF_BYTES;
        table = d;
        return OK;
    }

    // ---- PLUs. A record is the 73 bytes PluItem documents: number (4), name (41), tax,
    // department, recycle fee, used flag, barcode (8), price in hundredths (8), stock in thousandths (8).
    static byte PluRange(byte[] d, out byte[] answer, Func<byte[], byte[]> form)
    {
        answer = null;
        if (d.Length != 12) return INVALID_NUMBER_OF_BYTES;
        int from, to;
        if (!int.TryParse(Encoding.ASCII.GetString(d, 0, 6).TrimEnd('\0'), out from) ||
            !int.TryParse(Encoding.ASCII.GetString(d, 6, 6).TrimEnd('\0'), out to) || to < from)
            return INVALID_ARGUMENT;
        answer = plus.Where(p => p.Key >= from && p.Key <= to).SelectMany(p => form(p.Value)).ToArray();
        return OK;
    }

    static string Csv(byte[] r)
    {
        return string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3};{4};{5};{6:0.00};{7:0.000}\r\n",
            BitConverter.ToInt32(r, 0), Text.GetString(r, 4, 41).TrimEnd('\0'), r[45], r[46], r[47],
            BitConverter.ToInt64(r, 49), BitConverter.ToInt64(r, 57) / 100.0, BitConverter.ToInt64(r, 65) / 1000.0);
    }

    static byte[] PluInfo(byte[] r)
    {
        int number = BitConverter.ToInt32(r, 0);
        return BitConverter.GetBytes(number).Concat(BitConverter.GetBytes(number - 1))
            .Concat(r.Skip(49).Take(8)).Concat(new[] { (byte)(sold.Contains(number) ? 1 : 0) }).ToArray();
    }

    static byte StorePlus(byte[] d, out byte[] answer)
    {
        answer = BitConverter.GetBytes((ushort)0);
        if (d.Length == 0 || d.Length % PLU_RECORD != 0) return INVALID_NUMBER_OF_BYTES;
        int stored = 0;
        for (int p = 0; p < d.Length; p += PLU_RECORD)
        {
            int number = BitConverter.ToInt32(d, p);
            if (d[p + 48] == 0) continue;
            if (number < 1 || number > PLU_CAPACITY) return INVALID_ARGUMENT;
            plus[number] = d.Skip(p).Take(PLU_RECORD).ToArray();
            stored++;
        }
        answer = BitConverter.GetBytes((ushort)stored);
        return OK;
    }

    static byte UpdatePlus(byte[] d, out byte[] answer)
    {
        answer = null;
        if (d.Length == 0 || d.Length % PLU_RECORD != 0) return INVALID_NUMBER_OF_BYTES;
        int updated = 0;
        for (int p = 0; p < d.Length; p += PLU_RECORD)
        {
            byte[] record;
            if (!plus.TryGetValue(BitConverter.ToInt32(d, p), out record)) continue;
            Array.Copy(d, p + 57, record, 57, 16);
            updated++;
        }
        answer = BitConverter.GetBytes((ushort)updated);
        return OK;
    }

    // Seven 4-byte BCD numbers: first and last used PLU, used count, first and last sold PLU
    // counted from 0, sold count, and how many PLUs the register holds.
    static byte PluStats(out byte[] answer)
    {
        int[] used = plus.Keys.ToArray();
        int[] sales = sold.Where(plus.ContainsKey).OrderBy(k => k).ToArray();
        long[] stats = {
            used.Length > 0 ? used.First() : 0, used.Length > 0 ? used.Last() : 0, used.Length,
            sales.Length > 0 ? sales.First() - 1 : 0, sales.Length > 0 ? sales.Last() - 1 : 0, sales.Length, PLU_CAPACITY };
        answer = stats.SelectMany(s => Bcd(s, 4)).ToArray();
        return OK;
    }

    static byte[] PluRecord(int number, string name, int tax, int department, int recycle, long barcode, long priceHundredths, long stockThousandths)
    {
        byte[] r = new byte[PLU_RECORD];
        LittleEndian(r, 0, 4, number);
        Put(r, 4, 40, name);
        r[45] = (byte)tax; r[46] = (byte)department; r[47] = (byte)recycle; r[48] = 1;
        LittleEndian(r, 49, 8, barcode);
        LittleEndian(r, 57, 8, priceHundredths);
        LittleEndian(r, 65, 8, stockThousandths);
        return r;
    }

    // ---- Raw RMP3 messages: length (2, high first), terminal serial (13), message type (3),
    // size, tagged groups, LRC.
    static void RawMessage(byte sizeHigh)
    {
        byte[] message = ReadBytes((sizeHigh << 8 | ReadBytes(1)[0]) + 1);
        string terminal = Encoding.ASCII.GetString(message, 0, 13);
        byte type = message[15];
        int pos = message[16] == 0x82 ? 19 : 17;
        if (type == 0x01) pos += 2; // the introduction carries DF E0 before its groups
        byte[] sequence = message.Skip(pos).Take(7).ToArray();
        string code = "00";
        List<byte> groups = new List<byte>(sequence);
        if (type == 0x01)
        {
            RSAParameters key = rsa.ExportParameters(false);
            int exponent = key.Exponent.Aggregate(0, (e, b) => e << 8 | b);
            groups.AddRange(Code(code));
            groups.AddRange(Group(0x05, new byte[0]));
            groups.AddRange(Group(0x0A, Encoding.ASCII.GetBytes("Stand-in")));
            groups.AddRange(Group(0x0B, Encoding.ASCII.GetBytes("ECR")));
            groups.AddRange(Group(0x0C, Serial));
            groups.AddRange(new byte[] { 0xDF, 0xC1, 0x01, 0x82, 0x01, 0x00 }.Concat(key.Modulus));
            groups.AddRange(Group(0x02, Bcd(exponent, 3)));
        }
        else if (type == 0x02)
        {
            // 7 sequence, 7 date, 7 time, then DF C1 03 82 01 00 and the encrypted key, then
            // DF C1 04 10 and the key check value.
            byte[] encrypted = message.Skip(pos + 21 + 6).Take(256).ToArray();
            byte[] check = message.Skip(pos + 21 + 262 + 4).Take(16).ToArray();
            code = "12";
            try
            {
                byte[] key = rsa.Decrypt(encrypted, false);
                if (KeyCheckValue(key).SequenceEqual(check))
                {
                    pairedTerminals[terminal] = key;
                    code = "00";
                }
            }
            catch (CryptographicException) { }
            groups.AddRange(Code(code));
        }
        else
        {
            groups.AddRange(Code(pairedTerminals.ContainsKey(terminal) ? "00" : "03"));
        }
        List<byte> body = new List<byte>(Serial);
        body.AddRange(new byte[] { 0xFF, 0x8D, type });
        if (type == 0x01)
            body.AddRange(new byte[] { 0x82, (byte)(groups.Count >> 8), (byte)groups.Count });
        else
            body.Add((byte)groups.Count);
        body.AddRange(groups);
        Send(body);
    }

    static byte[] KeyCheckValue(byte[] key)
    {
        using (Aes aes = Aes.Create())
        {
            aes.Key = key;
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            return aes.CreateEncryptor().TransformFinalBlock(new byte[16], 0, 16);
        }
    }

    static byte[] Code(string code)
    {
        return new byte[] { 0xDF, 0x82, 0x0D, 2 }.Concat(Encoding.ASCII.GetBytes(code)).ToArray();
    }

    static byte[] Group(byte tag, byte[] data)
    {
        return new byte[] { 0xDF, 0xC1, tag, (byte)data.Length }.Concat(data).ToArray();
    }

    // ---- Replies: length (2, high first), serial (13), FF 8F 01, unit length, DF E0, command,
    // data length, data (2-byte little-endian count, data, zero padding to a multiple of 8), LRC.
    static void Reply(byte cmd, byte[] data)
    {
        List<byte> rest = new List<byte>(BitConverter.GetBytes((ushort)data.Length));
        rest.AddRange(data);
        while (rest.Count % 8 != 0) rest.Add(0);
        List<byte> unit = new List<byte> { 0xDF, 0xE0, cmd };
        unit.AddRange(Length(rest.Count));
        unit.AddRange(rest);
        List<byte> body = new List<byte>(Serial);
        body.AddRange(new byte[] { 0xFF, 0x8F, 0x01 });
        body.AddRange(Length(unit.Count));
        body.AddRange(unit);
        Send(body);
    }

    static void Send(List<byte> body)
    {
        byte lrc = 0;
        foreach (byte b in body) lrc ^= b;
        List<byte> frame = new List<byte> { (byte)(body.Count >> 8), (byte)body.Count };
        frame.AddRange(body);
        frame.Add(lrc);
        line.Write(frame.ToArray(), 0, frame.Count);
        line.Flush();
    }

    static byte[] Length(int length)
    {
        if (length < 0x80) return new[] { (byte)length };
        if (length <= 0xFF) return new byte[] { 0x81, (byte)length };
        return new byte[] { 0x82, (byte)(length >> 8), (byte)length };
    }

    static int ReadLength(byte[] frame, ref int pos)
    {
        int length = frame[pos++];
        if (length < 0x80) return length;
        int count = length & 0x7F;
        length = 0;
        for (int i = 0; i < count; i++) length = length << 8 | frame[pos++];
        return length;
    }

    static byte[] ReadBytes(int count)
    {
        byte[] buffer = new byte[count];
        for (int read = 0; read < count;)
        {
            int got = line.Read(buffer, read, count - read);
            if (got <= 0) Environment.Exit(0);
            read += got;
        }
        return buffer;
    }

    static byte[] Bcd(long value, int size)
    {
        byte[] bcd = new byte[size];
        for (int i = size - 1; i >= 0; i--, value /= 100)
            bcd[i] = (byte)((value / 10 % 10) << 4 | value % 10);
        return bcd;
    }

    static void LittleEndian(byte[] target, int offset, int size, long value)
    {
        for (int i = 0; i < size; i++) target[offset + i] = (byte)(value >> 8 * i);
    }

    static void Put(byte[] target, int offset, int size, string text)
    {
        byte[] bytes = Text.GetBytes(text);
        Array.Copy(bytes, 0, target, offset, Math.Min(size, bytes.Length));
    }

    static byte[] Currency(long rate, string name, short code, string sign)
    {
        byte[] r = new byte[CURRENCY_RECORD];
        LittleEndian(r, 0, 8, rate);
        Put(r, 8, CURRENCY_NAME_LENGTH - 1, name);
        LittleEndian(r, 12, 2, code);
        Put(r, 14, 4, sign);
        r[18] = 1; r[19] = (byte)' '; r[20] = (byte)','; r[21] = 2;
        return r;
    }
}
