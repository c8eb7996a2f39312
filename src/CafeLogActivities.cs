/*
 * Holds a fixed table of eleven activity definitions and picks one per customer session by a
 * weighted, seeded draw in which the speaker profile shifts each weight. The same module defines
 * the value types that carry session and conversation state: a speaker assignment, an immutable
 * active-session snapshot that clamps its numbers and converts to and from a mutable serializable
 * capture, a conversation candidate that normalises its timing and cost, and two request structs.
 * Nothing here is mutable after construction except the capture's fields and a candidate's two
 * selection-attempt counters.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// Static lookup and selection over the Definitions array. The array's order matters:
    /// SelectForSession walks it in order, its last entry is the fallback pick, and the chosen
    /// index feeds the session's cycle seed. Reordering entries therefore changes which activity a
    /// given customer and seed produce.
    /// </summary>
    public static class CafeLogActivities
    {
        /// <summary>
        /// Returns the same backing array typed as a read-only list, so enumeration order matches
        /// selection order.
        /// </summary>
        public static IReadOnlyList<CafeLogActivityDefinition> All => Definitions;
        public static int Count => Definitions.Length;

        /// <summary>
        /// Picks one activity for a customer by a roulette-wheel draw. It sums all adjusted
        /// weights, draws a cursor below that total, then subtracts weights in array order until
        /// the cursor goes negative. Example with no profile adjustment: the base weights sum to
        /// 75, and a cursor of 20 goes 20-8=12, 12-7=5, 5-7=-2, which picks index 2 (racing).
        /// </summary>
        public static CafeLogActivitySession SelectForSession(
            int customerId,
            int cafeSeed,
            CafeLogSpeakerProfile profile = null,
            double startRuntimeSeconds = 0.0)
        {
            // An explicit profile overrides the one derived from customerId and cafeSeed.
            // Otherwise the speaker and its weight adjustments come from the same two inputs as
            // the draw.
            var speaker = profile ?? CafeLogSpeakerProfiles.Select(customerId, cafeSeed);
            // The stream is seeded only from customerId, cafeSeed and a constant label, so no
            // other state enters the draw.
            var stream = new CafeLogDeterministicRandom(
                CafeLogDeterministicRandom.CombineSeed(customerId, cafeSeed),
                CafeLogDeterministicRandom.StableHash("activity_session"));
            // The total must be computed with the same GetSelectionWeight as the loop below.
            // Otherwise the cursor range would not match the slices being subtracted.
            int totalWeight = 0;
            for (int i = 0; i < Definitions.Length; i++)
                totalWeight += GetSelectionWeight(Definitions[i], speaker);
            int cursor = stream.NextInt(totalWeight);
            // If the cursor never drops below zero, the last definition is kept rather than
            // leaving the index unset.
            int chosenIndex = Definitions.Length - 1;
            for (int i = 0; i < Definitions.Length; i++)
            {
                cursor -= GetSelectionWeight(Definitions[i], speaker);
                if (cursor < 0)
                {
                    chosenIndex = i;
                    break;
                }
            }
            // The cycle seed mixes the chosen index with the customer and cafe seed, so two
            // customers with the same activity still get different cycle seeds. The unchecked cast
            // keeps the conversion from throwing under checked arithmetic when the hash is wider
            // than int.
            int cycleSeed = unchecked((int)CafeLogDeterministicRandom.Hash(customerId, cafeSeed, chosenIndex));
            return new CafeLogActivitySession(
                customerId,
                cafeSeed,
                cycleSeed,
                startRuntimeSeconds,
                Definitions[chosenIndex]);
        }

        /// <summary>
        /// The long overload keeps only the low 32 bits of the seed. For example, 0x1_0000_0005
        /// becomes 5, so seeds differing only in their upper bits select identically.
        /// </summary>
        public static CafeLogActivitySession SelectForSession(
            int customerId,
            long cafeSeed,
            CafeLogSpeakerProfile profile = null,
            double startRuntimeSeconds = 0.0)
        {
            return SelectForSession(
                customerId,
                unchecked((int)cafeSeed),
                profile,
                startRuntimeSeconds);
        }

        /// <summary>
        /// Linear search that returns the first definition with a matching activity, or null when
        /// none matches.
        /// </summary>
        public static CafeLogActivityDefinition Get(CafeLogActivity activity)
        {
            for (int i = 0; i < Definitions.Length; i++)
                if (Definitions[i].Activity == activity) return Definitions[i];
            return null;
        }

        /// <summary>
        /// Matches StableId with ordinal, case-sensitive comparison. A null or unknown id matches
        /// nothing and returns null.
        /// </summary>
        public static CafeLogActivityDefinition GetById(string stableId)
        {
            for (int i = 0; i < Definitions.Length; i++)
                if (string.Equals(Definitions[i].StableId, stableId, StringComparison.Ordinal)) return Definitions[i];
            return null;
        }

        /// <summary>
        /// Same lookup as Get, expressed as a bool plus out value. The out value is null whenever
        /// the result is false.
        /// </summary>
        public static bool TryGet(CafeLogActivity activity, out CafeLogActivityDefinition definition)
        {
            definition = Get(activity);
            return definition != null;
        }

        /// <summary>
        /// The profile's weight counts three times the base weight unit, and the result is floored
        /// at 1. Every activity therefore keeps a nonzero chance and the total can never reach
        /// zero. Examples: base 7 with profile +2 gives 13; base 4 with profile -3 gives max(1, -5)
        /// = 1. A null profile leaves the base weight unchanged.
        /// </summary>
        static int GetSelectionWeight(
            CafeLogActivityDefinition definition,
            CafeLogSpeakerProfile profile)
        {
            int profileWeight = profile != null ? profile.GetActivityWeight(definition.Activity) : 0;
            return Math.Max(1, definition.SelectionWeight + profileWeight * 3);
        }

        /// <summary>
        /// Each localized-text array holds fifteen entries, and position decides the language. The
        /// same slot must therefore hold the same language in every array, and a new language needs
        /// an entry at the same position everywhere. The integer after the knowledge level is the
        /// base selection weight.
        /// </summary>
        static CafeLogActivityDefinition[] CreateDefinitions()
        {
            return new[]
            {
                Activity("activity.lan_shooter", CafeLogActivity.LanShooter, CafeLogTopic.Activity,
                    CafeLogIntent.ActivityReaction, CafeLogKnowledgeLevel.Familiar, 8,
                    new CafeLogLocalizedText(new[] {"LAN shooter","LAN-Shooter","juego LAN","juego LAN","jeu en LAN","gioco in LAN","LANシューティング","LAN 슈팅","strzelanka LAN","jogo em LAN","jogo em LAN","LAN-шутер","區域網路射擊遊戲","區域網絡射擊遊戲","LAN aticisi"}),
                    new CafeLogLocalizedText(new[] {"talks about a LAN match","spricht ueber ein LAN-Spiel","habla de una partida LAN","habla de una partida LAN","parle d'une partie en LAN","parla di una partita in LAN","LAN対戦の話","LAN 경기 이야기","mowi o meczu LAN","fala de uma partida em LAN","fala de uma partida em LAN","говорит о матче по локальной сети","談區域網路對戰","談區域網絡對戰","LAN macindan bahseder"})),
                Activity("activity.strategy", CafeLogActivity.Strategy, CafeLogTopic.Activity,
                    CafeLogIntent.ActivityReaction, CafeLogKnowledgeLevel.Familiar, 7,
                    new CafeLogLocalizedText(new[] {"strategy game","Strategiespiel","juego de estrategia","juego de estrategia","jeu de strategie","gioco di strategia","ストラテジーゲーム","전략 게임","gra strategiczna","jogo de estrategia","jogo de estrategia","стратегия","策略遊戲","策略游戏","strateji oyunu"}),
                    new CafeLogLocalizedText(new[] {"takes a slower, thoughtful turn","geht es ruhiger und ueberlegter an","juega con calma y piensa cada paso","juega con calma y piensa cada paso","joue avec calme et reflechit a chaque coup","gioca con calma e pensa a ogni mossa","落ち着いて一手ずつ考える","차분하게 한 수씩 생각한다","gra spokojnie i planuje ruchy","gra com calma e pensa em cada jogada","joga com calma e pensa em cada jogada","играет спокойно и обдуманно","節奏較慢而且更仔細","節奏较慢而且更仔细","daha sakin ve dusunerek oynar"})),
                Activity("activity.racing", CafeLogActivity.Racing, CafeLogTopic.Activity,
                    CafeLogIntent.ActivityReaction, CafeLogKnowledgeLevel.Familiar, 7,
                    new CafeLogLocalizedText(new[] {"racing game","Rennspiel","juego de carreras","juego de carreras","jeu de course","gioco di corse","レースゲーム","레이싱 게임","gra wyscigowa","jogo de corrida","jogo de corridas","гоночная игра","賽車遊戲","赛车游戏","yaris oyunu"}),
                    new CafeLogLocalizedText(new[] {"keeps an eye on the next turn","achtet auf die naechste Kurve","mira la proxima curva","mira la proxima curva","garde un oeil sur le prochain virage","tiene d'occhio la prossima curva","次のカーブを気にする","다음 코너를 신경 쓴다","pilnuje nastepnego zakretu","fica de olho na proxima curva","fica de olho na proxima curva","следит за следующим поворотом","留意下一個彎道","留意下一个弯道","siradaki viraja odaklanir"})),
                Activity("activity.chat_room", CafeLogActivity.ChatRoom, CafeLogTopic.Social,
                    CafeLogIntent.Reply, CafeLogKnowledgeLevel.Novice, 8,
                    new CafeLogLocalizedText(new[] {"chat room","Chatraum","sala de chat","sala de chat","salon de discussion","stanza chat","チャットルーム","채팅방","pokoj czatu","sala de bate-papo","sala de chat","чат","聊天室","聊天室","sohbet odasi"}),
                    new CafeLogLocalizedText(new[] {"keeps a conversation going","haelt das Gespraech am Laufen","mantiene la conversacion","mantiene la conversacion","fait durer la conversation","tiene viva la conversazione","会話を続ける","대화를 이어 간다","podtrzymuje rozmowe","mantem a conversa","mantem a conversa","поддерживает разговор","讓對話繼續","让对话继续","sohbeti surdurur"})),
                Activity("activity.email", CafeLogActivity.Email, CafeLogTopic.Social,
                    CafeLogIntent.ActivityReaction, CafeLogKnowledgeLevel.Novice, 8,
                    new CafeLogLocalizedText(new[] {"email","E-Mail","correo electronico","correo electronico","courriel","posta elettronica","メール","이메일","e-mail","email","email","электронная почта","電子郵件","电子邮件","e-posta"}),
                    new CafeLogLocalizedText(new[] {"writes to someone far away","schreibt jemandem weit weg","escribe a alguien que esta lejos","escribe a alguien que esta lejos","ecrit a quelqu'un au loin","scrive a qualcuno lontano","遠くの誰かに書く","멀리 있는 사람에게 쓴다","pisze do kogos daleko","escreve para alguem distante","escreve para alguem distante","пишет кому-то далеко","寫信給遠方的人","写信给远方的人","uzaktaki birine yazar"})),
                Activity("activity.web_browsing", CafeLogActivity.WebBrowsing, CafeLogTopic.Activity,
                    CafeLogIntent.ActivityReaction, CafeLogKnowledgeLevel.Novice, 9,
                    new CafeLogLocalizedText(new[] {"web browsing","Websurfen","navegacion web","navegacion web","navigation web","navigazione web","ウェブ閲覧","웹 브라우징","przegladanie sieci","navegacao na web","navegacao na web","просмотр веб-страниц","瀏覽網頁","浏览网页","web gezintisi"}),
                    new CafeLogLocalizedText(new[] {"looks around the web","schaut sich im Web um","mira paginas de la web","mira paginas de la web","parcourt le Web","gira per il Web","ウェブを見て回る","웹을 둘러본다","przeglada siec","prouca a web","passeia pela web","осматривает веб-страницы","在網路上四處看看","在网络上四处看看","web'de dolasir"})),
                Activity("activity.download", CafeLogActivity.Download, CafeLogTopic.Network,
                    CafeLogIntent.ActivityReaction, CafeLogKnowledgeLevel.Familiar, 6,
                    new CafeLogLocalizedText(new[] {"download","Download","descarga","descarga","telechargement","download","ダウンロード","다운로드","pobieranie","download","download","загрузка","下載","下载","indirme"}),
                    new CafeLogLocalizedText(new[] {"waits on a file transfer","wartet auf eine Dateiuebertragung","espera una transferencia de archivo","espera una transferencia de archivo","attend un transfert de fichier","aspetta un trasferimento","ファイル転送を待つ","파일 전송을 기다린다","czeka na przesylanie pliku","espera uma transferencia","espera uma transferencia","ждет передачи файла","等待檔案傳輸","等待文件传输","dosya aktarimini bekler"})),
                Activity("activity.floppy_copy", CafeLogActivity.FloppyCopy, CafeLogTopic.Component,
                    CafeLogIntent.ActivityReaction, CafeLogKnowledgeLevel.Familiar, 4,
                    new CafeLogLocalizedText(new[] {"floppy copy","Diskettenkopie","copia en disquete","copia en disquete","copie sur disquette","copia su floppy","フロッピーコピー","플로피 복사","kopia na dyskietke","copia em disquete","copia em disquete","копирование на дискету","軟碟複製","软盘复制","disket kopyasi"}),
                    new CafeLogLocalizedText(new[] {"keeps a floppy transfer in mind","behaelt eine Diskettenuebertragung im Blick","tiene presente una copia en disquete","tiene presente una copia en disquete","garde en tete une copie sur disquette","tiene d'occhio una copia su floppy","フロッピー転送を気にする","플로피 전송을 염두에 둔다","pamieta o kopiowaniu na dyskietke","pensa na copia em disquete","pensa na copia em disquete","помнит о переносе на дискету","留意軟碟傳輸","留意软盘传输","disket aktarimini dusunur"})),
                Activity("activity.homework", CafeLogActivity.Homework, CafeLogTopic.Research,
                    CafeLogIntent.ActivityReaction, CafeLogKnowledgeLevel.Novice, 6,
                    new CafeLogLocalizedText(new[] {"homework","Hausaufgaben","tarea","tarea","devoirs","compiti","宿題","숙제","praca domowa","trabalho escolar","trabalho de casa","домашняя работа","作業","作业","odev"}),
                    new CafeLogLocalizedText(new[] {"works through a school task","arbeitet eine Schulaufgabe durch","avanza una tarea escolar","avanza una tarea escolar","avance dans un devoir","porta avanti un compito","学校の課題を進める","학교 과제를 진행한다","pracuje nad zadaniem","resolve uma tarefa da escola","resolve uma tarefa da escola","разбирается с учебным заданием","處理學校作業","处理学校作业","okul odevini ilerletir"})),
                Activity("activity.document", CafeLogActivity.Document, CafeLogTopic.Research,
                    CafeLogIntent.ActivityReaction, CafeLogKnowledgeLevel.Familiar, 6,
                    new CafeLogLocalizedText(new[] {"document work","Dokumentarbeit","trabajo de documento","trabajo de documento","travail sur document","lavoro su documenti","文書作業","문서 작업","praca z dokumentem","trabalho com documento","trabalho com documento","работа с документом","文件工作","文件工作","belge calismasi"}),
                    new CafeLogLocalizedText(new[] {"edits a careful document","bearbeitet ein sorgfaeltiges Dokument","edita un documento con cuidado","edita un documento con cuidado","modifie un document avec soin","modifica un documento con cura","文書を丁寧に編集する","문서를 꼼꼼히 편집한다","starannie edytuje dokument","edita um documento com cuidado","edita um documento com cuidado","аккуратно правит документ","仔細編輯文件","仔细编辑文件","bir belgeyi dikkatle duzenler"})),
                Activity("activity.static_web_page", CafeLogActivity.StaticWebPage, CafeLogTopic.Activity,
                    CafeLogIntent.ActivityReaction, CafeLogKnowledgeLevel.Novice, 6,
                    new CafeLogLocalizedText(new[] {"static web page","statische Webseite","pagina web estatica","pagina web estatica","page web statique","pagina web statica","静的ウェブページ","정적 웹 페이지","statyczna strona WWW","pagina web estatica","pagina web estatica","статическая веб-страница","靜態網頁","静态网页","statik web sayfasi"}),
                    new CafeLogLocalizedText(new[] {"waits for a simple page to load","wartet auf eine einfache Seite","espera a que cargue una pagina sencilla","espera a que cargue una pagina sencilla","attend le chargement d'une page simple","aspetta il caricamento di una pagina semplice","簡単なページの読み込みを待つ","간단한 페이지가 열리길 기다린다","czeka na prosta strone","espera uma pagina simples carregar","espera uma pagina simples carregar","ждет загрузки простой страницы","等待簡單頁面載入","等待简单页面加载","basit bir sayfanin yuklenmesini bekler"}))
            };
        }
        /// <summary>
        /// Takes arguments in the table's reading order and reorders them for the constructor,
        /// which expects the display name and adaptation label before topic, intent, knowledge and
        /// weight.
        /// </summary>
        static CafeLogActivityDefinition Activity(
            string id,
            CafeLogActivity activity,
            CafeLogTopic topic,
            CafeLogIntent reactionIntent,
            CafeLogKnowledgeLevel minimumKnowledge,
            int selectionWeight,
            CafeLogLocalizedText displayName,
            CafeLogLocalizedText adaptationLabel)
            => new CafeLogActivityDefinition(
                id, activity, displayName, adaptationLabel, topic, reactionIntent,
                minimumKnowledge, selectionWeight);

        /// <summary>
        /// Built once on first use of the class. It is the only static field, so All, Count and
        /// every lookup see the fully built table.
        /// </summary>
        static readonly CafeLogActivityDefinition[] Definitions = CreateDefinitions();
    }

    /// <summary>
    /// Immutable description of who a speaker is and what they know. The constructor turns null
    /// strings into empty strings, so readers can skip null checks.
    /// </summary>
    public readonly struct CafeLogSpeakerAssignment
    {
        public string IdentityId { get; }
        public string ProfileId { get; }
        public string DisplayName { get; }
        public CafeLogActivity StableActivity { get; }
        public CafeLogKnowledgeLevel Knowledge { get; }
        public CafeLogLoreFact KnownLore { get; }

        public CafeLogSpeakerAssignment(
            string identityId,
            string profileId,
            string displayName,
            CafeLogActivity stableActivity,
            CafeLogKnowledgeLevel knowledge,
            CafeLogLoreFact knownLore)
        {
            IdentityId = identityId ?? string.Empty;
            ProfileId = profileId ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
            StableActivity = stableActivity;
            Knowledge = knowledge;
            KnownLore = knownLore;
        }
    }

    /// <summary>
    /// Immutable view of one customer's session at a moment, with its numbers kept in range by the
    /// constructor. A default instance bypasses that constructor, so its string properties are null
    /// rather than empty.
    /// </summary>
    public readonly struct CafeLogActiveSessionSnapshot
    {
        public int CustomerId { get; }
        public int SlotIndex { get; }
        public string SpeakerId { get; }
        public string ProfileId { get; }
        public string DisplayName { get; }
        public CafeLogActivity StableActivity { get; }
        public CafeLogKnowledgeLevel Knowledge { get; }
        public CafeLogLoreFact KnownLore { get; }
        public CustomerCommentPhase Phase { get; }
        public CafeLogSessionTimelineState TimelineState { get; }
        public bool IsSeated { get; }
        public bool WasSeatedAtTrigger { get; }
        public bool HasPosted { get; }
        public long LastMessageId { get; }
        public long LastThreadId { get; }
        public bool WasCompleted { get; }
        public bool WasPartial { get; }
        public bool WasRecovered { get; }
        public bool WasDegraded { get; }
        public float DurationSeconds { get; }
        public float RemainingSeconds { get; }
        public int PcQuality { get; }
        public CafeLogEvidence ExperienceEvidence { get; }
        public bool HasDominantComponent { get; }
        public PcComponentType DominantComponentType { get; }
        public float ExperienceValence { get; }
        public float ExperienceIntensity { get; }
        public float ObservedSeconds { get; }

        /// <summary>
        /// The trailing optional parameters default to "no experience data": zero quality, no
        /// evidence, no dominant component, neutral valence and intensity, and no observed time.
        /// </summary>
        public CafeLogActiveSessionSnapshot(
            int customerId,
            int slotIndex,
            string speakerId,
            string profileId,
            string displayName,
            CafeLogActivity stableActivity,
            CafeLogKnowledgeLevel knowledge,
            CafeLogLoreFact knownLore,
            CustomerCommentPhase phase,
            CafeLogSessionTimelineState timelineState,
            bool isSeated,
            bool wasSeatedAtTrigger,
            bool hasPosted,
            long lastMessageId,
            long lastThreadId,
            bool wasCompleted,
            bool wasPartial,
            bool wasRecovered,
            bool wasDegraded,
            float durationSeconds,
            float remainingSeconds,
            int pcQuality = 0,
            CafeLogEvidence experienceEvidence = CafeLogEvidence.None,
            bool hasDominantComponent = false,
            PcComponentType dominantComponentType = PcComponentType.Processor,
            float experienceValence = 0f,
            float experienceIntensity = 0f,
            float observedSeconds = 0f)
        {
            CustomerId = customerId;
            SlotIndex = slotIndex;
            SpeakerId = speakerId ?? string.Empty;
            ProfileId = profileId ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
            StableActivity = stableActivity;
            Knowledge = knowledge;
            KnownLore = knownLore;
            Phase = phase;
            TimelineState = timelineState;
            IsSeated = isSeated;
            WasSeatedAtTrigger = wasSeatedAtTrigger;
            HasPosted = hasPosted;
            LastMessageId = lastMessageId;
            LastThreadId = lastThreadId;
            WasCompleted = wasCompleted;
            WasPartial = wasPartial;
            WasRecovered = wasRecovered;
            WasDegraded = wasDegraded;
            // Negative durations clamp to zero. A NaN value passes through unchanged, because
            // every comparison with NaN is false.
            DurationSeconds = durationSeconds < 0f ? 0f : durationSeconds;
            RemainingSeconds = remainingSeconds < 0f ? 0f : remainingSeconds;
            PcQuality = pcQuality < 0 ? 0 : pcQuality;
            ExperienceEvidence = experienceEvidence;
            HasDominantComponent = hasDominantComponent;
            DominantComponentType = dominantComponentType;
            // Valence is held to [-1, 1] and intensity to [0, 1]. For example, a valence of 1.4
            // becomes 1 and -3 becomes -1, while an intensity of -0.2 becomes 0.
            ExperienceValence = experienceValence < -1f ? -1f : experienceValence > 1f ? 1f : experienceValence;
            ExperienceIntensity = experienceIntensity < 0f ? 0f : experienceIntensity > 1f ? 1f : experienceIntensity;
            ObservedSeconds = observedSeconds < 0f ? 0f : observedSeconds;
        }

        /// <summary>
        /// Copies every snapshot property into a mutable capture for saving. ExperienceTimeline has
        /// no counterpart on the snapshot, so the capture leaves it at its default.
        /// </summary>
        public CafeLogActiveSessionCapture Capture()
        {
            return new CafeLogActiveSessionCapture
            {
                CustomerId = CustomerId,
                SlotIndex = SlotIndex,
                SpeakerId = SpeakerId,
                ProfileId = ProfileId,
                DisplayName = DisplayName,
                StableActivity = StableActivity,
                Knowledge = Knowledge,
                KnownLore = KnownLore,
                Phase = Phase,
                TimelineState = TimelineState,
                IsSeated = IsSeated,
                WasSeatedAtTrigger = WasSeatedAtTrigger,
                HasPosted = HasPosted,
                LastMessageId = LastMessageId,
                LastThreadId = LastThreadId,
                WasCompleted = WasCompleted,
                WasPartial = WasPartial,
                WasRecovered = WasRecovered,
                WasDegraded = WasDegraded,
                DurationSeconds = DurationSeconds,
                RemainingSeconds = RemainingSeconds,
                PcQuality = PcQuality,
                ExperienceEvidence = ExperienceEvidence,
                HasDominantComponent = HasDominantComponent,
                DominantComponentType = DominantComponentType,
                ExperienceValence = ExperienceValence,
                ExperienceIntensity = ExperienceIntensity,
                ObservedSeconds = ObservedSeconds
            };
        }
    }

    /// <summary>
    /// Field-based, mutable mirror of the snapshot. Its public fields let System.Serializable-style
    /// serializers read and write them directly, and its values are re-validated only when
    /// converted back.
    /// </summary>
    [Serializable]
    public sealed class CafeLogActiveSessionCapture
    {
        public int CustomerId;
        public int SlotIndex;
        public string SpeakerId;
        public string ProfileId;
        public string DisplayName;
        public CafeLogActivity StableActivity;
        public CafeLogKnowledgeLevel Knowledge;
        public CafeLogLoreFact KnownLore;
        public CustomerCommentPhase Phase;
        public CafeLogSessionTimelineState TimelineState;
        public bool IsSeated;
        public bool WasSeatedAtTrigger;
        public bool HasPosted;
        public long LastMessageId;
        public long LastThreadId;
        public bool WasCompleted;
        public bool WasPartial;
        public bool WasRecovered;
        public bool WasDegraded;
        public float DurationSeconds;
        public float RemainingSeconds;
        public int PcQuality;
        public CafeLogEvidence ExperienceEvidence;
        public bool HasDominantComponent;
        public PcComponentType DominantComponentType;
        public float ExperienceValence;
        public float ExperienceIntensity;
        public float ObservedSeconds;
        /// <summary>
        /// Carried only by the capture; neither Capture nor ToSnapshot reads or writes it.
        /// </summary>
        public CafeLogExperienceTimelineState ExperienceTimeline;

        /// <summary>
        /// Rebuilds a snapshot through its constructor. Edited or deserialized values are therefore
        /// clamped again and null strings become empty, while ExperienceTimeline is left behind.
        /// </summary>
        public CafeLogActiveSessionSnapshot ToSnapshot()
            => new CafeLogActiveSessionSnapshot(
                CustomerId, SlotIndex, SpeakerId, ProfileId, DisplayName,
                StableActivity, Knowledge, KnownLore, Phase, TimelineState,
                IsSeated, WasSeatedAtTrigger, HasPosted, LastMessageId, LastThreadId,
                WasCompleted, WasPartial, WasRecovered, WasDegraded,
                DurationSeconds, RemainingSeconds,
                PcQuality, ExperienceEvidence, HasDominantComponent, DominantComponentType,
                ExperienceValence, ExperienceIntensity, ObservedSeconds);
    }
    /// <summary>
    /// One possible message waiting for selection, holding everything needed to rank it, time it
    /// and dedupe it by UniquenessKey. The only members that change after construction are the two
    /// selection-attempt properties, which code inside this assembly can set.
    /// </summary>
    public sealed class CafeLogConversationCandidate
    {
        public long CandidateId { get; }
        public long EventSequence { get; }
        public CafeLogEventRecord TriggerEvent { get; }
        public CafeLogChannel Channel { get; }
        public CafeLogTopic Topic { get; }
        public CafeLogIntent Intent { get; }
        public CafeLogEvidence Evidence { get; }
        public CafeLogClaim Claims { get; }
        public string SpeakerId { get; }
        public string SpeakerName { get; }
        public string ProfileId { get; }
        public CafeLogActivity StableActivity { get; }
        public CafeLogKnowledgeLevel Knowledge { get; }
        public CafeLogLoreFact KnownLore { get; }
        public CustomerCommentPhase Phase { get; }
        public int TargetCustomerId { get; }
        public int SlotIndex { get; }
        public int PcQuality { get; }
        public long ThreadId { get; }
        public long ReplyTargetMessageId { get; }
        public double EarliestRuntimeSeconds { get; }
        public double ExpiryRuntimeSeconds { get; }
        public int Priority { get; }
        public int Relevance { get; }
        public int EstimatedCharacterCost { get; }
        public bool IsAmbient { get; }
        public bool RequiresSeatedSession { get; }
        public bool WasSeatedAtTrigger { get; }
        public bool IsFinal { get; }
        public bool IsRecovery { get; }
        public bool IsRare { get; }
        public bool IsConclusion { get; }
        public bool IsReply { get; }
        public bool IsUrgentSystem { get; }
        public string UniquenessKey { get; }
        public CafeLogActiveSessionSnapshot Session { get; }
        /// <summary>
        /// Internal setters let the selecting code count retries and stamp their time without
        /// rebuilding the candidate.
        /// </summary>
        public int SelectionAttempts { get; internal set; }
        public double LastSelectionAttemptRuntimeSeconds { get; internal set; }

        /// <summary>
        /// When session is omitted, Session is default(CafeLogActiveSessionSnapshot), whose string
        /// properties are null because its constructor never ran.
        /// </summary>
        public CafeLogConversationCandidate(
            long candidateId,
            long eventSequence,
            CafeLogEventRecord triggerEvent,
            CafeLogChannel channel,
            CafeLogTopic topic,
            CafeLogIntent intent,
            CafeLogEvidence evidence,
            CafeLogClaim claims,
            string speakerId,
            string speakerName,
            string profileId,
            CafeLogActivity stableActivity,
            CafeLogKnowledgeLevel knowledge,
            CafeLogLoreFact knownLore,
            CustomerCommentPhase phase,
            int targetCustomerId,
            int slotIndex,
            int pcQuality,
            long threadId,
            long replyTargetMessageId,
            double earliestRuntimeSeconds,
            double expiryRuntimeSeconds,
            int priority,
            int relevance,
            int estimatedCharacterCost,
            bool isAmbient,
            bool requiresSeatedSession,
            bool wasSeatedAtTrigger,
            bool isFinal,
            bool isRecovery,
            bool isRare,
            bool isConclusion,
            bool isReply,
            bool isUrgentSystem,
            string uniquenessKey,
            CafeLogActiveSessionSnapshot session = default)
        {
            CandidateId = candidateId;
            EventSequence = eventSequence;
            TriggerEvent = triggerEvent;
            Channel = channel;
            Topic = topic;
            Intent = intent;
            Evidence = evidence;
            Claims = claims;
            SpeakerId = speakerId ?? string.Empty;
            SpeakerName = speakerName ?? string.Empty;
            ProfileId = profileId ?? string.Empty;
            StableActivity = stableActivity;
            Knowledge = knowledge;
            KnownLore = knownLore;
            Phase = phase;
            TargetCustomerId = targetCustomerId;
            SlotIndex = slotIndex;
            PcQuality = pcQuality < 0 ? 0 : pcQuality;
            ThreadId = threadId;
            ReplyTargetMessageId = replyTargetMessageId;
            // Timing is normalised so that 0 <= Earliest <= Expiry. For example, earliest -5 with
            // expiry -2 becomes 0 and 0, and earliest 10 with expiry 4 becomes 10 and 10, which
            // leaves a zero-length window.
            EarliestRuntimeSeconds = earliestRuntimeSeconds < 0.0 ? 0.0 : earliestRuntimeSeconds;
            // This compares against the already clamped EarliestRuntimeSeconds, not the raw
            // argument, so the ordering holds after clamping.
            ExpiryRuntimeSeconds = expiryRuntimeSeconds < EarliestRuntimeSeconds
                ? EarliestRuntimeSeconds
                : expiryRuntimeSeconds;
            Priority = priority;
            Relevance = relevance;
            // The cost is at least 1, so zero or negative estimates still count against any
            // character budget and never divide by zero.
            EstimatedCharacterCost = estimatedCharacterCost > 0 ? estimatedCharacterCost : 1;
            IsAmbient = isAmbient;
            RequiresSeatedSession = requiresSeatedSession;
            WasSeatedAtTrigger = wasSeatedAtTrigger;
            IsFinal = isFinal;
            IsRecovery = isRecovery;
            IsRare = isRare;
            IsConclusion = isConclusion;
            IsReply = isReply;
            // An ambient-channel candidate is never urgent, whatever the caller passes.
            IsUrgentSystem = isUrgentSystem && channel != CafeLogChannel.Ambient;
            UniquenessKey = uniquenessKey ?? string.Empty;
            Session = session;
        }
    }

    /// <summary>
    /// Bundles one candidate with the context, memory, definition source and session snapshot that
    /// selection reads, stored exactly as passed with no validation.
    /// </summary>
    public readonly struct CafeLogDirectorSelectionRequest
    {
        public CafeLogConversationCandidate Candidate { get; }
        public CafeLogContextSnapshot Context { get; }
        public CafeLogWorldMemory Memory { get; }
        public ICafeLogDirectorDefinitionSource Definitions { get; }
        /// <summary>
        /// HasSession reflects whether the candidate requires a seated session, not whether Session
        /// holds data. A null candidate gives false.
        /// </summary>
        public bool HasSession => Candidate != null && Candidate.RequiresSeatedSession;
        public CafeLogActiveSessionSnapshot Session { get; }
        public double RuntimeSeconds { get; }

        public CafeLogDirectorSelectionRequest(
            CafeLogConversationCandidate candidate,
            CafeLogContextSnapshot context,
            CafeLogWorldMemory memory,
            ICafeLogDirectorDefinitionSource definitions,
            CafeLogActiveSessionSnapshot session,
            double runtimeSeconds)
        {
            Candidate = candidate;
            Context = context;
            Memory = memory;
            Definitions = definitions;
            Session = session;
            RuntimeSeconds = runtimeSeconds;
        }
    }

    /// <summary>
    /// Input for an ambient message at a given time. DeterministicToken is stored unchanged for the
    /// consumer to seed from.
    /// </summary>
    public readonly struct CafeLogAmbientRequest
    {
        public double RuntimeSeconds { get; }
        public CafeLogContextSnapshot Context { get; }
        public int DeterministicToken { get; }

        public CafeLogAmbientRequest(
            double runtimeSeconds, CafeLogContextSnapshot context, int deterministicToken)
        {
            // Negative times clamp to zero. NaN is not caught by this comparison and is stored
            // as-is.
            RuntimeSeconds = runtimeSeconds < 0.0 ? 0.0 : runtimeSeconds;
            Context = context;
            DeterministicToken = deterministicToken;
        }
    }
}
