using System.Runtime.InteropServices;
using System.Text;

namespace Vigia.Agent.Native;

/// <summary>
/// Qué red Wi-Fi tiene activa ESTA máquina y cómo de protegida está: lo que
/// anuncia (si existe), la autenticación (abierta, contraseña de toda la
/// vida o WPA3) y el cifrado realmente negociado en el enlace.
///
/// La gravedad es flojita —una red abierta o cifrada con algo que ya no vale
/// no es un fallo de autorización ni una señal de ataque—, pero en un PC de
/// trabajo de una empresa sí es un tema de gestión y conviene que aparezca.
/// </summary>
public static class WlanApi
{
    /// <summary>
    /// These values follow the Windows DOT11_AUTH_ALGORITHM enumeration. They must stay numerically
    /// identical because they are compared directly with the native field.
    /// </summary>
    private const int AuthAbierta = 1;
    private const int AuthCompartida = 2;
    private const int AuthWpa = 3;
    private const int AuthWpaPsk = 4;
    private const int AuthWpaNinguna = 5;
    private const int AuthRsna = 6;
    private const int AuthRsnaPsk = 7;
    private const int AuthWpa3 = 8;
    private const int AuthWpa3Sae = 9;
    private const int AuthOwe = 10;
    private const int AuthWpa3Ent = 11;

    /// <summary>
    /// These values follow DOT11_CIPHER_ALGORITHM. Three of them, WEP-40, WEP-104 and generic WEP,
    /// are all treated as WEP.
    /// </summary>
    private const int CifradoNinguno = 0;
    private const int CifradoWep40 = 1;
    private const int CifradoTkip = 2;
    private const int CifradoCcmp = 4;
    private const int CifradoWep104 = 5;
    private const int CifradoWep = 257;

    /// <summary>
    /// These values follow DOT11_PHY_TYPE. Both Banda and the radio name switch on them.
    /// </summary>
    private const int PhyDsss = 2;
    private const int PhyOfdm = 4;
    private const int PhyHrdsss = 5;
    private const int PhyErp = 6;
    private const int PhyHt = 7;
    private const int PhyVht = 8;
    private const int PhyDmg = 9;
    private const int PhyHe = 10;
    private const int PhyEht = 11;

    private const int OpcodeConexionActual = 7;
    private const int OpcodeCanal = 8;
    private const int EstadoConectado = 1;

    public sealed record EstadoWifi(
        string Ssid,
        bool Cifrada,
        int Autenticacion,
        int Cifrado,
        string AutenticacionTexto,
        string CifradoTexto,
        int? CalidadSenal = null,
        double? BajadaEnlaceMbps = null,
        double? SubidaEnlaceMbps = null,
        int? Canal = null,
        string? Banda = null,
        string? Radio = null)
    {
        /// <summary>Calidad de la señal, que Windows ya mide en el radio, en una palabra.</summary>
        public string CalidadTexto => CalidadSenal switch
        {
            >= 75 => "excelente",
            >= 55 => "buena",
            >= 40 => "justa",
            >= 20 => "débil",
            not null => "muy débil",
            _ => "no disponible",
        };

        /// <summary>Banda y canal juntos, o por separado si solo hay uno.</summary>
        public string? BandaOCanal =>
            Banda is { Length: > 0 } b && Canal is { } c ? $"{b} · canal {c}" :
            Banda is { Length: > 0 } ? Banda : (Canal is { } o ? $"canal {o}" : null);
    }

    [DllImport("wlanapi.dll")]
    private static extern uint WlanOpenHandle(uint dwClientVersion, IntPtr pReserved,
        out uint pdwNegotiatedVersion, out IntPtr phClientHandle);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanEnumInterfaces(IntPtr hClientHandle, IntPtr pReserved,
        out IntPtr ppInterfaceList);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanQueryInterface(IntPtr hClientHandle, ref Guid pInterfaceGuid, int OpCode,
        IntPtr pReserved, out uint pdwDataSize, out IntPtr ppData, IntPtr pWlanOpCodeValueType);

    [DllImport("wlanapi.dll")]
    private static extern void WlanFreeMemory(IntPtr pMemory);

