/*
 * Holds every piece of user-facing text as a two-level table, keyed by locale name and then by
 * string key, and records which locale is current in one static field. At startup, UseSaved
 * chooses the locale once, from the saved setting or the Windows UI language. After that, Adopt
 * follows the account's locale and Choose records a choice made in the tray. Both of these write
 * TrayState through LocalStore before switching, and they return true only when the caller needs
 * to rebuild its windows. T and Weekday read through the current locale, falling back to the
 * Korean table and then to the key itself.
 */
using System.Globalization;

namespace CyleNo.Tray;

/// <summary>
/// Every string a person reads, kept in one place so that a second language is
/// a second table rather than an edit to every control.
/// </summary>
public static class Strings
{
    /// <summary>
    /// Static initialisers run in textual order, but a const is a compile-time constant, so reading
    /// Fallback here is fine even though it is declared below.
    /// </summary>
    private static string _locale = Fallback;

    /// <summary>
    /// Only these names are accepted anywhere in the class: Use, UseSaved, Adopt and Choose all
    /// test membership with Array.IndexOf. That test uses ordinal, case-sensitive string equality,
    /// so "KO" or "ko-KR" is not a match. Adding a language means adding its name here, a table
    /// under the same name in Catalogue, and a display name in LocaleName.
    /// </summary>
    public static readonly string[] Locales = ["ko", "en"];
    /// <summary>
    /// The fallback must be a key of Catalogue and must hold every key, because T reads
    /// Catalogue[Fallback] without a check and would throw if it were missing.
    /// </summary>
    private const string Fallback = "ko";

    /// <summary>The locale now in use.</summary>
    public static string Locale => _locale;

    /// <summary>Set the language outright. Unknown names fall back.</summary>
    public static void Use(string? locale)
    {
        // Because Fallback is itself a member of Locales, _locale can only ever hold one of the
        // names listed there. For example, Use("fr") or Use(null) sets "ko", and Use("en") sets
        // "en". Use only changes the live language: it writes nothing to TrayState or LocalStore.
        _locale = locale is not null && Array.IndexOf(Locales, locale) >= 0
            ? locale
            : Fallback;
    }

    /// <summary>
    /// Begin a run: take the language this device was set to, or, on a device
    /// that has never chosen one, the language Windows uses. No user-facing
    /// strings have been read yet, so there is nothing to rebuild.
    /// </summary>
    public static void UseSaved(string? saved)
    {
        // A saved value that is a known locale wins outright, whatever Windows is set to. For
        // example, a saved "en" on a Korean Windows gives "en". A null or unrecognised saved value
        // falls through to the Windows language below.
        if (saved is not null && Array.IndexOf(Locales, saved) >= 0)
        {
            // The saved value has already been validated, so it is assigned directly without going
            // through Use.
            _locale = saved;
            // Returning here keeps the Windows culture from overriding a language the device has
            // already recorded.
            return;
        }
        // TwoLetterISOLanguageName gives the bare language part, so "ko-KR" yields "ko" and
        // "en-GB" yields "en". These match the entries in Locales directly, with no region
        // handling needed.
        var os = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // A Windows language outside Locales, such as "ja", lands on the Korean fallback. This
        // choice is not written to storage, so the next run works it out again from the same
        // inputs.
        _locale = Array.IndexOf(Locales, os) >= 0 ? os : Fallback;
    }

    /// <summary>
    /// What a string reads as right now: the current language, falling back to
    /// the Korean text. A key missing from a language degrades rather than
    /// blanking; a key missing from both is written in the open so it is found.
    /// </summary>
    public static string T(string key)
        => Catalogue.TryGetValue(_locale, out var table) && table.TryGetValue(key, out var text)
            ? text
            : Catalogue[Fallback].GetValueOrDefault(key) ?? key;

    /// <summary>A string with placeholders, filled in the current culture.</summary>
    public static string T(string key, params object?[] values)
        => string.Format(CultureInfo.CurrentCulture, T(key), values);

