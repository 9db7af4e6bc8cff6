/*
 * Translates fixed Russian interface strings into English, German or Ukrainian through a static
 * lookup table. Each Russian source text is a key mapped to a three-entry array, and the
 * UiLanguage value cast to int picks the entry. The array order must therefore follow the enum's
 * declaration order: English at index 0, German at 1 and Ukrainian at 2. Text not found in the
 * table comes back unchanged, so the Russian original is what shows for any untranslated label.
 */
namespace Velbelix.PortMapping.Shared;

public static class UiLocalization
{
    /// <summary>
    /// Keys use ordinal comparison, so a lookup matches only exact, case-sensitive text. Every
    /// array must hold three entries, one for each UiLanguage value in declaration order, or
    /// Translate throws IndexOutOfRangeException for the missing position. Adding the same key
    /// twice makes the initializer throw, which surfaces as TypeInitializationException on the
    /// first use of the class.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> _texts =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["Доступ к этому компьютеру"] = ["Access to this computer", "Zugriff auf diesen Computer",
                "Доступ до цього комп’ютера"],
            ["Постоянный доступ"] = ["Unattended access", "Unbeaufsichtigter Zugriff", "Постійний доступ"],
            ["Разрешить неконтролируемый доступ"] = ["Enable unattended access",
                "Unbeaufsichtigten Zugriff erlauben", "Дозволити неконтрольований доступ"],
            ["Пароль доступа"] = ["Access password", "Zugriffspasswort", "Пароль доступу"],
            ["Разрешённые функции"] = ["Allowed features", "Erlaubte Funktionen", "Дозволені функції"],
            ["Просмотр экрана"] = ["View screen", "Bildschirm anzeigen", "Перегляд екрана"],
            ["Управление клавиатурой и мышью"] = ["Keyboard and mouse control", "Tastatur- und Maussteuerung",
                "Керування клавіатурою та мишею"],
            ["Просмотр файлов"] = ["Browse files", "Dateien durchsuchen", "Перегляд файлів"],
            ["Удалённый терминал"] = ["Remote terminal", "Remote-Terminal", "Віддалений термінал"],
            ["Камера — с локальным подтверждением"] = ["Camera — local approval required",
                "Kamera — lokale Bestätigung erforderlich", "Камера — з локальним підтвердженням"],
            ["Микрофон — с локальным подтверждением"] = ["Microphone — local approval required",
                "Mikrofon — lokale Bestätigung erforderlich", "Мікрофон — з локальним підтвердженням"],
            ["Воспроизведение звука"] = ["Play audio", "Audio wiedergeben", "Відтворення звуку"],
            ["Сохранить настройки"] = ["Save settings", "Einstellungen speichern", "Зберегти налаштування"],
            ["Настройки"] = ["Settings", "Einstellungen", "Налаштування"],
            ["Настройки сервера"] = ["Server settings", "Servereinstellungen", "Налаштування сервера"],
            ["Адрес сервера"] = ["Server address", "Serveradresse", "Адреса сервера"],
            ["Ключ приложения"] = ["Application key", "Anwendungsschlüssel", "Ключ застосунку"],
            ["Отмена"] = ["Cancel", "Abbrechen", "Скасувати"], ["Сохранить"] = ["Save", "Speichern", "Зберегти"],
            ["Войти"] = ["Sign in", "Anmelden", "Увійти"], ["Выйти"] = ["Sign out", "Abmelden", "Вийти"],
            ["Обновить"] = ["Refresh", "Aktualisieren", "Оновити"],
            ["Имя пользователя"] = ["Username", "Benutzername", "Ім’я користувача"],
            ["Пароль"] = ["Password", "Passwort", "Пароль"],
            ["Вход администратора"] = ["Administrator sign-in", "Administrator-Anmeldung", "Вхід адміністратора"],
            ["Запомнить пароль на этом компьютере"] = ["Remember password on this computer",
                "Passwort auf diesem Computer speichern", "Запам’ятати пароль на цьому комп’ютері"],
            ["Выберите машину"] = ["Select a device", "Gerät auswählen", "Виберіть пристрій"],
            ["Подключиться"] = ["Connect", "Verbinden", "Підключитися"],
            ["Остановить"] = ["Stop", "Stoppen", "Зупинити"],
            ["Активировать туннель"] = ["Activate tunnel", "Tunnel aktivieren", "Активувати тунель"],
            ["Запись"] = ["Record", "Aufnahme", "Запис"], ["Ваш ID"] = ["Your ID", "Ihre ID", "Ваш ID"],
            ["Временный пароль"] = ["Temporary password", "Temporäres Passwort", "Тимчасовий пароль"],
            ["Копировать"] = ["Copy", "Kopieren", "Копіювати"],
            ["Готов к подключению"] = ["Ready to connect", "Verbindungsbereit", "Готовий до підключення"],
            ["Отключить активную сессию"] = ["Disconnect active session", "Aktive Sitzung trennen",
                "Відключити активний сеанс"],
            ["Подключение"] = ["Connection", "Verbindung", "Підключення"],
            ["Состояние"] = ["Status", "Status", "Стан"],
            ["Папка видеозаписей"] = ["Video recording folder", "Ordner für Videoaufnahmen",
                "Папка відеозаписів"],
            ["Обзор…"] = ["Browse…", "Durchsuchen…", "Огляд…"]
        };

    /// <summary>
    /// Looks up one label: Translate("  Настройки ", UiLanguage.German) trims the input to
    /// "Настройки", finds that key and returns index 1, "Einstellungen". A null text throws
    /// NullReferenceException at the Trim call.
    /// </summary>
    public static string Translate(string text, UiLanguage language)
    {
        // Trimming lets a label with surrounding spaces still match a key, while the untrimmed
        // original is kept for the miss case.
        var key = text.Trim();
        // On a miss the caller gets its text back exactly as passed, whitespace included. On a hit
        // the enum's numeric value is the array index, so a UiLanguage cast from an int outside 0
        // to 2 throws IndexOutOfRangeException.
        return !_texts.TryGetValue(key, out var localized) ? text : localized[(int)language];
    }
}
