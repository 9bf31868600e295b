/*
 * Holds a fixed, hand-written catalog of the settings the configuration surface offers: seven
 * modules in Modules and thirty-six setting definitions in All. Each definition belongs to one
 * module and is keyed by a colon-separated configuration path such as Station:Scale:Port. Of
 * narrows All down to one module, and Find looks up a single definition by its key. Both only read
 * All, so they depend on nothing but the static initializers, which the runtime runs before the
 * class is first used. To add a setting, add one entry to All under an existing module; Of and
 * Find then pick it up with no other change.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lorvatec.WeighStation.App.Configuration
{
    /// <summary>
    /// Which settings the configuration surface offers, and how each of them is shown.
    /// Written out here rather than read from <c>StationOptions</c>: an option class
    /// has no way at all to say which of its properties are a operator's concern and which are
    /// machine facts, and none to say in words what a window is good for.
    /// </summary>
    public static class ConfigurationCatalog
    {
        /// <summary>
        /// Seven module entries, one for each SettingModule value that All uses, in the order
        /// listed here. Each entry pairs the enum value with a German title and a one-line
        /// description. The fourth argument is a string for the five device modules and null for
        /// Station and Webhook. As a getter-only property with an initializer, it returns the same
        /// list instance on every read.
        /// </summary>
        public static IReadOnlyList<SettingModuleInfo> Modules { get; } =
        [
            new SettingModuleInfo(SettingModule.Station, "Station", "Kennung, Anzeigename, Zeitzone und das Archiv.", null),
            new SettingModuleInfo(SettingModule.Scale, "Waage", "Der Indikator und die Regel, nach der ein Wert als ruhig gilt.", "scale"),
            new SettingModuleInfo(SettingModule.Trigger, "Fernbedienung", "Der Funkempfänger und die Sender, die hier auslösen dürfen.", "remote-rx-1"),
            new SettingModuleInfo(SettingModule.CommandInput, "Handscanner", "Der Scanner, über den Kommando- und Datencodes hereinkommen.", "scanner-1"),
            new SettingModuleInfo(SettingModule.Printer, "Drucker", "Der Etikettendrucker und die Vorlage, die er bekommt.", "printer"),
            new SettingModuleInfo(SettingModule.Signal, "Signalgerät", "Die Quittierung, die der Fahrer vom Fahrzeug aus hört.", "signal"),
            new SettingModuleInfo(SettingModule.Webhook, "Webhook", "Meldet jede angenommene Wiegung an ein fremdes System.", null),
        ];

        /// <summary>
        /// Thirty-six definitions grouped by module in the same order as Modules: Station 5, Scale
        /// 6, Trigger 4, CommandInput 4, Printer 4, Signal 11, Webhook 2. Keys follow the
        /// configuration path with ':' as the section separator. Only three entries set
        /// AffectsRunningStation to false: StationId, TimeZone and Database:Path. Exactly those
        /// three also carry a Hint. Every Choice entry is a Driver key. Its Options list starts
        /// with "simulator" and then names one hardware driver, for example "dini-tcp" for the
        /// scale.
        /// </summary>
        public static IReadOnlyList<SettingDefinition> All { get; } =
        [
            new SettingDefinition(
                SettingModule.Station,
                "Station:StationId",
                "Stationskürzel",
                "Steht in jeder Gruppennummer und auf jedem Etikett.",
                SettingKind.Text,
                AffectsRunningStation: false,
                Hint: "Teil jeder Gruppennummer. Nur bei der Einrichtung setzen."),
            new SettingDefinition(
                SettingModule.Station,
                "Station:DisplayName",
                "Anzeigename",
                "Der Name im Kopf der Oberflächen und auf dem Etikett.",
                SettingKind.Text,
                AffectsRunningStation: true),
            new SettingDefinition(
                SettingModule.Station,
                "Station:TimeZone",
                "Zeitzone",
                "Die Zeitzone aller angezeigten und gedruckten Uhrzeiten.",
                SettingKind.Text,
                AffectsRunningStation: false,
                Hint: "Verschiebt die angezeigte Zeit aller bisherigen Gruppen."),
            new SettingDefinition(
                SettingModule.Station,
                "Station:OrphanAfter",
                "Verwaist nach",
                "Wie lange eine Gruppe offen stehen darf, bevor die Station sie als verwaist markiert.",
                SettingKind.Duration,
                AffectsRunningStation: true),
            new SettingDefinition(
                SettingModule.Station,
                "Station:Database:Path",
                "Datenbankpfad",
                "Die Datei mit dem Wiegeprotokoll, relativ zum Datenverzeichnis der Station.",
                SettingKind.Text,
                AffectsRunningStation: false,
                Hint: "Ein anderer Pfad ist eine leere Station."),

            new SettingDefinition(
                SettingModule.Scale,
                "Station:Scale:Driver",
                "Treiber",
                "Welcher Adapter die Waage bedient.",
                SettingKind.Choice,
                AffectsRunningStation: true,
                Options: ["simulator", "dini-tcp"]),
            new SettingDefinition(
                SettingModule.Scale,
                "Station:Scale:Endpoint",
                "Adresse",
                "Rechnername oder IP-Adresse des Moduls vor dem Indikator.",
                SettingKind.Text,
                AffectsRunningStation: true),
            new SettingDefinition(
                SettingModule.Scale,
                "Station:Scale:Port",
                "Port",
                "TCP-Port des Moduls vor dem Indikator, etwa 8081.",
                SettingKind.Integer,
                AffectsRunningStation: true),
            new SettingDefinition(
                SettingModule.Scale,
                "Station:Scale:AlibiMemory",
                "Alibispeicher vorhanden",
                "Einschalten, wenn der Indikator einen Alibispeicher hat. Ohne ihn tastet die Station selbst ab.",
                SettingKind.Flag,
                AffectsRunningStation: true),
            new SettingDefinition(
                SettingModule.Scale,
                "Station:Scale:Division",
                "Teilung der Waage in kg",
                "Der kleinste Schritt, den die Waage anzeigt.",
                SettingKind.Decimal,
                AffectsRunningStation: true),
            new SettingDefinition(
                SettingModule.Scale,
                "Station:Scale:LivePollInterval",
                "Live-Anzeige: Abstand der Abfragen",
                "Wie oft die Bedienstation den Indikator nach dem aktuellen Gewicht fragt.",
                SettingKind.Duration,
                AffectsRunningStation: true),

            new SettingDefinition(
                SettingModule.Trigger,
                "Station:Trigger:Driver",
                "Treiber",
                "Welcher Adapter den Funkempfänger bedient.",
                SettingKind.Choice,
                AffectsRunningStation: true,
                Options: ["simulator", "eldat-rcd22"]),
            new SettingDefinition(
                SettingModule.Trigger,
                "Station:Trigger:Endpoint",
                "Serieller Port",
                "Der serielle Port des Empfängers, etwa COM4.",
                SettingKind.SerialPort,
                AffectsRunningStation: true),
            new SettingDefinition(
                SettingModule.Trigger,
                "Station:Trigger:DuplicateWindow",
                "Entprellzeit",
                "Wie lange ein zweites Telegramm derselben Fernbedienung als derselbe Druck gilt.",
                SettingKind.Duration,
                AffectsRunningStation: true),
            new SettingDefinition(
                SettingModule.Trigger,
                "Station:Trigger:AliveTimeout",
                "Stille bis unerreichbar",
                "Wie lange der Empfänger schweigen darf, bevor er als unerreichbar gilt.",
                SettingKind.Duration,
                AffectsRunningStation: true),

            new SettingDefinition(
                SettingModule.CommandInput,
                "Station:CommandInput:Driver",
                "Treiber",
                "Welcher Adapter den Handscanner bedient. Der echte Treiber braucht das Gerät auf SSI ÜBER USB CDC.",
                SettingKind.Choice,
                AffectsRunningStation: true,
                Options: ["simulator", "zebra-ssi-cdc"]),
            new SettingDefinition(
                SettingModule.CommandInput,
                "Station:CommandInput:Endpoint",
                "Serieller Port",
                "Der virtuelle COM-Port des Scanners, etwa COM5.",
                SettingKind.SerialPort,
                AffectsRunningStation: true),
            new SettingDefinition(
                SettingModule.CommandInput,
                "Station:CommandInput:AcceptedTone",
                "Ton bei angenommenem Kommando",
                "Der Tonwert, den der Scanner nach einem angenommenen Kommando spielt.",
                SettingKind.Integer,
                AffectsRunningStation: true),
            new SettingDefinition(
                SettingModule.CommandInput,
                "Station:CommandInput:RefusedTone",
                "Ton bei abgelehntem Kommando",
                "Der Tonwert für ein abgelehntes Kommando, deutlich anders als der Ton des Scanners selbst.",
                SettingKind.Integer,
                AffectsRunningStation: true),

            new SettingDefinition(
                SettingModule.Printer,
                "Station:Printer:Driver",
                "Treiber",
                "Welcher Adapter den Etikettendrucker bedient.",
                SettingKind.Choice,
                AffectsRunningStation: true,
                Options: ["simulator", "zebra-tcp"]),
            new SettingDefinition(
                SettingModule.Printer,
                "Station:Printer:Endpoint",
                "Adresse",
                "Rechnername oder IP-Adresse des Etikettendruckers.",
                SettingKind.Text,
                AffectsRunningStation: true),
            new SettingDefinition(
                SettingModule.Printer,
                "Station:Printer:Port",
                "Port",
                "TCP-Port für rohes ZPL, üblich ist 9100.",
                SettingKind.Integer,
                AffectsRunningStation: true),
            new SettingDefinition(
                SettingModule.Printer,
                "Station:Printer:Template",
                "Etikettenvorlage",
                "Dateiname der ZPL-Vorlage im Vorlagenordner. Die Etikettengröße steht in dieser Datei.",
                SettingKind.Text,
                AffectsRunningStation: true),

            new SettingDefinition(
                SettingModule.Signal,
                "Station:Signal:Driver",
                "Treiber",
                "Welcher Adapter die Sirene schaltet.",
                SettingKind.Choice,
                AffectsRunningStation: true,
                Options: ["simulator", "numato-relay"]),
            new SettingDefinition(
                SettingModule.Signal,
                "Station:Signal:Endpoint",
                "Serieller Port",
                "Der Port, auf dem sich das Relaismodul meldet, etwa COM11.",
                SettingKind.SerialPort,
                AffectsRunningStation: true),
            new SettingDefinition(
                SettingModule.Signal,
                "Station:Signal:Channel",
                "Relais",
                "Welches Relais des Moduls die Sirene schaltet. Ein Modul mit einem Relais kennt nur 0.",
                SettingKind.Integer,
                AffectsRunningStation: true),
            new SettingDefinition(
                SettingModule.Signal,
                "Station:Signal:ShortTone",
                "Länge des kurzen Tons",
                "Ein kurzer Ton quittiert einen angenommenen Druck.",
                SettingKind.Duration,
                AffectsRunningStation: true),
            new SettingDefinition(
                SettingModule.Signal,
                "Station:Signal:LongTone",
                "Länge des langen Tons",
                "Lange Töne lehnen einen Druck ab. Deutlich länger als der kurze Ton.",
                SettingKind.Duration,
                AffectsRunningStation: true),
            new SettingDefinition(
                SettingModule.Signal,
                "Station:Signal:Gap",
                "Pause zwischen zwei Tönen",
                "Die Stille zwischen zwei Tönen eines Signals.",
                SettingKind.Duration,
                AffectsRunningStation: true),
            new SettingDefinition(
                SettingModule.Signal,
                "Station:Signal:AcceptedTones",
                "Töne bei Annahme",
                "So viele kurze Töne quittieren einen angenommenen Druck.",
                SettingKind.Integer,
                AffectsRunningStation: true),
            new SettingDefinition(
                SettingModule.Signal,
                "Station:Signal:RejectedTones",
                "Töne bei Ablehnung",
                "So viele lange Töne lehnen einen Druck ab. Nicht gleich der Anzahl bei schiefer Brücke.",
                SettingKind.Integer,
                AffectsRunningStation: true),
            new SettingDefinition(
                SettingModule.Signal,
                "Station:Signal:GroupClosedTones",
                "Töne beim Abschließen",
                "So viele kurze Töne melden eine abgeschlossene Gruppe. Nicht gleich der Anzahl bei Annahme.",
                SettingKind.Integer,
                AffectsRunningStation: true),
            new SettingDefinition(
                SettingModule.Signal,
                "Station:Signal:NotLevelTones",
                "Töne bei schiefer Brücke",
                "So viele lange Töne melden eine Waage, die nicht waagrecht steht. Nicht gleich der Anzahl bei Ablehnung.",
                SettingKind.Integer,
                AffectsRunningStation: true),
            new SettingDefinition(
                SettingModule.Signal,
                "Station:Signal:CommandTimeout",
                "Zeitgrenze je Kommando",
                "Wie lange das Relaismodul antworten darf, bevor es als nicht erreichbar gilt.",
                SettingKind.Duration,
                AffectsRunningStation: true),

            new SettingDefinition(
                SettingModule.Webhook,
                "Station:Webhook:Url",
                "Adresse",
                "Adresse, an die die Station jede angenommene Wiegung als JSON sendet. Leer heißt aus.",
                SettingKind.Text,
                AffectsRunningStation: true),
            new SettingDefinition(
                SettingModule.Webhook,
                "Station:Webhook:Timeout",
                "Zeitgrenze je Aufruf",
                "Wie lange ein Aufruf dauern darf, bevor die Station ihn aufgibt.",
                SettingKind.Duration,
                AffectsRunningStation: true),
        ];

        /// <summary>
        /// Returns the definitions of one module in the order they appear in All. For
        /// SettingModule.Webhook that is Station:Webhook:Url, then Station:Webhook:Timeout. A
        /// module with no entries in All yields an empty list, never null.
        /// </summary>
        public static IReadOnlyList<SettingDefinition> Of(SettingModule module)
        {
            // A new list is built on each call, so every caller gets its own snapshot rather than
            // a view onto All.
            var settings = new List<SettingDefinition>();
            // Where keeps the order of All and makes one linear pass over all thirty-six entries
            // per call. For SettingModule.Scale this yields six definitions: Driver, Endpoint,
            // Port, AlibiMemory, Division and LivePollInterval, in that order. For
            // SettingModule.Signal it yields eleven, starting with Driver and ending with
            // CommandTimeout.
            settings.AddRange(All.Where(setting => setting.Module == module));

            // AsReadOnly wraps the new list, so nothing can be added or removed through the
            // returned reference. Because the list was built for this call alone, wrapping it
            // cannot expose All to changes.
            return settings.AsReadOnly();
        }

        /// <summary>
        /// Looks up a definition by key with OrdinalIgnoreCase, so "station:scale:port" finds the
        /// Station:Scale:Port entry. It returns null when nothing matches. That includes a null
        /// key, since string.Equals with exactly one null argument is false. FirstOrDefault stops
        /// at the first match in All. If two keys ever differed only in case, the later one could
        /// never be found here, so keys must stay unique regardless of case.
        /// </summary>
        public static SettingDefinition? Find(string key) => All.FirstOrDefault(setting =>
            string.Equals(setting.Key, key, StringComparison.OrdinalIgnoreCase));
    }
}
