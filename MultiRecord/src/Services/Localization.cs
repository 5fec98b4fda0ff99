/*
 * Provides the interface text for six languages through one static lookup, keyed first by language
 * and then by a dotted text key such as main.start. The Spanish and English tables are written out
 * in full in the field initializer. The static constructor builds the other four from partial
 * tables and copies in the Spanish text for every key they lack. SetLanguage changes the shared
 * Current language and raises LanguageChanged. T reads Current on each call and falls back from
 * the current table to Spanish, then to the key itself, formatting placeholders with the invariant
 * culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MultiRecord.Models;

namespace MultiRecord.Services;

/// <summary>
/// Static holder for all text and for the language state; nothing is instantiated. The runtime runs
/// the explicit static constructor before any member is first used, so callers only ever see the
/// completed tables. Field initializers run in source order before the constructor body, so Texts
/// already holds the Spanish table when AddLanguage reads it to fill gaps. Every member is shared
/// by the whole process, so one SetLanguage call changes the text that every later call to T
/// returns, on any thread.
/// </summary>
public static class Localization
{
    /// <summary>
    /// Maps each language to its key-to-text table. Spanish is the reference: its keys decide what
    /// AddLanguage copies into the four partial languages, and T falls back to it. The four empty
    /// Ordinal tables at the end only reserve slots; the static constructor replaces each before
    /// any member can be used. Entries use indexer syntax, so a key written twice in one table does
    /// not throw and the later value wins. Placeholders such as {0} or {1:0.0} must keep the same
    /// indices in every language, because callers pass one argument list whatever language is
    /// current.
    /// </summary>
    private static readonly Dictionary<AppLanguage, Dictionary<string, string>> Texts = new()
    {
        [AppLanguage.Spanish] = new(StringComparer.Ordinal)
        {
            ["language.selector"] = "Idioma", ["language.spanish"] = "Español", ["language.english"] = "Inglés",
            ["language.portuguese"] = "Portugués", ["language.french"] = "Francés", ["language.italian"] = "Italiano",
            ["language.chinese"] = "Chino simplificado",
            ["main.subtitle"] = "Tus ventanas. Cada una en su video.", ["main.settings"] = "Configuración",
            ["main.recordingSpace"] = "Tu espacio de grabación", ["main.activeCount"] = "Grabaciones activas: {0}/{1}",
            ["main.startAll"] = "▶  Iniciar todas", ["main.stopAll"] = "■  Detener todas", ["main.add"] = "＋  Agregar grabación",
            ["main.banner"] = "Elige una ventana o dibuja una zona para comenzar.",
            ["main.emptyTitle"] = "Un archivo por cada fuente",
            ["main.emptyDescription"] = "Graba hasta dos ventanas, zonas o pestañas a la vez.\nAgrega tus fuentes, elige la calidad y pulsa Iniciar todas.",
            ["main.emptyBrowser"] = "Para pestañas independientes, usa Conectar navegador.",
            ["main.start"] = "Iniciar", ["main.pause"] = "Pausar", ["main.resume"] = "Reanudar", ["main.stop"] = "Detener",
            ["main.editTooltip"] = "Configuración individual", ["main.removeTooltip"] = "Quitar tarjeta", ["main.micVolume"] = "Volumen del micrófono",
            ["main.clip"] = "Recortar video", ["main.connectBrowser"] = "Conectar navegador", ["main.recover"] = "Recuperar", ["main.openFolder"] = "Abrir carpeta",
            ["main.free"] = "Free", ["main.pro"] = "Pro", ["main.footer"] = "MP4 · {0}: iniciar/detener · Ctrl+Shift+F10: detener",
            ["main.diskUnavailable"] = "El espacio disponible se comprobará al iniciar.",
            ["main.diskSummary"] = "Disco: {0:0.0} GB libres · Referencia total: ≈ {1:0.0} GB/h",
            ["main.highLoad"] = "Varias fuentes a 60 FPS: carga elevada.",
            ["session.window"] = "VENTANA", ["session.region"] = "ZONA RECTANGULAR", ["session.tab"] = "PESTAÑA",
            ["session.tabPreview"] = "Pestaña conectada · vista previa en el navegador",
            ["session.preview"] = "Vista previa reducida · el archivo conserva la calidad elegida",
            ["session.encoderStarting"] = "El codificador se elige al iniciar", ["session.encoder"] = "Codificador: {0}",
            ["session.micMuted"] = "Micrófono silenciado", ["session.ready"] = "Preparada", ["session.preparing"] = "Preparando…",
            ["session.recording"] = "● Grabando", ["session.paused"] = "En pausa", ["session.saving"] = "Guardando…",
            ["session.saved"] = "Guardada", ["session.error"] = "Se detuvo con un error",
            ["session.convert"] = "Convirtiendo la pestaña a MP4: {0:0} %. Puede tardar con videos largos.",
            ["session.mute"] = "Silenciar mic.", ["session.unmute"] = "Activar mic.",
            ["audio.none"] = "Sin audio", ["audio.tab"] = "Audio de esta pestaña", ["audio.system"] = "Audio del sistema",
            ["audio.microphone"] = "Micrófono", ["audio.both"] = "Sistema + micrófono",
            ["quality.low"] = "Baja · 720p / 30 FPS", ["quality.medium"] = "Media · 1080p / 30 FPS", ["quality.high"] = "Alta · 1080p / 60 FPS",
            ["quality.qhd30"] = "QHD · 1440p / 30 FPS", ["quality.qhd60"] = "QHD · 1440p / 60 FPS",
            ["quality.uhd30"] = "Ultra · 2160p / 30 FPS", ["quality.uhd60"] = "Ultra · 2160p / 60 FPS",
            ["quality.original"] = "Original · resolución capturada / 30 FPS",
            ["quality.warning.qhd30"] = "QHD conserva más detalle que Full HD y puede consumir bastante GPU, memoria y disco.",
            ["quality.warning.qhd60"] = "QHD a 60 FPS exige bastante GPU y disco. Con dos fuentes puede ser necesario reducir la calidad.",
            ["quality.warning.uhd30"] = "2160p/4K puede consumir muchos recursos y producir archivos grandes. Comprueba tu codificador y espacio disponible.",
            ["quality.warning.uhd60"] = "2160p/60 FPS es la opción más exigente. Puede no ser adecuada para dos grabaciones simultáneas.",
            ["quality.warning.high"] = "1080p a 60 FPS puede consumir bastantes recursos al grabar varias fuentes.",
            ["quality.warning.original"] = "Original conserva la resolución capturada y puede producir archivos grandes.",
            ["source.title"] = "Agregar grabación", ["source.prepare"] = "Prepara tu grabación",
            ["source.select"] = "Selecciona exactamente lo que quieres grabar.", ["source.window"] = "Ventana de una aplicación",
            ["source.region"] = "Zona rectangular del monitor", ["source.tab"] = "Pestaña del navegador · Edge / Chrome", ["source.fullscreen"] = "Pantalla completa del monitor", ["source.search"] = "Buscar por aplicación o título",
            ["source.tabs"] = "Pestañas autorizadas", ["source.connect"] = "Conectar navegador",
            ["source.refreshNow"] = "Actualizar ahora",
            ["source.tabsHelp"] = "La lista se actualiza sola. En Edge o Chrome, activa la pestaña y pulsa la extensión para autorizarla. Luego selecciónala aquí y guarda la fuente. Cada pestaña necesita esa autorización del navegador.",
            ["source.windows"] = "Ventanas abiertas", ["source.refresh"] = "Actualizar",
            ["source.windowHelp"] = "Aquí se selecciona la ventana completa, incluida la pestaña visible del navegador. Para grabar pestañas independientes de una misma ventana, cambia el tipo de fuente a Pestaña del navegador.",
            ["source.monitor"] = "Monitor", ["source.draw"] = "Dibujar / volver a seleccionar zona",
            ["source.noneRegion"] = "Ninguna zona seleccionada", ["source.videoQuality"] = "Calidad de video",
            ["source.audio"] = "Audio", ["source.microphone"] = "Micrófono", ["source.testMic"] = "Probar micrófono",
            ["source.stopTest"] = "Detener prueba",
            ["source.speak"] = "Habla: el medidor debe moverse. La prueba termina en 6 segundos.",
            ["source.micMissing"] = "No se detecta un micrófono. Conecta uno o selecciona solo audio del sistema.",
            ["source.volume"] = "Volumen del micrófono", ["source.cancel"] = "Cancelar", ["source.save"] = "Guardar fuente",
            ["source.selectError"] = "Selecciona una ventana, una pestaña autorizada, una pantalla completa o dibuja una zona.",
            ["source.micError"] = "El micrófono no está disponible. Elige otro modo de audio.",
            ["source.fullscreenInfo"] = "Pantalla completa · {0} × {1} px · Posición {2}, {3}",
            ["source.regionInfo"] = "{0} × {1} px · Posición {2}, {3}",
            ["source.output"] = "Salida: {0} × {1} · {2} FPS\n{3}",
            ["source.sourceApprox"] = "\nFuente aproximada: {0} × {1}.",
            ["source.upscaled"] = " La salida se ampliará: no añade detalle a la fuente.",
            ["settings.title"] = "Configuración", ["settings.heading"] = "A tu manera", ["settings.folder"] = "Carpeta de grabaciones", ["settings.chooseFolder"] = "Elegir carpeta",
            ["settings.folderDialog"] = "Carpeta para guardar grabaciones", ["settings.pattern"] = "Formato del nombre (sin .mp4)", ["settings.patternHelp"] = "Incluye {fecha}, {hora}, {nombre} y {numero}.",
            ["settings.autoStart"] = "Iniciar automáticamente las fuentes guardadas al abrir",
            ["settings.savedWindows"] = "Las ventanas guardadas se verifican al abrir. Si ya no existen, selecciónalas de nuevo.",
            ["settings.tray"] = "Minimizar a la bandeja del sistema",
            ["settings.openFolder"] = "Abrir carpeta al terminar", ["settings.previews"] = "Mostrar vistas previas", ["settings.theme"] = "Tema de la interfaz", ["settings.hotkey"] = "Atajo global para iniciar o detener todas", ["settings.quickStop"] = "Detención rápida: Ctrl+Shift+F10",
            ["settings.light"] = "Claro", ["settings.dark"] = "Oscuro", ["settings.system"] = "Usar configuración de Windows", ["settings.cancel"] = "Cancelar", ["settings.save"] = "Guardar",
            ["license.welcome"] = "Bienvenido a MultiRecord", ["license.account"] = "Tu cuenta y licencia",
            ["license.signInHeading"] = "Entra con tu cuenta de Google", ["license.accountHeading"] = "Tu cuenta de MultiRecord",
            ["license.linked"] = "Tu licencia queda vinculada a tu cuenta. Al iniciar sesión con la misma cuenta en otro PC, MultiRecord recupera tu edición automáticamente.",
            ["license.signIn"] = "Iniciar sesión con Google", ["license.changeAccount"] = "Cambiar cuenta de Google",
            ["license.refresh"] = "Actualizar mi licencia",
            ["license.waiting"] = "Completa el acceso en tu navegador. Esperando a Google…",
            ["license.signedIn"] = "Sesión iniciada. Tu cuenta está lista.", ["license.updated"] = "Cuenta y edición actualizadas.",
            ["license.activate"] = "Activar una licencia",
            ["license.pasteHelp"] = "Pega la clave que recibiste. Se vinculará a la cuenta indicada arriba. Solo necesitas hacerlo una vez.",
            ["license.load"] = "Cargar archivo de licencia", ["license.link"] = "Vincular licencia a mi cuenta",
            ["license.verify"] = "Verificando y vinculando la licencia…",
            ["license.linkedStatus"] = "Licencia vinculada. Usa esta misma cuenta en tus otros equipos para recuperar Pro.",
            ["license.enter"] = "Entrar a MultiRecord", ["license.done"] = "Listo", ["license.noAccount"] = "Todavía no has iniciado sesión",
            ["license.summary"] = "Free: 2 grabaciones y recorte básico. Pro: 6 grabaciones y editor completo. La cuenta se recuerda de forma segura en este usuario de Windows.",
            ["license.cancelled"] = "Inicio de sesión cancelado.",
            ["license.operationError"] = "No se completó la operación: {0}",
            ["license.fileFilter"] = "Licencia MultiRecord|*.mrlicense;*.txt",
            ["license.tooLarge"] = "El archivo es demasiado grande para una licencia.",
            ["license.pasteFirst"] = "Pega primero tu clave de licencia.",
            ["browser.title"] = "Conectar Edge / Chrome", ["browser.heading"] = "Grabar pestañas por separado",
            ["browser.instructions"] = "Primera vez\n1. Abre la página de instalación y agrega MultiRecord a Edge o Chrome desde la tienda.\n2. Fija MultiRecord en la barra y pega el código de vinculación una sola vez. La extensión lo recuerda en este perfil.\n\nPara cada grabación\n1. Activa la pestaña que quieres capturar y pulsa la extensión → «Autorizar esta pestaña». El navegador mostrará su indicador.\n2. En MultiRecord pulsa «Agregar grabación» → «Pestaña del navegador». La lista se actualiza sola; selecciona la pestaña y guarda la fuente. Repite con las demás y pulsa «Iniciar todas».",
            ["browser.status"] = "El video se transmite solo a MultiRecord en este equipo; no se carga a internet. La captura empieza únicamente cuando autorizas cada pestaña.",
            ["browser.unavailable"] = "Conexión no disponible", ["browser.copy"] = "Copiar código de vinculación", ["browser.copied"] = "Código copiado.", ["browser.open"] = "Abrir página de instalación",
            ["browser.compatible"] = "Compatible con navegadores Chromium que admitan tabCapture y offscreen (base Chromium 116 o posterior). Las páginas internas y el contenido protegido pueden impedir la captura. Para volver a grabar una pestaña detenida, autorízala y agrégala nuevamente.",
            ["region.drag"] = "Arrastra para dibujar una zona", ["region.confirm"] = "Confirmar", ["region.cancel"] = "Cancelar", ["region.redraw"] = "Puedes volver a dibujar",
            ["dialog.close"] = "Cerrar", ["dialog.activate"] = "Activar licencia", ["dialog.limitTitle"] = "Límite de grabaciones",
            ["dialog.limitMessage"] = "La versión gratuita permite dos grabaciones simultáneas. Activa una licencia para preparar y grabar más fuentes.",
            ["dialog.errorTitle"] = "MultiRecord encontró un problema"
        },
        [AppLanguage.English] = new(StringComparer.Ordinal)
        {
            ["language.selector"] = "Language", ["language.spanish"] = "Spanish", ["language.english"] = "English",
            ["language.portuguese"] = "Portuguese", ["language.french"] = "French", ["language.italian"] = "Italian",
            ["language.chinese"] = "Simplified Chinese",
            ["main.subtitle"] = "Your windows. Each one in its own video.", ["main.settings"] = "Settings",
            ["main.recordingSpace"] = "Your recording space", ["main.activeCount"] = "Active recordings: {0}/{1}",
            ["main.startAll"] = "▶  Start all", ["main.stopAll"] = "■  Stop all", ["main.add"] = "＋  Add recording",
            ["main.banner"] = "Choose a window or draw a region to get started.",
            ["main.emptyTitle"] = "One file per source",
            ["main.emptyDescription"] = "Record up to two windows, regions, or tabs at once.\nAdd your sources, choose the quality, and press Start all.",
            ["main.emptyBrowser"] = "For independent tabs, use Connect browser.",
            ["main.start"] = "Start", ["main.pause"] = "Pause", ["main.resume"] = "Resume", ["main.stop"] = "Stop",
            ["main.editTooltip"] = "Individual settings", ["main.removeTooltip"] = "Remove card", ["main.micVolume"] = "Microphone volume",
            ["main.clip"] = "Trim video", ["main.connectBrowser"] = "Connect browser", ["main.recover"] = "Recover", ["main.openFolder"] = "Open folder",
            ["main.free"] = "Free", ["main.pro"] = "Pro", ["main.footer"] = "MP4 · {0}: start/stop · Ctrl+Shift+F10: stop",
            ["main.diskUnavailable"] = "Available space will be checked when recording starts.",
            ["main.diskSummary"] = "Disk: {0:0.0} GB free · Total reference: ≈ {1:0.0} GB/h",
            ["main.highLoad"] = "Several 60 FPS sources: high load.",
            ["session.window"] = "WINDOW", ["session.region"] = "RECTANGULAR REGION", ["session.tab"] = "TAB",
            ["session.tabPreview"] = "Connected tab · preview in browser",
            ["session.preview"] = "Reduced preview · the file keeps the selected quality",
            ["session.encoderStarting"] = "Encoder is selected when starting", ["session.encoder"] = "Encoder: {0}",
            ["session.micMuted"] = "Microphone muted", ["session.ready"] = "Ready", ["session.preparing"] = "Preparing…",
            ["session.recording"] = "● Recording", ["session.paused"] = "Paused", ["session.saving"] = "Saving…",
            ["session.saved"] = "Saved", ["session.error"] = "Stopped with an error",
            ["session.convert"] = "Converting tab to MP4: {0:0} %. Long videos may take a while.",
            ["session.mute"] = "Mute mic.", ["session.unmute"] = "Unmute mic.",
            ["audio.none"] = "No audio", ["audio.tab"] = "Audio from this tab", ["audio.system"] = "System audio",
            ["audio.microphone"] = "Microphone", ["audio.both"] = "System + microphone",
            ["quality.low"] = "Low · 720p / 30 FPS", ["quality.medium"] = "Medium · 1080p / 30 FPS", ["quality.high"] = "High · 1080p / 60 FPS",
            ["quality.qhd30"] = "QHD · 1440p / 30 FPS", ["quality.qhd60"] = "QHD · 1440p / 60 FPS",
            ["quality.uhd30"] = "Ultra · 2160p / 30 FPS", ["quality.uhd60"] = "Ultra · 2160p / 60 FPS",
            ["quality.original"] = "Original · captured resolution / 30 FPS",
            ["quality.warning.qhd30"] = "QHD keeps more detail than Full HD and may use significant GPU, memory, and disk.",
            ["quality.warning.qhd60"] = "QHD at 60 FPS requires significant GPU and disk. With two sources you may need to lower quality.",
            ["quality.warning.uhd30"] = "2160p/4K can use many resources and create large files. Check your encoder and free space.",
            ["quality.warning.uhd60"] = "2160p/60 FPS is the most demanding option. It may not suit two simultaneous recordings.",
            ["quality.warning.high"] = "1080p at 60 FPS can use substantial resources when recording multiple sources.",
            ["quality.warning.original"] = "Original keeps the captured resolution and may create large files.",
            ["source.title"] = "Add recording", ["source.prepare"] = "Prepare your recording",
            ["source.select"] = "Select exactly what you want to record.", ["source.window"] = "Application window",
            ["source.region"] = "Rectangular monitor region", ["source.tab"] = "Browser tab · Edge / Chrome", ["source.fullscreen"] = "Full monitor screen", ["source.search"] = "Search by application or title",
            ["source.tabs"] = "Authorized tabs", ["source.connect"] = "Connect browser", ["source.refreshNow"] = "Refresh now",
            ["source.tabsHelp"] = "The list refreshes automatically. In Edge or Chrome, activate the tab and press the extension to authorize it. Select it here and save the source. Each tab needs browser authorization.",
            ["source.windows"] = "Open windows", ["source.refresh"] = "Refresh",
            ["source.windowHelp"] = "This selects the full window, including the visible browser tab. To record independent tabs from one window, change the source type to Browser tab.",
            ["source.monitor"] = "Monitor", ["source.draw"] = "Draw / select region again",
            ["source.noneRegion"] = "No region selected", ["source.videoQuality"] = "Video quality", ["source.audio"] = "Audio",
            ["source.microphone"] = "Microphone", ["source.testMic"] = "Test microphone", ["source.stopTest"] = "Stop test",
            ["source.speak"] = "Speak: the meter should move. The test ends in 6 seconds.",
            ["source.micMissing"] = "No microphone detected. Connect one or select system audio only.",
            ["source.volume"] = "Microphone volume", ["source.cancel"] = "Cancel", ["source.save"] = "Save source",
            ["source.selectError"] = "Select a window, an authorized tab, a full screen, or draw a region.",
            ["source.micError"] = "The microphone is unavailable. Choose another audio mode.",
            ["source.fullscreenInfo"] = "Full screen · {0} × {1} px · Position {2}, {3}",
            ["source.regionInfo"] = "{0} × {1} px · Position {2}, {3}",
            ["source.output"] = "Output: {0} × {1} · {2} FPS\n{3}",
            ["source.sourceApprox"] = "\nApproximate source: {0} × {1}.",
            ["source.upscaled"] = " The output will be upscaled: this does not add source detail.",
            ["settings.title"] = "Settings", ["settings.heading"] = "Make it yours", ["settings.folder"] = "Recording folder", ["settings.chooseFolder"] = "Choose folder",
            ["settings.folderDialog"] = "Folder for saved recordings", ["settings.pattern"] = "Name format (without .mp4)", ["settings.patternHelp"] = "Includes {fecha}, {hora}, {nombre}, and {numero}.",
            ["settings.autoStart"] = "Automatically start saved sources when opening",
            ["settings.savedWindows"] = "Saved windows are checked on startup. If they no longer exist, select them again.",
            ["settings.tray"] = "Minimize to system tray",
            ["settings.openFolder"] = "Open folder when finished", ["settings.previews"] = "Show previews", ["settings.theme"] = "Interface theme", ["settings.hotkey"] = "Global shortcut to start or stop all", ["settings.quickStop"] = "Quick stop: Ctrl+Shift+F10",
            ["settings.light"] = "Light", ["settings.dark"] = "Dark", ["settings.system"] = "Use Windows setting", ["settings.cancel"] = "Cancel", ["settings.save"] = "Save",
            ["license.welcome"] = "Welcome to MultiRecord", ["license.account"] = "Your account and license",
            ["license.signInHeading"] = "Sign in with your Google account", ["license.accountHeading"] = "Your MultiRecord account",
            ["license.linked"] = "Your license is linked to your account. Sign in with the same account on another PC to recover your edition automatically.",
            ["license.signIn"] = "Sign in with Google", ["license.changeAccount"] = "Change Google account",
            ["license.refresh"] = "Refresh my license",
            ["license.waiting"] = "Complete sign-in in your browser. Waiting for Google…",
            ["license.signedIn"] = "Signed in. Your account is ready.", ["license.updated"] = "Account and edition updated.",
            ["license.activate"] = "Activate a license",
            ["license.pasteHelp"] = "Paste the key you received. It will be linked to the account above. You only need to do this once.",
            ["license.load"] = "Load license file", ["license.link"] = "Link license to my account",
            ["license.verify"] = "Verifying and linking the license…",
            ["license.linkedStatus"] = "License linked. Use this same account on your other computers to recover Pro.",
            ["license.enter"] = "Enter MultiRecord", ["license.done"] = "Done", ["license.noAccount"] = "You are not signed in yet",
            ["license.summary"] = "Free: 2 recordings and basic trimming. Pro: 6 recordings and the full editor. The account is securely remembered for this Windows user.",
            ["license.cancelled"] = "Sign-in cancelled.",
            ["license.operationError"] = "The operation did not complete: {0}",
            ["license.fileFilter"] = "MultiRecord license|*.mrlicense;*.txt",
            ["license.tooLarge"] = "The license file is too large.",
            ["license.pasteFirst"] = "Paste your license key first.",
            ["browser.title"] = "Connect Edge / Chrome", ["browser.heading"] = "Record tabs separately",
            ["browser.instructions"] = "First time\n1. Open the installation page and add MultiRecord to Edge or Chrome from the store.\n2. Pin MultiRecord and paste the pairing code once. The extension remembers it in this profile.\n\nFor each recording\n1. Activate the tab you want to capture and press the extension → «Authorize this tab». The browser will show its indicator.\n2. In MultiRecord press «Add recording» → «Browser tab». The list refreshes automatically; select the tab and save the source. Repeat for other tabs and press «Start all».",
            ["browser.status"] = "Video is sent only to MultiRecord on this computer; it is not uploaded. Capture starts only after you authorize each tab.",
            ["browser.unavailable"] = "Connection unavailable", ["browser.copy"] = "Copy pairing code", ["browser.copied"] = "Code copied.", ["browser.open"] = "Open installation page",
            ["browser.compatible"] = "Compatible with Chromium browsers supporting tabCapture and offscreen (Chromium 116 or later). Internal pages and protected content may prevent capture. To record a stopped tab again, authorize and add it again.",
            ["region.drag"] = "Drag to draw a region", ["region.confirm"] = "Confirm", ["region.cancel"] = "Cancel", ["region.redraw"] = "You can draw again",
            ["dialog.close"] = "Close", ["dialog.activate"] = "Activate license", ["dialog.limitTitle"] = "Recording limit",
            ["dialog.limitMessage"] = "The free version allows two simultaneous recordings. Activate a license to prepare and record more sources.",
            ["dialog.errorTitle"] = "MultiRecord found a problem"
        },
        [AppLanguage.Portuguese] = new(StringComparer.Ordinal),
        [AppLanguage.French] = new(StringComparer.Ordinal),
        [AppLanguage.Italian] = new(StringComparer.Ordinal),
        [AppLanguage.ChineseSimplified] = new(StringComparer.Ordinal)
    };
/// <summary>
/// Holds the language that T reads on every call. It starts as Spanish, which is also the fallback
/// language, and only SetLanguage can change it. T reads it on each call rather than once, so text
/// fetched earlier stays in the old language until the caller asks T again. Callers that keep such
/// text learn of a change through LanguageChanged and can then fetch it again.
/// </summary>
public static AppLanguage Current { get; private set; } = AppLanguage.Spanish;
/// <summary>
/// SetLanguage raises this synchronously on the calling thread, and only when Current actually
/// changes. It fires after Current and the culture defaults are updated, so a handler that calls T
/// receives the new language. The sender is always null because the class is static, and the
/// arguments are always EventArgs.Empty, so handlers read Current to learn the new value. With no
/// subscribers, the null-conditional invoke does nothing.
/// </summary>
public static event EventHandler? LanguageChanged;
/// <summary>
/// Fixed list of the six languages in this order: Spanish, English, Portuguese, French, Italian,
/// Simplified Chinese. Both strings in each entry are the same name, written in that language
/// itself, so the list reads the same whatever Current is. The translated names under the
/// language.* keys are a separate set that does change with Current. The six values match the keys
/// of Texts one for one, so any entry taken from here passes the ContainsKey check in SetLanguage
/// without falling back to Spanish.
/// </summary>
public static IReadOnlyList<LanguageOption> Options { get; } =
[
    new(AppLanguage.Spanish, "Español", "Español"), new(AppLanguage.English, "English", "English"),
    new(AppLanguage.Portuguese, "Português", "Português"), new(AppLanguage.French, "Français", "Français"),
    new(AppLanguage.Italian, "Italiano", "Italiano"), new(AppLanguage.ChineseSimplified, "简体中文", "简体中文")
];

    /// <summary>
    /// Completes the four partial languages. Each AddLanguage call receives a freshly built table
    /// holding only that language's own translations and, before storing it, copies in the Spanish
    /// text for every key it lacks. The order of the four calls does not matter, because each one
    /// reads only the Spanish table and none of them changes it. Afterwards every table built here
    /// contains every Spanish key. For these languages, T's Spanish fallback therefore never finds
    /// anything new, and a key that Spanish lacks comes back as the key itself.
    /// </summary>
    static Localization()
    {
        // Portuguese translations. Keys not listed here come from the Spanish table through
        // AddLanguage, so they appear in Spanish when Portuguese is selected. Examples are
        // audio.tab, every quality.* label and warning, source.output and the other size texts,
        // license.cancelled, and browser.instructions. This dictionary uses the default string
        // comparer instead of the Ordinal one in the reserved slot; both match keys character by
        // character, so lookups behave the same. A translation added here for any key replaces the
        // Spanish copy, because TryAdd never overwrites an entry that already exists.
        AddLanguage(AppLanguage.Portuguese, new Dictionary<string, string>
        {
            ["language.selector"] = "Idioma", ["language.spanish"] = "Espanhol", ["language.english"] = "Inglês",
            ["language.portuguese"] = "Português", ["language.french"] = "Francês", ["language.italian"] = "Italiano", ["language.chinese"] = "Chinês simplificado",
            ["main.subtitle"] = "Suas janelas. Cada uma em seu vídeo.", ["main.settings"] = "Configurações",
            ["main.recordingSpace"] = "Seu espaço de gravação", ["main.activeCount"] = "Gravações ativas: {0}/{1}",
            ["main.startAll"] = "▶  Iniciar todas", ["main.stopAll"] = "■  Parar todas", ["main.add"] = "＋  Adicionar gravação",
            ["main.banner"] = "Escolha uma janela ou desenhe uma área para começar.", ["main.emptyTitle"] = "Um arquivo por fonte",
            ["main.emptyDescription"] = "Grave até duas janelas, áreas ou abas ao mesmo tempo.\nAdicione suas fontes, escolha a qualidade e pressione Iniciar todas.", ["main.emptyBrowser"] = "Para abas independentes, use Conectar navegador.",
            ["main.start"] = "Iniciar", ["main.pause"] = "Pausar", ["main.resume"] = "Continuar", ["main.stop"] = "Parar",
            ["main.editTooltip"] = "Configuração individual", ["main.removeTooltip"] = "Remover cartão", ["main.micVolume"] = "Volume do microfone",
            ["main.clip"] = "Recortar vídeo", ["main.connectBrowser"] = "Conectar navegador", ["main.recover"] = "Recuperar", ["main.openFolder"] = "Abrir pasta",
            ["main.free"] = "Free", ["main.pro"] = "Pro", ["main.footer"] = "MP4 · {0}: iniciar/parar · Ctrl+Shift+F10: parar",
            ["main.diskUnavailable"] = "O espaço disponível será verificado ao iniciar.",
            ["main.diskSummary"] = "Disco: {0:0.0} GB livres · Referência total: ≈ {1:0.0} GB/h",
            ["main.highLoad"] = "Várias fontes a 60 FPS: carga alta.",
            ["session.window"] = "JANELA", ["session.region"] = "ÁREA RETANGULAR", ["session.tab"] = "ABA",
            ["session.tabPreview"] = "Aba conectada · pré-visualização no navegador",
            ["session.preview"] = "Pré-visualização reduzida · o arquivo mantém a qualidade escolhida",
            ["session.encoderStarting"] = "O codificador é escolhido ao iniciar", ["session.encoder"] = "Codificador: {0}",
            ["session.micMuted"] = "Microfone silenciado", ["session.ready"] = "Preparada", ["session.preparing"] = "Preparando…",
            ["session.recording"] = "● Gravando", ["session.paused"] = "Pausada", ["session.saving"] = "Salvando…",
            ["session.saved"] = "Salva", ["session.error"] = "Parou com um erro",
            ["session.convert"] = "Convertendo a aba para MP4: {0:0} %. Vídeos longos podem demorar.",
            ["session.mute"] = "Silenciar mic.", ["session.unmute"] = "Ativar mic.",
            ["audio.none"] = "Sem áudio", ["audio.system"] = "Áudio do sistema", ["audio.microphone"] = "Microfone", ["audio.both"] = "Sistema + microfone",
            ["source.title"] = "Adicionar gravação", ["source.prepare"] = "Prepare sua gravação", ["source.select"] = "Selecione exatamente o que deseja gravar.",
            ["source.window"] = "Janela de aplicativo", ["source.region"] = "Área retangular do monitor", ["source.tab"] = "Aba do navegador · Edge / Chrome", ["source.fullscreen"] = "Tela cheia do monitor", ["source.search"] = "Buscar por aplicativo ou título",
            ["source.tabs"] = "Abas autorizadas", ["source.connect"] = "Conectar navegador",
            ["source.refreshNow"] = "Atualizar agora",
            ["source.tabsHelp"] = "A lista é atualizada automaticamente. No Edge ou Chrome, ative a aba e pressione a extensão para autorizá-la. Depois selecione-a aqui e salve a fonte. Cada aba precisa dessa autorização.",
            ["source.windows"] = "Janelas abertas", ["source.refresh"] = "Atualizar",
            ["source.windowHelp"] = "Aqui você seleciona a janela completa, incluindo a aba visível do navegador. Para gravar abas independentes, altere o tipo para Aba do navegador.",
            ["source.monitor"] = "Monitor", ["source.draw"] = "Desenhar / selecionar área novamente",
            ["source.noneRegion"] = "Nenhuma área selecionada", ["source.videoQuality"] = "Qualidade do vídeo", ["source.audio"] = "Áudio",
            ["source.microphone"] = "Microfone", ["source.testMic"] = "Testar microfone", ["source.stopTest"] = "Parar teste",
            ["source.speak"] = "Fale: o medidor deve se mover. O teste termina em 6 segundos.",
            ["source.micMissing"] = "Nenhum microfone detectado. Conecte um ou selecione apenas áudio do sistema.",
            ["source.volume"] = "Volume do microfone", ["source.cancel"] = "Cancelar", ["source.save"] = "Salvar fonte",
            ["source.selectError"] = "Selecione uma janela, uma aba autorizada, tela cheia ou desenhe uma área.",
            ["source.micError"] = "O microfone não está disponível. Escolha outro modo de áudio.",
            ["settings.title"] = "Configurações", ["settings.heading"] = "Do seu jeito", ["settings.folder"] = "Pasta de gravações", ["settings.chooseFolder"] = "Escolher pasta",
            ["settings.folderDialog"] = "Pasta para salvar gravações", ["settings.pattern"] = "Formato do nome (sem .mp4)", ["settings.patternHelp"] = "Inclui {fecha}, {hora}, {nombre} e {numero}.",
            ["settings.autoStart"] = "Iniciar automaticamente as fontes salvas ao abrir",
            ["settings.savedWindows"] = "As janelas salvas são verificadas ao abrir. Se não existirem mais, selecione-as novamente.",
            ["settings.tray"] = "Minimizar para a bandeja do sistema", ["settings.openFolder"] = "Abrir pasta ao terminar",
            ["settings.previews"] = "Mostrar pré-visualizações", ["settings.theme"] = "Tema da interface", ["settings.hotkey"] = "Atalho global para iniciar ou parar todas", ["settings.quickStop"] = "Parada rápida: Ctrl+Shift+F10",
            ["settings.light"] = "Claro", ["settings.dark"] = "Escuro", ["settings.system"] = "Usar configuração do Windows", ["settings.cancel"] = "Cancelar", ["settings.save"] = "Salvar",
            ["license.welcome"] = "Bem-vindo ao MultiRecord", ["license.account"] = "Sua conta e licença",
            ["license.signInHeading"] = "Entre com sua conta Google", ["license.accountHeading"] = "Sua conta do MultiRecord",
            ["license.linked"] = "Sua licença fica vinculada à sua conta. Entre com a mesma conta em outro PC para recuperar sua edição automaticamente.",
            ["license.signIn"] = "Entrar com o Google", ["license.changeAccount"] = "Trocar conta Google",
            ["license.waiting"] = "Conclua o acesso no navegador. Aguardando o Google…",
            ["license.signedIn"] = "Sessão iniciada. Sua conta está pronta.", ["license.updated"] = "Conta e edição atualizadas.",
            ["license.activate"] = "Ativar uma licença",
            ["license.pasteHelp"] = "Cole a chave recebida. Ela será vinculada à conta acima. Basta fazer isso uma vez.",
            ["license.load"] = "Carregar arquivo de licença", ["license.link"] = "Vincular licença à minha conta",
            ["license.verify"] = "Verificando e vinculando a licença…",
            ["license.linkedStatus"] = "Licença vinculada. Use a mesma conta nos outros computadores para recuperar o Pro.",
            ["license.enter"] = "Entrar no MultiRecord", ["license.done"] = "Pronto", ["license.noAccount"] = "Você ainda não entrou",
            ["license.summary"] = "Free: 2 gravações e recorte básico. Pro: 6 gravações e editor completo. A conta é lembrada com segurança neste usuário do Windows.",
            ["browser.title"] = "Conectar Edge / Chrome", ["browser.heading"] = "Gravar abas separadamente", ["browser.copy"] = "Copiar código de vínculo",
            ["browser.copied"] = "Código copiado.", ["browser.open"] = "Abrir página de instalação",
            ["region.drag"] = "Arraste para desenhar uma área", ["region.confirm"] = "Confirmar", ["region.cancel"] = "Cancelar", ["region.redraw"] = "Você pode desenhar novamente",
            ["dialog.close"] = "Fechar", ["dialog.activate"] = "Ativar licença", ["dialog.limitTitle"] = "Limite de gravações",
            ["dialog.limitMessage"] = "A versão gratuita permite duas gravações simultâneas. Ative uma licença para preparar e gravar mais fontes.",
            ["dialog.errorTitle"] = "O MultiRecord encontrou um problema"
        });
        // French translations, merged the same way as Portuguese. Besides the quality.* entries,
        // audio.tab, the license error texts and the longer browser.* texts, this table has no
        // source.tabsHelp, source.windowHelp or source.speak, so those help paragraphs show in
        // Spanish under French. French strings put a space before colons, as in Enregistrements
        // actifs : {0}/{1}. The placeholder indices are unchanged, so the same arguments fill
        // them. Apostrophes are plain characters; a literal brace in a text that is formatted with
        // arguments would have to be doubled.
        AddLanguage(AppLanguage.French, new Dictionary<string, string>
        {
            ["language.selector"] = "Langue", ["language.spanish"] = "Espagnol", ["language.english"] = "Anglais",
            ["language.portuguese"] = "Portugais", ["language.french"] = "Français", ["language.italian"] = "Italien", ["language.chinese"] = "Chinois simplifié",
            ["main.subtitle"] = "Vos fenêtres. Chacune dans sa propre vidéo.", ["main.settings"] = "Paramètres",
            ["main.recordingSpace"] = "Votre espace d'enregistrement", ["main.activeCount"] = "Enregistrements actifs : {0}/{1}",
            ["main.startAll"] = "▶  Tout démarrer", ["main.stopAll"] = "■  Tout arrêter", ["main.add"] = "＋  Ajouter un enregistrement",
            ["main.banner"] = "Choisissez une fenêtre ou dessinez une zone pour commencer.", ["main.emptyTitle"] = "Un fichier par source",
            ["main.emptyDescription"] = "Enregistrez jusqu'à deux fenêtres, zones ou onglets à la fois.\nAjoutez vos sources, choisissez la qualité et cliquez sur Tout démarrer.", ["main.emptyBrowser"] = "Pour les onglets indépendants, utilisez Connecter le navigateur.",
            ["main.start"] = "Démarrer", ["main.pause"] = "Pause", ["main.resume"] = "Reprendre", ["main.stop"] = "Arrêter",
            ["main.editTooltip"] = "Paramètres individuels", ["main.removeTooltip"] = "Supprimer la carte", ["main.micVolume"] = "Volume du microphone",
            ["main.clip"] = "Rogner la vidéo", ["main.connectBrowser"] = "Connecter le navigateur", ["main.recover"] = "Récupérer", ["main.openFolder"] = "Ouvrir le dossier",
            ["main.free"] = "Free", ["main.pro"] = "Pro", ["main.footer"] = "MP4 · {0} : démarrer/arrêter · Ctrl+Shift+F10 : arrêter",
            ["main.diskUnavailable"] = "L'espace disponible sera vérifié au démarrage.",
            ["main.diskSummary"] = "Disque : {0:0.0} Go libres · Référence totale : ≈ {1:0.0} Go/h",
            ["main.highLoad"] = "Plusieurs sources à 60 FPS : charge élevée.",
            ["session.window"] = "FENÊTRE", ["session.region"] = "ZONE RECTANGULAIRE", ["session.tab"] = "ONGLET",
            ["session.tabPreview"] = "Onglet connecté · aperçu dans le navigateur",
            ["session.preview"] = "Aperçu réduit · le fichier conserve la qualité choisie",
            ["session.encoderStarting"] = "L'encodeur est choisi au démarrage", ["session.encoder"] = "Encodeur : {0}",
            ["session.micMuted"] = "Microphone coupé", ["session.ready"] = "Prête", ["session.preparing"] = "Préparation…",
            ["session.recording"] = "● Enregistrement", ["session.paused"] = "En pause", ["session.saving"] = "Enregistrement…",
            ["session.saved"] = "Enregistrée", ["session.error"] = "Arrêt avec une erreur",
            ["session.convert"] = "Conversion de l'onglet en MP4 : {0:0} %. Les longues vidéos peuvent prendre du temps.",
            ["session.mute"] = "Couper le micro", ["session.unmute"] = "Activer le micro",
            ["audio.none"] = "Sans audio", ["audio.system"] = "Audio système", ["audio.microphone"] = "Microphone", ["audio.both"] = "Système + microphone",
            ["source.title"] = "Ajouter un enregistrement", ["source.prepare"] = "Préparez votre enregistrement", ["source.select"] = "Sélectionnez exactement ce que vous voulez enregistrer.",
            ["source.window"] = "Fenêtre d'application", ["source.region"] = "Zone rectangulaire du moniteur", ["source.tab"] = "Onglet du navigateur · Edge / Chrome", ["source.fullscreen"] = "Écran complet du moniteur", ["source.search"] = "Rechercher par application ou titre",
            ["source.tabs"] = "Onglets autorisés", ["source.connect"] = "Connecter le navigateur",
            ["source.refreshNow"] = "Actualiser maintenant",
            ["source.windows"] = "Fenêtres ouvertes", ["source.refresh"] = "Actualiser",
            ["source.monitor"] = "Moniteur", ["source.draw"] = "Dessiner / sélectionner à nouveau",
            ["source.noneRegion"] = "Aucune zone sélectionnée", ["source.videoQuality"] = "Qualité vidéo", ["source.audio"] = "Audio",
            ["source.microphone"] = "Microphone", ["source.testMic"] = "Tester le microphone", ["source.stopTest"] = "Arrêter le test",
            ["source.micMissing"] = "Aucun microphone détecté. Connectez-en un ou sélectionnez uniquement l'audio système.",
            ["source.volume"] = "Volume du microphone", ["source.cancel"] = "Annuler", ["source.save"] = "Enregistrer la source",
            ["source.selectError"] = "Sélectionnez une fenêtre, un onglet autorisé, un écran complet ou dessinez une zone.",
            ["source.micError"] = "Le microphone n'est pas disponible. Choisissez un autre mode audio.",
            ["settings.title"] = "Paramètres", ["settings.heading"] = "À votre façon", ["settings.folder"] = "Dossier des enregistrements", ["settings.chooseFolder"] = "Choisir un dossier",
            ["settings.folderDialog"] = "Dossier pour enregistrer les vidéos", ["settings.pattern"] = "Format du nom (sans .mp4)", ["settings.patternHelp"] = "Inclut {fecha}, {hora}, {nombre} et {numero}.",
            ["settings.autoStart"] = "Démarrer automatiquement les sources enregistrées à l'ouverture",
            ["settings.savedWindows"] = "Les fenêtres enregistrées sont vérifiées au démarrage. Si elles n'existent plus, sélectionnez-les à nouveau.",
            ["settings.tray"] = "Réduire dans la zone de notification",
            ["settings.openFolder"] = "Ouvrir le dossier à la fin", ["settings.previews"] = "Afficher les aperçus", ["settings.theme"] = "Thème de l'interface", ["settings.hotkey"] = "Raccourci global pour tout démarrer ou arrêter", ["settings.quickStop"] = "Arrêt rapide : Ctrl+Shift+F10",
            ["settings.light"] = "Clair", ["settings.dark"] = "Sombre", ["settings.system"] = "Utiliser le réglage Windows", ["settings.cancel"] = "Annuler", ["settings.save"] = "Enregistrer",
            ["license.welcome"] = "Bienvenue dans MultiRecord", ["license.account"] = "Votre compte et licence",
            ["license.signInHeading"] = "Connectez-vous avec votre compte Google", ["license.accountHeading"] = "Votre compte MultiRecord",
            ["license.linked"] = "Votre licence est liée à votre compte. Connectez-vous avec le même compte sur un autre PC pour récupérer automatiquement votre édition.",
            ["license.signIn"] = "Se connecter avec Google", ["license.changeAccount"] = "Changer de compte Google",
            ["license.waiting"] = "Terminez la connexion dans votre navigateur. En attente de Google…",
            ["license.signedIn"] = "Session ouverte. Votre compte est prêt.", ["license.updated"] = "Compte et édition mis à jour.",
            ["license.activate"] = "Activer une licence", ["license.pasteHelp"] = "Collez la clé reçue. Elle sera liée au compte ci-dessus. Une seule fois suffit.",
            ["license.load"] = "Charger un fichier de licence", ["license.link"] = "Lier la licence à mon compte",
            ["license.verify"] = "Vérification et association de la licence…",
            ["license.linkedStatus"] = "Licence associée. Utilisez ce même compte sur vos autres ordinateurs pour récupérer Pro.",
            ["license.enter"] = "Entrer dans MultiRecord", ["license.done"] = "Terminé", ["license.noAccount"] = "Vous n'êtes pas encore connecté",
            ["license.summary"] = "Free : 2 enregistrements et rognage de base. Pro : 6 enregistrements et éditeur complet. Le compte est mémorisé de manière sécurisée pour cet utilisateur Windows.",
            ["browser.title"] = "Connecter Edge / Chrome", ["browser.heading"] = "Enregistrer les onglets séparément", ["browser.copy"] = "Copier le code d'association",
            ["browser.copied"] = "Code copié.", ["browser.open"] = "Ouvrir la page d'installation",
            ["region.drag"] = "Faites glisser pour dessiner une zone", ["region.confirm"] = "Confirmer", ["region.cancel"] = "Annuler", ["region.redraw"] = "Vous pouvez dessiner à nouveau",
            ["dialog.close"] = "Fermer", ["dialog.activate"] = "Activer la licence", ["dialog.limitTitle"] = "Limite d'enregistrements",
            ["dialog.limitMessage"] = "La version gratuite autorise deux enregistrements simultanés. Activez une licence pour préparer et enregistrer davantage de sources.",
            ["dialog.errorTitle"] = "MultiRecord a rencontré un problème"
        });
        // Italian translations, merged the same way. Like French, it lacks the quality.* labels,
        // audio.tab, the three help paragraphs, the source size texts and the license error texts,
        // so these come from Spanish. Strings such as main.activeCount and main.diskSummary keep
        // the Spanish placeholder layout. For example, T("main.diskSummary", 120.26, 3.5) gives
        // Disco: 120.3 GB liberi · Riferimento totale: ≈ 3.5 GB/h. The decimal separator is a
        // point, because T formats with the invariant culture.
        AddLanguage(AppLanguage.Italian, new Dictionary<string, string>
        {
            ["language.selector"] = "Lingua", ["language.spanish"] = "Spagnolo", ["language.english"] = "Inglese",
            ["language.portuguese"] = "Portoghese", ["language.french"] = "Francese", ["language.italian"] = "Italiano", ["language.chinese"] = "Cinese semplificato",
            ["main.subtitle"] = "Le tue finestre. Ognuna nel suo video.", ["main.settings"] = "Impostazioni",
            ["main.recordingSpace"] = "Il tuo spazio di registrazione", ["main.activeCount"] = "Registrazioni attive: {0}/{1}",
            ["main.startAll"] = "▶  Avvia tutto", ["main.stopAll"] = "■  Ferma tutto", ["main.add"] = "＋  Aggiungi registrazione",
            ["main.banner"] = "Scegli una finestra o disegna un'area per iniziare.", ["main.emptyTitle"] = "Un file per ogni sorgente",
            ["main.emptyDescription"] = "Registra fino a due finestre, aree o schede contemporaneamente.\nAggiungi le sorgenti, scegli la qualità e premi Avvia tutto.", ["main.emptyBrowser"] = "Per schede indipendenti, usa Connetti browser.",
            ["main.start"] = "Avvia", ["main.pause"] = "Pausa", ["main.resume"] = "Riprendi", ["main.stop"] = "Ferma",
            ["main.editTooltip"] = "Impostazioni individuali", ["main.removeTooltip"] = "Rimuovi scheda", ["main.micVolume"] = "Volume del microfono",
            ["main.clip"] = "Taglia video", ["main.connectBrowser"] = "Connetti browser", ["main.recover"] = "Recupera", ["main.openFolder"] = "Apri cartella",
            ["main.free"] = "Free", ["main.pro"] = "Pro", ["main.footer"] = "MP4 · {0}: avvia/ferma · Ctrl+Shift+F10: ferma",
            ["main.diskUnavailable"] = "Lo spazio disponibile verrà controllato all'avvio.",
            ["main.diskSummary"] = "Disco: {0:0.0} GB liberi · Riferimento totale: ≈ {1:0.0} GB/h",
            ["main.highLoad"] = "Più sorgenti a 60 FPS: carico elevato.",
            ["session.window"] = "FINESTRA", ["session.region"] = "AREA RETTANGOLARE", ["session.tab"] = "SCHEDA",
            ["session.tabPreview"] = "Scheda connessa · anteprima nel browser",
            ["session.preview"] = "Anteprima ridotta · il file mantiene la qualità scelta",
            ["session.encoderStarting"] = "Il codificatore viene scelto all'avvio", ["session.encoder"] = "Codificatore: {0}",
            ["session.micMuted"] = "Microfono silenziato", ["session.ready"] = "Pronta", ["session.preparing"] = "Preparazione…",
            ["session.recording"] = "● Registrazione", ["session.paused"] = "In pausa", ["session.saving"] = "Salvataggio…",
            ["session.saved"] = "Salvata", ["session.error"] = "Arrestata con un errore",
            ["session.convert"] = "Conversione della scheda in MP4: {0:0} %. I video lunghi possono richiedere tempo.",
            ["session.mute"] = "Silenzia mic.", ["session.unmute"] = "Attiva mic.",
            ["audio.none"] = "Senza audio", ["audio.system"] = "Audio di sistema", ["audio.microphone"] = "Microfono", ["audio.both"] = "Sistema + microfono",
            ["source.title"] = "Aggiungi registrazione", ["source.prepare"] = "Prepara la registrazione", ["source.select"] = "Seleziona esattamente ciò che vuoi registrare.",
            ["source.window"] = "Finestra dell'applicazione", ["source.region"] = "Area rettangolare del monitor", ["source.tab"] = "Scheda del browser · Edge / Chrome", ["source.fullscreen"] = "Schermo intero del monitor", ["source.search"] = "Cerca per applicazione o titolo",
            ["source.tabs"] = "Schede autorizzate", ["source.connect"] = "Connetti browser",
            ["source.refreshNow"] = "Aggiorna ora",
            ["source.windows"] = "Finestre aperte", ["source.refresh"] = "Aggiorna",
            ["source.monitor"] = "Monitor", ["source.draw"] = "Disegna / seleziona di nuovo",
            ["source.noneRegion"] = "Nessuna area selezionata", ["source.videoQuality"] = "Qualità video", ["source.audio"] = "Audio",
            ["source.microphone"] = "Microfono", ["source.testMic"] = "Prova microfono", ["source.stopTest"] = "Ferma prova",
            ["source.micMissing"] = "Nessun microfono rilevato. Collegane uno o seleziona solo l'audio di sistema.",
            ["source.volume"] = "Volume del microfono", ["source.cancel"] = "Annulla", ["source.save"] = "Salva sorgente",
            ["source.selectError"] = "Seleziona una finestra, una scheda autorizzata, lo schermo intero o disegna un'area.",
            ["source.micError"] = "Il microfono non è disponibile. Scegli un'altra modalità audio.",
            ["settings.title"] = "Impostazioni", ["settings.heading"] = "A modo tuo", ["settings.folder"] = "Cartella registrazioni", ["settings.chooseFolder"] = "Scegli cartella",
            ["settings.folderDialog"] = "Cartella per salvare le registrazioni", ["settings.pattern"] = "Formato nome (senza .mp4)", ["settings.patternHelp"] = "Include {fecha}, {hora}, {nombre} e {numero}.",
            ["settings.autoStart"] = "Avvia automaticamente le sorgenti salvate all'apertura",
            ["settings.savedWindows"] = "Le finestre salvate vengono controllate all'avvio. Se non esistono più, selezionale di nuovo.",
            ["settings.tray"] = "Riduci nell'area di notifica",
            ["settings.openFolder"] = "Apri cartella al termine", ["settings.previews"] = "Mostra anteprime", ["settings.theme"] = "Tema dell'interfaccia", ["settings.hotkey"] = "Scorciatoia globale per avviare o fermare tutto", ["settings.quickStop"] = "Arresto rapido: Ctrl+Shift+F10",
            ["settings.light"] = "Chiaro", ["settings.dark"] = "Scuro", ["settings.system"] = "Usa impostazione di Windows", ["settings.cancel"] = "Annulla", ["settings.save"] = "Salva",
            ["license.welcome"] = "Benvenuto in MultiRecord", ["license.account"] = "Account e licenza",
            ["license.signInHeading"] = "Accedi con il tuo account Google", ["license.accountHeading"] = "Il tuo account MultiRecord",
            ["license.linked"] = "La licenza è collegata al tuo account. Accedi con lo stesso account su un altro PC per recuperare automaticamente l'edizione.",
            ["license.signIn"] = "Accedi con Google", ["license.changeAccount"] = "Cambia account Google",
            ["license.waiting"] = "Completa l'accesso nel browser. In attesa di Google…",
            ["license.signedIn"] = "Accesso eseguito. Il tuo account è pronto.", ["license.updated"] = "Account ed edizione aggiornati.",
            ["license.activate"] = "Attiva una licenza", ["license.pasteHelp"] = "Incolla la chiave ricevuta. Sarà collegata all'account sopra. Basta farlo una volta.",
            ["license.load"] = "Carica file di licenza", ["license.link"] = "Collega la licenza al mio account",
            ["license.verify"] = "Verifica e collegamento della licenza…",
            ["license.linkedStatus"] = "Licenza collegata. Usa lo stesso account sugli altri computer per recuperare Pro.",
            ["license.enter"] = "Entra in MultiRecord", ["license.done"] = "Fatto", ["license.noAccount"] = "Non hai ancora effettuato l'accesso",
            ["license.summary"] = "Free: 2 registrazioni e taglio base. Pro: 6 registrazioni ed editor completo. L'account viene ricordato in modo sicuro per questo utente Windows.",
            ["browser.title"] = "Connetti Edge / Chrome", ["browser.heading"] = "Registra le schede separatamente", ["browser.copy"] = "Copia codice di collegamento",
            ["browser.copied"] = "Codice copiato.", ["browser.open"] = "Apri pagina di installazione",
            ["region.drag"] = "Trascina per disegnare un'area", ["region.confirm"] = "Conferma", ["region.cancel"] = "Annulla", ["region.redraw"] = "Puoi disegnare di nuovo",
            ["dialog.close"] = "Chiudi", ["dialog.activate"] = "Attiva licenza", ["dialog.limitTitle"] = "Limite registrazioni",
            ["dialog.limitMessage"] = "La versione gratuita consente due registrazioni simultanee. Attiva una licenza per preparare e registrare più sorgenti.",
            ["dialog.errorTitle"] = "MultiRecord ha trovato un problema"
        });
        // Simplified Chinese translations, merged the same way. They use full-width punctuation
        // such as ： and ，, and they translate the edition labels main.free and main.pro, which the
        // other languages keep unchanged. Missing keys such as the quality.* labels and
        // source.speak fall back to Spanish, so a Chinese interface can show Spanish strings next
        // to Chinese ones. Placeholders keep their indices and format strings. For example, {0:0}
        // in session.convert turns T("session.convert", 42.6) into text showing 43 before the
        // percent sign.
        AddLanguage(AppLanguage.ChineseSimplified, new Dictionary<string, string>
        {
            ["language.selector"] = "语言", ["language.spanish"] = "西班牙语", ["language.english"] = "英语",
            ["language.portuguese"] = "葡萄牙语", ["language.french"] = "法语", ["language.italian"] = "意大利语", ["language.chinese"] = "简体中文",
            ["main.subtitle"] = "你的窗口，每个窗口单独保存为视频。", ["main.settings"] = "设置",
            ["main.recordingSpace"] = "录制空间", ["main.activeCount"] = "活动录制：{0}/{1}",
            ["main.startAll"] = "▶  全部开始", ["main.stopAll"] = "■  全部停止", ["main.add"] = "＋  添加录制",
            ["main.banner"] = "选择一个窗口或绘制区域即可开始。", ["main.emptyTitle"] = "每个来源一个文件",
            ["main.emptyDescription"] = "可同时录制最多两个窗口、区域或标签页。\n添加来源，选择画质，然后点击全部开始。", ["main.emptyBrowser"] = "要录制独立标签页，请使用连接浏览器。",
            ["main.start"] = "开始", ["main.pause"] = "暂停", ["main.resume"] = "继续", ["main.stop"] = "停止",
            ["main.editTooltip"] = "单独设置", ["main.removeTooltip"] = "移除卡片", ["main.micVolume"] = "麦克风音量",
            ["main.clip"] = "剪辑视频", ["main.connectBrowser"] = "连接浏览器", ["main.recover"] = "恢复", ["main.openFolder"] = "打开文件夹",
            ["main.free"] = "免费版", ["main.pro"] = "专业版", ["main.footer"] = "MP4 · {0}：开始/停止 · Ctrl+Shift+F10：停止",
            ["main.diskUnavailable"] = "开始录制时会检查可用空间。",
            ["main.diskSummary"] = "磁盘：剩余 {0:0.0} GB · 总参考：≈ {1:0.0} GB/小时",
            ["main.highLoad"] = "多个 60 FPS 来源：负载较高。",
            ["session.window"] = "窗口", ["session.region"] = "矩形区域", ["session.tab"] = "标签页",
            ["session.tabPreview"] = "已连接标签页 · 浏览器预览",
            ["session.preview"] = "缩小预览 · 文件仍保留所选画质",
            ["session.encoderStarting"] = "开始时选择编码器", ["session.encoder"] = "编码器：{0}",
            ["session.micMuted"] = "麦克风已静音", ["session.ready"] = "准备就绪", ["session.preparing"] = "准备中…",
            ["session.recording"] = "● 正在录制", ["session.paused"] = "已暂停", ["session.saving"] = "保存中…",
            ["session.saved"] = "已保存", ["session.error"] = "因错误而停止",
            ["session.convert"] = "正在将标签页转换为 MP4：{0:0}%。长视频可能需要一些时间。",
            ["session.mute"] = "静音麦克风", ["session.unmute"] = "开启麦克风",
            ["audio.none"] = "无音频", ["audio.system"] = "系统音频", ["audio.microphone"] = "麦克风", ["audio.both"] = "系统 + 麦克风",
            ["source.title"] = "添加录制", ["source.prepare"] = "准备录制", ["source.select"] = "准确选择要录制的内容。",
            ["source.window"] = "应用程序窗口", ["source.region"] = "显示器矩形区域", ["source.tab"] = "浏览器标签页 · Edge / Chrome", ["source.fullscreen"] = "显示器全屏", ["source.search"] = "按应用程序或标题搜索",
            ["source.tabs"] = "已授权标签页", ["source.connect"] = "连接浏览器",
            ["source.refreshNow"] = "立即刷新",
            ["source.windows"] = "打开的窗口", ["source.refresh"] = "刷新",
            ["source.monitor"] = "显示器", ["source.draw"] = "绘制 / 重新选择区域",
            ["source.noneRegion"] = "未选择区域", ["source.videoQuality"] = "视频质量", ["source.audio"] = "音频",
            ["source.microphone"] = "麦克风", ["source.testMic"] = "测试麦克风", ["source.stopTest"] = "停止测试",
            ["source.micMissing"] = "未检测到麦克风。请连接麦克风或仅选择系统音频。",
            ["source.volume"] = "麦克风音量", ["source.cancel"] = "取消", ["source.save"] = "保存来源",
            ["source.selectError"] = "请选择窗口、已授权标签页、全屏，或绘制一个区域。",
            ["source.micError"] = "麦克风不可用。请选择其他音频模式。",
            ["settings.title"] = "设置", ["settings.heading"] = "按你的方式设置", ["settings.folder"] = "录制文件夹", ["settings.chooseFolder"] = "选择文件夹",
            ["settings.folderDialog"] = "保存录制的文件夹", ["settings.pattern"] = "名称格式（不含 .mp4）", ["settings.patternHelp"] = "包含 {fecha}、{hora}、{nombre} 和 {numero}。",
            ["settings.autoStart"] = "打开时自动开始已保存的来源",
            ["settings.savedWindows"] = "启动时会检查已保存的窗口。如果窗口不存在，请重新选择。",
            ["settings.tray"] = "最小化到系统托盘",
            ["settings.openFolder"] = "完成后打开文件夹", ["settings.previews"] = "显示预览", ["settings.theme"] = "界面主题", ["settings.hotkey"] = "开始或停止全部录制的全局快捷键", ["settings.quickStop"] = "快速停止：Ctrl+Shift+F10",
            ["settings.light"] = "浅色", ["settings.dark"] = "深色", ["settings.system"] = "使用 Windows 设置", ["settings.cancel"] = "取消", ["settings.save"] = "保存",
            ["license.welcome"] = "欢迎使用 MultiRecord", ["license.account"] = "账户和许可证",
            ["license.signInHeading"] = "使用 Google 账户登录", ["license.accountHeading"] = "你的 MultiRecord 账户",
            ["license.linked"] = "许可证与你的账户关联。在另一台电脑使用同一账户登录即可自动恢复版本。",
            ["license.signIn"] = "使用 Google 登录", ["license.changeAccount"] = "切换 Google 账户",
            ["license.waiting"] = "请在浏览器中完成登录。正在等待 Google…",
            ["license.signedIn"] = "登录成功。账户已准备就绪。", ["license.updated"] = "账户和版本已更新。",
            ["license.activate"] = "激活许可证", ["license.pasteHelp"] = "粘贴收到的密钥。它会关联到上面的账户，只需操作一次。",
            ["license.load"] = "加载许可证文件", ["license.link"] = "将许可证关联到我的账户",
            ["license.verify"] = "正在验证并关联许可证…",
            ["license.linkedStatus"] = "许可证已关联。在其他电脑使用同一账户即可恢复 Pro。",
            ["license.enter"] = "进入 MultiRecord", ["license.done"] = "完成", ["license.noAccount"] = "你尚未登录",
            ["license.summary"] = "免费版：2 个录制和基础剪辑。专业版：6 个录制和完整编辑器。账户会安全地记住在此 Windows 用户中。",
            ["browser.title"] = "连接 Edge / Chrome", ["browser.heading"] = "单独录制标签页", ["browser.copy"] = "复制配对代码",
            ["browser.copied"] = "代码已复制。", ["browser.open"] = "打开安装页面",
            ["region.drag"] = "拖动绘制区域", ["region.confirm"] = "确认", ["region.cancel"] = "取消", ["region.redraw"] = "可以重新绘制",
            ["dialog.close"] = "关闭", ["dialog.activate"] = "激活许可证", ["dialog.limitTitle"] = "录制数量限制",
            ["dialog.limitMessage"] = "免费版允许同时录制两个来源。激活许可证后可以准备和录制更多来源。",
            ["dialog.errorTitle"] = "MultiRecord 遇到问题"
        });
    }

    /// <summary>
    /// Switches the whole interface to another language. The requested value is checked against
    /// Texts first, so anything that is not one of the six stored languages becomes Spanish instead
    /// of making T's table lookup throw. An example is a value cast from an integer outside the
    /// enum's declared members. Asking for the language already current does nothing and raises no
    /// event. Otherwise Current is updated before the culture defaults and the event, so code
    /// reacting to the event already reads the new text.
    /// </summary>
    public static void SetLanguage(AppLanguage language)
    {
        // The check uses ContainsKey rather than an enum range check, because what matters is that
        // T's Texts[Current] lookup finds a table. The keys of Texts are exactly the six languages
        // written in its initializer.
        if (!Texts.ContainsKey(language))
        {
            // Falls back to Spanish, the same table T uses for missing keys. If Current is already
            // Spanish, the check below then returns without raising LanguageChanged, so an unknown
            // request while in Spanish changes nothing.
            language = AppLanguage.Spanish;
        }
        // Only a real change goes further. For example, calling SetLanguage(English) twice in a
        // row sets Current and raises the event on the first call only; the second call stops
        // here.
        if (Current == language)
        {
            // This early exit also skips the culture assignments below, so they are made only when
            // Current moves to a different value than before.
            return;
        }
        // Current is set first so that LanguageChanged handlers, and any other caller of T from
        // here on, read the new language.
        Current = language;
        // Sets the process-wide default formatting culture to the invariant culture for threads
        // that have not set their own. It is not a culture matching the chosen language, so
        // numbers and dates formatted elsewhere without an explicit provider look the same in
        // every interface language. The same value is assigned on every change.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        // The default UI culture is invariant as well, so any code that reads CurrentUICulture
        // sees the same culture for every language. The translated text itself comes only from the
        // Texts tables through T.
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
        // Raised last, after the state and culture are updated. Handlers run synchronously before
        // SetLanguage returns. An exception thrown by a handler reaches the caller of SetLanguage
        // with Current already changed.
        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Looks up the text for key in the current language and, when arguments are given, fills its
    /// placeholders. For example, T("main.activeCount", 1, 2) returns Grabaciones activas: 1/2 in
    /// Spanish or Active recordings: 1/2 in English. An unknown key does not throw; the key string
    /// itself comes back, which shows the missing entry in the interface.
    /// </summary>
    public static string T(string key, params object[] args)
    {
        // Tries the current table, then the Spanish table, then returns the key. Texts[Current]
        // finds a table because SetLanguage only stores languages present in Texts. With English
        // current and a key found only in Spanish, TryGetValue fails and GetValueOrDefault returns
        // the Spanish text. With Spanish current and an unknown key such as main.missing, both
        // lookups miss and the result is main.missing. For the four merged languages the Spanish
        // step adds nothing, since AddLanguage already copied every Spanish key.
        var value = Texts[Current].TryGetValue(key, out var text) ? text : Texts[AppLanguage.Spanish].GetValueOrDefault(key, key);
        // Without arguments the text is returned untouched, so literal braces such as {fecha} in
        // settings.patternHelp reach the screen as written, and doubled braces would stay doubled.
        // With arguments, string.Format uses the invariant culture, so {0:0.0} of 12.34 gives 12.3
        // with a point whatever the thread culture. A placeholder index beyond the arguments
        // passed, or a single literal brace, makes string.Format throw FormatException. A text
        // meant for formatting may therefore hold only valid placeholders and doubled braces.
        return args.Length == 0 ? value : string.Format(CultureInfo.InvariantCulture, value, args);
    }

    /// <summary>
    /// Merges a partial translation with Spanish and stores it. The dictionary passed in is filled
    /// in place and then stored as it is, not copied, so from then on it is the table T reads for
    /// that language.
    /// </summary>
    private static void AddLanguage(AppLanguage language, Dictionary<string, string> values)
    {
        // Iterates the Spanish table, which is only read here, so adding to the target dictionary
        // inside the loop is allowed. Spanish must be fully populated before this runs. That holds
        // because the Texts field initializer runs before the static constructor body.
        foreach (var entry in Texts[AppLanguage.Spanish])
        {
            // TryAdd keeps an existing translation and adds only missing keys. For example,
            // Portuguese defines main.stop as Parar, so the Spanish Detener is skipped. Portuguese
            // does not define quality.low, so Baja · 720p / 30 FPS is added. A key present in the
            // translation but absent from Spanish is kept too, and T finds it only while that
            // language is current.
            values.TryAdd(entry.Key, entry.Value);
        }
        // Indexer assignment replaces the empty Ordinal placeholder reserved in the initializer;
        // Add would throw here because the key already exists. The stored table now holds every
        // Spanish key plus any extra keys from the translation.
        Texts[language] = values;
    }

}
