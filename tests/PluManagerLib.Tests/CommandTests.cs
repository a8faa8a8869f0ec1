using System;
using System.Collections.Generic;
using System.Linq;
using Veltano.PluManager;
using Veltano.PluManager.Exceptions;
using Xunit;
using Cmd = Veltano.PluManager.COMMUNICATION_COMMAND;

namespace PluManagerLib.Tests
{
    /// <summary>
    /// One test for each thing the library does for the windows, against the register stand-in.
    /// </summary>
    public class CommandTests
    {
        [Fact]
        public void ConnectReadsFirmwareAndAllLists()
        {
            var ecr = Register.Connect();
            ecr.Ok(Cmd.CASH_CONNECTION);
            Assert.Equal("Stand-in ECR", ecr.CashRegisterName);
            Assert.Equal("01.05", ecr.CashRegisterVersion);
            Assert.Equal(7, ecr.TaxItemsList.Count);
            Assert.Equal(23, ecr.TaxItemsList[0].Rate);
            Assert.Equal(21, ecr.DepartmentItemsList.Count);
            Assert.Equal(101, ecr.RecycleItemsList.Count);
            Assert.Equal(500, ecr.PluItemsList.Count);
            Assert.Equal("Chleb", ecr.PluItemsList[0].Name);

            // A second connection that sends only the firmware command shows that command also
            // works on its own.
            var again = Register.Connect();
            again.Ok(Cmd.GET_FIRMWARE_INFO);
            Assert.Equal("Stand-in ECR", again.CashRegisterName);
        }

        [Fact]
        public void MasterPasswordSetThenGet()
        {
            var ecr = Register.Connect();
            ecr.MasterPassword = 4321;
            ecr.Ok(Cmd.SET_MASTER_PASSWORD);
            // Zeroing the local copy first means the assertion can only pass with the value read
            // back from the register.
            ecr.MasterPassword = 0;
            ecr.Ok(Cmd.GET_MASTER_PASSWORD);
            Assert.Equal(4321, ecr.MasterPassword);
        }

        [Fact]
        public void ClerkPasswordSetThenGet()
        {
            var ecr = Register.Connect();
            ecr.ClerkPass = new CommunicationManager.ClerkPassword() { ClerkNumber = 15, Password = 5678 };
            ecr.Ok(Cmd.SET_CLERK_PASSWORD);
            ecr.ClerkPass = new CommunicationManager.ClerkPassword() { ClerkNumber = 15 };
            ecr.Ok(Cmd.GET_CLERK_PASSWORD);
            Assert.Equal(5678, ecr.ClerkPass.Password);
        }

        [Fact]
        public void HeaderKeepsBoldMarkersAndPolishLetters()
        {
            var ecr = Register.Connect();
            ecr.Ok(Cmd.GET_HD_FD_MSG_INFO);
            Assert.Equal(6, ecr.Config.HeaderMaxLines);
            string[] lines = { "●SKLEP ŻÓŁW●", "ul. Krótka 5", "", "NIP 584-000-00-00", "", "" };
            ecr.Config.HeaderLinesArray = lines;
            ecr.Ok(Cmd.SET_HEADER_INFO);
            ecr.Config.HeaderLinesArray = null;
            ecr.Ok(Cmd.HEADER_DOWNLOAD);
            Assert.Equal(lines, ecr.Config.HeaderLinesArray);
        }

        [Fact]
        public void FooterSetThenDownload()
        {
            var ecr = Register.Connect();
            ecr.Ok(Cmd.GET_HD_FD_MSG_INFO);
            string[] lines = { "Zapraszamy ponownie", "●Promocja●", "", "" };
            ecr.Config.FooterLinesArray = lines;
            ecr.Ok(Cmd.SET_FOOTER_INFO);
            ecr.Config.FooterLinesArray = null;
            ecr.Ok(Cmd.FOOTER_DOWNLOAD);
            Assert.Equal(lines, ecr.Config.FooterLinesArray);
        }

        [Fact]
        public void PrinterIntensitySetThenGet()
        {
            var ecr = Register.Connect();
            ecr.Config.PrinterIntensity = 6;
            ecr.Ok(Cmd.SET_PRINTER_INTENSITY);
            ecr.Config.PrinterIntensity = 0;
            ecr.Ok(Cmd.GET_PRINTER_INTENSITY);
            Assert.Equal(6, ecr.Config.PrinterIntensity);
        }