    /// <summary>
    /// Adopt the language this person's account is set to, unless they have
    /// chosen one in the tray themselves (then the tray keeps it). Returns
    /// whether the language turned out to be a new one for this device — the
    /// caller refreshes the open windows when that happens, so a second device
    /// follows the same switch.
    /// </summary>
    public static bool Adopt(string? accountLocale, TrayState state, LocalStore store)
    {
        // A language picked in the tray outranks the account setting. In the code shown, only
        // Choose sets LocaleChosenHere, and once it is set, Adopt returns false here every time
        // without touching state or the live locale.
        if (state.LocaleChosenHere) return false;
        // A missing or unsupported account locale is ignored rather than sent to Fallback. The
        // current language therefore stays as it is, and false tells the caller there is nothing
        // to refresh.
        if (accountLocale is null || Array.IndexOf(Locales, accountLocale) < 0) return false;
        // Nothing changes only when both the stored value and the live value already equal the
        // account locale. If either one differs, the method goes on and returns true. For example,
        // with state.Locale "en" but _locale "ko", it rewrites the state, switches to "en", and
        // reports a change.
        if (state.Locale == accountLocale && _locale == accountLocale) return false;
        // LocaleChosenHere is left false, so a later change to the account's locale is still
        // followed on this device.
        state.Locale = accountLocale;
        // The state is persisted before the live switch. If Save throws, the exception propagates,
        // Use is never reached, and the displayed language stays as it was.
        store.Save(state);
        // The account locale was validated above, so Use sets exactly this value and never the
        // fallback.
        Use(accountLocale);
        // True asks the caller to refresh its open windows, because strings already shown were
        // built in the previous language.
        return true;
    }

    /// <summary>
    /// Chosen in the tray. Returns whether the language changed, so the caller
    /// can rebuild what it built once.
    /// </summary>
    public static bool Choose(string locale, TrayState state, LocalStore store)
    {
        // A name outside Locales changes nothing and reports no change. Unlike Use, this method
        // does not fall back to Korean for an unknown name.
        if (Array.IndexOf(Locales, locale) < 0) return false;
        // As in Adopt, both the live locale and the stored locale must already match before the
        // call counts as a no-op. A mismatch in either one is repaired, and the method returns
        // true.
        if (_locale == locale && state.Locale == locale) return false;
        // The stored locale is updated here so that UseSaved picks the same language on the next
        // run.
        state.Locale = locale;
        // Marking the choice as made here is what makes Adopt stop following the account from now
        // on. The flag is set even when the chosen language is the same as the account's.
        state.LocaleChosenHere = true;
        // One Save writes both the locale and the flag together.
        store.Save(state);
        // The value was checked against Locales above, so Use applies it unchanged.
        Use(locale);
        // True tells the caller to rebuild the menus and windows it constructed with the old
        // strings.
        return true;
    }

    /// <summary>The language's own name, for the menu.</summary>
    public static string LocaleName(string locale) => locale switch
    {
        "ko" => "한국어",
        "en" => "English",
        _ => locale,
    };

    /// <summary>A day of the week in the current language.</summary>
    public static string Weekday(DayOfWeek day)
        => T("weekday." + ((int)day).ToString());