    /// <summary>
    /// The field order and the fixed 32-byte array must match the native DOT11_SSID, because the
    /// outer structures are read by sequential layout.
    /// </summary>
    private struct Dot11Ssid
    {
        public uint uSSIDLength;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] ucSSID;
    }

    /// <summary>
    /// The layout mirrors WLAN_ASSOCIATION_ATTRIBUTES. The BSSID array must stay at 6 bytes so that
    /// the fields after it line up.
    /// </summary>
    private struct AssociationAttributes
    {
        public Dot11Ssid dot11Ssid;
        public int dot11BssType;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] dot11Bssid;

        public int dot11PhyType;
        public uint uDot11PhyIndex;
        public uint wlanSignalQuality;
        public uint ulRxRate;
        public uint ulTxRate;
    }

    private struct SecurityAttributes
    {
        [MarshalAs(UnmanagedType.Bool)]
        public bool bSecurityEnabled;

        [MarshalAs(UnmanagedType.Bool)]
        public bool bOneXEnabled;

        public int dot11AuthAlgorithm;
        public int dot11CipherAlgorithm;
    }

    /// <summary>
    /// Unicode is required so that the 256-character profile name takes 512 bytes, as it does
    /// natively. Any other size would shift every later field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ConnectionAttributes
    {
        public int isState;
        public int wlanConnectionMode;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string strProfileName;

        public AssociationAttributes wlanAssociationAttributes;
        public SecurityAttributes wlanSecurityAttributes;
    }

    /// <summary>
    /// This mirrors WLAN_INTERFACE_INFO. Its marshalled size is also the stride used to step
    /// through the list.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct InterfaceInfo
    {
        public Guid InterfaceGuid;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string strInterfaceDescription;

        public int isState;
    }

    /// <summary>
    /// Enlace actual: la radio Wi-Fi que ve ESTE equipo. Sustituye al ping
    /// como respuesta a «¿tengo red?» —el ping confundía no tener red con
    /// tener una red que no deja salir—, y al traductor de
    /// <c>netsh wlan show interfaces</c>, que no dice el canal ni el enlace.
    /// El propio <c>netsh</c> recomienda esta API.
    ///
    /// <para>
    /// Devuelve <c>null</c> si no hay radio (PC de sobremesa), el servicio
    /// WLAN no está o ninguna interfaz está conectada.
    /// </para>
    /// </summary>
    public static EstadoWifi? Actual()
    {
        var cliente = IntPtr.Zero;
        try
        {
            // Client version 2 is the one used from Vista onward. On failure cliente stays zero,
            // so the finally does not close anything.
            if (WlanOpenHandle(2, IntPtr.Zero, out _, out cliente) != 0)
                return null;

            if (WlanEnumInterfaces(cliente, IntPtr.Zero, out var lista) != 0)
                return null;

            try
            {
                // The first DWORD of the list is the number of entries. A count of zero or less
                // means there are no interfaces to read.
                var n = Marshal.ReadInt32(lista);
                if (n <= 0)
                    return null;

                // The list header holds two 4-byte fields, the item count and the current index,
                // so the first WLAN_INTERFACE_INFO entry starts 8 bytes in. Entries are then laid
                // out back to back, each one Marshal.SizeOf<InterfaceInfo>() long.
                var despues = lista + 8; // WLAN_INTERFACE_INFO_LIST: numero + indice + entradas
                var interfaz = Marshal.SizeOf<InterfaceInfo>();

                for (var i = 0; i < n; i++)
                {
                    var info = Marshal.PtrToStructure<InterfaceInfo>(despues + i * interfaz);
                    // Only interfaces in the connected state are queried. The first one whose
                    // query succeeds and is interpreted decides the result, even if interpretation
                    // yields null. Later interfaces are then not tried.
                    if (info.isState != EstadoConectado)
                        continue;

                    var guid = info.InterfaceGuid;
                    // If the query fails on one interface, the loop moves on to the next connected
                    // one instead of giving up.
                    if (WlanQueryInterface(cliente, ref guid, OpcodeConexionActual, IntPtr.Zero,
                            out _, out var datos, IntPtr.Zero) != 0)
                        continue;

                    try
                    {
                        var atributos = Marshal.PtrToStructure<ConnectionAttributes>(datos);
                        // The structure has already been copied into managed memory, and
                        // Interpretar builds only managed strings and values from it. That is why
                        // freeing datos in the finally after this return does not affect the
                        // result.
                        return Interpretar(atributos, LeerCanal(cliente, guid));
                    }
                    finally
                    {
                        WlanFreeMemory(datos);
                    }
                }
                return null;
            }
            finally
            {
                // The interface list is freed on every path after enumeration succeeds, including
                // when the loop returns early.
                WlanFreeMemory(lista);
            }
        }
        catch (DllNotFoundException) { return null; } // sin wlanapi.dll: Windows sin radio (Server, WinPE)
        catch (EntryPointNotFoundException) { return null; }
        catch { return null; }
        finally
        {
            // The handle is closed only if WlanOpenHandle set it. This runs on every path,
            // including early returns and swallowed exceptions.
            if (cliente != IntPtr.Zero)
                WlanCloseHandle(cliente, IntPtr.Zero);
        }
    }

    /// <summary>
    /// El canal de la conexión actual, que el opcode 8 da aparte de los
    /// atributos de conexión —el 7—, donde solo hay SSID, señal y tasas.
    /// Null si la radio o la consulta no lo dan: no es esencial y no
    /// arrastra a nada.
    /// </summary>
    private static int? LeerCanal(IntPtr cliente, Guid interfaz)
    {
        try
        {
            if (WlanQueryInterface(cliente, ref interfaz, OpcodeCanal, IntPtr.Zero,
                    out var tam, out var datos, IntPtr.Zero) != 0)
                return null;

            try
            {
                // Solo si el PUNTERO viene puesto y el número cabe: si no,
                // Marshal.ReadInt32 reventa con una access violation que
                // tira ABAJO todo el agente (pasó: en un portátil Dell la
                // consulta no devolvía canal y el proceso moría en bucle).
                if (datos == IntPtr.Zero || tam < sizeof(uint))
                    return null;

                // The channel is the first 4 bytes of the returned buffer.
                var canal = Marshal.ReadInt32(datos);
                // Anything outside 1..233 is treated as having no channel rather than as an error.
                // For example, 0 becomes null and 36 is kept.
                return canal is > 0 and <= 233 ? canal : null; // 233: el canal más alto de 6 GHz
            }
            finally
            {
                WlanFreeMemory(datos);
            }
        }
        catch { return null; }
    }

    private static EstadoWifi? Interpretar(ConnectionAttributes c, int? canal)
    {
        var ssid = c.wlanAssociationAttributes.dot11Ssid;
        // An SSID never exceeds 32 bytes. A longer declared length means the structure cannot be
        // trusted, so no state is reported at all. This also protects the GetString call below
        // from reading past the array.
        if (ssid.uSSIDLength > 32 || ssid.ucSSID == null)
            return null;

        // The known authentication values form one contiguous range, from AuthAbierta to
        // AuthWpa3Ent. Any value outside it throws away the whole reading, not just the text, so a
        // new value added past AuthWpa3Ent also needs this bound moved.
        if (c.wlanSecurityAttributes.dot11AuthAlgorithm is < AuthAbierta or > AuthWpa3Ent)
            return null;

        // Medio nombre no es un fallo: una red «oculta» nunca llega a estos
        // datos, y el adaptador a veces cierra la conexión antes de leerlo.
        var nombre = Encoding.UTF8.GetString(ssid.ucSSID, 0, (int)ssid.uSSIDLength).Trim('\0');
        var autenticacion = c.wlanSecurityAttributes.dot11AuthAlgorithm;
        var cifrado = c.wlanSecurityAttributes.dot11CipherAlgorithm;
        var asociacion = c.wlanAssociationAttributes;

        // The signal quality is a percentage. Values above 100 become null, which shows as "no
        // disponible". Link rates go through AMegabits; for example, 866700 kbps becomes 866.7
        // Mbps, and 0 becomes null.
        return new EstadoWifi(
            nombre.Length > 0 ? nombre : "(sin nombre)",
            c.wlanSecurityAttributes.bSecurityEnabled,
            autenticacion,
            cifrado,
            autenticacion switch
            {
                AuthAbierta => "abierta, sin autenticación",
                AuthCompartida => "WEP con clave compartida",
                AuthWpa or AuthWpaPsk or AuthWpaNinguna => "WPA (primera versión)",
                AuthRsna => "WPA2 empresarial",
                AuthRsnaPsk => "WPA2 personal",
                AuthWpa3 or AuthWpa3Sae or AuthWpa3Ent => "WPA3",
                AuthOwe => "abierta con cifrado oportunista (OWE)",
                _ => $"desconocida ({autenticacion})",
            },
            cifrado switch
            {
                CifradoNinguno => "sin cifrar",
                CifradoWep40 or CifradoWep104 or CifradoWep => "WEP",
                CifradoTkip => "TKIP",
                CifradoCcmp => "AES (CCMP)",
                _ => $"otro ({cifrado})",
            },
            asociacion.wlanSignalQuality <= 100u ? (int)asociacion.wlanSignalQuality : null,
            AMegabits(asociacion.ulRxRate),
            AMegabits(asociacion.ulTxRate),
            canal,
            Banda(asociacion.dot11PhyType, canal),
            asociacion.dot11PhyType switch
            {
                PhyOfdm => "802.11a",
                PhyHrdsss => "802.11b",
                PhyErp => "802.11g",
                PhyHt => "Wi-Fi 4 (802.11n)",
                PhyVht => "Wi-Fi 5 (802.11ac)",
                PhyHe => "Wi-Fi 6 (802.11ax)",
                PhyEht => "Wi-Fi 7 (802.11be)",
                PhyDmg => "802.11ad",
                _ => null,
            });
    }

    /// <summary>
    /// El ULONG de tasa viene en KILObits/segundo. Acotado: 0 es «desconocida»
    /// (HT/VHT suelen no reportarlo) y no hay radio Wi-Fi doméstica de 50 Gbps —
    /// por encima de eso es basura del controlador, no una velocidad.
    /// </summary>
    private static double? AMegabits(uint kilobits) =>
        kilobits is > 0 and <= 50_000_000 ? kilobits / 1000.0 : null;

    /// <summary>
    /// La BANDA de la radio, deducida del tipo de PHY y, en 802.11n, del
    /// canal. Wi-Fi 6 y 7 pueden ir por más de una banda, así que ahí no se
    /// dice ninguna.
    /// </summary>
    private static string? Banda(int phy, int? canal) => phy switch
    {
        PhyOfdm or PhyVht => "5 GHz",
        PhyDsss or PhyHrdsss or PhyErp => "2,4 GHz",
        PhyDmg => "60 GHz",
        PhyHt => canal is >= 1 and <= 14 ? "2,4 GHz" : canal is >= 32 ? "5 GHz" : null,
        _ => null,
    };

    /// <summary>
    /// Gravedad de una red ya interpretada: 0 cifrada como mandan los
    /// tiempos, 1 hace agua (TKIP, o autenticación de clave compartida o
    /// WPA de primera versión) y 2 va al aire (abierta o WEP). OWE no es una
    /// red abierta aunque no lleve contraseña: cifra el tráfico con la red
    /// delante.
    /// </summary>
    public static int Gravedad(EstadoWifi w)
    {
        // When security is off or no cipher is negotiated, the rating is 2, except for OWE, which
        // gets 0 even though it has no password.
        if (!w.Cifrada || w.Cifrado == CifradoNinguno)
            return w.Autenticacion == AuthOwe ? 0 : 2;

        // WEP se rompe en minutos. TKIP, o una autenticación ya superada,
        // no tanto, pero es deuda conocida.
        if (w.Cifrado is CifradoWep40 or CifradoWep104 or CifradoWep)
            return 2;
        // This check runs only after the WEP check has returned 2. A WEP link that also reports
        // shared-key or WPA authentication is therefore still rated 2, not 1.
        if (w.Cifrado == CifradoTkip || w.Autenticacion is AuthCompartida or AuthWpa or AuthWpaPsk)
            return 1;

        return 0;
    }
}