        [Fact]
        public void BarcodeTypesSetThenGet()
        {
            var ecr = Register.Connect();
            byte[] types = { 2, 1, 0, 2, 1, 0, 2, 1, 0, 3 };
            // A clone is sent so that whatever the library does with the array it is given cannot
            // alter the expected values.
            ecr.Config.BarcodeTypes = (byte[])types.Clone();
            ecr.Ok(Cmd.SET_BARCODE_TYPES);
            ecr.Config.BarcodeTypes = new byte[CommunicationManager.BARCODE_TYPE_COUNT];
            ecr.Ok(Cmd.GET_BARCODE_TYPE);
            Assert.Equal(types, ecr.Config.BarcodeTypes);
        }

        [Fact]
        public void DiscountAndSurchargeRates()
        {
            var ecr = Register.Connect();
            ecr.Config.MinusPercentRate = 150;
            ecr.Config.PlusPercentRate = 275;
            ecr.Ok(Cmd.SET_PERCENT_RATES);
            ecr.Config.MinusPercentRate = ecr.Config.PlusPercentRate = 0;
            ecr.Ok(Cmd.GET_PERCENT_RATES);
            Assert.Equal(150, ecr.Config.MinusPercentRate);
            Assert.Equal(275, ecr.Config.PlusPercentRate);

            ecr.Config.MinusPercentRate = 320;
            ecr.Ok(Cmd.SET_MINUS_PERCENT_RATE);
            ecr.Config.PlusPercentRate = 410;
            ecr.Ok(Cmd.SET_PLUS_PERCENT_RATE);
            ecr.Config.MinusPercentRate = ecr.Config.PlusPercentRate = 0;
            ecr.Ok(Cmd.GET_MINUS_PERCENT_RATE);
            ecr.Ok(Cmd.GET_PLUS_PERCENT_RATE);
            Assert.Equal(320, ecr.Config.MinusPercentRate);
            Assert.Equal(410, ecr.Config.PlusPercentRate);
        }

        [Fact]
        public void ForeignCurrenciesSetThenGet()
        {
            var ecr = Register.Connect();
            ecr.Ok(Cmd.GET_FOREIGN_CURRENCIES);
            var currencies = ecr.Config.ForeignCurrencyList;
            Assert.Equal(2, currencies.Count);
            // Only the second currency is changed, so the EUR check at the end shows the first
            // record kept its name.
            currencies[1].Name = "CHF";
            currencies[1].Code = 756;
            currencies[1].RawRate = 45120;
            currencies[1].Sign = "Fr";
            currencies[1].CentSeparator = '.';
            ecr.Ok(Cmd.SET_FOREIGN_CURRENCIES);
            ecr.Config.ForeignCurrencyList = null;
            ecr.Ok(Cmd.GET_FOREIGN_CURRENCIES);
            var chf = ecr.Config.ForeignCurrencyList[1];
            // Boxed values must match in type as well as value, so Code is compared as a short and
            // RawRate as an unsigned long.
            Assert.Equal(new object[] { "CHF", (short)756, 45120UL, "Fr", '.' }, new object[] { chf.Name, chf.Code, chf.RawRate, chf.Sign, chf.CentSeparator });
            Assert.Equal("EUR", ecr.Config.ForeignCurrencyList[0].Name);
        }

        [Fact]
        public void AllConfigurationSetThenGet()
        {
            var ecr = Register.Connect();
            ecr.Ok(Cmd.GET_ALL_CONFIG);
            Assert.Equal(28592u, ecr.CodePage);
            ecr.Config.FooterLinesArray[3] = "Do zobaczenia";
            ecr.Config.PrinterIntensity = 2;
            ecr.Config.BarcodeTypes[9] = 4;
            ecr.Config.ForeignCurrencyList[0].RawRate = 42990;
            ecr.Ok(Cmd.SET_ALL_CONFIG);

            // The changed values are read through a second manager, so they must come from the
            // register rather than from the first manager object.
            var other = Register.Connect();
            other.Ok(Cmd.GET_ALL_CONFIG);
            Assert.Equal("Do zobaczenia", other.Config.FooterLinesArray[3]);
            Assert.Equal(2, other.Config.PrinterIntensity);
            Assert.Equal(4, other.Config.BarcodeTypes[9]);
            Assert.Equal(42990UL, other.Config.ForeignCurrencyList[0].RawRate);
        }

