/*
 * Shows a filterable list of office codes and names in a WPF window and passes the entry the user
 * picks to a Fiscalisation object. When the window loads, USBase turns the two parallel arrays
 * into USitem entries, and ResetLists puts them into the bound USItemsList collection. Typing in
 * the filter box refreshes the grid's default view, which runs CollectionViewSource_Filter against
 * NameFilterText for each item. A double-click on the grid or the select button calls selectUS,
 * which hands the selected code and name to SetUSValue and then closes the window. The window is
 * its own DataContext, so XAML bindings read these properties and depend on PropertyChanged to see
 * new values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Veltano.PluManager
{
    /// <summary>
    /// Interaction logic for USlist.xaml
    /// </summary>
    public partial class USlist : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Receives the chosen office; set once in the constructor and used only by selectUS.
        /// </summary>
        private readonly Fiscalisation _fiscalisation;
        /// <summary>
        /// Backing field for USItemsList, the collection the grid shows; ResetLists replaces it as
        /// a whole instead of editing it in place.
        /// </summary>
        private USitems usItemsListCvs;
        /// <summary>
        /// Backing field for UsItemsOriginalList; after ResetLists it holds the same item objects
        /// as the list that method was given.
        /// </summary>
        private List<USitem> usItemsOriginalList;
        /// <summary>
        /// Backing field for NameFilterText; it stays null until first set, and the filter treats
        /// null like an empty filter that accepts every item.
        /// </summary>
        private string nameFilterText;

        /// <summary>
        /// Office codes, kept in the same order as USnames; the code at index i is the code of the
        /// name at index i. Reordering, inserting or deleting here without the same change in
        /// USnames pairs codes with the wrong offices.
        /// </summary>
        private string[] UScodes = new string[] {"0271", "1472", "2472", "1228", "1009", "1011", "2004", "2404",
      "0405", "2410", "2206", "2209", "2413", "3008", "2417", "2605", "3211", "0611",
      "1610", "1425", "1822", "3216", "1224", "0417", "0809", "1436", "3072", "0471",
      "0671", "0871", "1071", "1271", "1671", "1471", "2471", "1207", "1008", "1010",
      "2003", "2403", "0404", "2409", "2205", "2208", "2412", "3007", "2416", "2604",
      "3210", "0610", "1609", "3023", "1424", "1816", "3215", "1223", "0416", "0808",
      "1435", "0229", "3071", "1871", "2071", "2271", "2671", "1473", "0406", "2207",
      "0612", "3217", "1449", "1208", "1209", "1210", "1211", "1212", "1213", "1012",
      "1013", "1014", "3020", "3021", "3022", "3026", "3025", "0204", "0209", "0215",
      "0222", "0402", "2002", "2802", "1002", "2402", "0602", "1402", "3202", "2005",
      "0603", "1202", "0202", "2803", "0403", "1602", "1203", "1003", "1802", "2602",
      "0203", "2405", "2202", "0604", "0407", "3037", "2203", "2406", "3203", "1204",
      "1403", "2407", "3002", "2408", "2204", "2411", "1205", "1803", "3204", "0812",
      "2804", "2805", "2806", "1404", "2807", "0205", "1004", "1603", "3003", "3205",
      "0422", "1206", "0802", "1405", "3004", "0233", "2006", "1406", "3005", "1407",
      "0408", "3206", "3207", "2015", "0605", "2808", "0409", "0606", "3006", "1804",
      "2414", "1805", "0206", "2415", "0207", "2603", "3208", "0208", "2210", "2614",
      "1604", "3009", "2809", "1605", "2418", "1806", "3010", "2007", "3209", "3011",
      "2606", "3012", "2211", "1408", "1613", "0607", "0608", "1807", "0803", "3013",
      "1005", "2212", "1409", "0210", "1808", "3014", "1809", "2213", "1214", "0410",
      "1447", "1810", "0211", "0609", "0212", "2419", "0213", "1811", "1006", "0621",
      "1028", "2008", "1410", "1007", "0613", "1411", "2214", "1215", "1812", "3015",
      "0804", "2420", "0214", "1412", "1413", "0411", "2009", "2421", "2422", "1216",
      "3212", "0412", "1606", "2810", "1823", "0805", "1414", "2811", "1217", "1218",
      "3016", "1607", "3038", "2812", "0216", "1608", "1219", "2813", "0217", "2607",
      "1015", "0614", "1415", "2608", "1416", "3017", "2814", "3018", "1220", "1417",
      "1016", "1029", "0615", "1418", "2423", "3019", "2609", "1017", "2815", "3039",
      "1419", "1420", "1018", "0234", "1221", "1611", "2221", "1421", "1422", "1813",
      "1814", "1448", "2424", "2215", "0616", "1423", "3213", "2425", "1019", "0413",
      "0617", "3027", "1020", "1815", "2426", "2427", "0622", "0414", "2610", "1817",
      "0423", "1426", "2428", "2010", "1021", "1427", "2611", "1022", "0806", "3028",
      "2216", "1428", "1429", "2011", "2217", "2429", "1818", "2612", "3214", "2218",
      "2613", "1612", "0218", "1819", "1222", "0813", "2012", "3029", "3218", "2816",
      "1430", "3030", "0219", "3031", "0220", "0807", "0415", "3219", "1820", "2430",
      "2219", "0618", "1023", "0221", "0418", "3032", "2431", "1821", "1225", "3220",
      "0419", "3033", "2220", "1441", "1226", "1024", "1027", "2432", "3034", "1442",
      "0223", "2013", "1443", "2433", "1227", "2014", "0620", "2434", "0230", "1025",
      "1026", "0231", "0232", "3036", "1444", "0810", "0811", "0421", "2435", "1445",
      "1446", "2436", "1431", "1432", "1433", "1434", "1437", "1438", "1439", "1440",
      "0420", "0619", "2615", "3035", "0814", "0224", "0225", "0226", "0227", "0228",
      "2871", "3271"};
        /// <summary>
        /// Office names, kept in the same order as UScodes. The filter upper-cases these before
        /// matching, so their letter case does not affect searching.
        /// </summary>
        private string[] USnames = new string[] {"Dolnośląski Urząd Skarbowy we Wrocławiu", "Drugi Mazowiecki Urząd Skarbowy w Warszawie",
      "Drugi Śląski Urząd Skarbowy w Bielsku-Białej", "Drugi Urząd Skarbowy Kraków",
      "Drugi Urząd Skarbowy Łódź - Bałuty", "Drugi Urząd Skarbowy Łódź - Górna", "Drugi Urząd Skarbowy w Białymstoku",
      "Drugi Urząd Skarbowy w Bielsku-Białej", "Drugi Urząd Skarbowy w Bydgoszczy", "Drugi Urząd Skarbowy w Częstochowie",
      "Drugi Urząd Skarbowy w Gdańsku", "Drugi Urząd Skarbowy w Gdyni", "Drugi Urząd Skarbowy w Gliwicach",
      "Drugi Urząd Skarbowy w Kaliszu", "Drugi Urząd Skarbowy w Katowicach", "Drugi Urząd Skarbowy w Kielcach",
      "Drugi Urząd Skarbowy w Koszalinie", "Drugi Urząd Skarbowy w Lublinie", "Drugi Urząd Skarbowy w Opolu",
      "Drugi Urząd Skarbowy w Radomiu", "Drugi Urząd Skarbowy w Rzeszowie", "Drugi Urząd Skarbowy w Szczecinie",
      "Drugi Urząd Skarbowy w Tarnowie ", "Drugi Urząd Skarbowy w Toruniu", "Drugi Urząd Skarbowy w Zielonej Górze",
      "Drugi Urząd Skarbowy Warszawa - Śródmieście", "Drugi Wielkopolski Urząd Skarbowy w Kaliszu",
      "Kujawsko-Pomorski Urząd Skarbowy w Bydgoszczy", "Lubelski Urząd Skarbowy w Lublinie", "Lubuski Urząd Skarbowy w Zielonej Górze",
      "Łódzki Urząd Skarbowy w Łodzi", "Małopolski Urząd Skarbowy w Krakowie", "Opolski Urząd Skarbowy w Opolu",
      "Pierwszy Mazowiecki Urząd Skarbowy w Warszawie", "Pierwszy Śląski Urząd Skarbowy w Sosnowcu", "Pierwszy Urząd Skarbowy Kraków",
      "Pierwszy Urząd Skarbowy Łódź - Bałuty", "Pierwszy Urząd Skarbowy Łódź - Górna", "Pierwszy Urząd Skarbowy w Białymstoku",
      "Pierwszy Urząd Skarbowy w Bielsku-Białej", "Pierwszy Urząd Skarbowy w Bydgoszczy", "Pierwszy Urząd Skarbowy w Częstochowie",
      "Pierwszy Urząd Skarbowy w Gdańsku", "Pierwszy Urząd Skarbowy w Gdyni", "Pierwszy Urząd Skarbowy w Gliwicach",
      "Pierwszy Urząd Skarbowy w Kaliszu", "Pierwszy Urząd Skarbowy w Katowicach", "Pierwszy Urząd Skarbowy w Kielcach ",
      "Pierwszy Urząd Skarbowy w Koszalinie", "Pierwszy Urząd Skarbowy w Lublinie", "Pierwszy Urząd Skarbowy w Opolu",
      "Pierwszy Urząd Skarbowy w Poznaniu", "Pierwszy Urząd Skarbowy w Radomiu", "Pierwszy Urząd Skarbowy w Rzeszowie",
      "Pierwszy Urząd Skarbowy w Szczecinie", "Pierwszy Urząd Skarbowy w Tarnowie", "Pierwszy Urząd Skarbowy w Toruniu",
      "Pierwszy Urząd Skarbowy w Zielonej Górze", "Pierwszy Urząd Skarbowy Warszawa - Śródmieście", "Pierwszy Urząd Skarbowy we Wrocławiu ",
      "Pierwszy Wielkopolski Urząd Skarbowy w Poznaniu", "Podkarpacki Urząd Skarbowy w Rzeszowie", "Podlaski Urząd Skarbowy w Białymstoku",
      "Pomorski Urząd Skarbowy w Gdańsku", "Świętokrzyski Urząd Skarbowy w Kielcach", "Trzeci Mazowiecki Urząd Skarbowy w Radomiu",
      "Trzeci Urząd Skarbowy w Bydgoszczy", "Trzeci Urząd Skarbowy w Gdańsku", "Trzeci Urząd Skarbowy w Lublinie", "Trzeci Urząd Skarbowy w Szczecinie",
      "Trzeci Urząd Skarbowy Warszawa - Śródmieście", "Urząd Skarbowy Kraków - Krowodrza", "Urząd Skarbowy Kraków - Nowa Huta",
      "Urząd Skarbowy Kraków - Podgórze", "Urząd Skarbowy Kraków - Prądnik", "Urząd Skarbowy Kraków - Stare Miasto", "Urząd Skarbowy Kraków - Śródmieście",
      "Urząd Skarbowy Łódź - Polesie", "Urząd Skarbowy Łódź - Śródmieście", "Urząd Skarbowy Łódź - Widzew", "Urząd Skarbowy Poznań - Grunwald",
      "Urząd Skarbowy Poznań - Jeżyce", "Urząd Skarbowy Poznań - Nowe Miasto", "Urząd Skarbowy Poznań - Wilda", "Urząd Skarbowy Poznań - Winogrady",
      "Urząd Skarbowy w  Dzierżoniowie", "Urząd Skarbowy w  Kłodzku", "Urząd Skarbowy w  Nowej Rudzie", "Urząd Skarbowy w  Wałbrzychu",
      "Urząd Skarbowy w Aleksandrowie Kujawskim ", "Urząd Skarbowy w Augustowie", "Urząd Skarbowy w Bartoszycach",
      "Urząd Skarbowy w Bełchatowie", "Urząd Skarbowy w Będzinie", "Urząd Skarbowy w Białej Podlaskiej", "Urząd Skarbowy w Białobrzegach",
      "Urząd Skarbowy w Białogardzie", "Urząd Skarbowy w Bielsku Podlaskim", "Urząd Skarbowy w Biłgoraju", "Urząd Skarbowy w Bochni",
      "Urząd Skarbowy w Bolesławcu", "Urząd Skarbowy w Braniewie", "Urząd Skarbowy w Brodnicy", "Urząd Skarbowy w Brzegu",
      "Urząd Skarbowy w Brzesku", "Urząd Skarbowy w Brzezinach", "Urząd Skarbowy w Brzozowie", "Urząd Skarbowy w Busku-Zdroju",
      "Urząd Skarbowy w Bystrzycy Kłodzkiej", "Urząd Skarbowy w Bytomiu", "Urząd Skarbowy w Bytowie", "Urząd Skarbowy w Chełmie",
      "Urząd Skarbowy w Chełmnie", "Urząd Skarbowy w Chodzieży", "Urząd Skarbowy w Chojnicach", "Urząd Skarbowy w Chorzowie",
      "Urząd Skarbowy w Choszcznie", "Urząd Skarbowy w Chrzanowie", "Urząd Skarbowy w Ciechanowie", "Urząd Skarbowy w Cieszynie",
      "Urząd Skarbowy w Czarnkowie", "Urząd Skarbowy w Czechowicach-Dziedzicach", "Urząd Skarbowy w Człuchowie", "Urząd Skarbowy w Dąbrowie Górniczej",
      "Urząd Skarbowy w Dąbrowie Tarnowskiej", "Urząd Skarbowy w Dębicy", "Urząd Skarbowy w Drawsku Pomorskim", "Urząd Skarbowy w Drezdenku",
      "Urząd Skarbowy w Działdowie", "Urząd Skarbowy w Elblągu", "Urząd Skarbowy w Ełku", "Urząd Skarbowy w Garwolinie", "Urząd Skarbowy w Giżycku",
      "Urząd Skarbowy w Głogowie", "Urząd Skarbowy w Głownie", "Urząd Skarbowy w Głubczycach", "Urząd Skarbowy w Gnieźnie", "Urząd Skarbowy w Goleniowie",
      "Urząd Skarbowy w Golubiu-Dobrzyniu", "Urząd Skarbowy w Gorlicach", "Urząd Skarbowy w Gorzowie Wielkopolskim", "Urząd Skarbowy w Gostyninie",
      "Urząd Skarbowy w Gostyniu", "Urząd skarbowy w Górze", "Urząd Skarbowy w Grajewie", "Urząd Skarbowy w Grodzisku Mazowieckim",
      "Urząd Skarbowy w Grodzisku Wielkopolskim", "Urząd Skarbowy w Grójcu", "Urząd Skarbowy w Grudziądzu", "Urząd Skarbowy w Gryficach",
      "Urząd Skarbowy w Gryfinie", "Urząd Skarbowy w Hajnówce", "Urząd Skarbowy w Hrubieszowie", "Urząd Skarbowy w Iławie", "Urząd Skarbowy w Inowrocławiu",
      "Urząd Skarbowy w Janowie Lubelskim", "Urząd Skarbowy w Jarocinie", "Urząd Skarbowy w Jarosławiu", "Urząd Skarbowy w Jastrzębiu-Zdroju",
      "Urząd Skarbowy w Jaśle", "Urząd Skarbowy w Jaworze", "Urząd Skarbowy w Jaworznie", "Urząd Skarbowy w Jeleniej Górze", "Urząd Skarbowy w Jędrzejowie",
      "Urząd Skarbowy w Kamieniu Pomorskim", "Urząd Skarbowy w Kamiennej Górze", "Urząd Skarbowy w Kartuzach", "Urząd Skarbowy w Kazimierzy Wielkiej",
      "Urząd Skarbowy w Kędzierzynie-Koźlu", "Urząd Skarbowy w Kępnie", "Urząd Skarbowy w Kętrzynie", "Urząd Skarbowy w Kluczborku",
      "Urząd Skarbowy w Kłobucku", "Urząd Skarbowy w Kolbuszowej", "Urząd Skarbowy w Kole", "Urząd Skarbowy w Kolnie", "Urząd Skarbowy w Kołobrzegu",
      "Urząd Skarbowy w Koninie", "Urząd Skarbowy w Końskich", "Urząd Skarbowy w Kościanie", "Urząd Skarbowy w Kościerzynie", "Urząd Skarbowy w Kozienicach",
      "Urząd Skarbowy w Krapkowicach", "Urząd Skarbowy w Krasnymstawie", "Urząd Skarbowy w Kraśniku", "Urząd Skarbowy w Krośnie", "Urząd Skarbowy w Krośnie Odrzańskim",
      "Urząd Skarbowy w Krotoszynie", "Urząd Skarbowy w Kutnie", "Urząd Skarbowy w Kwidzynie", "Urząd Skarbowy w Legionowie", "Urząd Skarbowy w Legnicy", "Urząd Skarbowy w Lesku",
      "Urząd Skarbowy w Lesznie", "Urząd Skarbowy w Leżajsku", "Urząd Skarbowy w Lęborku", "Urząd Skarbowy w Limanowej", "Urząd Skarbowy w Lipnie", "Urząd Skarbowy w Lipsku",
      "Urząd Skarbowy w Lubaczowie", "Urząd Skarbowy w Lubaniu", "Urząd Skarbowy w Lubartowie", "Urząd Skarbowy w Lubinie ",
      "Urząd Skarbowy w Lublińcu", "Urząd Skarbowy w Lwówku Śląskim", "Urząd Skarbowy w Łańcucie", "Urząd Skarbowy w Łasku", "Urząd Skarbowy w Łęcznej",
      "Urząd Skarbowy w Łęczycy", "Urząd Skarbowy w Łomży", "Urząd Skarbowy w Łosicach", "Urząd Skarbowy w Łowiczu", "Urząd Skarbowy w Łukowie",
      "Urząd Skarbowy w Makowie Mazowieckim", "Urząd Skarbowy w Malborku", "Urząd Skarbowy w Miechowie", "Urząd Skarbowy w Mielcu", "Urząd Skarbowy w Międzychodzie",
      "Urząd Skarbowy w Międzyrzeczu", "Urząd Skarbowy w Mikołowie", "Urząd Skarbowy w Miliczu", "Urząd Skarbowy w Mińsku Mazowieckim", "Urząd Skarbowy w Mławie",
      "Urząd Skarbowy w Mogilnie", "Urząd Skarbowy w Mońkach", "Urząd Skarbowy w Mysłowicach", "Urząd Skarbowy w Myszkowie", "Urząd Skarbowy w Myślenicach",
      "Urząd Skarbowy w Myśliborzu", "Urząd Skarbowy w Nakle nad Notecią", "Urząd Skarbowy w Namysłowie", "Urząd Skarbowy w Nidzicy", "Urząd Skarbowy w Nisku",
      "Urząd Skarbowy w Nowej Soli", "Urząd Skarbowy w Nowym Dworze Mazowieckim", "Urząd Skarbowy w Nowym Mieście Lubawskim", "Urząd Skarbowy w Nowym Sączu",
      "Urząd Skarbowy w Nowym Targu", "Urząd Skarbowy w Nowym Tomyślu", "Urząd Skarbowy w Nysie ", "Urząd Skarbowy w Obornikach", "Urząd Skarbowy w Olecku",
      "Urząd Skarbowy w Oleśnicy", "Urząd Skarbowy w Oleśnie", "Urząd Skarbowy w Olkuszu", "Urząd Skarbowy w Olsztynie", "Urząd Skarbowy w Oławie ",
      "Urząd Skarbowy w Opatowie", "Urząd Skarbowy w Opocznie", "Urząd Skarbowy w Opolu Lubelskim", "Urząd Skarbowy w Ostrołęce",
      "Urząd Skarbowy w Ostrowcu Świętokrzyskim", "Urząd Skarbowy w Ostrowi Mazowieckiej", "Urząd Skarbowy w Ostrowie Wielkopolskim", "Urząd Skarbowy w Ostródzie",
      "Urząd Skarbowy w Ostrzeszowie", "Urząd Skarbowy w Oświęcimiu", "Urząd Skarbowy w Otwocku", "Urząd Skarbowy w Pabianicach", "Urząd Skarbowy w Pajęcznie",
      "Urząd Skarbowy w Parczewie", "Urząd Skarbowy w Piasecznie", "Urząd Skarbowy w Piekarach Śląskich", "Urząd Skarbowy w Pile", "Urząd Skarbowy w Pińczowie",
      "Urząd Skarbowy w Piotrkowie Trybunalskim", "Urząd Skarbowy w Piszu", "Urząd Skarbowy w Pleszewie", "Urząd Skarbowy w Płocku", "Urząd Skarbowy w Płońsku",
      "Urząd Skarbowy w Poddębicach", "Urząd Skarbowy w Polkowicach", "Urząd Skarbowy w Proszowicach", "Urząd Skarbowy w Prudniku", "Urząd Skarbowy w Pruszczu Gdańskim",
      "Urząd Skarbowy w Pruszkowie", "Urząd Skarbowy w Przasnyszu", "Urząd Skarbowy w Przemyślu", "Urząd Skarbowy w Przeworsku", "Urząd Skarbowy w Przysusze",
      "Urząd Skarbowy w Pszczynie", "Urząd Skarbowy w Pucku", "Urząd Skarbowy w Puławach", "Urząd Skarbowy w Pułtusku", "Urząd Skarbowy w Pyrzycach",
      "Urząd Skarbowy w Raciborzu", "Urząd Skarbowy w Radomsku", "Urząd Skarbowy w Radziejowie", "Urząd Skarbowy w Radzyniu Podlaskim", "Urząd Skarbowy w Rawiczu",
      "Urząd Skarbowy w Rawie Mazowieckiej", "Urząd Skarbowy w Ropczycach", "Urząd Skarbowy w Rudzie Śląskiej", "Urząd Skarbowy w Rybniku", "Urząd Skarbowy w Rykach",
      "Urząd Skarbowy w Rypinie", "Urząd Skarbowy w Sandomierzu", "Urząd Skarbowy w Sanoku", "Urząd Skarbowy w Sępólnie Krajeńskim", "Urząd Skarbowy w Siedlcach",
      "Urząd Skarbowy w Siemianowicach Śląskich", "Urząd Skarbowy w Siemiatyczach", "Urząd Skarbowy w Sieradzu", "Urząd Skarbowy w Sierpcu", "Urząd Skarbowy w Skarżysku-Kamiennej",
      "Urząd Skarbowy w Skierniewicach", "Urząd Skarbowy w Słubicach", "Urząd Skarbowy w Słupcy", "Urząd Skarbowy w Słupsku", "Urząd Skarbowy w Sochaczewie",
      "Urząd Skarbowy w Sokołowie Podlaskim", "Urząd Skarbowy w Sokółce", "Urząd Skarbowy w Sopocie", "Urząd Skarbowy w Sosnowcu", "Urząd Skarbowy w Stalowej Woli",
      "Urząd Skarbowy w Starachowicach", "Urząd Skarbowy w Stargardzie", "Urząd Skarbowy w Starogardzie Gdańskim", "Urząd Skarbowy w Staszowie",
      "Urząd Skarbowy w Strzelcach Opolskich", "Urząd Skarbowy w Strzelinie", "Urząd Skarbowy w Strzyżowie", "Urząd Skarbowy w Suchej Beskidzkiej",
      "Urząd Skarbowy w Sulęcinie", "Urząd Skarbowy w Suwałkach", "Urząd Skarbowy w Szamotułach", "Urząd Skarbowy w Szczecinku", "Urząd Skarbowy w Szczytnie",
      "Urząd Skarbowy w Szydłowcu", "Urząd Skarbowy w Śremie", "Urząd Skarbowy w Środzie Śląskiej", "Urząd Skarbowy w Środzie Wielkopolskiej", "Urząd Skarbowy w Świdnicy",
      "Urząd Skarbowy w Świebodzinie", "Urząd Skarbowy w Świeciu ", "Urząd Skarbowy w Świnoujściu", "Urząd Skarbowy w Tarnobrzegu", "Urząd Skarbowy w Tarnowskich Górach",
      "Urząd Skarbowy w Tczewie", "Urząd Skarbowy w Tomaszowie Lubelskim", "Urząd Skarbowy w Tomaszowie Mazowieckim", "Urząd Skarbowy w Trzebnicy", "Urząd Skarbowy w Tucholi",
      "Urząd Skarbowy w Turku", "Urząd Skarbowy w Tychach", "Urząd Skarbowy w Ustrzykach Dolnych", "Urząd Skarbowy w Wadowicach", "Urząd Skarbowy w Wałczu",
      "Urząd Skarbowy w Wąbrzeźnie", "Urząd Skarbowy w Wągrowcu", "Urząd Skarbowy w Wejherowie", "Urząd Skarbowy w Węgrowie", "Urząd Skarbowy w Wieliczce",
      "Urząd Skarbowy w Wieluniu", "Urząd Skarbowy w Wieruszowie", "Urząd Skarbowy w Wodzisławiu Śląskim", "Urząd Skarbowy w Wolsztynie", "Urząd Skarbowy w Wołominie ",
      "Urząd Skarbowy w Wołowie", "Urząd Skarbowy w Wysokiem Mazowieckiem", "Urząd Skarbowy w Wyszkowie", "Urząd Skarbowy w Zabrzu",
      "Urząd Skarbowy w Zakopanem", "Urząd Skarbowy w Zambrowie", "Urząd Skarbowy w Zamościu", "Urząd Skarbowy w Zawierciu", "Urząd Skarbowy w Ząbkowicach Śląskich",
      "Urząd Skarbowy w Zduńskiej Woli", "Urząd Skarbowy w Zgierzu", "Urząd Skarbowy w Zgorzelcu", "Urząd Skarbowy w Złotoryi", "Urząd Skarbowy w Złotowie",
      "Urząd Skarbowy w Zwoleniu", "Urząd Skarbowy w Żaganiu", "Urząd Skarbowy w Żarach", "Urząd Skarbowy w Żninie", "Urząd Skarbowy w Żorach",
      "Urząd Skarbowy w Żurominie", "Urząd Skarbowy w Żyrardowie", "Urząd Skarbowy w Żywcu", "Urząd Skarbowy Warszawa - Bemowo", "Urząd Skarbowy Warszawa - Bielany",
      "Urząd Skarbowy Warszawa - Mokotów", "Urząd Skarbowy Warszawa - Praga", "Urząd Skarbowy Warszawa - Targówek",
      "Urząd Skarbowy Warszawa - Ursynów", "Urząd Skarbowy Warszawa - Wawer", "Urząd Skarbowy Warszawa - Wola",
      "Urząd Skarbowy we Włocławku", "Urząd Skarbowy we Włodawie", "Urząd Skarbowy we Włoszczowie", "Urząd Skarbowy we Wrześni",
      "Urząd Skarbowy we Wschowie", "Urząd Skarbowy Wrocław - Fabryczna", "Urząd Skarbowy Wrocław - Krzyki", "Urząd Skarbowy Wrocław - Psie Pole",
      "Urząd Skarbowy Wrocław - Stare Miasto", "Urząd Skarbowy Wrocław - Śródmieście", "Warmińsko-Mazurski Urząd Skarbowy w Olsztynie",
      "Zachodniopomorski Urząd Skarbowy w Szczecinie"};

        /// <summary>
        /// Only stores the receiver and builds the UI; the office data is filled in later by the
        /// Loaded handler, not here.
        /// </summary>
        public USlist(Fiscalisation fiscalisation)
        {    
            _fiscalisation = fiscalisation;
            // Setting DataContext before InitializeComponent means bindings created while the XAML
            // loads already resolve against this window's properties.
            this.DataContext = this;
            InitializeComponent();
        }

        /// <summary>
        /// Replacing this collection raises PropertyChanged, which is how a binding to it notices
        /// that ResetLists installed a new instance.
        /// </summary>
        public USitems USItemsList
        {
            get { return usItemsListCvs; }
            set { usItemsListCvs = value; this.NotifyPropertyChange("USItemsList"); }
        }

        /// <summary>
        /// Holds a list of the items passed to the last ResetLists call; its setter raises
        /// PropertyChanged like the other bound properties.
        /// </summary>
        public List<USitem> UsItemsOriginalList
        {
            get { return usItemsOriginalList; }
            set { usItemsOriginalList = value; this.NotifyPropertyChange("UsItemsOriginalList"); }
        }

        /// <summary>
        /// Filter text the filter reads; the setter raises PropertyChanged only when the value
        /// differs.
        /// </summary>
        public string NameFilterText
        {
            get { return nameFilterText; }
            set 
            {
                // Assigning the same text again is ignored, so bindings are not told about a
                // change that did not happen.
                if (nameFilterText != value)
                {
                    nameFilterText = value;
                    NotifyPropertyChange("NameFilterText");
                }
            }
        }

        /// <summary>
        /// Installs a new set of grid items built from inputList and stores a separate list of the
        /// input's own items. A null inputList changes nothing.
        /// </summary>
        private void ResetLists(List<USitem> inputList)
        {
            // With null input both properties keep their old values, so the grid goes on showing
            // whatever it showed before.
            if (inputList == null)
                return;
            // Writes a trace line to standard output each time the lists are reset.
            System.Console.WriteLine ("ResetLists");
            // These two assignments raise PropertyChanged with empty collections first; the filled
            // values are assigned further down.
            this.USItemsList = new USitems();
            this.UsItemsOriginalList = new List<USitem>();

            // Filled fully before it is assigned to the bound property, so listeners see only the
            // complete collection.
            USitems tmpUSitems = new USitems();

            // clone the list

            foreach (var UScurrent in inputList)
            {
                // Each grid entry is a new USitem made by USitem's constructor from the input
                // item, so the grid's entries are separate objects from the ones in inputList.
                tmpUSitems.Add(new USitem(UScurrent));
            }

            // The bound property changes once here, after every item has been added.
            this.USItemsList = tmpUSitems;

            // clone the list

            this.UsItemsOriginalList = new List<USitem>(inputList);

        }

        /// <summary>
        /// Reloads the office list each time the window raises Loaded.
        /// </summary>
        private void USlist_Loaded(object sender, RoutedEventArgs e)
        {            
           // All loading goes through USlist_load, so this handler does nothing else.
           USlist_load();
        }

        /// <summary>
        /// Builds the items with USBase and passes them to ResetLists; if USBase returned false,
        /// the grid would keep its current items.
        /// </summary>
        private void USlist_load()
        {
            // Filled by USBase through its out parameter; USBase always assigns a new list here.
            List<USitem> usItemsDb;

            // USBase in this window always returns true, so ResetLists runs on every load.
            if (USBase(out usItemsDb))
            {
                ResetLists(usItemsDb);
            }

        }

        /// <summary>
        /// Decides whether one grid row passes the filter by searching for the filter text in the
        /// item's code joined to its upper-cased name.
        /// </summary>
        private void CollectionViewSource_Filter(object sender, FilterEventArgs e)
        {
            // The cast yields null if the row is not a USitem, and then no Accepted value is set
            // in this handler.
            var usItem = e.Item as USitem;
            // Joins code and upper-cased name with no separator. For the first entry this gives
            // "0271DOLNOŚLĄSKI URZĄD SKARBOWY WE WROCŁAWIU", so a filter of "0271" matches by
            // code, "wroc" matches once upper-cased to "WROC", and "71DOL" also matches because it
            // spans the join. Codes are not upper-cased; every code in the arrays is four digits.
            var t = usItem.UScode + usItem.USname.ToUpper();
            if (null != usItem)
            {
                // A null, empty or whitespace-only filter accepts every row; otherwise a row is
                // hidden unless the joined text contains the upper-cased filter. Both sides go
                // through ToUpper, so letter case never decides a match.
                if (!string.IsNullOrEmpty(this.NameFilterText) && !string.IsNullOrWhiteSpace(this.NameFilterText) && !t.Contains(this.NameFilterText.ToUpper()))
                    e.Accepted = false;
                else
                    e.Accepted = true;
            }
        }

        /// <summary>
        /// Double-clicking the grid takes the same path as the select button; with no row selected
        /// the window still closes without passing a value.
        /// </summary>
        private void gridUSItems_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // selectUS reads the grid's current SelectedItem, so the row picked is the selected
            // one.
            selectUS();
        }

        /// <summary>
        /// Refreshing the default view makes it run the filter again on every item with the current
        /// text.
        /// </summary>
        private void filterText_TextChanged(object sender, TextChangedEventArgs e)
        {
          // The null checks skip the refresh while the grid or its ItemsSource has not been set
          // yet.
          if (null != gridUSItems && null != gridUSItems.ItemsSource)
                CollectionViewSource.GetDefaultView(gridUSItems.ItemsSource).Refresh();
        }

        #region PropertyNotificationSupport

        /// <summary>
        /// Raises PropertyChanged for the named property; the name must match the property exactly,
        /// because bindings match by that string.
        /// </summary>
        protected void NotifyPropertyChange(string propertyName)
        {
            // With no handlers attached the event is null, and this check keeps Invoke from being
            // called on it.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Raised by NotifyPropertyChange; WPF bindings to this window subscribe to it to learn
        /// about new property values.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion PropertyNotificationSupport

        /// <summary>
        /// Sends the selected row's code and name to the Fiscalisation object and closes the
        /// window.
        /// </summary>
        private void selectUS()
        {
            // When no row is selected, nothing is sent and the code goes straight to Close.
            if (this.gridUSItems.SelectedItem != null)
            {
                string USscode, UScode, USname;

                // As a dynamic value, UScode and USname are looked up at run time; an item without
                // them throws a RuntimeBinderException here instead of failing to compile.
                dynamic selItem = this.gridUSItems.SelectedItem;

                // The first two values passed to SetUSValue both come from the item's UScode.
                USscode = selItem.UScode;
                UScode = selItem.UScode;
                USname = selItem.USname;
                // Called with the code twice and then the name; this call completes before the
                // window closes.
                this._fiscalisation.SetUSValue(USscode, UScode, USname);
            }
            // Runs whether or not a row was selected, so every call to selectUS ends the dialog.
            this.Close();
        }

        /// <summary>
        /// Select button handler, sharing selectUS with the grid's double-click.
        /// </summary>
        private void selectUS_Click(object sender, RoutedEventArgs e)
        {
            selectUS();
        }

        /// <summary>
        /// Always returns true and always hands back a newly built list; the list holds one item
        /// for each entry of the two arrays.
        /// </summary>
        public bool USBase(out List<USitem> usItems)
        {
            // A new list on every call, so reloading the window never adds the same offices twice.
            usItems = new List<USitem>();
            // UScodes and USnames are parallel arrays, so entry i of one belongs with entry i of
            // the other. The loop reads every entry of UScodes, so USnames must hold as many.
            // Adding or removing an office means changing both arrays at the same position.
            for (int i = 0; i < UScodes.Length; i++)
            {
                // Entry i pairs UScodes[i] with USnames[i]; for i = 0 that is "0271" with
                // "Dolnośląski Urząd Skarbowy we Wrocławiu". Names are stored as written,
                // including trailing spaces such as "Drugi Urząd Skarbowy w Tarnowie ".
                usItems.Add(new USitem() { UScode = UScodes[i], USname = USnames[i] });
            }
            // No path returns false, so callers that check the result always take the success
            // branch.
            return true;
        }
        
    }
}
