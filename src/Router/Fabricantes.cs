/*
 * Turns a MAC address string into a label naming the maker of the network card. Deducir first runs
 * the input through Normalizar, which rebuilds twelve hex digits as colon-separated upper-case
 * pairs. It then tries the first three pairs against the static prefix table, then a fixed "02:42"
 * prefix, then the locally administered bit of the first octet, and finally falls back to the
 * Desconocido text. The class keeps no state beyond the read-only table, so calls can be made in
 * any order.
 */
namespace Vigia.Agent.Router
{
    // De una MAC a quién la fabricó, con las tres primeras bytes (el prefijo OUI).
    // Las MACs aleatorias (privacidad) se reconocen además por el bit "cedida localmente" del
    // primer octeto, así que en vez de un fabricante se dice "MAC aleatoria (privacidad)".
    internal static class Fabricantes
    {
        /// <summary>
        /// Returned both for input too short to hold a prefix and for a well-formed MAC that
        /// matches none of the checks, so callers cannot tell those two cases apart by the result.
        /// </summary>
        internal const string Desconocido = "fabricante desconocido";

        /// <summary>El fabricante deducido de la MAC, o <see cref="Desconocido"/> si no se reconoce.</summary>
        internal static string Deducir(string mac)
        {
            // Every later check assumes the "AA:BB:CC:DD:EE:FF" shape. Input that Normalizar could
            // not rebuild comes back only trimmed and upper-cased, so its separators stay as they
            // were.
            string m = Normalizar(mac);
            // Anything shorter than "AA:BB:CC" cannot hold a full prefix. This covers null or
            // blank input, which Normalizar turns into "". It also covers a bare "aabbcc", which
            // has only six hex digits and so stays at length 6. Neither reaches the random-address
            // check.
            if (m.Length < 8) return Desconocido;

            // The first eight characters are the three prefix octets with their two colons. For
            // "aa-bb-cc-dd-ee-ff", normalized to "AA:BB:CC:DD:EE:FF", this gives "AA:BB:CC". Input
            // with the wrong digit count keeps its own separators, such as dashes, and then never
            // matches a table key.
            string prefijo = m.Substring(0, 8);
            // The table is the first check, so a listed prefix wins over both fallbacks below. Its
            // comparer ignores case, although Normalizar has already upper-cased the text.
            if (Tabla.TryGetValue(prefijo, out string nombre)) return nombre;
            // This test must come before the locally administered check. The first octet 0x02 has
            // bit 0x02 set, so with the checks reversed these addresses would be labelled as
            // random instead of getting this fixed name.
            if (m.StartsWith("02:42", StringComparison.OrdinalIgnoreCase)) return "Docker";
            // This is the last fallback before Desconocido. It only reads the first two
            // characters, so it still works on input whose separators were left unnormalized.
            if (EsAdministradaLocalmente(m)) return "MAC aleatoria (privacidad)";
            // The input was at least eight characters long but matched no prefix, was not the
            // "02:42" case, and did not have the locally administered bit set, or its first two
            // characters were not hex.
            return Desconocido;
        }

        // El bit 0x02 del primer octeto: administrada localmente. Las MACs aleatorias de los
        // móviles con "privacidad de MAC" lo llevan puesto, y su fabricante no vale para nada.
        private static bool EsAdministradaLocalmente(string m)
        {
            // The guard stops Substring(0, 2) from throwing on a string of zero or one character.
            // Deducir never gets this far with fewer than eight characters, so the guard only
            // matters for other callers.
            if (m.Length < 2) return false;
            // The first two characters are parsed as a hex byte, and only bit 0x02 is tested. For
            // example, "DA" gives 0xDA, binary 11011010, where the bit is set, so the result is
            // true. "DC" gives 0xDC, binary 11011100, where the bit is clear, so the result is
            // false. Characters that are not hex make TryParse fail, and the method returns false.
            return byte.TryParse(m.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, null, out byte primero)
                   && (primero & 0x02) != 0;
        }