    /// <summary>
    /// The two languages, under the same keys: a third language is a third
    /// table, not a rename.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Catalogue = new()
    {
        // 요일
        ["ko"] = new()
        {
            ["weekday.0"] = "일", ["weekday.1"] = "월", ["weekday.2"] = "화", ["weekday.3"] = "수",
            ["weekday.4"] = "목", ["weekday.5"] = "금", ["weekday.6"] = "토",

            ["app.window"] =             "B2B CyleNo 근태",
            ["app.consentWindow"] =      "B2B CyleNo 근태 — 수집 항목 안내",
            ["app.pairWindow"] =         "B2B CyleNo 기기 연결",
            ["app.repairWindow"] =       "B2B CyleNo 기기 다시 연결",

            ["menu.file"] =              "파일",
            ["menu.settings"] =          "설정",
            ["menu.refresh"] =           "새로 고침",
            ["menu.saveAs"] =            "파일로 저장…",
            ["menu.save"] =              "파일로 저장",
            ["menu.startWithWindows"] =  "Windows 시작 시 실행",
            ["menu.closeWindow"] =       "창 닫기",
            ["menu.team"] =              "팀",
            ["menu.teamBoard"] =         "팀 현황 (웹)",
            ["menu.approvals"] =         "결재·부재 현황 (웹)",
            ["menu.help"] =              "도움말",
            ["menu.openWeb"] =           "웹에서 열기",
            ["menu.myDevices"] =         "내 기기 (웹)",
            ["menu.openLogs"] =          "로그 폴더 열기",
            ["menu.openWindow"] =        "창 열기",
            ["menu.language"] =          "언어",
            ["menu.repair"] =            "기기 다시 연결…",
            ["menu.pair"] =              "기기 연결…",
            ["menu.quit"] =              "종료",

            ["menu.clockIn"] =           "출근",
            ["menu.clockOut"] =          "퇴근",

            ["today.title"] =            "오늘",
            ["today.clockIn"] =          "출근",
            ["today.clockOut"] =         "퇴근",
            ["today.atWork"] =           "체류",
            ["today.realWork"] =         "실제 근무",
            ["today.away"] =             "자리 비움",
            ["today.leaveRequest"] =     "근태 신청",
            ["today.planned"] =          "예정 {0}",
            ["today.late"] =             "지각 {0}분",
            ["today.earlyLeave"] =       "조퇴 {0}분",
            ["today.onTime"] =           "정시 출근",
            ["today.noHours"] =          "회사 근무시간 미설정",

            ["record.title"] =           "근무 기록",
            ["record.rate"] =            "근무율",
            ["record.leave"] =           "휴가",
            ["record.col.date"] =        "날짜",
            ["record.col.note"] =        "비고",
            ["record.group"] =           "그룹",
            ["record.chosenPeriod"] =    "선택 기간",
            ["record.none"] =            "기록이 없습니다",
            ["record.days"] =            "{0}일",
            ["record.startedYesterday"] = "{0} · 전날 시작한 근무",
            ["record.notMeasured"] =     "측정 안 됨",
            ["record.noClockOut"] =      "퇴근 기록 없음",
            ["record.recovered"] =       "신호가 끊겨 마지막 신호 시각에 닫음",
            ["record.multiSession"] =    "오늘 {0}번째",
            ["record.awayNotMeasured"] = "자리 비움 측정 안 됨",

            ["period.today"] =           "오늘",
            ["period.thisWeek"] =        "이번 주",
            ["period.yesterday"] =       "어제",
            ["period.thisMonth"] =       "이번 달",
            ["period.last7"] =           "최근 7일",
            ["period.lastMonth"] =       "지난 달",
            ["period.lastWeek"] =        "지난 주",
            ["period.thisYear"] =        "올해",

            ["group.auto"] =             "자동",
            ["group.day"] =              "일",
            ["group.week"] =             "주",
            ["group.month"] =            "월",
            ["group.year"] =             "년",

            ["step.day"] =               "하루씩",
            ["step.week"] =              "한 주씩",
            ["step.month"] =             "한 달씩",
            ["step.year"] =              "한 해씩",
            ["step.chosen"] =            "선택한 기간만큼",

            ["bars.none"] =              "기록 없음",
            ["bars.count"] =             "막대 {0}개",
            ["bars.each"] =              "막대 {0}개 · 하나가 {1}",
            ["bars.unit.day"] =          "하루",
            ["bars.unit.week"] =         "한 주",
            ["bars.unit.month"] =        "한 달",
            ["bars.unit.year"] =         "한 해",

            ["status.ready"] =           "준비",
            ["status.loading"] =         "불러오는 중…",
            ["status.checking"] =        "상태 확인 중…",
            ["status.working"] =         "근무 중",
            ["status.away"] =            "자리 비움",
            ["status.clockedOut"] =      "퇴근 상태",
            ["status.offline"] =         "오프라인 (기록은 보관 중)",
            ["status.offlineLong"] =     "서버에 연결되지 않았습니다",
            ["status.unpaired"] =        "기기 미연결",
            ["status.unpairedLong"] =    "기기가 연결되지 않았습니다",
            ["status.unpairedNoRecord"] = "기기가 연결되지 않아 기록을 불러올 수 없습니다 — 설정 → 기기 연결",
            ["status.deviceRejected"] =  "이 기기의 연결이 해지되었습니다 — 설정 → 기기 다시 연결",
            ["pair.askNow"] =            "지금 다시 연결하시겠습니까?",
            ["status.noSummary"] =       "서버에서 집계를 받지 못했습니다",
            ["status.refreshed"] =       "{0} ~ {1} · 기록 {2}건 · {3} 갱신",
            ["status.withPending"] =     "{0} · 대기 {1}건",
            ["status.line"] =            "상태: {0}",
            ["status.lastSeen"] =        "마지막 확인: {0}",
            ["status.pending"] =         "전송 대기: {0}건 — 연결되면 자동으로 보냅니다.",

            ["notice.paired"] =          "기기가 연결되었습니다.",
            ["notice.clockedIn"] =       "출근 처리되었습니다.",
            ["notice.clockedOut"] =      "퇴근 처리되었습니다.",
            ["notice.sessionEnded"] =    "근무가 서버에서 종료되었습니다.\n앱과 연결이 끊긴 동안 정리된 것으로, 기록은 남아 있습니다.\n이어서 일하시려면 출근을 다시 눌러 주십시오.",
            ["notice.queuedClockInRefused"] = "연결이 끊긴 동안 누른 출근을 서버가 받지 않았습니다.\n출근 시각은 웹의 「근태 신청」에서 정정을 신청해 주십시오.",
            ["notice.nothingToSave"] =   "저장할 기록이 없습니다.",
            ["notice.saveFailed"] =      "저장하지 못했습니다.\n{0}",
            ["notice.saved"] =           "저장함: {0}",

            ["file.filter"] =            "Excel 통합 문서 (*.xlsx)|*.xlsx|CSV 파일 (*.csv)|*.csv",
            ["file.name"] =              "근무기록_{0}_{1}.xlsx",

            ["recover.earlier"] =        "이전",
            ["recover.question"] =       "출근 상태로 남아 있던 기록이 있습니다.\n마지막 확인: {0}\n\n계속 근무 중이신가요?",
            ["recover.detail"] =         "[예] 그대로 이어서 기록합니다.\n[아니오] {0} 시점으로 퇴근 처리합니다.",
            ["recover.yes"] =            "계속 근무 중",
            ["recover.no"] =             "{0} 시점으로 퇴근",
            ["common.ok"] =              "확인",

            ["legal.away"] =             "참고 지표입니다. 근무시간에서 차감되지 않습니다.",

            ["consent.title"] =          "무엇을 기록하는지 먼저 알려 드립니다",
            ["consent.subtitle"] =       "이 안내에 동의하셔야 기록이 시작됩니다.",
            ["consent.collects"] =       "수집하는 것",
            ["consent.collectsNot"] =    "수집하지 않는 것",
            ["consent.collectsLead"] =   "이 프로그램은 근무시간 기록을 위해 다음을 수집합니다.",
            ["consent.collectsNotLead"] = "다음은 수집하지 않습니다.",
            ["consent.collect.1"] =      "출근·퇴근 시각",
            ["consent.collect.2"] =      "자리 비움 구간 —\n키보드·마우스 입력이 없는 동안",
            ["consent.collect.3"] =      "프로그램이 실행 중이라는 신호 (30초 간격)",
            ["consent.never.1"] =        "입력한 내용 —\n입력이 있었는지만 봅니다",
            ["consent.never.2"] =        "쓰는 프로그램과 열린 창",
            ["consent.never.3"] =        "방문한 웹사이트 주소",
            ["consent.never.4"] =        "화면 캡처, 파일, 문서",
            ["consent.legal"] =          "자리 비움 시간은 참고용입니다.\n근로기준법 제50조 제3항에 따라 지휘·감독 아래 있는 시간은 근로시간입니다.\n그래서 자리 비움은 근무시간에서 빼지 않고, 급여·연차 계산에도 쓰지 않습니다.",
            ["consent.refuse"] =         "동의하지 않으시면 이 프로그램을 사용할 수 없습니다.\n출근·퇴근은 웹에서 기록하실 수 있습니다.",
            ["consent.agree"] =          "동의하고 시작",
            ["consent.decline"] =        "동의하지 않음",

            ["pair.lead"] =              "웹에서 발급받은 연결 코드를 입력해 주세요.",
            ["pair.where"] =             "코드는 10분 동안 씁니다.",
            ["pair.openWeb"] =           "웹에서 코드 발급받기",
            ["pair.openWebFailed"] =     "브라우저를 열지 못했습니다. 주소를 직접 여십시오 — {0}",
            ["pair.serverUrl"] =         "서버 주소",
            ["pair.code"] =              "연결 코드",
            ["pair.button"] =            "연결",
            ["pair.working"] =           "연결하는 중…",
            ["pair.unreachable"] =       "서버에 연결하지 못했습니다. 주소를 확인해 주세요.",
            ["pair.badCode"] =           "코드가 유효하지 않습니다. 웹에서 새 코드를 발급받아 주세요.",

            ["engine.unpaired"] =        "기기가 연결되어 있지 않습니다.",
            ["engine.unauthenticated"] = "기기 연결이 해제되었습니다. 다시 연결해 주세요.",
            ["engine.unreachable"] =     "서버에 연결하지 못했습니다.",
            ["engine.clockInFailed"] =   "출근 처리를 하지 못했습니다.",
            ["engine.clockOutFailed"] =  "퇴근 처리를 하지 못했습니다.",

            ["update.ready"]           = "새 판 {0} 준비됨 (퇴근 뒤 설치)",
            ["update.gaveUp"]          = "새 판을 설치하지 못함 — 내려받기 화면에서 받아 주세요",
            ["update.installing"]      = "새 판을 설치합니다. 잠시 뒤 다시 켜집니다.",
        },

        ["en"] = new()
        {
            ["weekday.0"] = "Sun", ["weekday.1"] = "Mon", ["weekday.2"] = "Tue", ["weekday.3"] = "Wed",
            ["weekday.4"] = "Thu", ["weekday.5"] = "Fri", ["weekday.6"] = "Sat",

            ["app.window"] =             "B2B CyleNo",
            ["app.consentWindow"] =      "B2B CyleNo — what this records",
            ["app.pairWindow"] =         "B2B CyleNo — connect this device",
            ["app.repairWindow"] =       "B2B CyleNo — reconnect this device",

            ["menu.file"] =              "File",
            ["menu.settings"] =          "Settings",
            ["menu.refresh"] =           "Refresh",
            ["menu.saveAs"] =            "Save to a file…",
            ["menu.save"] =              "Save to a file",
            ["menu.startWithWindows"] =  "Start with Windows",
            ["menu.closeWindow"] =       "Close the window",
            ["menu.team"] =              "Team",
            ["menu.teamBoard"] =         "Team board (web)",
            ["menu.approvals"] =         "Approvals and absence (web)",
            ["menu.help"] =              "Help",
            ["menu.openWeb"] =           "Open on the web",
            ["menu.myDevices"] =         "My devices (web)",
            ["menu.openLogs"] =          "Open the log folder",
            ["menu.openWindow"] =        "Open the window",
            ["menu.language"] =          "Language",
            ["menu.repair"] =            "Connect this device again…",
            ["menu.pair"] =              "Connect this device…",
            ["menu.quit"] =              "Quit",

            ["menu.clockIn"] =           "Clock in",
            ["menu.clockOut"] =          "Clock out",

            ["today.title"] =            "Today",
            ["today.clockIn"] =          "In",
            ["today.clockOut"] =         "Out",
            ["today.atWork"] =           "Time at work",
            ["today.realWork"] =         "Real work",
            ["today.away"] =             "Away",
            ["today.leaveRequest"] =     "Request leave",
            ["today.planned"] =          "due {0}",
            ["today.late"] =             "{0} min late",
            ["today.earlyLeave"] =       "left {0} min early",
            ["today.onTime"] =           "On time",
            ["today.noHours"] =          "Company hours not set",

            ["record.title"] =           "Work record",
            ["record.rate"] =            "Work rate",
            ["record.leave"] =           "Leave",
            ["record.col.date"] =        "Date",
            ["record.col.note"] =        "Notes",
            ["record.group"] =           "Group",
            ["record.chosenPeriod"] =    "Chosen period",
            ["record.none"] =            "No records",
            ["record.days"] =            "{0} days",
            ["record.startedYesterday"] = "{0} · started the day before",
            ["record.notMeasured"] =     "not measured",
            ["record.noClockOut"] =      "no clock-out",
            ["record.recovered"] =       "closed at the last signal — the app went quiet",
            ["record.multiSession"] =    "#{0} today",
            ["record.awayNotMeasured"] = "away time not measured",

            ["period.today"] =           "Today",
            ["period.thisWeek"] =        "This week",
            ["period.yesterday"] =       "Yesterday",
            ["period.thisMonth"] =       "This month",
            ["period.last7"] =           "Last 7 days",
            ["period.lastMonth"] =       "Last month",
            ["period.lastWeek"] =        "Last week",
            ["period.thisYear"] =        "This year",

            ["group.auto"] =             "Auto",
            ["group.day"] =              "Day",
            ["group.week"] =             "Week",
            ["group.month"] =            "Month",
            ["group.year"] =             "Year",

            ["step.day"] =               "a day at a time",
            ["step.week"] =              "a week at a time",
            ["step.month"] =             "a month at a time",
            ["step.year"] =              "a year at a time",
            ["step.chosen"] =            "by the chosen period",

            ["bars.none"] =              "no records",
            ["bars.count"] =             "{0} bars",
            ["bars.each"] =              "{0} bars · one is {1}",
            ["bars.unit.day"] =          "a day",
            ["bars.unit.week"] =         "a week",
            ["bars.unit.month"] =        "a month",
            ["bars.unit.year"] =         "a year",

            ["status.ready"] =           "Ready",
            ["status.loading"] =         "Loading…",
            ["status.checking"] =        "Checking…",
            ["status.working"] =         "Working",
            ["status.away"] =            "Away",
            ["status.clockedOut"] =      "Clocked out",
            ["status.offline"] =         "Offline (records are being kept)",
            ["status.offlineLong"] =     "Not connected to the server",
            ["status.unpaired"] =        "Device not connected",
            ["status.unpairedLong"] =    "This device is not connected",
            ["status.deviceRejected"] =  "This device is no longer connected — Settings → Reconnect this device",
            ["pair.askNow"] =            "Would you like to reconnect it now?",
            ["status.unpairedNoRecord"] = "This device is not connected — Settings → Connect this device",
            ["status.noSummary"] =       "The server did not return a summary",
            ["status.refreshed"] =       "{0} – {1} · {2} records · refreshed {3}",
            ["status.withPending"] =     "{0} · {1} waiting to send",
            ["status.line"] =            "Status: {0}",
            ["status.lastSeen"] =        "Last seen: {0}",
            ["status.pending"] =         "Waiting to send: {0} — they go as soon as there is a connection.",

            ["notice.paired"] =          "This device is connected.",
            ["notice.clockedIn"] =       "Clocked in.",
            ["notice.clockedOut"] =      "Clocked out.",
            ["notice.sessionEnded"] =    "The server ended this work session.\nIt was closed while the app was disconnected, and the record is kept.\nClock in again to carry on.",
            ["notice.queuedClockInRefused"] = "The server did not accept the clock-in you pressed while offline.\nRequest a correction under My requests on the web.",
            ["notice.nothingToSave"] =   "There are no records to save.",
            ["notice.saveFailed"] =      "Could not save.\n{0}",
            ["notice.saved"] =           "Saved: {0}",

            ["file.filter"] =            "Excel workbook (*.xlsx)|*.xlsx|CSV file (*.csv)|*.csv",
            ["file.name"] =              "work-record_{0}_{1}.xlsx",

            ["recover.earlier"] =        "earlier",
            ["recover.question"] =       "A record was left open as clocked in.\nLast seen: {0}\n\nAre you still working?",
            ["recover.detail"] =         "[Yes] Carry on recording from where it left off.\n[No] Clock out as of {0}.",
            ["recover.yes"] =            "Still working",
            ["recover.no"] =             "Clock out as of {0}",
            ["common.ok"] =              "OK",

            ["legal.away"] =             "A reference figure. It is not deducted from working time.",

            ["consent.title"] =          "First, what this records",
            ["consent.subtitle"] =       "Recording starts once you agree to this.",
            ["consent.collects"] =       "What it records",
            ["consent.collectsNot"] =    "What it never records",
            ["consent.collectsLead"] =   "To record working time, this app collects the following.",
            ["consent.collectsNotLead"] = "It does not collect any of the following.",
            ["consent.collect.1"] =      "Clock-in and clock-out times",
            ["consent.collect.2"] =      "Away periods —\nno keyboard or mouse input",
            ["consent.collect.3"] =      "A heartbeat every 30 seconds",
            ["consent.never.1"] =        "What you type —\nonly whether there was input",
            ["consent.never.2"] =        "Apps you use, windows you open",
            ["consent.never.3"] =        "The websites you visit",
            ["consent.never.4"] =        "Screenshots, files or documents",
            ["consent.legal"] =          "Away time is for reference only.\nUnder the Labour Standards Act art.50(3), that time is working time.\nIt is never deducted, nor used for pay or leave.",
            ["consent.refuse"] =         "If you do not agree, this app cannot be used.\nYou can still clock in and out on the web.",
            ["consent.agree"] =          "Agree and start",
            ["consent.decline"] =        "Do not agree",

            ["pair.lead"] =              "Enter the connection code issued on the web.",
            ["pair.where"] =             "The code lasts 10 minutes.",
            ["pair.openWeb"] =           "Get a code on the web",
            ["pair.openWebFailed"] =     "Could not open the browser. Open this address yourself — {0}",
            ["pair.serverUrl"] =         "Server address",
            ["pair.code"] =              "Connection code",
            ["pair.button"] =            "Connect",
            ["pair.working"] =           "Connecting…",
            ["pair.unreachable"] =       "Could not reach the server. Please check the address.",
            ["pair.badCode"] =           "That code is not valid. Please issue a new one on the web.",

            ["engine.unpaired"] =        "This device is not connected.",
            ["engine.unauthenticated"] = "This device was disconnected. Please connect it again.",
            ["engine.unreachable"] =     "Could not reach the server.",
            ["engine.clockInFailed"] =   "Could not clock in.",
            ["engine.clockOutFailed"] =  "Could not clock out.",

            ["update.ready"]           = "Version {0} ready (installs after clock-out)",
            ["update.gaveUp"]          = "Could not install the update. Download it from the download page.",
            ["update.installing"]      = "Installing the update. The app will restart shortly.",
        },
    };
}
