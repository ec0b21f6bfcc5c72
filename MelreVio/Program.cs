/// <summary>
/// Decides at startup whether the process runs a single tracking PDF upload or the full main
/// window, and supplies the translated interface strings. Main first applies process-wide Windows
/// Forms settings, then hands the raw arguments to the tracking launcher; only when the launcher
/// declines does the main form run. The launcher resolves its settings from arguments, then
/// environment variables, then defaults, shows one upload dialog and saves the chosen folder and
/// venue back to settings when the dialog is confirmed. The localisation class keeps one shared
/// current language code and normalises it again on every lookup, falling back to English and then
/// to the key itself.
/// </summary>
static class ApplicationConfiguration
{
    /// <summary>
    /// Must run before any form or control is created: Windows Forms throws if compatible text
    /// rendering is changed after the first window exists, and the DPI mode cannot be changed after
    /// that point either.
    /// </summary>
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        // Passing false selects GDI-based TextRenderer drawing as the default for controls that
        // support both text paths.
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // SystemAware scales the UI to the primary display's DPI at startup; moving a window to a
        // monitor with different scaling does not rescale it again.
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
    }
}

namespace MelreVio
{
    /// <summary>
    /// Process entry point that chooses between the one-shot tracking upload and the normal
    /// interactive application.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for clipboard access, common dialogs and
        /// drag-and-drop, so the entry thread is marked STA.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Called first so that the dialog possibly shown by the launcher already uses the
            // configured rendering and DPI settings.
            ApplicationConfiguration.Initialize();
            // A true result means the tracking path handled this launch, whether it uploaded, was
            // cancelled or stopped with a warning, so the main form is skipped and the process
            // exits.
            if (TrackingOfficialResultsLauncher.TryRun(args))
                return;
            // Blocks on the message loop until the main form closes.
            Application.Run(new MainForm());
        }
    }

    /// <summary>
    /// Handles launches that ask for the tracking PDF mode: it gathers the connection settings,
    /// shows one upload dialog and returns without starting the main window.
    /// </summary>
    static class TrackingOfficialResultsLauncher
    {
        /// <summary>
        /// Returns false only when the mode flag is absent; every other path, including a missing
        /// token, returns true so Main ends the process. Flags are matched case-insensitively
        /// anywhere in the argument list.
        /// </summary>
        public static bool TryRun(string[] args)
        {
            // Any position counts, so "--tracking-pdf" may come before or after the value flags.
            if (!args.Any(arg => string.Equals(arg, "--tracking-pdf", StringComparison.OrdinalIgnoreCase)))
                return false;

            // Each setting takes the command-line value first, then the environment variable, then
            // a built-in default. Because ReadArg returns an empty string for a flag given last
            // with no value, that empty string wins over the environment variable: with arguments
            // ["--tracking-pdf", "--tracking-base-url"], the base URL becomes empty even if the
            // variable is set.
            string baseUrl = ReadArg(args, "--tracking-base-url") ?? Environment.GetEnvironmentVariable("PELDEVIK_TRACKING_BASE_URL") ?? "https://tracking.example";
            // Token, folder and venue default to empty strings when neither source provides them,
            // so later code never receives null.
            string token = ReadArg(args, "--tracking-token") ?? Environment.GetEnvironmentVariable("PELDEVIK_TRACKING_TOKEN") ?? "";
            string folder = ReadArg(args, "--tracking-folder") ?? Environment.GetEnvironmentVariable("PELDEVIK_TRACKING_FOLDER") ?? "";
            string venue = ReadArg(args, "--tracking-venue") ?? Environment.GetEnvironmentVariable("PELDEVIK_TRACKING_VENUE") ?? "";

            // Whitespace-only tokens are treated the same as missing ones and stop the run here,
            // before settings are loaded or any dialog is built.
            if (string.IsNullOrWhiteSpace(token))
            {
                MessageBox.Show("Token VPS introuvable. Verifie la configuration du Tracking VPS Uploader.", "PELDEVIK Tracking", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Still returns true so the main window does not open after the warning.
                return true;
            }

            // Settings are loaded so the dialog can use them and so the confirmed folder and venue
            // can be written back to the same object below.
            var settings = AppSettings.Load();
            // The dialog receives the resolved folder and venue as starting values, a callback
            // that ignores its argument, and an upload target built from the base URL and token.
            // The using declaration disposes the dialog when TryRun returns.
            using var dialog = new OfficialResultsUploadDialog(settings, folder, venue, _ => { }, OfficialUploadTarget.Tracking(baseUrl, token));
            // Settings are updated only on OK; cancelling or closing the dialog leaves the stored
            // values untouched and writes nothing.
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // The identifier, display name and venue are read from the dialog after it closes,
                // so they reflect what the user chose rather than the values passed in.
                settings.LastOfficialFolderId = dialog.FolderId;
                settings.LastOfficialFolder = dialog.FolderName;
                settings.LastOfficialVenueName = dialog.VenueName;
                // Persisting here lets the last folder and venue be reused by later runs that load
                // settings.
                settings.Save();
            }
            // Reached after either outcome of the dialog; the launch counts as handled.
            return true;
        }

        /// <summary>
        /// Returns the element that follows the first case-insensitive match of the flag, an empty
        /// string when the flag is the last argument, or null when the flag does not appear. The
        /// next element is returned as-is, whatever it contains, so callers can tell an absent flag
        /// (null) from a flag without a value (empty).
        /// </summary>
        private static string? ReadArg(string[] args, string name)
        {
            // Stops at the first match, so for ["--tracking-venue", "A", "--tracking-venue", "B"]
            // the result is "A".
            for (int i = 0; i < args.Length; i++)
            {
                // The bounds check keeps a trailing flag from indexing past the array; for
                // ["--tracking-token"] the result is an empty string.
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                    return i + 1 < args.Length ? args[i + 1] : "";
            }
            // Null lets callers chain ?? to the environment variable and default.
            return null;
        }
    }

    /// <summary>
    /// Holds the supported interface languages and their string tables, plus the shared current
    /// language used by every lookup.
    /// </summary>
    static class L10n
    {
        /// <summary>
        /// Pairs a language code, which is the key into the string tables, with its display name
        /// written in that language.
        /// </summary>
        public sealed record LanguageOption(string Code, string Name);
        /// <summary>
        /// These codes are the only values Normalize can return apart from Detect's "en" fallback,
        /// and each of them has a table in Texts, so a normalised code always finds its table.
        /// </summary>
        public static readonly LanguageOption[] Languages =
        {
            new("fr", "Français"),
            new("en", "English"),
            new("de", "Deutsch"),
            new("it", "Italiano"),
            new("es", "Español"),
            new("pt", "Português"),
            new("zh", "中文")
        };

        /// <summary>
        /// The outer dictionary ignores case on the language code, but each inner table is created
        /// without a comparer and so uses case-sensitive keys: "ready" is found, "Ready" falls
        /// through to the English table and then to the key itself. Format strings such as
        /// updateAvailable keep the same {0} and {1} placeholders in every language for use with
        /// the params overload.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, string>> Texts = new(StringComparer.OrdinalIgnoreCase)
        {
            ["fr"] = new()
            {
                ["languageTitle"] = "Choisir la langue",
                ["languageHint"] = "Choisis la langue de l'uploader.",
                ["language"] = "Langue",
                ["restartNeeded"] = "La langue sera appliquee au prochain redemarrage de l'uploader.",
                ["mainTitle"] = "LIVE RESULTS\r\nELITE V3 UPLOADER",
                ["pageName"] = "Nom de page",
                ["activationCode"] = "Token / code d'activation",
                ["eliteIp"] = "IP Elite",
                ["elitePort"] = "Port Elite",
                ["pasteHelp"] = "Ctrl+V pour coller le nom de page et le code copies depuis l'espace client.",
                ["openLive"] = "OUVRIR LIVE",
                ["startLive"] = "START LIVE",
                ["stop"] = "STOP",
                ["checkConfig"] = "CONTROLER CONFIG",
                ["copyModels"] = "COPIER MODELES",
                ["ready"] = "Pret",
                ["closingLive"] = "Fermeture du live...",
                ["starting"] = "Demarrage...",
                ["stoppingLive"] = "Arret du live...",
                ["stopped"] = "Arrete",
                ["missingSlugOpen"] = "Renseigne le nom de page avant d'ouvrir le live.",
                ["openBrowserError"] = "Impossible d'ouvrir le navigateur.",
                ["missingSlugStart"] = "Renseigne le nom de page et le code d'activation.",
                ["missingPdfLogin"] = "Renseigne le nom de page et le code d'activation avant d'envoyer un PDF officiel.",
                ["updateAvailable"] = "Une nouvelle version de l'uploader est disponible.\r\n\r\nVersion installee : {0}\r\nNouvelle version : {1}\r\n\r\nVoulez-vous telecharger l'installateur ?",
                ["officialTitle"] = "MISE EN LIGNE RESULTATS OFFICIELS",
                ["pdfTitle"] = "Titre PDF",
                ["leaveEmpty"] = "laisser vide = nom du fichier",
                ["pdf"] = "PDF",
                ["pdfRequired"] = "fichier PDF requis",
                ["signature"] = "Signature",
                ["placement"] = "Placement signature",
                ["previewPlace"] = "APERÇU / PLACER",
                ["choosePdf"] = "CHOISIR PDF",
                ["destinationHint"] = "Le dossier de destination sera demande au moment de l'envoi. Place la signature avec Apercu / Placer.",
                ["send"] = "ENVOYER",
                ["close"] = "FERMER",
                ["publicMessages"] = "MESSAGES PUBLICS",
                ["messagePlaceholder"] = "Exemple : Safety car en piste. Ralentissez immédiatement.",
                ["urgentMessage"] = "Message urgent (clignotement fort sur les pages publiques)",
                ["tvDuration"] = "Durée d'affichage TV (secondes)",
                ["sendPopup"] = "ENVOYER POPUP",
                ["saveModify"] = "ENREGISTRER / MODIFIER",
                ["removeLive"] = "SUPPRIMER / RETIRER",
                ["saveToken"] = "SAUVER TOKEN",
                ["tokenSaved"] = "Nom de page et token sauvegardés.",
                ["missingMessageLogin"] = "Renseigne puis sauvegarde le nom de page et le token.",
                ["confirmRemove"] = "Retirer le message actuellement affiché sur le Live ?",
                ["confirmation"] = "Confirmation",
                ["messageRemoved"] = "Message retiré du Live.",
                ["messageSent"] = "Message envoyé sur le Live.",
                ["errorPrefix"] = "Erreur : "
            },
            ["en"] = new()
            {
                ["languageTitle"]="Choose language",["languageHint"]="Choose the uploader language.",["language"]="Language",["restartNeeded"]="The language will be applied the next time the uploader starts.",["mainTitle"]="LIVE RESULTS\r\nELITE V3 UPLOADER",["pageName"]="Page name",["activationCode"]="Activation code",["eliteIp"]="Elite IP",["elitePort"]="Elite port",["pasteHelp"]="Ctrl+V to paste the page name and code copied from the client area.",["openLive"]="OPEN LIVE",["startLive"]="START LIVE",["stop"]="STOP",["checkConfig"]="CHECK CONFIG",["copyModels"]="COPY MODELS",["ready"]="Ready",["closingLive"]="Closing live...",["starting"]="Starting...",["stoppingLive"]="Stopping live...",["stopped"]="Stopped",["missingSlugOpen"]="Enter the page name before opening the live page.",["openBrowserError"]="Unable to open the browser.",["missingSlugStart"]="Enter the page name and activation code.",["missingPdfLogin"]="Enter the page name and activation code before sending an official PDF.",["updateAvailable"]="A new uploader version is available.\r\n\r\nInstalled version: {0}\r\nNew version: {1}\r\n\r\nDo you want to download the installer?",["officialTitle"]="OFFICIAL RESULTS UPLOAD",["pdfTitle"]="PDF title",["leaveEmpty"]="leave empty = file name",["pdf"]="PDF",["pdfRequired"]="PDF file required",["signature"]="Signature",["placement"]="Signature placement",["previewPlace"]="PREVIEW / PLACE",["choosePdf"]="CHOOSE PDF",["destinationHint"]="The destination folder will be requested when sending. Place the signature with Preview / Place.",["send"]="SEND",["close"]="CLOSE",["publicMessages"]="PUBLIC MESSAGES",["messagePlaceholder"]="Example: Safety car on track. Slow down immediately.",["urgentMessage"]="Urgent message (strong flashing on public pages)",["tvDuration"]="TV display duration (seconds)",["sendPopup"]="SEND POPUP",["saveModify"]="SAVE / EDIT",["removeLive"]="DELETE / REMOVE",["saveToken"]="SAVE TOKEN",["tokenSaved"]="Page name and token saved.",["missingMessageLogin"]="Enter and save the page name and token.",["confirmRemove"]="Remove the message currently displayed on Live?",["confirmation"]="Confirmation",["messageRemoved"]="Message removed from Live.",["messageSent"]="Message sent to Live.",["errorPrefix"]="Error: "
            },
            ["de"] = new()
            {
                ["languageTitle"]="Sprache wählen",["languageHint"]="Wähle die Sprache des Uploaders.",["language"]="Sprache",["restartNeeded"]="Die Sprache wird beim nächsten Start angewendet.",["mainTitle"]="LIVE RESULTS\r\nELITE V3 UPLOADER",["pageName"]="Seitenname",["activationCode"]="Aktivierungscode",["eliteIp"]="Elite IP",["elitePort"]="Elite Port",["pasteHelp"]="Ctrl+V zum Einfügen von Seitenname und Code aus dem Kundenbereich.",["openLive"]="LIVE ÖFFNEN",["startLive"]="LIVE STARTEN",["stop"]="STOP",["checkConfig"]="CONFIG PRÜFEN",["copyModels"]="MODELLE KOPIEREN",["ready"]="Bereit",["closingLive"]="Live wird geschlossen...",["starting"]="Start...",["stoppingLive"]="Live wird gestoppt...",["stopped"]="Gestoppt",["missingSlugOpen"]="Gib den Seitennamen ein, bevor du die Live-Seite öffnest.",["openBrowserError"]="Browser kann nicht geöffnet werden.",["missingSlugStart"]="Gib Seitenname und Aktivierungscode ein.",["missingPdfLogin"]="Gib Seitenname und Aktivierungscode ein, bevor du ein offizielles PDF sendest.",["updateAvailable"]="Eine neue Uploader-Version ist verfügbar.\r\n\r\nInstallierte Version: {0}\r\nNeue Version: {1}\r\n\r\nInstallationsprogramm herunterladen?",["officialTitle"]="OFFIZIELLE ERGEBNISSE HOCHLADEN",["pdfTitle"]="PDF-Titel",["leaveEmpty"]="leer lassen = Dateiname",["pdf"]="PDF",["pdfRequired"]="PDF-Datei erforderlich",["signature"]="Signatur",["placement"]="Signaturposition",["previewPlace"]="VORSCHAU / PLATZIEREN",["choosePdf"]="PDF WÄHLEN",["destinationHint"]="Der Zielordner wird beim Senden abgefragt. Platziere die Signatur mit Vorschau / Platzieren.",["send"]="SENDEN",["close"]="SCHLIESSEN",["publicMessages"]="ÖFFENTLICHE NACHRICHTEN",["messagePlaceholder"]="Beispiel: Safety-Car auf der Strecke. Sofort verlangsamen.",["urgentMessage"]="Dringende Nachricht (starkes Blinken auf öffentlichen Seiten)",["tvDuration"]="TV-Anzeigedauer (Sekunden)",["sendPopup"]="POPUP SENDEN",["saveModify"]="SPEICHERN / ÄNDERN",["removeLive"]="LÖSCHEN / ENTFERNEN",["saveToken"]="TOKEN SPEICHERN",["tokenSaved"]="Seitenname und Token gespeichert.",["missingMessageLogin"]="Seitenname und Token eingeben und speichern.",["confirmRemove"]="Die aktuell im Live angezeigte Nachricht entfernen?",["confirmation"]="Bestätigung",["messageRemoved"]="Nachricht aus dem Live entfernt.",["messageSent"]="Nachricht an Live gesendet.",["errorPrefix"]="Fehler: "
            },
            ["it"] = new()
            {
                ["languageTitle"]="Scegli lingua",["languageHint"]="Scegli la lingua dell'uploader.",["language"]="Lingua",["restartNeeded"]="La lingua sara applicata al prossimo avvio.",["mainTitle"]="LIVE RESULTS\r\nELITE V3 UPLOADER",["pageName"]="Nome pagina",["activationCode"]="Codice attivazione",["eliteIp"]="IP Elite",["elitePort"]="Porta Elite",["pasteHelp"]="Ctrl+V per incollare nome pagina e codice dall'area cliente.",["openLive"]="APRI LIVE",["startLive"]="AVVIA LIVE",["stop"]="STOP",["checkConfig"]="CONTROLLA CONFIG",["copyModels"]="COPIA MODELLI",["ready"]="Pronto",["closingLive"]="Chiusura live...",["starting"]="Avvio...",["stoppingLive"]="Arresto live...",["stopped"]="Fermato",["missingSlugOpen"]="Inserisci il nome pagina prima di aprire il live.",["openBrowserError"]="Impossibile aprire il browser.",["missingSlugStart"]="Inserisci nome pagina e codice di attivazione.",["missingPdfLogin"]="Inserisci nome pagina e codice prima di inviare un PDF ufficiale.",["updateAvailable"]="E disponibile una nuova versione dell'uploader.\r\n\r\nVersione installata: {0}\r\nNuova versione: {1}\r\n\r\nVuoi scaricare l'installer?",["officialTitle"]="CARICAMENTO RISULTATI UFFICIALI",["pdfTitle"]="Titolo PDF",["leaveEmpty"]="vuoto = nome file",["pdf"]="PDF",["pdfRequired"]="file PDF richiesto",["signature"]="Firma",["placement"]="Posizione firma",["previewPlace"]="ANTEPRIMA / POSIZIONA",["choosePdf"]="SCEGLI PDF",["destinationHint"]="La cartella di destinazione sara richiesta all'invio. Posiziona la firma con Anteprima / Posiziona.",["send"]="INVIA",["close"]="CHIUDI",["publicMessages"]="MESSAGGI PUBBLICI",["messagePlaceholder"]="Esempio: Safety car in pista. Rallentare immediatamente.",["urgentMessage"]="Messaggio urgente (lampeggio forte sulle pagine pubbliche)",["tvDuration"]="Durata visualizzazione TV (secondi)",["sendPopup"]="INVIA POPUP",["saveModify"]="SALVA / MODIFICA",["removeLive"]="ELIMINA / RIMUOVI",["saveToken"]="SALVA TOKEN",["tokenSaved"]="Nome pagina e token salvati.",["missingMessageLogin"]="Inserisci e salva nome pagina e token.",["confirmRemove"]="Rimuovere il messaggio attualmente visualizzato nel Live?",["confirmation"]="Conferma",["messageRemoved"]="Messaggio rimosso dal Live.",["messageSent"]="Messaggio inviato al Live.",["errorPrefix"]="Errore: "
            },
            ["es"] = new()
            {
                ["languageTitle"]="Elegir idioma",["languageHint"]="Elige el idioma del uploader.",["language"]="Idioma",["restartNeeded"]="El idioma se aplicara en el proximo inicio.",["mainTitle"]="LIVE RESULTS\r\nELITE V3 UPLOADER",["pageName"]="Nombre pagina",["activationCode"]="Codigo activacion",["eliteIp"]="IP Elite",["elitePort"]="Puerto Elite",["pasteHelp"]="Ctrl+V para pegar el nombre de pagina y codigo desde el area cliente.",["openLive"]="ABRIR LIVE",["startLive"]="INICIAR LIVE",["stop"]="STOP",["checkConfig"]="COMPROBAR CONFIG",["copyModels"]="COPIAR MODELOS",["ready"]="Listo",["closingLive"]="Cerrando live...",["starting"]="Iniciando...",["stoppingLive"]="Deteniendo live...",["stopped"]="Detenido",["missingSlugOpen"]="Introduce el nombre de pagina antes de abrir el live.",["openBrowserError"]="No se puede abrir el navegador.",["missingSlugStart"]="Introduce nombre de pagina y codigo de activacion.",["missingPdfLogin"]="Introduce nombre de pagina y codigo antes de enviar un PDF oficial.",["updateAvailable"]="Hay una nueva version del uploader disponible.\r\n\r\nVersion instalada: {0}\r\nNueva version: {1}\r\n\r\nDeseas descargar el instalador?",["officialTitle"]="SUBIR RESULTADOS OFICIALES",["pdfTitle"]="Titulo PDF",["leaveEmpty"]="vacio = nombre archivo",["pdf"]="PDF",["pdfRequired"]="archivo PDF requerido",["signature"]="Firma",["placement"]="Posicion firma",["previewPlace"]="VISTA / COLOCAR",["choosePdf"]="ELEGIR PDF",["destinationHint"]="La carpeta destino se pedira al enviar. Coloca la firma con Vista / Colocar.",["send"]="ENVIAR",["close"]="CERRAR",["publicMessages"]="MENSAJES PÚBLICOS",["messagePlaceholder"]="Ejemplo: Safety car en pista. Reduzca la velocidad inmediatamente.",["urgentMessage"]="Mensaje urgente (parpadeo fuerte en páginas públicas)",["tvDuration"]="Duración en TV (segundos)",["sendPopup"]="ENVIAR POPUP",["saveModify"]="GUARDAR / MODIFICAR",["removeLive"]="ELIMINAR / RETIRAR",["saveToken"]="GUARDAR TOKEN",["tokenSaved"]="Nombre de página y token guardados.",["missingMessageLogin"]="Introduce y guarda el nombre de página y el token.",["confirmRemove"]="¿Retirar el mensaje mostrado actualmente en el Live?",["confirmation"]="Confirmación",["messageRemoved"]="Mensaje retirado del Live.",["messageSent"]="Mensaje enviado al Live.",["errorPrefix"]="Error: "
            },
            ["pt"] = new()
            {
                ["languageTitle"]="Escolher idioma",["languageHint"]="Escolha o idioma do uploader.",["language"]="Idioma",["restartNeeded"]="O idioma sera aplicado na proxima inicializacao.",["mainTitle"]="LIVE RESULTS\r\nELITE V3 UPLOADER",["pageName"]="Nome da pagina",["activationCode"]="Codigo de ativacao",["eliteIp"]="IP Elite",["elitePort"]="Porta Elite",["pasteHelp"]="Ctrl+V para colar o nome da pagina e o codigo da area cliente.",["openLive"]="ABRIR LIVE",["startLive"]="INICIAR LIVE",["stop"]="STOP",["checkConfig"]="VERIFICAR CONFIG",["copyModels"]="COPIAR MODELOS",["ready"]="Pronto",["closingLive"]="Fechando live...",["starting"]="Iniciando...",["stoppingLive"]="Parando live...",["stopped"]="Parado",["missingSlugOpen"]="Informe o nome da pagina antes de abrir o live.",["openBrowserError"]="Nao foi possivel abrir o navegador.",["missingSlugStart"]="Informe o nome da pagina e o codigo de ativacao.",["missingPdfLogin"]="Informe o nome da pagina e o codigo antes de enviar um PDF oficial.",["updateAvailable"]="Uma nova versao do uploader esta disponivel.\r\n\r\nVersao instalada: {0}\r\nNova versao: {1}\r\n\r\nDeseja baixar o instalador?",["officialTitle"]="ENVIO DE RESULTADOS OFICIAIS",["pdfTitle"]="Titulo PDF",["leaveEmpty"]="vazio = nome do arquivo",["pdf"]="PDF",["pdfRequired"]="arquivo PDF obrigatorio",["signature"]="Assinatura",["placement"]="Posicao assinatura",["previewPlace"]="PREVER / POSICIONAR",["choosePdf"]="ESCOLHER PDF",["destinationHint"]="A pasta de destino sera solicitada ao enviar. Posicione a assinatura com Prever / Posicionar.",["send"]="ENVIAR",["close"]="FECHAR",["publicMessages"]="MENSAGENS PÚBLICAS",["messagePlaceholder"]="Exemplo: Safety car na pista. Reduza imediatamente.",["urgentMessage"]="Mensagem urgente (piscar forte nas páginas públicas)",["tvDuration"]="Duração na TV (segundos)",["sendPopup"]="ENVIAR POPUP",["saveModify"]="GUARDAR / MODIFICAR",["removeLive"]="APAGAR / RETIRAR",["saveToken"]="GUARDAR TOKEN",["tokenSaved"]="Nome da página e token guardados.",["missingMessageLogin"]="Informe e guarde o nome da página e o token.",["confirmRemove"]="Retirar a mensagem atualmente exibida no Live?",["confirmation"]="Confirmação",["messageRemoved"]="Mensagem retirada do Live.",["messageSent"]="Mensagem enviada ao Live.",["errorPrefix"]="Erro: "
            },
            ["zh"] = new()
            {
                ["languageTitle"]="选择语言",
                ["languageHint"]="请选择上传器语言。",
                ["language"]="语言",
                ["restartNeeded"]="语言将在下次启动时生效。",
                ["mainTitle"]="实时成绩\r\nELITE V3 上传器",
                ["pageName"]="页面名称",
                ["activationCode"]="激活码",
                ["eliteIp"]="Elite IP",
                ["elitePort"]="Elite 端口",
                ["pasteHelp"]="Ctrl+V 粘贴从客户空间复制的页面名称和代码。",
                ["openLive"]="打开直播",
                ["startLive"]="开始直播",
                ["stop"]="停止",
                ["checkConfig"]="检查配置",
                ["copyModels"]="复制模板",
                ["ready"]="就绪",
                ["closingLive"]="正在关闭直播...",
                ["starting"]="正在启动...",
                ["stoppingLive"]="正在停止直播...",
                ["stopped"]="已停止",
                ["missingSlugOpen"]="打开直播前请输入页面名称。",
                ["openBrowserError"]="无法打开浏览器。",
                ["missingSlugStart"]="请输入页面名称和激活码。",
                ["missingPdfLogin"]="发送官方 PDF 前请输入页面名称和激活码。",
                ["updateAvailable"]="上传器有新版本。\r\n\r\n当前版本：{0}\r\n新版本：{1}\r\n\r\n是否下载安装程序？",
                ["officialTitle"]="上传官方成绩 PDF",
                ["pdfTitle"]="PDF 标题",
                ["leaveEmpty"]="留空 = 文件名",
                ["pdf"]="PDF",
                ["pdfRequired"]="需要 PDF 文件",
                ["signature"]="签名",
                ["placement"]="签名位置",
                ["previewPlace"]="预览 / 放置",
                ["choosePdf"]="选择 PDF",
                ["destinationHint"]="发送时将选择目标文件夹。使用预览 / 放置来定位签名。",
                ["send"]="发送",
                ["close"]="关闭",
                ["publicMessages"]="公共消息",
                ["messagePlaceholder"]="示例：安全车在赛道上，请立即减速。",
                ["urgentMessage"]="紧急消息（公共页面强烈闪烁）",
                ["tvDuration"]="电视显示时长（秒）",
                ["sendPopup"]="发送弹窗",
                ["saveModify"]="保存 / 修改",
                ["removeLive"]="删除 / 移除",
                ["saveToken"]="保存令牌",
                ["tokenSaved"]="页面名称和令牌已保存。",
                ["missingMessageLogin"]="请输入并保存页面名称和令牌。",
                ["confirmRemove"]="是否移除直播中当前显示的消息？",
                ["confirmation"]="确认",
                ["messageRemoved"]="消息已从直播中移除。",
                ["messageSent"]="消息已发送到直播。",
                ["errorPrefix"]="错误："
            }
        };

        /// <summary>
        /// Starts as French and accepts any string; nothing validates it when it is set, so an
        /// unknown code is only corrected during each lookup and the property itself keeps whatever
        /// was assigned.
        /// </summary>
        public static string Current { get; set; } = "fr";

        /// <summary>
        /// Uses the operating system's UI language when it is one of the supported codes, otherwise
        /// English: a German UI yields "de", while a Japanese UI or the invariant culture (whose
        /// two-letter name is "iv") yields "en".
        /// </summary>
        public static string Detect()
        {
            // Lower-cased because the comparison below is an exact, case-sensitive string
            // equality.
            string two = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            return Languages.Any(lang => lang.Code == two) ? two : "en";
        }
        /// <summary>
        /// Maps any stored or user-supplied code to a supported one: blank input and unknown codes
        /// fall back to Detect, and region suffixes are dropped only for Chinese. So "  EN "
        /// becomes "en" and "zh-TW" becomes "zh", but "fr-FR" does not match "fr" and resolves
        /// through Detect instead.
        /// </summary>
        public static string Normalize(string? code)
        {
            // Covers null, empty and whitespace-only values before Trim is called on the string.
            if (string.IsNullOrWhiteSpace(code))
                return Detect();
            string normalized = code.Trim().ToLowerInvariant();
            // Handles Chinese culture names such as "zh-Hans" or "zh-CN", which would otherwise
            // fail the exact match below.
            if (normalized.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
                return "zh";
            // Any other value must equal a code exactly after trimming and lower-casing.
            return Languages.Any(lang => lang.Code == normalized) ? normalized : Detect();
        }
        /// <summary>
        /// Resolves a key in three steps: the table of the normalised current language, then the
        /// English table, then the key text itself. A missing translation therefore shows English,
        /// and a key absent everywhere shows its own name rather than throwing.
        /// </summary>
        public static string T(string key)
        {
            // Normalising on every call means an invalid Current is silently replaced by the
            // detected language without changing the property.
            string lang = Normalize(Current);
            // Texts is only indexed directly for "en", which is present in the initializer, so the
            // fallback never throws a missing-key exception.
            return Texts.TryGetValue(lang, out var values) && values.TryGetValue(key, out var value)
                ? value
                : Texts["en"].TryGetValue(key, out var fallback) ? fallback : key;
        }
        /// <summary>
        /// Looks up the template through the single-argument overload, then fills it with the
        /// current culture, so numbers and dates in the arguments use local formatting.
        /// T("updateAvailable", "1.2", "1.3") puts "1.2" into {0} and "1.3" into {1}; extra
        /// arguments are ignored, while a placeholder index beyond the arguments makes
        /// string.Format throw FormatException.
        /// </summary>
        public static string T(string key, params object[] args)
            => string.Format(System.Globalization.CultureInfo.CurrentCulture, T(key), args);
    }
}
