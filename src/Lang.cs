/*
 * Keeps the user-interface language as a two-letter code in one shared static field and turns UI
 * strings into that language. Call sites pass German, English and Turkish text directly to T. The
 * other seven accepted codes are answered from the Extra table, which is keyed by the English text
 * and falls back to English. At startup LoadOrDetect sets the code from a small text file in the
 * user's application-data folder or, failing that, from the operating system's UI culture. Save
 * validates a new choice, applies it at once and writes it to that same file. Detection, loading
 * and saving swallow their exceptions and keep a usable code rather than failing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VelriNia
{
    /// <summary>
    /// Umfassende mehrsprachige Oberfläche (GUI-Only).
    /// 10 Sprachen werden vollständig gepflegt. Technische Begriffe (ICOM, VehicleLink, ENET, DoIP) bleiben einheitlich.
    /// </summary>
    public static class Lang
    {
        /// <summary>
        /// Active language code, read by T on every call, so a change affects only strings fetched
        /// afterwards; a string T already returned is not updated. Save and LoadOrDetect only store
        /// upper-case codes that passed IsSupported here, but the field is public and writable, so
        /// a direct assignment skips that check. T compares it case-sensitively against DE, EN and
        /// TR yet looks it up in Extra case-insensitively, so "fr" still yields French while "de"
        /// falls through to English. It must not be null, because the Extra lookup would then
        /// throw. It stays "DE" until LoadOrDetect runs.
        /// </summary>
        public static string Current = "DE";

        // 10 vollständig gepflegte UI-Sprachen.
        public static readonly string[] SupportedCodes = { "DE", "EN", "TR", "FR", "ES", "IT", "NL", "PL", "RO", "PT" };

        /// <summary>
        /// Returns the German argument for DE, the English one for EN and the Turkish one for TR.
        /// For any other code it looks the English text up in Extra, whose outer table ignores case
        /// and whose inner tables (FR, ES, IT, NL, PL, RO, PT) match keys exactly. The English
        /// argument is both key and fallback: with Current = "FR", T(x, "CANCEL", y) gives
        /// "ANNULER", but "Cancel" misses and comes back unchanged. Trailing spaces count, so
        /// "Error: " matches and "Error:" does not. Rewording an English literal therefore needs
        /// the same key changed in every inner table.
        /// </summary>
        public static string T(string de, string en, string tr) =>
            Current == "DE" ? de :
            Current == "EN" ? en :
            Current == "TR" ? tr :
            Extra.TryGetValue(Current, out var map) && map.TryGetValue(en, out var text) ? text : en;

        /// <summary>
        /// Maps a code to the language's own name, upper-casing first so "fr" and "FR" both give
        /// "Français". Null becomes an empty string and, like any code outside the ten listed,
        /// falls to the default arm and reads "English", the same fallback the rest of the class
        /// uses. The arms mirror SupportedCodes, so a language added there also needs an arm here
        /// or it will be shown as English.
        /// </summary>
        public static string DisplayName(string code) => (code ?? "").ToUpperInvariant() switch
        { "DE" => "Deutsch", "EN" => "English", "TR" => "Türkçe", "FR" => "Français", "ES" => "Español", "IT" => "Italiano", "NL" => "Nederlands", "PL" => "Polski", "RO" => "Română", "PT" => "Português", _ => "English" };

        /// <summary>
        /// Save, DetectSystem and LoadOrDetect each call this before a value can reach Current. The
        /// list in SupportedCodes, not the tables in Extra, therefore decides which codes are
        /// accepted. A table added to Extra without a code here is never selected by these methods.
        /// A code added here without a table shows English for everything, except for the German
        /// and Turkish texts T receives directly for DE and TR.
        /// </summary>
        public static bool IsSupported(string code)
        {
            // Null turns into an empty string, which matches no entry, so null yields false
            // instead of throwing. Invariant upper-casing keeps "it" as "IT" even when the machine
            // culture is Turkish, where culture-sensitive casing would produce a dotted capital I.
            // Nothing is trimmed, so " de" is rejected, which is why LoadOrDetect trims file
            // contents first.
            code = (code ?? "").ToUpperInvariant();
            // Enumerable.Contains over the array uses default string equality, which is ordinal,
            // so the upper-cased input must equal an entry character for character.
            return SupportedCodes.Contains(code);
        }

        /// <summary>
        /// Erkennt die Systemsprache beim ersten Start.
        /// Fallback-Regel: unbekannt -&gt; EN.
        /// </summary>
        public static string DetectSystem()
        {
            // Any exception while reading the culture falls to the catch and gives "EN". The
            // method only returns a code; it never assigns Current or writes the file, so callers
            // decide whether to apply or store it.
            try
            {
                // TwoLetterISOLanguageName drops the region, so de-AT and de-CH both give "de" and
                // then "DE". The UI culture is used rather than the formatting culture, so a
                // machine with English menus but German number formats picks English.
                var sys = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToUpperInvariant();
                // Languages outside the ten, for example Japanese ("JA") or the invariant culture
                // ("IV"), fall back to English rather than to the German start value of Current.
                return IsSupported(sys) ? sys : "EN";
            }
            catch { return "EN"; }
        }

        /// <summary>
        /// Builds a path of two fixed subfolders under SpecialFolder.ApplicationData for the
        /// current user. It is recomputed on each call and not created here, so Save creates it
        /// before writing while LoadOrDetect only tests for the file. Both callers append
        /// "language.txt", so renaming the folder or file in one place loses saved choices unless
        /// the other follows.
        /// </summary>
        public static string ConfigDirectory() =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VehicleLink", "Remote Diagnostics");

        /// <summary>
        /// Applies and persists a language choice that LoadOrDetect reads on the next start; input
        /// is normalized as in IsSupported, so "nl" is stored as "NL".
        /// </summary>
        public static void Save(string code)
        {
            // Normalizing here, not only inside IsSupported, matters because the normalized value
            // is what gets assigned and written. Without it "fr" would be stored in lower case,
            // which T would still translate through Extra but which would never match DE, EN or
            // TR.
            code = (code ?? "").ToUpperInvariant();
            // An unknown or null code returns quietly: Current and the file stay as they were, and
            // the caller gets no signal that nothing changed.
            if (!IsSupported(code)) return;
            // Current is updated before any file work, so the new language takes effect for later
            // T calls even when the directory or file cannot be written and the catch swallows the
            // error. Only persistence across restarts is lost then.
            Current = code;
            // Covers directory creation and the write; an IO or permission failure stops the
            // remaining steps but leaves the in-memory choice in place.
            try
            {
                // The path is rebuilt from ConfigDirectory on each save, so it follows the user
                // profile the process runs under.
                var dir = ConfigDirectory();
                // CreateDirectory also creates the intermediate folder and does nothing when the
                // full path already exists, so repeated saves work and the first save on a fresh
                // profile still succeeds.
                Directory.CreateDirectory(dir);
                // WriteAllText replaces the whole file with just the two-letter code and no line
                // break. LoadOrDetect trims anyway, so a hand-edited file with a trailing newline
                // or spaces still loads.
                File.WriteAllText(Path.Combine(dir, "language.txt"), code);
            }
            catch { /* Sprachwahl ist kosmetisch; nie die App blockieren */ }
        }

        /// <summary>
        /// Wird beim App-Start aufgerufen: vorhandene Nutzerwahl laden,
        /// ansonsten Systemsprache erkennen.
        /// </summary>
        public static void LoadOrDetect()
        {
            // One try spans path building, the existence check and the read. Any failure there,
            // such as an unreadable file, sets English instead of propagating out of startup.
            // DetectSystem catches its own errors, so this catch is reached through the path or
            // file steps.
            try
            {
                // Same folder and file name that Save writes; both must stay in step.
                var f = Path.Combine(ConfigDirectory(), "language.txt");
                // No file means no saved choice yet, which on a first start leads straight to
                // system detection below.
                if (File.Exists(f))
                {
                    // Trim removes whitespace and line breaks around the code, and upper-casing
                    // accepts "fr" or "Fr" written by hand. The whole file is read, so any extra
                    // content makes the value fail the check below.
                    var s = File.ReadAllText(f).Trim().ToUpperInvariant();
                    // A valid stored choice wins over the system language and ends the method. An
                    // invalid one, for example "XX" or an empty file, is ignored without a report,
                    // and the code carries on to detection.
                    if (IsSupported(s)) { Current = s; return; }
                }
                // Reached with no file or an unusable one. The detected code is assigned but not
                // written back, so detection repeats on each start until Save stores an explicit
                // choice, and a change of system language in between is picked up.
                Current = DetectSystem();
            }
            catch { Current = "EN"; }
        }

        // Zusätzliche Übersetzungen je UI-Sprache (EN ist Schlüssel/Fallback).
        private static readonly Dictionary<string, Dictionary<string, string>> Extra =
            new(StringComparer.OrdinalIgnoreCase)
        {
            ["FR"] = new(StringComparer.Ordinal)
            {
                ["VehicleLink License Activation"] = "Activation de la licence VehicleLink",
                ["Remote Diagnostics • License Activation"] = "Diagnostic à distance • Activation de la licence",
                ["Hardware ID of this PC:"] = "ID matériel de ce PC :",
                ["Copy HWID"] = "Copier HWID",
                ["Hardware ID copied."] = "ID matériel copié.",
                ["Activate license file"] = "Activer le fichier de licence",
                ["VehicleLink License (*.lic)|*.lic|All files (*.*)|*.*"] = "Licence VehicleLink (*.lic)|*.lic|Tous les fichiers (*.*)|*.*",
                ["License activated for "] = "Licence activée pour ",
                ["Error: "] = "Erreur : ",
                ["Select vehicle connection"] = "Sélectionner la connexion véhicule",
                ["Multiple genuine BMW ICOMs were found. Select the desired device:"] = "Plusieurs connexions véhicule ont été trouvées. Sélectionnez celle à utiliser :",
                ["USE SELECTED"] = "UTILISER",
                ["CANCEL"] = "ANNULER",
                ["VEHICLE"] = "VÉHICULE",
                ["TECHNICIAN"] = "TECHNICIEN",
                ["Remote Diagnostics • Vehicle Agent"] = "Diagnostic à distance • Agent véhicule",
                ["Secure cloud connection"] = "Connexion Cloud sécurisée",
                ["VEHICLE CONNECTION"] = "CONNEXION VÉHICULE",
                ["Searching for vehicle …"] = "Recherche du véhicule …",
                ["YOUR SESSION ID"] = "VOTRE ID DE SESSION",
                ["Send this number to your technician."] = "Envoyez ce numéro à votre technicien.",
                ["COPY ID"] = "COPIER L’ID",
                ["Preparing …"] = "Préparation …",
                ["Vehicle connection and cloud are configured automatically."] = "La connexion véhicule et le Cloud sont configurés automatiquement.",
                ["NEW SESSION"] = "NOUVELLE SESSION",
                ["END SESSION"] = "TERMINER",
                ["Session ended"] = "Session terminée",
                ["Click “New session” to connect again."] = "Cliquez sur « Nouvelle session » pour vous reconnecter.",
                ["DETAILS"] = "DÉTAILS",
                ["Vehicle connection is being detected automatically …"] = "Détection automatique de la connexion véhicule …",
                ["Preparing connection …"] = "Préparation de la connexion …",
                ["ICOM, ENET and DoIP are checked automatically."] = "ICOM, ENET et DoIP sont vérifiés automatiquement.",
                ["No vehicle connection found"] = "Aucune connexion véhicule trouvée",
                ["Connect an ICOM or ENET cable and click “New session”."] = "Branchez un ICOM ou un câble ENET puis cliquez sur « Nouvelle session ».",
                ["Waiting for vehicle"] = "En attente du véhicule",
                ["found"] = "détecté",
                ["Network not found"] = "Réseau introuvable",
                ["Connecting to VehicleLink Cloud …"] = "Connexion à VehicleLink Cloud …",
                ["● Ready for technician"] = "● Prêt pour le technicien",
                ["Send the session ID. Nothing else is required."] = "Envoyez l’ID de session. Aucune autre action n’est nécessaire.",
                ["● Technician connected"] = "● Technicien connecté",
                ["Remote diagnostics is active."] = "Le diagnostic à distance est actif.",
                ["● Waiting for technician"] = "● En attente du technicien",
                ["The session stays active while this window remains open."] = "La session reste active tant que cette fenêtre est ouverte.",
                ["Cloud connection failed"] = "Échec de la connexion Cloud",
                ["✓ Session ID copied – send it to the technician."] = "✓ ID de session copié – envoyez-le au technicien.",
                ["Technician • Remote Vehicle Diagnostics"] = "Technicien • Diagnostic véhicule à distance",
                ["CONNECT SESSION"] = "CONNECTER LA SESSION",
                ["CONNECT"] = "CONNECTER",
                ["DISCONNECT"] = "DÉCONNECTER",
                ["Enter the session ID shown in the customer's vehicle agent."] = "Saisissez l’ID de session affiché dans l’agent véhicule du client.",
                ["Not connected"] = "Non connecté",
                ["Enter a session ID and connect."] = "Saisissez un ID de session puis connectez-vous.",
                ["Roundtrip: —"] = "Aller-retour : —",
                ["TECHNICAL DETAILS"] = "DÉTAILS TECHNIQUES",
                ["Please enter a valid session ID."] = "Veuillez saisir un ID de session valide.",
                ["No active internet adapter found."] = "Aucune carte Internet active trouvée.",
                ["Automatic: "] = "Automatique : ",
                ["Connecting …"] = "Connexion …",
                ["● Vehicle connected"] = "● Véhicule connecté",
                ["VehicleLink tunnel is ready. BMW software can now be used."] = "Le tunnel VehicleLink est prêt. Le logiciel BMW peut maintenant être utilisé.",
                ["● Waiting for vehicle"] = "● En attente du véhicule",
                ["The customer agent must be active with this session."] = "L’agent client doit être actif avec cette session.",
                ["● Cloud connected"] = "● Cloud connecté",
                ["Waiting for the vehicle agent."] = "En attente de l’agent véhicule.",
                ["Connection failed"] = "Échec de la connexion",
                ["License active"] = "Licence active",
            },
            ["ES"] = new(StringComparer.Ordinal)
            {
                ["VehicleLink License Activation"] = "Activación de licencia VehicleLink",
                ["Remote Diagnostics • License Activation"] = "Diagnóstico remoto • Activación de licencia",
                ["Hardware ID of this PC:"] = "ID de hardware de este PC:",
                ["Copy HWID"] = "Copiar HWID",
                ["Hardware ID copied."] = "ID de hardware copiado.",
                ["Activate license file"] = "Activar archivo de licencia",
                ["VehicleLink License (*.lic)|*.lic|All files (*.*)|*.*"] = "Licencia VehicleLink (*.lic)|*.lic|Todos los archivos (*.*)|*.*",
                ["License activated for "] = "Licencia activada para ",
                ["Error: "] = "Error: ",
                ["Select vehicle connection"] = "Seleccionar conexión del vehículo",
                ["Multiple genuine BMW ICOMs were found. Select the desired device:"] = "Se encontraron varias conexiones de vehículo. Seleccione la que desea usar:",
                ["USE SELECTED"] = "USAR SELECCIÓN",
                ["CANCEL"] = "CANCELAR",
                ["VEHICLE"] = "VEHÍCULO",
                ["TECHNICIAN"] = "TÉCNICO",
                ["Remote Diagnostics • Vehicle Agent"] = "Diagnóstico remoto • Agente del vehículo",
                ["Secure cloud connection"] = "Conexión Cloud segura",
                ["VEHICLE CONNECTION"] = "CONEXIÓN DEL VEHÍCULO",
                ["Searching for vehicle …"] = "Buscando vehículo …",
                ["YOUR SESSION ID"] = "SU ID DE SESIÓN",
                ["Send this number to your technician."] = "Envíe este número a su técnico.",
                ["COPY ID"] = "COPIAR ID",
                ["Preparing …"] = "Preparando …",
                ["Vehicle connection and cloud are configured automatically."] = "La conexión del vehículo y el Cloud se configuran automáticamente.",
                ["NEW SESSION"] = "NUEVA SESIÓN",
                ["END SESSION"] = "FINALIZAR",
                ["Session ended"] = "Sesión finalizada",
                ["Click “New session” to connect again."] = "Pulse «Nueva sesión» para volver a conectar.",
                ["DETAILS"] = "DETALLES",
                ["Vehicle connection is being detected automatically …"] = "Detectando automáticamente la conexión del vehículo …",
                ["Preparing connection …"] = "Preparando conexión …",
                ["ICOM, ENET and DoIP are checked automatically."] = "ICOM, ENET y DoIP se comprueban automáticamente.",
                ["No vehicle connection found"] = "No se encontró conexión con el vehículo",
                ["Connect an ICOM or ENET cable and click “New session”."] = "Conecte un ICOM o cable ENET y pulse «Nueva sesión».",
                ["Waiting for vehicle"] = "Esperando al vehículo",
                ["found"] = "detectado",
                ["Network not found"] = "Red no encontrada",
                ["Connecting to VehicleLink Cloud …"] = "Conectando a VehicleLink Cloud …",
                ["● Ready for technician"] = "● Listo para el técnico",
                ["Send the session ID. Nothing else is required."] = "Envíe el ID de sesión. No es necesario hacer nada más.",
                ["● Technician connected"] = "● Técnico conectado",
                ["Remote diagnostics is active."] = "El diagnóstico remoto está activo.",
                ["● Waiting for technician"] = "● Esperando al técnico",
                ["The session stays active while this window remains open."] = "La sesión permanece activa mientras esta ventana esté abierta.",
                ["Cloud connection failed"] = "Error de conexión con el Cloud",
                ["✓ Session ID copied – send it to the technician."] = "✓ ID de sesión copiado – envíelo al técnico.",
                ["Technician • Remote Vehicle Diagnostics"] = "Técnico • Diagnóstico remoto de vehículos",
                ["CONNECT SESSION"] = "CONECTAR SESIÓN",
                ["CONNECT"] = "CONECTAR",
                ["DISCONNECT"] = "DESCONECTAR",
                ["Enter the session ID shown in the customer's vehicle agent."] = "Introduzca el ID de sesión mostrado en el agente del vehículo del cliente.",
                ["Not connected"] = "Sin conexión",
                ["Enter a session ID and connect."] = "Introduzca un ID de sesión y conéctese.",
                ["Roundtrip: —"] = "Ida y vuelta: —",
                ["TECHNICAL DETAILS"] = "DETALLES TÉCNICOS",
                ["Please enter a valid session ID."] = "Introduzca un ID de sesión válido.",
                ["No active internet adapter found."] = "No se encontró ningún adaptador de Internet activo.",
                ["Automatic: "] = "Automático: ",
                ["Connecting …"] = "Conectando …",
                ["● Vehicle connected"] = "● Vehículo conectado",
                ["VehicleLink tunnel is ready. BMW software can now be used."] = "El túnel VehicleLink está listo. Ya puede utilizar el software BMW.",
                ["● Waiting for vehicle"] = "● Esperando al vehículo",
                ["The customer agent must be active with this session."] = "El agente del cliente debe estar activo con esta sesión.",
                ["● Cloud connected"] = "● Cloud conectado",
                ["Waiting for the vehicle agent."] = "Esperando al agente del vehículo.",
                ["Connection failed"] = "Conexión fallida",
                ["License active"] = "Licencia activa",
            },
            ["IT"] = new(StringComparer.Ordinal)
            {
                ["VehicleLink License Activation"] = "Attivazione licenza VehicleLink",
                ["Remote Diagnostics • License Activation"] = "Diagnosi remota • Attivazione licenza",
                ["Hardware ID of this PC:"] = "ID hardware di questo PC:",
                ["Copy HWID"] = "Copia HWID",
                ["Hardware ID copied."] = "ID hardware copiato.",
                ["Activate license file"] = "Attiva file di licenza",
                ["VehicleLink License (*.lic)|*.lic|All files (*.*)|*.*"] = "Licenza VehicleLink (*.lic)|*.lic|Tutti i file (*.*)|*.*",
                ["License activated for "] = "Licenza attivata per ",
                ["Error: "] = "Errore: ",
                ["Select vehicle connection"] = "Seleziona connessione veicolo",
                ["Multiple genuine BMW ICOMs were found. Select the desired device:"] = "Sono state trovate più connessioni veicolo. Selezionare quella desiderata:",
                ["USE SELECTED"] = "USA SELEZIONE",
                ["CANCEL"] = "ANNULLA",
                ["VEHICLE"] = "VEICOLO",
                ["TECHNICIAN"] = "TECNICO",
                ["Remote Diagnostics • Vehicle Agent"] = "Diagnosi remota • Agent veicolo",
                ["Secure cloud connection"] = "Connessione Cloud sicura",
                ["VEHICLE CONNECTION"] = "CONNESSIONE VEICOLO",
                ["Searching for vehicle …"] = "Ricerca veicolo …",
                ["YOUR SESSION ID"] = "ID SESSIONE",
                ["Send this number to your technician."] = "Invia questo numero al tecnico.",
                ["COPY ID"] = "COPIA ID",
                ["Preparing …"] = "Preparazione …",
                ["Vehicle connection and cloud are configured automatically."] = "La connessione veicolo e il Cloud vengono configurati automaticamente.",
                ["NEW SESSION"] = "NUOVA SESSIONE",
                ["END SESSION"] = "TERMINA",
                ["Session ended"] = "Sessione terminata",
                ["Click “New session” to connect again."] = "Fare clic su «Nuova sessione» per riconnettersi.",
                ["DETAILS"] = "DETTAGLI",
                ["Vehicle connection is being detected automatically …"] = "Rilevamento automatico della connessione veicolo …",
                ["Preparing connection …"] = "Preparazione connessione …",
                ["ICOM, ENET and DoIP are checked automatically."] = "ICOM, ENET e DoIP vengono controllati automaticamente.",
                ["No vehicle connection found"] = "Nessuna connessione veicolo trovata",
                ["Connect an ICOM or ENET cable and click “New session”."] = "Collegare un ICOM o un cavo ENET e fare clic su «Nuova sessione».",
                ["Waiting for vehicle"] = "In attesa del veicolo",
                ["found"] = "rilevato",
                ["Network not found"] = "Rete non trovata",
                ["Connecting to VehicleLink Cloud …"] = "Connessione a VehicleLink Cloud …",
                ["● Ready for technician"] = "● Pronto per il tecnico",
                ["Send the session ID. Nothing else is required."] = "Invia l’ID sessione. Non è necessario fare altro.",
                ["● Technician connected"] = "● Tecnico connesso",
                ["Remote diagnostics is active."] = "La diagnosi remota è attiva.",
                ["● Waiting for technician"] = "● In attesa del tecnico",
                ["The session stays active while this window remains open."] = "La sessione rimane attiva finché questa finestra resta aperta.",
                ["Cloud connection failed"] = "Connessione Cloud non riuscita",
                ["✓ Session ID copied – send it to the technician."] = "✓ ID sessione copiato – invialo al tecnico.",
                ["Technician • Remote Vehicle Diagnostics"] = "Tecnico • Diagnosi remota veicolo",
                ["CONNECT SESSION"] = "CONNETTI SESSIONE",
                ["CONNECT"] = "CONNETTI",
                ["DISCONNECT"] = "DISCONNETTI",
                ["Enter the session ID shown in the customer's vehicle agent."] = "Inserire l’ID sessione mostrato nell’agent veicolo del cliente.",
                ["Not connected"] = "Non connesso",
                ["Enter a session ID and connect."] = "Inserire un ID sessione e connettersi.",
                ["Roundtrip: —"] = "Andata/ritorno: —",
                ["TECHNICAL DETAILS"] = "DETTAGLI TECNICI",
                ["Please enter a valid session ID."] = "Inserire un ID sessione valido.",
                ["No active internet adapter found."] = "Nessuna scheda Internet attiva trovata.",
                ["Automatic: "] = "Automatico: ",
                ["Connecting …"] = "Connessione …",
                ["● Vehicle connected"] = "● Veicolo connesso",
                ["VehicleLink tunnel is ready. BMW software can now be used."] = "Il tunnel VehicleLink è pronto. Ora è possibile usare il software BMW.",
                ["● Waiting for vehicle"] = "● In attesa del veicolo",
                ["The customer agent must be active with this session."] = "L’agent del cliente deve essere attivo con questa sessione.",
                ["● Cloud connected"] = "● Cloud connesso",
                ["Waiting for the vehicle agent."] = "In attesa dell’agent veicolo.",
                ["Connection failed"] = "Connessione non riuscita",
                ["License active"] = "Licenza attiva",
            },
            ["NL"] = new(StringComparer.Ordinal)
            {
                ["VehicleLink License Activation"] = "VehicleLink-licentie activeren",
                ["Remote Diagnostics • License Activation"] = "Diagnose op afstand • Licentie activeren",
                ["Hardware ID of this PC:"] = "Hardware-ID van deze pc:",
                ["Copy HWID"] = "HWID kopiëren",
                ["Hardware ID copied."] = "Hardware-ID gekopieerd.",
                ["Activate license file"] = "Licentiebestand activeren",
                ["VehicleLink License (*.lic)|*.lic|All files (*.*)|*.*"] = "VehicleLink-licentie (*.lic)|*.lic|Alle bestanden (*.*)|*.*",
                ["License activated for "] = "Licentie geactiveerd voor ",
                ["Error: "] = "Fout: ",
                ["Select vehicle connection"] = "Voertuigverbinding selecteren",
                ["Multiple genuine BMW ICOMs were found. Select the desired device:"] = "Meerdere voertuigverbindingen gevonden. Selecteer de gewenste verbinding:",
                ["USE SELECTED"] = "SELECTIE GEBRUIKEN",
                ["CANCEL"] = "ANNULEREN",
                ["VEHICLE"] = "VOERTUIG",
                ["TECHNICIAN"] = "TECHNICUS",
                ["Remote Diagnostics • Vehicle Agent"] = "Diagnose op afstand • Voertuig-agent",
                ["Secure cloud connection"] = "Beveiligde Cloud-verbinding",
                ["VEHICLE CONNECTION"] = "VOERTUIGVERBINDING",
                ["Searching for vehicle …"] = "Voertuig zoeken …",
                ["YOUR SESSION ID"] = "UW SESSIE-ID",
                ["Send this number to your technician."] = "Stuur dit nummer naar uw technicus.",
                ["COPY ID"] = "ID KOPIËREN",
                ["Preparing …"] = "Voorbereiden …",
                ["Vehicle connection and cloud are configured automatically."] = "Voertuigverbinding en Cloud worden automatisch ingesteld.",
                ["NEW SESSION"] = "NIEUWE SESSIE",
                ["END SESSION"] = "BEËINDIGEN",
                ["Session ended"] = "Sessie beëindigd",
                ["Click “New session” to connect again."] = "Klik op ‘Nieuwe sessie’ om opnieuw te verbinden.",
                ["DETAILS"] = "DETAILS",
                ["Vehicle connection is being detected automatically …"] = "Voertuigverbinding wordt automatisch gedetecteerd …",
                ["Preparing connection …"] = "Verbinding voorbereiden …",
                ["ICOM, ENET and DoIP are checked automatically."] = "ICOM, ENET en DoIP worden automatisch gecontroleerd.",
                ["No vehicle connection found"] = "Geen voertuigverbinding gevonden",
                ["Connect an ICOM or ENET cable and click “New session”."] = "Sluit een ICOM of ENET-kabel aan en klik op ‘Nieuwe sessie’.",
                ["Waiting for vehicle"] = "Wachten op voertuig",
                ["found"] = "gevonden",
                ["Network not found"] = "Netwerk niet gevonden",
                ["Connecting to VehicleLink Cloud …"] = "Verbinden met VehicleLink Cloud …",
                ["● Ready for technician"] = "● Klaar voor technicus",
                ["Send the session ID. Nothing else is required."] = "Stuur de sessie-ID. Verder is niets nodig.",
                ["● Technician connected"] = "● Technicus verbonden",
                ["Remote diagnostics is active."] = "Diagnose op afstand is actief.",
                ["● Waiting for technician"] = "● Wachten op technicus",
                ["The session stays active while this window remains open."] = "De sessie blijft actief zolang dit venster open is.",
                ["Cloud connection failed"] = "Cloud-verbinding mislukt",
                ["✓ Session ID copied – send it to the technician."] = "✓ Sessie-ID gekopieerd – stuur deze naar de technicus.",
                ["Technician • Remote Vehicle Diagnostics"] = "Technicus • Diagnose op afstand",
                ["CONNECT SESSION"] = "SESSIE VERBINDEN",
                ["CONNECT"] = "VERBINDEN",
                ["DISCONNECT"] = "VERBREKEN",
                ["Enter the session ID shown in the customer's vehicle agent."] = "Voer de sessie-ID in die in de voertuig-agent van de klant wordt getoond.",
                ["Not connected"] = "Niet verbonden",
                ["Enter a session ID and connect."] = "Voer een sessie-ID in en maak verbinding.",
                ["Roundtrip: —"] = "Retourtijd: —",
                ["TECHNICAL DETAILS"] = "TECHNISCHE DETAILS",
                ["Please enter a valid session ID."] = "Voer een geldige sessie-ID in.",
                ["No active internet adapter found."] = "Geen actieve internetadapter gevonden.",
                ["Automatic: "] = "Automatisch: ",
                ["Connecting …"] = "Verbinden …",
                ["● Vehicle connected"] = "● Voertuig verbonden",
                ["VehicleLink tunnel is ready. BMW software can now be used."] = "De VehicleLink-tunnel is gereed. BMW-software kan nu worden gebruikt.",
                ["● Waiting for vehicle"] = "● Wachten op voertuig",
                ["The customer agent must be active with this session."] = "De klant-agent moet met deze sessie actief zijn.",
                ["● Cloud connected"] = "● Cloud verbonden",
                ["Waiting for the vehicle agent."] = "Wachten op de voertuig-agent.",
                ["Connection failed"] = "Verbinding mislukt",
                ["License active"] = "Licentie actief",
            },
            ["PL"] = new(StringComparer.Ordinal)
            {
                ["VehicleLink License Activation"] = "Aktywacja licencji VehicleLink",
                ["Remote Diagnostics • License Activation"] = "Diagnostyka zdalna • Aktywacja licencji",
                ["Hardware ID of this PC:"] = "Identyfikator sprzętowy tego komputera:",
                ["Copy HWID"] = "Kopiuj HWID",
                ["Hardware ID copied."] = "Identyfikator sprzętowy skopiowany.",
                ["Activate license file"] = "Aktywuj plik licencji",
                ["VehicleLink License (*.lic)|*.lic|All files (*.*)|*.*"] = "Licencja VehicleLink (*.lic)|*.lic|Wszystkie pliki (*.*)|*.*",
                ["License activated for "] = "Licencja aktywowana dla ",
                ["Error: "] = "Błąd: ",
                ["Select vehicle connection"] = "Wybierz połączenie z pojazdem",
                ["Multiple genuine BMW ICOMs were found. Select the desired device:"] = "Znaleziono wiele połączeń z pojazdem. Wybierz właściwe:",
                ["USE SELECTED"] = "UŻYJ WYBRANEGO",
                ["CANCEL"] = "ANULUJ",
                ["VEHICLE"] = "POJAZD",
                ["TECHNICIAN"] = "TECHNIK",
                ["Remote Diagnostics • Vehicle Agent"] = "Diagnostyka zdalna • Agent pojazdu",
                ["Secure cloud connection"] = "Bezpieczne połączenie Cloud",
                ["VEHICLE CONNECTION"] = "POŁĄCZENIE Z POJAZDEM",
                ["Searching for vehicle …"] = "Wyszukiwanie pojazdu …",
                ["YOUR SESSION ID"] = "TWÓJ IDENTYFIKATOR SESJI",
                ["Send this number to your technician."] = "Wyślij ten numer technikowi.",
                ["COPY ID"] = "KOPIUJ ID",
                ["Preparing …"] = "Przygotowanie …",
                ["Vehicle connection and cloud are configured automatically."] = "Połączenie z pojazdem i Cloud są konfigurowane automatycznie.",
                ["NEW SESSION"] = "NOWA SESJA",
                ["END SESSION"] = "ZAKOŃCZ",
                ["Session ended"] = "Sesja zakończona",
                ["Click “New session” to connect again."] = "Kliknij „Nowa sesja”, aby połączyć się ponownie.",
                ["DETAILS"] = "SZCZEGÓŁY",
                ["Vehicle connection is being detected automatically …"] = "Automatyczne wykrywanie połączenia z pojazdem …",
                ["Preparing connection …"] = "Przygotowanie połączenia …",
                ["ICOM, ENET and DoIP are checked automatically."] = "ICOM, ENET i DoIP są sprawdzane automatycznie.",
                ["No vehicle connection found"] = "Nie znaleziono połączenia z pojazdem",
                ["Connect an ICOM or ENET cable and click “New session”."] = "Podłącz ICOM lub kabel ENET i kliknij „Nowa sesja”.",
                ["Waiting for vehicle"] = "Oczekiwanie na pojazd",
                ["found"] = "wykryto",
                ["Network not found"] = "Nie znaleziono sieci",
                ["Connecting to VehicleLink Cloud …"] = "Łączenie z VehicleLink Cloud …",
                ["● Ready for technician"] = "● Gotowe dla technika",
                ["Send the session ID. Nothing else is required."] = "Wyślij identyfikator sesji. Nic więcej nie trzeba robić.",
                ["● Technician connected"] = "● Technik połączony",
                ["Remote diagnostics is active."] = "Diagnostyka zdalna jest aktywna.",
                ["● Waiting for technician"] = "● Oczekiwanie na technika",
                ["The session stays active while this window remains open."] = "Sesja pozostaje aktywna, dopóki to okno jest otwarte.",
                ["Cloud connection failed"] = "Błąd połączenia z Cloud",
                ["✓ Session ID copied – send it to the technician."] = "✓ ID sesji skopiowane – wyślij je technikowi.",
                ["Technician • Remote Vehicle Diagnostics"] = "Technik • Zdalna diagnostyka pojazdu",
                ["CONNECT SESSION"] = "POŁĄCZ SESJĘ",
                ["CONNECT"] = "POŁĄCZ",
                ["DISCONNECT"] = "ROZŁĄCZ",
                ["Enter the session ID shown in the customer's vehicle agent."] = "Wpisz ID sesji widoczne w agencie pojazdu klienta.",
                ["Not connected"] = "Brak połączenia",
                ["Enter a session ID and connect."] = "Wpisz ID sesji i połącz się.",
                ["Roundtrip: —"] = "RTT: —",
                ["TECHNICAL DETAILS"] = "SZCZEGÓŁY TECHNICZNE",
                ["Please enter a valid session ID."] = "Wpisz prawidłowy ID sesji.",
                ["No active internet adapter found."] = "Nie znaleziono aktywnej karty internetowej.",
                ["Automatic: "] = "Automatycznie: ",
                ["Connecting …"] = "Łączenie …",
                ["● Vehicle connected"] = "● Pojazd połączony",
                ["VehicleLink tunnel is ready. BMW software can now be used."] = "Tunel VehicleLink jest gotowy. Można teraz używać oprogramowania BMW.",
                ["● Waiting for vehicle"] = "● Oczekiwanie na pojazd",
                ["The customer agent must be active with this session."] = "Agent klienta musi być aktywny w tej sesji.",
                ["● Cloud connected"] = "● Cloud połączony",
                ["Waiting for the vehicle agent."] = "Oczekiwanie na agenta pojazdu.",
                ["Connection failed"] = "Połączenie nieudane",
                ["License active"] = "Licencja aktywna",
            },
            ["RO"] = new(StringComparer.Ordinal)
            {
                ["VehicleLink License Activation"] = "Activare licență VehicleLink",
                ["Remote Diagnostics • License Activation"] = "Diagnoză la distanță • Activare licență",
                ["Hardware ID of this PC:"] = "ID hardware al acestui PC:",
                ["Copy HWID"] = "Copiază HWID",
                ["Hardware ID copied."] = "ID hardware copiat.",
                ["Activate license file"] = "Activează fișierul de licență",
                ["VehicleLink License (*.lic)|*.lic|All files (*.*)|*.*"] = "Licență VehicleLink (*.lic)|*.lic|Toate fișierele (*.*)|*.*",
                ["License activated for "] = "Licență activată pentru ",
                ["Error: "] = "Eroare: ",
                ["Select vehicle connection"] = "Selectează conexiunea vehiculului",
                ["Multiple genuine BMW ICOMs were found. Select the desired device:"] = "Au fost găsite mai multe conexiuni de vehicul. Selectați conexiunea dorită:",
                ["USE SELECTED"] = "FOLOSEȘTE SELECȚIA",
                ["CANCEL"] = "ANULEAZĂ",
                ["VEHICLE"] = "VEHICUL",
                ["TECHNICIAN"] = "TEHNICIAN",
                ["Remote Diagnostics • Vehicle Agent"] = "Diagnoză la distanță • Agent vehicul",
                ["Secure cloud connection"] = "Conexiune Cloud securizată",
                ["VEHICLE CONNECTION"] = "CONEXIUNE VEHICUL",
                ["Searching for vehicle …"] = "Se caută vehiculul …",
                ["YOUR SESSION ID"] = "ID-UL SESIUNII",
                ["Send this number to your technician."] = "Trimiteți acest număr tehnicianului.",
                ["COPY ID"] = "COPIAZĂ ID",
                ["Preparing …"] = "Se pregătește …",
                ["Vehicle connection and cloud are configured automatically."] = "Conexiunea vehiculului și Cloud sunt configurate automat.",
                ["NEW SESSION"] = "SESIUNE NOUĂ",
                ["END SESSION"] = "ÎNCHEIE",
                ["Session ended"] = "Sesiune încheiată",
                ["Click “New session” to connect again."] = "Apăsați „Sesiune nouă” pentru a vă reconecta.",
                ["DETAILS"] = "DETALII",
                ["Vehicle connection is being detected automatically …"] = "Conexiunea vehiculului este detectată automat …",
                ["Preparing connection …"] = "Se pregătește conexiunea …",
                ["ICOM, ENET and DoIP are checked automatically."] = "ICOM, ENET și DoIP sunt verificate automat.",
                ["No vehicle connection found"] = "Nu a fost găsită nicio conexiune la vehicul",
                ["Connect an ICOM or ENET cable and click “New session”."] = "Conectați un ICOM sau cablu ENET și apăsați „Sesiune nouă”.",
                ["Waiting for vehicle"] = "Se așteaptă vehiculul",
                ["found"] = "detectat",
                ["Network not found"] = "Rețeaua nu a fost găsită",
                ["Connecting to VehicleLink Cloud …"] = "Conectare la VehicleLink Cloud …",
                ["● Ready for technician"] = "● Pregătit pentru tehnician",
                ["Send the session ID. Nothing else is required."] = "Trimiteți ID-ul sesiunii. Nu mai este necesar nimic.",
                ["● Technician connected"] = "● Tehnician conectat",
                ["Remote diagnostics is active."] = "Diagnoza la distanță este activă.",
                ["● Waiting for technician"] = "● Se așteaptă tehnicianul",
                ["The session stays active while this window remains open."] = "Sesiunea rămâne activă cât timp această fereastră este deschisă.",
                ["Cloud connection failed"] = "Conexiunea Cloud a eșuat",
                ["✓ Session ID copied – send it to the technician."] = "✓ ID sesiune copiat – trimiteți-l tehnicianului.",
                ["Technician • Remote Vehicle Diagnostics"] = "Tehnician • Diagnoză vehicul la distanță",
                ["CONNECT SESSION"] = "CONECTEAZĂ SESIUNEA",
                ["CONNECT"] = "CONECTEAZĂ",
                ["DISCONNECT"] = "DECONECTEAZĂ",
                ["Enter the session ID shown in the customer's vehicle agent."] = "Introduceți ID-ul sesiunii afișat în agentul vehiculului clientului.",
                ["Not connected"] = "Neconectat",
                ["Enter a session ID and connect."] = "Introduceți un ID de sesiune și conectați-vă.",
                ["Roundtrip: —"] = "Timp dus-întors: —",
                ["TECHNICAL DETAILS"] = "DETALII TEHNICE",
                ["Please enter a valid session ID."] = "Introduceți un ID de sesiune valid.",
                ["No active internet adapter found."] = "Nu a fost găsit niciun adaptor de internet activ.",
                ["Automatic: "] = "Automat: ",
                ["Connecting …"] = "Se conectează …",
                ["● Vehicle connected"] = "● Vehicul conectat",
                ["VehicleLink tunnel is ready. BMW software can now be used."] = "Tunelul VehicleLink este pregătit. Software-ul BMW poate fi utilizat.",
                ["● Waiting for vehicle"] = "● Se așteaptă vehiculul",
                ["The customer agent must be active with this session."] = "Agentul clientului trebuie să fie activ cu această sesiune.",
                ["● Cloud connected"] = "● Cloud conectat",
                ["Waiting for the vehicle agent."] = "Se așteaptă agentul vehiculului.",
                ["Connection failed"] = "Conexiune eșuată",
                ["License active"] = "Licență activă",
            },
            ["PT"] = new(StringComparer.Ordinal)
            {
                ["VehicleLink License Activation"] = "Ativação da licença VehicleLink",
                ["Remote Diagnostics • License Activation"] = "Diagnóstico remoto • Ativação da licença",
                ["Hardware ID of this PC:"] = "ID de hardware deste PC:",
                ["Copy HWID"] = "Copiar HWID",
                ["Hardware ID copied."] = "ID de hardware copiado.",
                ["Activate license file"] = "Ativar ficheiro de licença",
                ["VehicleLink License (*.lic)|*.lic|All files (*.*)|*.*"] = "Licença VehicleLink (*.lic)|*.lic|Todos os ficheiros (*.*)|*.*",
                ["License activated for "] = "Licença ativada para ",
                ["Error: "] = "Erro: ",
                ["Select vehicle connection"] = "Selecionar ligação ao veículo",
                ["Multiple genuine BMW ICOMs were found. Select the desired device:"] = "Foram encontradas várias ligações ao veículo. Selecione a ligação pretendida:",
                ["USE SELECTED"] = "USAR SELEÇÃO",
                ["CANCEL"] = "CANCELAR",
                ["VEHICLE"] = "VEÍCULO",
                ["TECHNICIAN"] = "TÉCNICO",
                ["Remote Diagnostics • Vehicle Agent"] = "Diagnóstico remoto • Agente do veículo",
                ["Secure cloud connection"] = "Ligação Cloud segura",
                ["VEHICLE CONNECTION"] = "LIGAÇÃO AO VEÍCULO",
                ["Searching for vehicle …"] = "A procurar veículo …",
                ["YOUR SESSION ID"] = "ID DA SESSÃO",
                ["Send this number to your technician."] = "Envie este número ao seu técnico.",
                ["COPY ID"] = "COPIAR ID",
                ["Preparing …"] = "A preparar …",
                ["Vehicle connection and cloud are configured automatically."] = "A ligação ao veículo e o Cloud são configurados automaticamente.",
                ["NEW SESSION"] = "NOVA SESSÃO",
                ["END SESSION"] = "TERMINAR",
                ["Session ended"] = "Sessão terminada",
                ["Click “New session” to connect again."] = "Clique em «Nova sessão» para voltar a ligar.",
                ["DETAILS"] = "DETALHES",
                ["Vehicle connection is being detected automatically …"] = "A ligação ao veículo está a ser detetada automaticamente …",
                ["Preparing connection …"] = "A preparar ligação …",
                ["ICOM, ENET and DoIP are checked automatically."] = "ICOM, ENET e DoIP são verificados automaticamente.",
                ["No vehicle connection found"] = "Não foi encontrada ligação ao veículo",
                ["Connect an ICOM or ENET cable and click “New session”."] = "Ligue um ICOM ou cabo ENET e clique em «Nova sessão».",
                ["Waiting for vehicle"] = "À espera do veículo",
                ["found"] = "detetado",
                ["Network not found"] = "Rede não encontrada",
                ["Connecting to VehicleLink Cloud …"] = "A ligar ao VehicleLink Cloud …",
                ["● Ready for technician"] = "● Pronto para o técnico",
                ["Send the session ID. Nothing else is required."] = "Envie o ID da sessão. Não é necessário fazer mais nada.",
                ["● Technician connected"] = "● Técnico ligado",
                ["Remote diagnostics is active."] = "O diagnóstico remoto está ativo.",
                ["● Waiting for technician"] = "● À espera do técnico",
                ["The session stays active while this window remains open."] = "A sessão permanece ativa enquanto esta janela estiver aberta.",
                ["Cloud connection failed"] = "Falha na ligação Cloud",
                ["✓ Session ID copied – send it to the technician."] = "✓ ID da sessão copiado – envie-o ao técnico.",
                ["Technician • Remote Vehicle Diagnostics"] = "Técnico • Diagnóstico remoto de veículos",
                ["CONNECT SESSION"] = "LIGAR SESSÃO",
                ["CONNECT"] = "LIGAR",
                ["DISCONNECT"] = "DESLIGAR",
                ["Enter the session ID shown in the customer's vehicle agent."] = "Introduza o ID da sessão mostrado no agente do veículo do cliente.",
                ["Not connected"] = "Não ligado",
                ["Enter a session ID and connect."] = "Introduza um ID de sessão e ligue.",
                ["Roundtrip: —"] = "Ida e volta: —",
                ["TECHNICAL DETAILS"] = "DETALHES TÉCNICOS",
                ["Please enter a valid session ID."] = "Introduza um ID de sessão válido.",
                ["No active internet adapter found."] = "Não foi encontrado nenhum adaptador de Internet ativo.",
                ["Automatic: "] = "Automático: ",
                ["Connecting …"] = "A ligar …",
                ["● Vehicle connected"] = "● Veículo ligado",
                ["VehicleLink tunnel is ready. BMW software can now be used."] = "O túnel VehicleLink está pronto. O software BMW já pode ser utilizado.",
                ["● Waiting for vehicle"] = "● À espera do veículo",
                ["The customer agent must be active with this session."] = "O agente do cliente tem de estar ativo com esta sessão.",
                ["● Cloud connected"] = "● Cloud ligado",
                ["Waiting for the vehicle agent."] = "À espera do agente do veículo.",
                ["Connection failed"] = "Falha na ligação",
                ["License active"] = "Licença ativa",
            },
        };
    }
}
