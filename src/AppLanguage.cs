/*
 * Translates the WPF interface between English and Russian using a Russian table keyed on the
 * exact English strings the windows show. Set chooses the language, T looks up single strings,
 * StoryCount builds the story counter with Russian plural endings, and Apply rewrites a window's
 * title and unbound texts in place. Apply first maps any Russian text back to its English key, so
 * the same window can be processed again after each language switch. Current is the shared state
 * all of these read, so Set must run before Apply or T for a change to show.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
namespace Pelvovo.Intelligence;
/// <summary>
/// Static, so one language applies to the whole process. Nothing here raises events, so windows
/// that are already open keep their text until Apply runs on them again.
/// </summary>
public static class AppLanguage
{
    /// <summary>
    /// Only Set writes this, and it stores either "English" or "Русский". The other members compare
    /// it against "Русский" exactly, so any other value would behave as English.
    /// </summary>
    public static string Current { get; private set; } = "English";

    /// <summary>
    /// Keys are the English strings exactly as they appear on screen, including leading symbols and
    /// runs of spaces ("▦   Dashboard" has three). The Ordinal comparer means case, spacing and
    /// punctuation must match. Format strings such as "Found {0} model(s)." keep their placeholders
    /// in both languages, so T's result can be passed to string.Format. The entries use indexer
    /// syntax, so a key written twice overwrites its earlier value instead of throwing, and several
    /// keys do appear more than once. Several different keys also share one Russian value, which
    /// affects Reverse.
    /// </summary>
    static readonly Dictionary<string, string> Russian = new(StringComparer.Ordinal)
    {
        ["Panels"]="Панели",["Import OPML"]="Импорт OPML",["Export OPML"]="Экспорт OPML",
        ["↻  Refresh all"]="↻  Обновить всё",["＋  Add source"]="＋  Добавить источник",
        ["WORKSPACE"]="РАБОЧЕЕ ПРОСТРАНСТВО",["▦   Dashboard"]="▦   Обзор",["✧   Intelligence"]="✧   Интеллект",
        ["◈   All stories"]="◈   Все публикации",["◉   Unread"]="◉   Непрочитанные",["☆   Starred"]="☆   Избранное",
        ["☷   Smart filters"]="☷   Умные фильтры",["◎   Website monitor"]="◎   Мониторинг сайтов",
        ["⌕   Keyword intelligence"]="⌕   Ключевые слова",["↻   Software updates"]="↻   Обновления ПО",
        ["♢   Notifications"]="♢   Уведомления",["⚙   Settings & backup"]="⚙   Настройки и копии",
        ["LIBRARY"]="БИБЛИОТЕКА",["SOURCES"]="ИСТОЧНИКИ",["STAGE 03  /  SOFTWARE MONITOR"]="ЭТАП 03  /  МОНИТОРИНГ ПО",
        ["Local first · SQLite archive"]="Локальный режим · архив SQLite",["All stories"]="Все публикации",
        ["Your information stream, in one place."]="Ваша информационная лента в одном месте.",["Search stories"]="Поиск публикаций",
        ["0 STORIES"]="0 ПУБЛИКАЦИЙ",["Compact View"]="Компактный вид",["Magazine View"]="Журнальный вид",["Detailed View"]="Подробный вид",
        ["Newest first"]="Сначала новые",["Source"]="Источник",["Category"]="Категория",["Author"]="Автор",
        ["Oldest first"]="Сначала старые",["STORY BRIEF"]="О ПУБЛИКАЦИИ",["☆  Save"]="☆  В избранное",
        ["Open original ↗"]="Открыть оригинал ↗",["SELECT A STORY"]="ВЫБЕРИТЕ ПУБЛИКАЦИЮ",
        ["Your intelligence workspace"]="Ваш центр мониторинга информации",
        ["Stories from your monitored sources appear here."]="Здесь появятся публикации из отслеживаемых источников.",
        ["Fetch full article"]="Загрузить статью целиком",["Save offline"]="Сохранить офлайн",
        ["Open saved copy"]="Открыть сохранённую копию",["Copy text"]="Копировать текст",["LOCAL INTELLIGENCE"]="ЛОКАЛЬНЫЙ ИИ",
        ["Summarize"]="Краткое содержание",["Categorize"]="Определить категорию",["Analyze"]="Анализировать",
        ["Translate to Russian"]="Перевести на русский",["AI is optional. Configure a local model to analyze this story."]="ИИ необязателен. Подключите локальную модель для анализа публикации.",
        ["Add a feed to begin building your local information archive. Select any story to read its summary and open the original source."]="Добавьте ленту, чтобы создать локальный архив. Выберите публикацию, чтобы прочитать описание или открыть оригинал.",
        ["Ready"]="Готово",["PELVOVO INTELLIGENCE  ·  LOCAL MODE"]="PELVOVO INTELLIGENCE  ·  ЛОКАЛЬНЫЙ РЕЖИМ",
        ["Edit source"]="Изменить источник",["Remove source"]="Удалить источник",["Hide navigation"]="Скрыть навигацию",
        ["Show navigation"]="Показать навигацию",["Hide reader"]="Скрыть панель чтения",["Show reader"]="Показать панель чтения",
        ["Open in browser"]="Открыть в браузере",
        ["Settings & database care"]="Настройки и обслуживание базы",
        ["Choose how PELVOVO looks and which Windows notification events it sends. In-app notifications remain available in the Notifications Center."]="Настройте внешний вид PELVOVO и события для уведомлений Windows. Внутренний центр уведомлений доступен всегда.",
        ["APPEARANCE"]="ВНЕШНИЙ ВИД",
        ["Application theme"]="Тема приложения",["Dark"]="Тёмная",["Light"]="Светлая",
        ["Application language"]="Язык приложения",["English"]="Английский",["Русский"]="Русский",
        ["FEED REFRESH"]="ОБНОВЛЕНИЕ ЛЕНТ",
        ["Automatic refresh interval (5–1440 minutes)"]="Интервал обновления (5–1440 минут)",
        ["Maximum simultaneous feed requests (1–64)"]="Максимум одновременных запросов (1–64)",
        ["Save refresh settings"]="Сохранить параметры обновления",
        ["PROGRAM UPDATES"]="ОБНОВЛЕНИЯ ПРОГРАММЫ",
        ["Automatically check for PELVOVO INTELLIGENCE updates"]="Автоматически проверять обновления PELVOVO INTELLIGENCE",
        ["Checks the official PELVOVO website at startup and about once a day while the application is open. It only notifies you; it does not download or install updates."]="Проверка выполняется при запуске и примерно раз в сутки, пока программа открыта. Приложение только сообщит о новой версии — загрузка и установка не выполняются.",
        ["Update-check preference saved."]="Настройка проверки обновлений сохранена.",
        ["A new version ({0}) is available. You have version {1}. Open the official download page?"]="Доступна новая версия ({0}). Сейчас установлена версия {1}. Открыть официальную страницу загрузки?",
        ["PELVOVO INTELLIGENCE update"]="Обновление PELVOVO INTELLIGENCE",
        ["WINDOWS NOTIFICATIONS"]="УВЕДОМЛЕНИЯ WINDOWS",
        ["Send test Windows notification"]="Отправить тестовое уведомление Windows",
        ["New publications"]="Новые публикации",
        ["Website changes"]="Изменения сайтов",["Keyword matches"]="Совпадения ключевых слов",
        ["Software releases"]="Выпуски программ",["Feed update errors"]="Ошибки обновления лент",
        ["QUIET HOURS"]="ТИХИЕ ЧАСЫ",["Pause Windows notifications during quiet hours"]="Приостанавливать уведомления Windows в тихие часы",
        ["From"]="С",["To"]="До",["Save quiet hours"]="Сохранить тихие часы",
        ["Notification sound"]="Звук уведомлений",["Off"]="Выкл.",["System default"]="Системный",
        ["Event-specific"]="Для каждого события",
        ["Event-specific sounds distinguish source errors, keyword matches, website changes, and new publications. Sound settings are independent of Windows notification toggles."]="Разные звуки обозначают ошибки источников, совпадения ключевых слов, изменения сайтов и новые публикации. Настройка звука не зависит от переключателей уведомлений Windows.",
["Use the system proxy"]="Использовать системный прокси",
["Turn this on only if your network requires a proxy server (typical for company networks). The proxy then connects to sites for you; PELVOVO still refuses local and reserved addresses, but it can no longer check the address the proxy actually reaches."]="Включайте, только если сеть требует прокси-сервер (обычно в корпоративных сетях). Тогда к сайтам подключается прокси; PELVOVO по-прежнему отклоняет локальные и зарезервированные адреса, но уже не может проверить адрес, до которого дошёл прокси.",
["Proxy setting saved."]="Настройка прокси сохранена.",
        ["Browse source catalog"]="Каталог источников",
        ["Retry source now"]="Проверить источник сейчас",
        ["Checking source…"]="Проверка источника…",
        ["Checking source for a feed…"]="Проверяю, есть ли у сайта лента…",
        ["No compatible feed found: "]="Подходящая лента не найдена: ",
        ["Could not load older publications: "]="Не удалось загрузить более старые публикации: ",
        ["Source check failed: "]="Ошибка проверки источника: ",
        ["Source check complete. New publications: {0}; keyword matches: {1}."]="Проверка завершена. Новых публикаций: {0}; совпадений по ключевым словам: {1}.",
        ["Added source: {0}"]="Добавлен источник: {0}",
        ["Could not add source"]="Не удалось добавить источник",
        ["Last success: "]="Последняя успешная загрузка: ",
        ["No successful fetch yet"]="Успешной загрузки ещё не было",
        ["Last attempt: "]="Последняя проверка: ",
        ["Load older publications"]="Загрузить более старые публикации",
        ["DATABASE"]="БАЗА ДАННЫХ",
        ["Local SQLite library · online backups · configurable retention"]="Локальная база SQLite · резервные копии · настройка срока хранения",
        ["Backup retention (1–365 days)"]="Хранить резервные копии (1–365 дней)",
        ["Read article retention before cleanup (days)"]="Удалять прочитанные публикации старше (дней)",
        ["Save maintenance settings"]="Сохранить параметры обслуживания",
        ["Clean old read articles…"]="Очистить старые прочитанные публикации…",
        ["Optimize database"]="Оптимизировать базу данных",
        ["Create backup now"]="Создать резервную копию",
        ["Restore from backup…"]="Восстановить из копии…",
        ["Check database integrity"]="Проверить целостность базы",
        ["Open backup folder"]="Открыть папку копий",
        ["DIAGNOSTICS"]="ДИАГНОСТИКА",
        ["Diagnostic reports contain application/runtime status and redacted recent logs. They do not include article or source database contents."]="Отчёты содержат состояние приложения и обезличенные журналы. Содержимое публикаций и источников не включается.",
        ["Export diagnostic report…"]="Экспортировать отчёт диагностики…",
        ["Open application logs folder"]="Открыть папку журналов",
        ["Automatic daily backups are created when the application starts. Restore first creates a safety backup of the current library."]="Ежедневная копия создаётся при запуске приложения. Перед восстановлением текущая библиотека копируется для безопасности.",
        ["Dashboard · PELVOVO INTELLIGENCE"]="Обзор · PELVOVO INTELLIGENCE",["Operational dashboard"]="Рабочая панель",["Refresh"]="Обновить",
        ["Archived articles"]="Публикации в архиве",["Unread"]="Непрочитанные",["Monitored sites"]="Отслеживаемые сайты",
        ["Software projects"]="Проекты ПО",["Website Monitor"]="Мониторинг сайтов",["Notifications"]="Уведомления",["Mark selected as read"]="Отметить выбранное прочитанным",["Software Update Monitor"]="Мониторинг обновлений ПО",
        ["＋  Add GitHub project"]="＋  Добавить проект GitHub",["＋  Add Release Notes page"]="＋  Добавить страницу версий",
        ["↻  Check releases"]="↻  Проверить версии",["RELEASE HISTORY"]="ИСТОРИЯ ВЕРСИЙ",
        ["Add a page to monitor"]="Добавить страницу для мониторинга",["Add and capture baseline"]="Добавить и сохранить исходное состояние",["Monitor a page"]="Мониторинг страницы",["Add a GitHub release project"]="Добавить проект с GitHub Releases",
        ["Save filter"]="Сохранить фильтр",["Create smart filter"]="Создать умный фильтр",["Saved smart filters"]="Сохранённые фильтры",["Apply selected"]="Применить выбранный",["Delete"]="Удалить",
        ["Unread only"]="Только непрочитанные",["Starred only"]="Только избранное",["Articles with an image"]="Публикации с изображением",
        ["Website Monitor · PELVOVO"]="Мониторинг сайтов · PELVOVO",["Notifications · PELVOVO"]="Уведомления · PELVOVO",
        ["Software Update Monitor · PELVOVO"]="Мониторинг обновлений ПО · PELVOVO",
        ["Manage your information sources"]="Управление информационными источниками",
        ["Add source"]="Добавить источник",["Feed URL or website"]="URL ленты или сайта",["Source name"]="Название источника",
        ["Add and verify feed"]="Добавить и проверить ленту",["Save source"]="Сохранить источник",["Remove selected source?"]="Удалить выбранный источник?",
        ["Intelligence"]="Интеллект",["Keyword Intelligence"]="Мониторинг ключевых слов",["Smart Filters"]="Умные фильтры",
        ["Create filter"]="Создать фильтр",["Filter name"]="Название фильтра",
        ["Text in title or content"]="Текст в заголовке или содержании",["Author contains"]="Автор содержит",
        ["Source category"]="Категория источника",["Source name contains"]="Название источника содержит",
        ["Published within the last N days (0 = any time)"]="Опубликовано за последние N дней (0 = любое время)",
        ["Website content changed"]="Содержимое сайта изменилось",["New version available"]="Доступна новая версия",
        ["Keyword matches found"]="Найдены совпадения ключевых слов",
        ["Open original"]="Открыть оригинал",["Copy article text"]="Копировать текст публикации",["Save article offline"]="Сохранить публикацию офлайн",
        ["Fetch and extract article"]="Загрузить и извлечь статью",["Font size"]="Размер шрифта",["Language"]="Язык",
        ["Export diagnostic report"]="Экспортировать отчёт диагностики",
        ["Local AI request failed"]="Ошибка локального запроса к ИИ",
        ["Checking pages…"]="Проверка страниц…",
        ["Checking software release sources…"]="Проверка источников версий ПО…",
        ["Updating sources…"]="Обновление источников…",
        ["Searching local full-text index…"]="Поиск в локальном полнотекстовом индексе…",
        ["Article reader"]="Читалка статей",["Notifications Center"]="Центр уведомлений",
        ["Intelligence Engine"]="Модуль интеллектуального анализа",
        ["Language saved."]="Язык сохранён.",["Could not save language: "]="Не удалось сохранить язык: ",
        ["Daily backup failed: "]="Не удалось создать ежедневную копию: ",
        ["Full article extracted and added to local search"]="Статья загружена и добавлена в локальный поиск",
        ["Article text copied"]="Текст публикации скопирован",
        ["Article saved offline"]="Публикация сохранена для чтения офлайн",
        ["Article extraction failed"]="Не удалось извлечь статью",
        ["Offline save failed"]="Не удалось сохранить публикацию офлайн",
        ["Select a story first"]="Сначала выберите публикацию",
        ["Refresh failed: "]="Ошибка обновления: ",
        ["Full-text search failed: "]="Ошибка полнотекстового поиска: ",
        ["Copy failed: "]="Не удалось скопировать: ",
        ["Loading and extracting article…"]="Загрузка и извлечение статьи…",
        ["Saving article and safe image copies…"]="Сохранение публикации и безопасных копий изображений…",
        ["Article saved for offline reading"]="Публикация сохранена для чтения офлайн",
        ["Release check failed · "]="Не удалось проверить версии · ",
        ["Project added; latest release captured."]="Проект добавлен, текущая версия сохранена.",
        ["Release Notes page added; current version captured."]="Страница версий добавлена, текущая версия сохранена.",
        ["Tracks GitHub Releases and custom Release Notes pages. PELVOVO records version history and never installs monitored software."]="Отслеживает GitHub Releases и выбранные страницы версий. PELVOVO сохраняет историю и не устанавливает программы.",
        ["Monitor a software release page"]="Добавить страницу версий программы",
        ["Software name (optional)"]="Название программы (необязательно)",
        ["Release Notes page URL"]="Адрес страницы версий",
        ["Version regular expression (requires named group 'version')"]="Регулярное выражение версии (нужна группа 'version')",
        ["The first matching version on the page is recorded. Example: 3.12.4"]="Сохраняется первое найденное совпадение. Например: 3.12.4",
        ["Add and capture current version"]="Добавить и сохранить текущую версию",
        ["Monitor GitHub Releases"]="Отслеживание GitHub Releases",
        ["Project name (optional)"]="Название проекта (необязательно)",
        ["GitHub URL or owner/repository"]="Ссылка GitHub или владелец/репозиторий",
        ["Add project"]="Добавить проект",
        ["Checks run every 30 minutes while PELVOVO is open. Page text is normalized before comparison."]="Проверка выполняется каждые 30 минут, пока PELVOVO запущен. Перед сравнением текст страницы нормализуется.",
        ["Check failed · "]="Ошибка проверки · ",
        ["Page added; baseline captured."]="Страница добавлена, исходное состояние сохранено.",
        ["This page is already monitored and keeps its region: "]="Эта страница уже отслеживается, её область остаётся прежней: ",["the whole page"]="вся страница",
        ["HTTPS or HTTP page URL"]="Адрес страницы HTTP или HTTPS",
        ["Region XPath (optional; blank monitors the whole page)"]="Область XPath (необязательно; пусто — вся страница)",
        ["Rule saved."]="Правило сохранено.",
        ["Use AND, OR, NOT and parentheses. Example: (NVIDIA OR AMD) AND NOT laptop. Rules scan new articles during feed updates."]="Используйте AND, OR, NOT и скобки. Пример: (NVIDIA OR AMD) AND NOT laptop. Правила проверяют новые публикации при обновлении лент.",
        ["New keyword rule"]="Новое правило ключевых слов",["Rule name"]="Название правила",
        ["Expression · AND / OR / NOT / parentheses / quoted phrases"]="Выражение · AND / OR / NOT / скобки / фразы в кавычках",
        ["Save rule"]="Сохранить правило",
        ["AI is optional. The built-in provider runs on localhost; article text stays on this PC. Install and start Ollama, then choose a model in AI settings."]="ИИ необязателен. Встроенный провайдер работает на этом компьютере; текст статей не отправляется наружу. Запустите Ollama и выберите модель в настройках ИИ.",
        ["Optional local AI provider"]="Необязательный локальный провайдер ИИ",
        ["Ollama-compatible local endpoint"]="Локальный адрес Ollama",["Installed model name"]="Название установленной модели",["Find models"]="Найти модели",
        ["Save and verify"]="Сохранить и проверить",
        ["Only localhost endpoints are accepted. No article text is sent to a paid API."]="Разрешены только локальные адреса. Текст статей не передаётся в платные API.",
        ["Daily briefing"]="Ежедневная сводка",["Analyze trends"]="Анализ тенденций",["Generate briefing"]="Создать сводку",["Summarize recent articles"]="Кратко пересказать новые публикации",
        ["TOOLS"]="ИНСТРУМЕНТЫ",
        ["Dashboard"]="Обзор",["Intelligence"]="Интеллект",["Unread"]="Непрочитанные",["Starred"]="Избранное",
        ["Smart filters"]="Умные фильтры",["Website monitor"]="Мониторинг сайтов",["Keyword intelligence"]="Ключевые слова",
        ["Software updates"]="Обновления ПО",["Notifications"]="Уведомления",["Settings & backup"]="Настройки и копии",
        ["Refresh all"]="Обновить всё",
        ["Display name (optional)"]="Название (необязательно)",
        ["Optional AI"]="ИИ (по желанию)",["AI settings"]="Настройки ИИ",
        ["Everything except the AI buttons works without AI. Choose where the model runs."]="Всё, кроме кнопок ИИ, работает и без ИИ. Выберите, где работает модель.",
        ["Provider"]="Провайдер",["Ollama on this computer"]="Ollama на этом компьютере",["OpenAI-compatible server or service"]="Сервер или сервис, совместимый с OpenAI",
        ["Address (API base)"]="Адрес (база API)",
        ["API key (kept encrypted for your Windows account; leave empty for a local server)"]="Ключ API (хранится в зашифрованном виде для вашей учётной записи Windows; для локального сервера оставьте пустым)",
        ["Model name"]="Название модели",
        ["I understand that the text of analysed articles will be sent to this service"]="Я понимаю, что текст анализируемых статей будет отправлен этому сервису",
        ["Ollama runs on this computer and article text never leaves it. Install Ollama from ollama.com, download a model (for example: ollama pull llama3.2), then press Find models."]="Ollama работает на этом компьютере, текст статей не покидает его. Установите Ollama с ollama.com, скачайте модель (например: ollama pull llama3.2) и нажмите «Найти модели».",
        ["This is a remote service. The text of every article you analyse (up to 20,000 characters) is sent to it over the internet and handled under that service's terms; its prices and limits apply."]="Это удалённый сервис. Текст каждой анализируемой статьи (до 20 000 знаков) отправляется ему через интернет и обрабатывается по правилам сервиса; действуют его цены и ограничения.",
        ["This server is on your computer or local network, so article text stays inside it. Examples: LM Studio, llama.cpp, vLLM."]="Этот сервер находится на вашем компьютере или в локальной сети, поэтому текст статей остаётся внутри. Примеры: LM Studio, llama.cpp, vLLM.",
        ["Contacting the AI server…"]="Подключение к серверу ИИ…",
        ["The server is reachable, but it lists no models."]="Сервер доступен, но моделей в нём нет.",
        ["Found {0} model(s)."]="Найдено моделей: {0}.",
        ["Tick the box to confirm that article text may be sent to this service."]="Отметьте флажок, чтобы подтвердить, что текст статей может быть отправлен этому сервису.",
        ["AI is optional and everything else works without it. Use Ollama on this PC (article text stays here) or connect your own OpenAI-compatible server or service in AI settings; with a remote service, the text of the articles you analyze is sent to it."]="ИИ необязателен, всё остальное работает без него. Используйте Ollama на этом компьютере (текст статей остаётся здесь) или подключите свой сервер или сервис, совместимый с OpenAI, в настройках ИИ; при удалённом сервисе текст анализируемых статей отправляется ему.",
        ["AI is optional. Configure a model in AI settings to analyze this story."]="ИИ необязателен. Настройте модель в настройках ИИ, чтобы анализировать публикацию.",
        ["Category"]="Категория",
        ["Feed or site URL"]="Адрес ленты или сайта",
        ["Add source"]="Добавить источник",
    };

    /// <summary>
    /// Only the exact string "Русский" selects Russian. Anything else, including "Russian", null or
    /// an empty string, falls back to "English". Set changes only Current, so open windows need
    /// Apply run on them afterwards.
    /// </summary>
    public static void Set(string language) => Current = language == "Русский" ? "Русский" : "English";
    /// <summary>
    /// In English the input is returned without a lookup. In Russian a missing key also returns the
    /// English input, so untranslated text shows in English instead of failing. Example:
    /// T("Refresh") gives "Обновить" in Russian and "Refresh" in English, while "Refresh " with a
    /// trailing space finds no key and stays English.
    /// </summary>
    public static string T(string english) => Current == "Русский" && Russian.TryGetValue(english, out var rus) ? rus : english;
    /// <summary>
    /// Builds the story counter label with the number in front. English always uses STORIES, so 1
    /// gives "1 STORIES". Russian picks one of three noun forms from the last two digits.
    /// </summary>
    public static string StoryCount(int count)
    {
        // The English branch returns before any of the plural arithmetic.
        if (Current != "Русский") return $"{count} STORIES";
        // mod10 holds the last two digits (count modulo 100), not modulo 10. Math.Abs gives a
        // negative count the same ending as its magnitude, and it throws OverflowException for
        // int.MinValue.
        var mod10 = Math.Abs(count) % 100;
        // The final digit, taken from mod10, which gives the same result as count modulo 10 on the
        // magnitude.
        var last = mod10 % 10;
        // The 11–14 check comes first because those numbers take the genitive plural even though
        // they end in 1–4. Traces: 21 gives mod10 21 and last 1, so ПУБЛИКАЦИЯ; 3 gives
        // ПУБЛИКАЦИИ; 12 and 112 both give mod10 12, so ПУБЛИКАЦИЙ; 0, 5 and 25 end in 0 or 5, so
        // ПУБЛИКАЦИЙ.
        var noun = mod10 is >= 11 and <= 14 ? "ПУБЛИКАЦИЙ" : last == 1 ? "ПУБЛИКАЦИЯ" : last is >= 2 and <= 4 ? "ПУБЛИКАЦИИ" : "ПУБЛИКАЦИЙ";
        // The signed count is printed, so -2 shows as "-2 ПУБЛИКАЦИИ".
        return $"{count} {noun}";
    }
    /// <summary>
    /// The title goes through Reverse and then T, so it comes out right whichever language the
    /// window currently shows. Example: when switching to English, "Обзор · PELVOVO INTELLIGENCE"
    /// reverses to "Dashboard · PELVOVO INTELLIGENCE" and T returns it unchanged. When switching to
    /// Russian, an English title reverses to itself and T translates it. Walk then handles
    /// everything inside the window.
    /// </summary>
    public static void Apply(Window window) { window.Title = T(Reverse(window.Title)); Walk(window); }
    /// <summary>
    /// Recursively walks the logical tree, not the visual tree, so elements created only by control
    /// or data templates are never reached.
    /// </summary>
    static void Walk(DependencyObject parent)
    {
        // OfType<DependencyObject> drops logical children that are plain objects, such as a string
        // set as a ContentControl's Content. Those strings are handled through their parent's case
        // instead.
        foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
        {
            // Only the first matching case runs for each element, so at most one property per
            // element is translated. A TextBlock, or a button with string content, keeps a string
            // ToolTip unchanged because the ToolTip case is never reached for it.
            switch (child)
            {
                // Bound text is skipped because setting Text would replace the binding with a
                // fixed local value and stop updates from the data. Data such as story titles is
                // therefore never run through the table.
                case TextBlock t when !BindingOperations.IsDataBound(t, TextBlock.TextProperty):
                    // Reverse comes first so that a Russian label turns back into its English key
                    // when switching to English. Text with no table entry passes through both
                    // calls unchanged.
                    t.Text = T(Reverse(t.Text)); break;
                // Only string content counts. A ContentControl holding another element fails this
                // pattern, so, being a FrameworkElement, it can still reach the ToolTip case, and
                // its child is handled by the recursive Walk. Buttons, labels, check boxes and
                // radio buttons are ContentControls in WPF.
                case ContentControl c when c.Content is string s && !BindingOperations.IsDataBound(c, ContentControl.ContentProperty):
                    c.Content = T(Reverse(s)); break;
                // Covers controls such as MenuItem and TreeViewItem, whose visible label is
                // Header. They are not ContentControls, so this case does not overlap the one
                // above, and their items are reached by the recursion.
                case HeaderedItemsControl h when h.Header is string s && !BindingOperations.IsDataBound(h, HeaderedItemsControl.HeaderProperty):
                    h.Header = T(Reverse(s)); break;
                // Handles any remaining FrameworkElement whose tooltip is a plain string. A
                // tooltip given as a ToolTip object or other content is left as it is.
                case FrameworkElement e when e.ToolTip is string s : e.ToolTip = T(Reverse(s)); break;
            }
            // Recurses into every child whether or not a case matched, including children of
            // elements just translated. The recursion goes as deep as the logical tree.
            Walk(child);
        }
    }
    /// <summary>
    /// Maps a displayed Russian string back to its English key by scanning every entry, so each
    /// call costs a pass over the whole table. If no value matches, FirstOrDefault yields a default
    /// pair whose Key is null, and ?? returns the input; this is how English text passes through.
    /// When several keys share one value, such as "Article saved offline" and "Article saved for
    /// offline reading", whichever pair the enumeration yields first is used. Both give the same
    /// Russian through T, but in English the displayed wording may switch to the other key.
    /// </summary>
    static string Reverse(string value) => Russian.FirstOrDefault(x => x.Value == value).Key ?? value;
}