        /// <summary>
        /// Deja la MAC en mayúsculas, con dos puntos y los doce dígitos: AA:BB:CC:DD:EE:FF. Da igual
        /// si llega con guiones, con dos puntos o en minúsculas.
        /// </summary>
        internal static string Normalizar(string mac)
        {
            // Null, empty or blank input becomes the empty string rather than throwing, and
            // Deducir then maps that to Desconocido.
            if (string.IsNullOrWhiteSpace(mac)) return "";
            // Every character that is not an ASCII hex digit is dropped, which removes colons,
            // dashes, dots and spaces alike. So "aa-bb-cc-dd-ee-ff" and "AABB.CCDD.EEFF" both
            // become "AABBCCDDEEFF".
            string soloHex = new string(mac.Where(char.IsAsciiHexDigit).ToArray()).ToUpperInvariant();
            // A digit count other than twelve means the text cannot be rebuilt. It is returned
            // trimmed and upper-cased with its original separators, so "aa:bb:cc" comes back as
            // "AA:BB:CC".
            if (soloHex.Length != 12) return mac.Trim().ToUpperInvariant();
            // The twelve digits are always cut into exactly six pairs, so the list capacity
            // matches.
            var pares = new List<string>(6);
            // The loop steps by two and takes two-character slices at offsets 0, 2, 4, 6, 8 and
            // 10, which gives "AA", "BB" and so on.
            for (int i = 0; i < 12; i += 2) pares.Add(soloHex.Substring(i, 2));
            // Joining the six pairs with colons gives the seventeen-character form. Its first
            // eight characters are the prefix that Deducir looks up.
            return string.Join(":", pares);
        }