        [Fact]
        public void TaxRatesSetThenGet()
        {
            var ecr = Register.Connect();
            ecr.Ok(Cmd.GET_TAX_RATES);
            ecr.TaxItemsList[5].InUse = true;
            ecr.TaxItemsList[5].Rate = 7;
            ecr.Ok(Cmd.SET_TAX_RATES);
            ecr.TaxItemsList = null;
            ecr.Ok(Cmd.GET_TAX_RATES);
            Assert.Equal(" F: 7%", ecr.TaxItemsList[5].showRate);
            Assert.Equal(" E: SP.ZW.", ecr.TaxItemsList[4].showRate);
        }

        [Fact]
        public void DepartmentsSetThenGet()
        {
            var ecr = Register.Connect();
            ecr.Ok(Cmd.GET_GROUPS);
            ecr.DepartmentItemsList[3].Name = "Pieczywo świeże";
            ecr.Ok(Cmd.SET_DEPARTMENTS);
            ecr.DepartmentItemsList = null;
            ecr.Ok(Cmd.GET_GROUPS);
            Assert.Equal("Pieczywo świeże", ecr.DepartmentItemsList[3].Name);
            Assert.Equal(3, ecr.DepartmentItemsList[3].Index);
        }

        [Fact]
        public void PluItemsUploadUpdateAndDelete()
        {
            var ecr = Register.Connect();
            var plus = Enumerable.Range(200, 3).Select(n => new PluItem()
            {
                Index = n, Name = "Sok; jabłkowy " + n, Tax = 1, ProductGroup = 4, RecyclePackage = 2,
                Barcode = 5901234000000 + n, IsUsed = true, UnitPrice = 3.49, Stock = 12.5
            }).ToList();
            ecr.PluItemsList = plus;
            ecr.Ok(Cmd.SET_ALL_PLU_ITEMS);
            ecr.Ok(Cmd.GET_ALL_PLU_ITEMS);
            // PLU n sits at list position n - 1, so positions 199 to 201 hold PLUs 200 to 202.
            // Record turns each item into one string, so the items compare by their field values.
            Assert.Equal(plus.Select(Record), ecr.PluItemsList.Skip(199).Take(3).Select(Record));

            ecr.PluItemsList = plus.Take(1).ToList();
            ecr.Ok(Cmd.CLEAR_EDIT_PLU_ITEMS);
            ecr.Ok(Cmd.CLEAR_EDIT_PLU_ITEMS_ALL);

            plus[0].UnitPrice = 4.19;
            plus[0].Stock = 3;
            ecr.PluItemsList = plus;
            ecr.Ok(Cmd.UPDATE_PLU_PRICE_STOCK);
            ecr.Ok(Cmd.GET_ALL_PLU_ITEMS);
            Assert.Equal(4.19, ecr.PluItemsList[199].UnitPrice);
            Assert.Equal(3, ecr.PluItemsList[199].Stock);

            ecr.Ok(Cmd.DELETE_ALL_PLU_ITEMS);
            ecr.Ok(Cmd.GET_ALL_PLU_ITEMS);
            Assert.False(ecr.PluItemsList[199].IsUsed);
            Assert.True(ecr.PluItemsList[0].IsUsed, "a sold PLU stays until its sales are reported");
        }

        [Fact]
        public void PluStatisticsAndListSizes()
        {
            var ecr = Register.Connect();
            // PLU 1 is sold and never deleted, so it is always the first used entry. The last used
            // entry is at least 2 because PLU 2 is kept too, and it is higher while PLUs stored by
            // another test remain.
            ecr.Ok(Cmd.GET_PLU_STATS);
            Assert.Equal(500, ecr.ListsInfo.PluEntries);
            Assert.Equal(1, ecr.ListsInfo.PluFirstUsedEntry);
            Assert.True(ecr.ListsInfo.PluLastUsedEntry >= 2);

            var other = Register.Connect();
            other.Ok(Cmd.GET_LISTS_INFO);
            Assert.Equal(7, other.ListsInfo.TaxEntries);
            Assert.Equal(20, other.ListsInfo.DepartmentEntries);
            Assert.Equal(500, other.ListsInfo.PluEntries);
        }

