/*
 * Builds a read-only text report in Italian or English from the connection, its counters, the
 * latest reading, the display's HOLD and readout settings, and fixed notes. Capture fills six
 * string fields at one moment. Report joins them into a single text, with a raw-data heading whose
 * language follows the notes.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace ZalsaLia {
    // Read-only snapshot for verification and support; it exposes no wattmeter command.
    public sealed class InfoSnapshot {
        public string Connection, Status, Counters, Measures, Raw, Notes;
        public static InfoSnapshot Capture(Link link, Preferences prefs, DisplayState display) {
            bool english = prefs.Language == "en";
            InfoSnapshot s = new InfoSnapshot();
            Reading r = link == null ? null : link.Latest;
            // A reading is current only when the link is open and the reading arrived less than 3
            // seconds ago. For example, a sample 2.5 s old is current, but one 3.0 s old is not.
            // Received is compared with UtcNow, and the report shows it as UTC.
            bool current = link != null && link.Opened && r != null && (DateTime.UtcNow - r.Received).TotalSeconds < 3;
            s.Connection = link == null ? (english ? "Disconnected" : "Disconnesso") : link.Name;
            // Checks in this order: current data, no link, link not open (the link's own status
            // text), no reading yet, and otherwise stale.
            s.Status = current ? (english ? "Readings current" : "Dati aggiornati") : link == null ? (english ? "No connection" : "Nessun collegamento") :
                !link.Opened ? link.GetStatus(prefs.Language) : r == null ? (english ? "Waiting for readings" : "Attendo misure") : (english ? "Readings are stale" : "Dati non aggiornati");
            // Interlocked.Read gives an atomic 64-bit read, which matters if the counters are
            // updated on another thread or in a 32-bit process.
            long frames = link == null ? 0 : System.Threading.Interlocked.Read(ref link.Frames);
            long bytes = link == null ? 0 : System.Threading.Interlocked.Read(ref link.Bytes);
            long rejected = link == null ? 0 : System.Threading.Interlocked.Read(ref link.Rejected);
            s.Counters = (english ? "Packets: " : "Pacchetti: ") + frames + (english ? "\r\nBytes received: " : "\r\nByte ricevuti: ") + bytes + (english ? "\r\nFrames rejected: " : "\r\nFrame scartati: ") + rejected;
            s.Measures = r == null ? (english ? "No sample available." : "Nessun campione disponibile.") : ((english ? "PEP received: " : "PEP ricevuta: ") + N(r.Pep) + " W\r\nAVG (N): " +
                N(r.Avg) + " W\r\nS-meter (D): " + N(r.SmeterPower) + " W\r\n" + (english ? "SWR received: " : "SWR ricevuto: ") + N(r.Swr) + "\r\n" + (english ? "REF* calculated: " : "REF* calcolata: ") + N(r.Ref) + " W\r\n" + (english ? "Confirmed channel: CH" : "Canale confermato: CH") + r.Channel + "\r\n" +
                (english ? "Last sample UTC: " : "Ultimo campione UTC: ") + r.Received.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n" + (current ? (english ? "Recent sample" : "Campione recente") : (english ? "Historical sample, not current" : "Campione storico, non aggiornato")));
            // With HOLD on, the held value is shown; otherwise the peak is shown.
            s.Measures += "\r\n\r\nHOLD: " + (display.Hold ? (english ? "permanent, red LED" : "permanente, LED rosso") : (english ? "automatic 5s, LED off" : "automatico 5s, LED spento")) + "\r\n" +
                (english ? "HOLD field: " : "Riquadro HOLD: ") + N(display.Hold ? display.HoldValue : display.Peak) + " W\r\n" + (english ? "Upper readout: " : "Numero superiore: ") + display.SecondaryTitle + "\r\n" + (english ? "Second bar: " : "Seconda barra: ") + display.BarTitle;
            s.Raw = link == null ? (english ? "No raw data received." : "Nessun dato grezzo ricevuto.") : link.Raw;
            // The fixed English notes contain "PC CONNECTIONS", which Report uses to pick the
            // raw-data heading.
            s.Notes = "LorriLia Windows Remote 1.78\r\n\r\n" + (english ? "PC CONNECTIONS" : "COLLEGAMENTI DEL PC") + "\r\nUSB: " + prefs.UsbPort + "  /  115200 8N1\r\nLAN: " + prefs.LanHost + ":" + prefs.LanPort + "\r\n" +
                (english ? "SETUP stores PC preferences; it does not configure the wattmeter LAN interface." : "SETUP salva le preferenze del PC, non programma la scheda LAN.") + "\r\n\r\n" + (english ? "RECEIVED AND CALCULATED READINGS\r\nREF* = N field x ((SWR-1)/(SWR+1)) squared. Direct field not identified.\r\ndBm is calculated from PEP. TX TIME* and HOLD are PC functions.\r\nBAND uses A in metres after TX confirmation; exact frequency is unavailable. L was zero in tests.\r\nTemperature and time were not identified in the USB stream.\r\nR/Z/X are not validated FX778 readings.\r\n\r\nCONTROLS AND STATES\r\nDigital MODE changes the yellow readout; PeP/AVG changes the WATT readout.\r\nDigital SMETER changes only the second bar. The right analog gauge always shows SWR.\r\nHOLD left: permanent; right: release. Default: 5s automatic peak with LED off.\r\nThe connection control connects the PC client; it does not turn off the wattmeter.\r\n\r\nLIMITS\r\nIdle is inferred from the N field at zero for 200 ms, not from a received TX flag.\r\nSwitching is allowed only with current data and PEP/AVG <=0.2 W.\r\nCalibration, EEPROM and firmware commands are not implemented." : "MISURE RICEVUTE E CALCOLATE\r\nREF* = campo N x ((SWR-1)/(SWR+1)) al quadrato. Campo diretto non identificato.\r\ndBm calcolati dalla PEP. TX TIME* e HOLD sono funzioni del PC.\r\nBAND usa A in metri dopo conferma in TX; frequenza esatta non disponibile. Tensione L a zero nelle prove.\r\nTemperatura e ora non identificate nel flusso USB.\r\nR/Z/X non sono misure validate sull'FX778.\r\n\r\nCOMANDI E STATI\r\nDigitale: MODE cambia il numero giallo; PeP/AVG cambia il numero WATT.\r\nSMETER digitale: cambia solo seconda barra. Analogico destro sempre SWR.\r\nHOLD sx: permanente; dx: rilascio. Default: picco automatico 5s senza LED.\r\nIl simbolo connessione collega/scollega il client, non spegne il wattmetro.\r\n\r\nLIMITI\r\nRiposo dedotto dal campo N a zero per 200 ms, non un flag TX ricevuto.\r\nCommutazione switch consentita solo con dati recenti e PEP/AVG <=0.2 W.\r\nNon sono implementati comandi di taratura, EEPROM o firmware.");
            return s;
        }
        /// <summary>
        /// NaN and infinities print as "--". Other values print with two decimals and a dot
        /// whatever the system locale, so 1234.5 gives "1234.50" with no group separator.
        /// </summary>
        static string N(double value) { return double.IsNaN(value) || double.IsInfinity(value) ? "--" : value.ToString("F2", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Sections are separated by blank lines in a fixed order, and the raw data comes last.
        /// </summary>
        public string Report() { return Connection + "\r\n" + Status + "\r\n\r\n" + Counters + "\r\n\r\n" + Measures + "\r\n\r\n" + Notes +
                "\r\n\r\n" + (Notes.Contains("PC CONNECTIONS") ? "RAW DATA" : "DATI GREZZI") + "\r\n" + Raw; }
    }
}