        /// <summary>De cada prefijo (los tres primeros bytes) al nombre de la marca.</summary>
        private static readonly Dictionary<string, string> Tabla = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["00:0C:42"] = "MikroTik", ["4C:5E:0C"] = "MikroTik", ["6C:3B:6B"] = "MikroTik", ["64:D1:54"] = "MikroTik",
            ["48:8F:5A"] = "MikroTik", ["74:4D:28"] = "MikroTik", ["DC:2C:6E"] = "MikroTik", ["2C:C8:1B"] = "MikroTik",
            ["E4:8D:8C"] = "MikroTik", ["CC:2D:E0"] = "MikroTik", ["B8:69:F4"] = "MikroTik", ["18:FD:74"] = "MikroTik",
            ["D4:CA:6D"] = "MikroTik", ["08:55:31"] = "MikroTik",
            ["00:50:56"] = "VMware", ["00:0C:29"] = "VMware", ["00:05:69"] = "VMware", ["00:1C:14"] = "VMware",
            ["08:00:27"] = "VirtualBox", ["52:54:00"] = "QEMU / KVM", ["00:15:5D"] = "Hyper-V",
            ["00:16:3E"] = "Xen", ["00:1C:42"] = "Parallels",
            ["00:03:93"] = "Apple", ["00:0A:27"] = "Apple", ["00:1B:63"] = "Apple", ["00:1E:C2"] = "Apple",
            ["00:23:DF"] = "Apple", ["00:25:00"] = "Apple", ["00:26:BB"] = "Apple", ["3C:07:54"] = "Apple",
            ["40:6C:8F"] = "Apple", ["78:4F:43"] = "Apple", ["8C:85:90"] = "Apple", ["90:B0:ED"] = "Apple",
            ["A4:83:E7"] = "Apple", ["AC:BC:32"] = "Apple", ["BC:52:B7"] = "Apple", ["D0:81:7A"] = "Apple",
            ["DC:A9:04"] = "Apple", ["F0:18:98"] = "Apple", ["F4:5C:89"] = "Apple",
            ["00:12:FB"] = "Samsung", ["00:15:99"] = "Samsung", ["00:16:32"] = "Samsung", ["00:1D:25"] = "Samsung",
            ["08:37:3D"] = "Samsung", ["34:23:BA"] = "Samsung", ["5C:0A:5B"] = "Samsung", ["78:1F:DB"] = "Samsung",
            ["8C:77:12"] = "Samsung", ["B4:79:A7"] = "Samsung", ["C8:19:F7"] = "Samsung", ["E8:50:8B"] = "Samsung",
            ["FC:A1:3E"] = "Samsung",
            ["00:1B:21"] = "Intel", ["00:1E:64"] = "Intel", ["00:21:6A"] = "Intel", ["00:24:D7"] = "Intel",
            ["34:41:5D"] = "Intel", ["3C:A9:F4"] = "Intel", ["44:85:00"] = "Intel", ["48:51:B7"] = "Intel",
            ["50:EB:F6"] = "Intel", ["5C:E0:C5"] = "Intel", ["7C:B2:7D"] = "Intel", ["8C:16:45"] = "Intel",
            ["94:65:9C"] = "Intel", ["A0:A8:CD"] = "Intel", ["AC:7B:A1"] = "Intel", ["DC:53:60"] = "Intel",
            ["E4:A4:71"] = "Intel", ["F8:34:41"] = "Intel",
            ["24:0A:C4"] = "Espressif (ESP32/ESP8266)", ["30:AE:A4"] = "Espressif (ESP32/ESP8266)",
            ["3C:71:BF"] = "Espressif (ESP32/ESP8266)", ["5C:CF:7F"] = "Espressif (ESP32/ESP8266)",
            ["84:0D:8E"] = "Espressif (ESP32/ESP8266)", ["84:F3:EB"] = "Espressif (ESP32/ESP8266)",
            ["A0:20:A6"] = "Espressif (ESP32/ESP8266)", ["AC:D0:74"] = "Espressif (ESP32/ESP8266)",
            ["B4:E6:2D"] = "Espressif (ESP32/ESP8266)", ["BC:DD:C2"] = "Espressif (ESP32/ESP8266)",
            ["CC:50:E3"] = "Espressif (ESP32/ESP8266)", ["DC:4F:22"] = "Espressif (ESP32/ESP8266)",
            ["EC:FA:BC"] = "Espressif (ESP32/ESP8266)",
            ["B8:27:EB"] = "Raspberry Pi", ["DC:A6:32"] = "Raspberry Pi", ["E4:5F:01"] = "Raspberry Pi",
            ["28:CD:C1"] = "Raspberry Pi", ["D8:3A:DD"] = "Raspberry Pi", ["2C:CF:67"] = "Raspberry Pi",
            ["00:15:6D"] = "Ubiquiti", ["04:18:D6"] = "Ubiquiti", ["24:A4:3C"] = "Ubiquiti", ["44:D9:E7"] = "Ubiquiti",
            ["74:83:C2"] = "Ubiquiti", ["78:8A:20"] = "Ubiquiti", ["DC:9F:DB"] = "Ubiquiti", ["F0:9F:C2"] = "Ubiquiti",
            ["FC:EC:DA"] = "Ubiquiti",
            ["14:CC:20"] = "TP-Link", ["50:C7:BF"] = "TP-Link", ["60:E3:27"] = "TP-Link", ["A4:2B:B0"] = "TP-Link",
            ["AC:84:C6"] = "TP-Link", ["C0:25:E9"] = "TP-Link", ["EC:08:6B"] = "TP-Link", ["F4:F2:6D"] = "TP-Link",
            ["00:14:6C"] = "Netgear", ["20:4E:7F"] = "Netgear", ["28:C6:8E"] = "Netgear", ["2C:30:33"] = "Netgear",
            ["44:94:FC"] = "Netgear", ["6C:B0:CE"] = "Netgear", ["A0:04:60"] = "Netgear", ["C0:3F:0E"] = "Netgear",
            ["00:1B:11"] = "D-Link", ["14:D6:4D"] = "D-Link", ["1C:AF:F7"] = "D-Link", ["34:08:04"] = "D-Link",
            ["78:54:2E"] = "D-Link", ["90:94:E4"] = "D-Link", ["C8:BE:19"] = "D-Link",
            ["00:04:0E"] = "AVM (FRITZ!Box)", ["08:96:D7"] = "AVM (FRITZ!Box)", ["34:31:C4"] = "AVM (FRITZ!Box)",
            ["38:10:D5"] = "AVM (FRITZ!Box)", ["C8:0E:14"] = "AVM (FRITZ!Box)",
            ["00:19:CB"] = "Zyxel", ["40:4A:03"] = "Zyxel", ["5C:F4:AB"] = "Zyxel",
            ["00:1F:C6"] = "ASUS", ["04:D9:F5"] = "ASUS", ["08:60:6E"] = "ASUS", ["1C:87:2C"] = "ASUS",
            ["2C:56:DC"] = "ASUS", ["30:5A:3A"] = "ASUS", ["38:D5:47"] = "ASUS", ["50:46:5D"] = "ASUS",
            ["AC:22:0B"] = "ASUS", ["BC:EE:7B"] = "ASUS", ["D8:50:E6"] = "ASUS",
            ["00:14:22"] = "Dell", ["18:03:73"] = "Dell", ["34:17:EB"] = "Dell", ["44:A8:42"] = "Dell",
            ["78:2B:CB"] = "Dell", ["B0:83:FE"] = "Dell", ["D4:BE:D9"] = "Dell", ["F0:1F:AF"] = "Dell",
            ["00:1B:78"] = "HP", ["3C:D9:2B"] = "HP", ["6C:C2:17"] = "HP", ["94:57:A5"] = "HP",
            ["A0:D3:C1"] = "HP", ["B4:B5:2F"] = "HP", ["9C:B6:54"] = "HP",
            ["00:59:07"] = "Lenovo", ["54:E1:AD"] = "Lenovo", ["6C:4B:90"] = "Lenovo", ["E8:6A:64"] = "Lenovo",
            ["00:11:32"] = "Synology", ["90:09:D0"] = "Synology",
            ["00:08:9B"] = "QNAP", ["24:5E:BE"] = "QNAP",
            ["00:09:BF"] = "Nintendo", ["18:2A:7B"] = "Nintendo", ["34:AF:2C"] = "Nintendo",
            ["58:BD:A3"] = "Nintendo", ["8C:CD:E8"] = "Nintendo", ["98:B6:E9"] = "Nintendo", ["B8:8A:EC"] = "Nintendo",
            ["00:13:A9"] = "Sony", ["00:24:BE"] = "Sony", ["30:F9:ED"] = "Sony", ["78:84:3C"] = "Sony",
            ["AC:9B:0A"] = "Sony", ["FC:0F:E6"] = "Sony",
            ["00:12:5A"] = "Microsoft", ["00:17:FA"] = "Microsoft", ["28:18:78"] = "Microsoft", ["50:1A:C5"] = "Microsoft",
            ["58:82:A8"] = "Microsoft", ["7C:1E:52"] = "Microsoft", ["C8:3F:26"] = "Microsoft",
            ["00:1E:75"] = "LG", ["10:F1:F2"] = "LG", ["2C:54:CF"] = "LG", ["3C:CD:93"] = "LG",
            ["58:A2:B5"] = "LG", ["A8:16:D0"] = "LG", ["C4:36:6C"] = "LG",
            ["00:0E:58"] = "Sonos", ["34:7E:5C"] = "Sonos", ["48:A6:B8"] = "Sonos",
            ["5C:AA:FD"] = "Sonos", ["78:28:CA"] = "Sonos", ["B8:E9:37"] = "Sonos", ["94:9F:3E"] = "Sonos",
            ["B0:A7:37"] = "Roku", ["CC:6D:A0"] = "Roku", ["D8:31:34"] = "Roku",
            ["DC:3A:5E"] = "Roku", ["AC:3A:7A"] = "Roku",
            ["44:65:0D"] = "Amazon", ["68:37:E9"] = "Amazon", ["74:C2:46"] = "Amazon", ["F0:27:2D"] = "Amazon",
            ["50:DC:E7"] = "Amazon", ["FC:65:DE"] = "Amazon", ["0C:47:C9"] = "Amazon", ["A0:02:DC"] = "Amazon",
            ["30:FD:38"] = "Google", ["3C:5A:B4"] = "Google", ["54:60:09"] = "Google", ["64:16:66"] = "Google",
            ["F4:F5:D8"] = "Google", ["F4:F5:E8"] = "Google",
            ["28:6C:07"] = "Xiaomi", ["34:CE:00"] = "Xiaomi", ["50:8F:4C"] = "Xiaomi", ["64:09:80"] = "Xiaomi",
            ["64:CC:2E"] = "Xiaomi", ["78:11:DC"] = "Xiaomi", ["8C:BE:BE"] = "Xiaomi", ["9C:99:A0"] = "Xiaomi",
            ["F0:B4:29"] = "Xiaomi",
            ["00:E0:FC"] = "Huawei", ["20:F3:A3"] = "Huawei", ["28:31:52"] = "Huawei", ["48:AD:08"] = "Huawei",
            ["5C:7D:5E"] = "Huawei", ["78:D7:52"] = "Huawei", ["88:E3:AB"] = "Huawei", ["D4:6E:5C"] = "Huawei",
            ["E0:24:7F"] = "Huawei",
            ["00:80:77"] = "Brother", ["00:1B:A9"] = "Brother", ["30:05:5C"] = "Brother",
            ["00:26:AB"] = "Epson", ["44:D2:44"] = "Epson", ["64:EB:8C"] = "Epson", ["A4:EE:57"] = "Epson",
            ["00:1E:8F"] = "Canon", ["2C:9E:FC"] = "Canon", ["88:87:17"] = "Canon",
            ["44:19:B6"] = "Hikvision", ["4C:BD:8F"] = "Hikvision", ["BC:AD:28"] = "Hikvision",
            ["C0:56:E3"] = "Hikvision", ["28:57:BE"] = "Hikvision",
            ["3C:EF:8C"] = "Dahua", ["4C:11:BF"] = "Dahua", ["90:02:A9"] = "Dahua", ["E0:50:8B"] = "Dahua",
        };
    }
}