        [Fact]
        public void RecycleFeesSetThenGet()
        {
            var ecr = Register.Connect();
            ecr.Ok(Cmd.GET_RECYCLE_ITEMS);
            Assert.Equal(0, ecr.RecycleItemsList[0].Index);
            ecr.RecycleItemsList[42].Name = "Skrzynka";
            ecr.RecycleItemsList[42].UnitPrice = 12.35;
            ecr.Ok(Cmd.SET_RECYCLE_ITEMS);
            ecr.RecycleItemsList = null;
            ecr.Ok(Cmd.GET_RECYCLE_ITEMS);
            Assert.Equal("Skrzynka", ecr.RecycleItemsList[42].Name);
            Assert.Equal(12.35, ecr.RecycleItemsList[42].UnitPrice);
        }

        [Fact]
        public void AllListsUnderBothNames()
        {
            var ecr = Register.Connect();
            // Both command pairs are expected to carry the same lists:
            // GET_/SET_ALL_PLU_DEP_TAX_ITEMS and DOWNLOAD_/UPLOAD_LISTS. Positions 20 and 100 are
            // the last entries of the 21- and 101-entry lists.
            ecr.Ok(Cmd.GET_ALL_PLU_DEP_TAX_ITEMS);
            ecr.DepartmentItemsList[20].Name = "Napoje";
            ecr.RecycleItemsList[100].Name = "Paleta";
            ecr.Ok(Cmd.SET_ALL_PLU_DEP_TAX_ITEMS);
            ecr.DepartmentItemsList = null;
            ecr.Ok(Cmd.DOWNLOAD_LISTS);
            Assert.Equal("Napoje", ecr.DepartmentItemsList[20].Name);
            Assert.Equal("Paleta", ecr.RecycleItemsList[100].Name);

            ecr.DepartmentItemsList[20].Name = "Alkohole";
            ecr.Ok(Cmd.UPLOAD_LISTS);
            ecr.Ok(Cmd.GET_ALL_PLU_DEP_TAX_ITEMS);
            Assert.Equal("Alkohole", ecr.DepartmentItemsList[20].Name);
        }

        [Fact]
        public void FiscalisationDataSetThenGet()
        {
            var ecr = Register.Connect();
            // GET_ALL_FISCALIZATION also fills the six header lines, which is why
            // SET_ALL_FISCALIZATION can later be made to fail through an over-long header line.
            ecr.Ok(Cmd.GET_ALL_FISCALIZATION);
            Assert.Equal(6, ecr.Config.HeaderLinesArray.Length);
            ecr.UserInfoItemsList.UserName = "Hurtownia Łódź";
            ecr.MerchantInfoItemsList.PersonelLicenceId = "L-777";
            ecr.MerchantAddressInfoItemsList.PlaceName = "Kraków";
            ecr.Ok(Cmd.SET_ALL_FISCALIZATION);

            // A second manager reads each part on its own command, then changes one field of each
            // and writes it back. The first manager must then see those changes after reading
            // again.
            var other = Register.Connect();
            other.Ok(Cmd.GET_USER_INFO);
            other.Ok(Cmd.GET_MERCHANT_INFO);
            other.Ok(Cmd.GET_MERCHANT_ADDRESS_INFO);
            Assert.Equal("Hurtownia Łódź", other.UserInfoItemsList.UserName);
            Assert.Equal("L-777", other.MerchantInfoItemsList.PersonelLicenceId);
            Assert.Equal("Kraków", other.MerchantAddressInfoItemsList.PlaceName);

            other.UserInfoItemsList.CashNo = "07";
            other.MerchantInfoItemsList.ServiceProvider = "Kasy-Pol";
            other.MerchantAddressInfoItemsList.PostalCode = "30001";
            other.Ok(Cmd.SET_USER_INFO);
            other.Ok(Cmd.SET_MERCHANT_INFO);
            other.Ok(Cmd.SET_MERCHANT_ADDRESS_INFO);
            other.Ok(Cmd.GET_SERVICE_INFO);
            other.ServiceInfoItemsList.TelNo2 = "600700800";
            other.Ok(Cmd.SET_SERVICE_INFO);

            ecr.Ok(Cmd.GET_SERVICE_INFO);
            ecr.Ok(Cmd.GET_ALL_FISCALIZATION);
            Assert.Equal("600700800", ecr.ServiceInfoItemsList.TelNo2);
            Assert.Equal("07", ecr.UserInfoItemsList.CashNo);
            Assert.Equal("Kasy-Pol", ecr.MerchantInfoItemsList.ServiceProvider);
            Assert.Equal("30001", ecr.MerchantAddressInfoItemsList.PostalCode);

            // 41 characters is one more than the 40-byte header line. The call must fail, and its
            // detail must name the count against that limit.
            ecr.Config.HeaderLinesArray[0] = new string('x', 41);
            var header = Assert.IsType<EcrCommunicationException>(ecr.Fails(Cmd.SET_ALL_FISCALIZATION));
            Assert.Contains("chars (41/40)", header.Detail);
        }

        [Fact]
        public void LeasingSetThenGet()
        {
            var ecr = Register.Connect();
            ecr.Leasing = 3;
            ecr.Ok(Cmd.SET_LEASING_PARAM);
            ecr.Leasing = 0;
            ecr.Ok(Cmd.GET_LEASING_PARAM);
            Assert.Equal(3, ecr.Leasing);
        }

        [Fact]
        public void LogoUploadThenDownload()
        {
            var ecr = Register.Connect();
            ecr.Ok(Cmd.GET_IMAGE_INFO);
            byte[] logo = Enumerable.Range(0, 384 * 32 / 8).Select(i => (byte)(i * 7)).ToArray();
            ecr.ImageData = (byte[])logo.Clone();
            ecr.Ok(Cmd.IMAGE_UPLOAD);
            ecr.ImageData = null;
            ecr.Ok(Cmd.IMAGE_DOWNLOAD);
            Assert.Equal(logo, ecr.ImageData);
        }

        [Fact]
        public void PairingStoresTheRegisterAndEchoAnswers()
        {
            var ecr = Register.Connect();
            ecr.Ok(Cmd.PAIRING_SESSION);
            var device = CommunicationManager.GetPairedDevice();
            Assert.Equal("ECR2026000042", System.Text.Encoding.ASCII.GetString(device.SerialNumber));
            Assert.Equal(32, device.Key.Length);
            ecr.Ok(Cmd.ECHO_MESSAGE);
        }

        [Fact]
        public void CancelStopsACommandAndPortChanges()
        {
            var ecr = Register.Connect();
            // The lambda cancels while CASH_CONNECTION is still running.
            var outcome = ecr.Run(Cmd.CASH_CONNECTION, running => running.Cancel());
            // Cancelled before its last download; as a cancel or as the read it broke off.
            Assert.Equal(COMMUNICATION_MESSAGE.EXCEPTION, outcome.Message);
            Assert.Null(ecr.RecycleItemsList);
            // The register still finishes the reply it was sending; let it reach the line first.
            System.Threading.Thread.Sleep(500);

            var other = Register.Connect();
            // A port name that is not there is refused, and Port keeps the working one. Setting it
            // back and running a command checks that the connection still works.
            other.Port = "/dev/ttyUSB-none";
            Assert.Equal(Register.Port, other.Port);
            other.Port = Register.Port;
            other.Ok(Cmd.GET_FIRMWARE_INFO);
        }

        [Fact]
        public void SerialCommunicationPublicCalls()
        {
            var serial = new SerialCommunication(Register.Port);
            Assert.Equal(7, serial.GetTaxEntryCount());
            Assert.Equal(20, serial.GetDepartmentEntryCount());
            List<PluItem> range = serial.DownloadPluRange(1, 2);
            Assert.Equal(new[] { "Chleb", "Mleko" }, range.Select(p => p.Name));
            List<PluItemInfo> info = serial.GetPluInfo(1, 2);
            Assert.Equal(new[] { 1, 2 }, info.Select(i => i.ItemNumber));
            Assert.All(info, i => Assert.True(i.IsSold));
            Assert.Equal(5900000000002, info[1].Barcode);
        }

        /// <summary>
        /// Joins the compared fields into one string, so equality between two items does not rest
        /// on how PluItem defines Equals.
        /// </summary>
        static string Record(PluItem p)
        {
            return string.Join("|", p.Index, p.Name, p.Tax, p.ProductGroup, p.RecyclePackage, p.Barcode, p.IsUsed, p.UnitPrice, p.Stock);
        }
    }
}
