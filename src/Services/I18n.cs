/*
 * Maps text keys to display strings in nine languages held in the Translations table. The chosen
 * language code lives in ConfigService.Instance.Language and is saved through ConfigService, so it
 * is not kept only in memory here. T looks a key up in the current language, then in English, and
 * finally returns the key itself. SetLanguage stores, saves and raises OnLanguageChanged so
 * subscribers can redraw their text. GetSystemLanguage maps the OS UI culture to one of the
 * supported codes, and GetLanguageName maps a code to its native name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TELDALIO.Client.Services
{
    /// <summary>
    /// 语言包系统：支持 9 种语言，跟随系统语言或用户手动切换
    /// 存储使用英文，显示使用本地语言
    /// </summary>
    public static class I18n
    {
        /// <summary>
        /// 支持的语言列表
        /// </summary>
        public static readonly (string Code, string Name)[] SupportedLanguages = new[]
        {
            ("en", "English"),
            ("zh-Hans", "简体中文"),
            ("zh-Hant", "繁體中文"),
            ("es", "Español"),
            ("hi", "हिन्दी"),
            ("ar", "العربية"),
            ("pt", "Português"),
            ("fr", "Français"),
            ("ru", "Русский")
        };

        /// <summary>
        /// 当前语言
        /// </summary>
        public static string CurrentLanguage => ConfigService.Instance.Language ?? "en";

        /// <summary>
        /// 语言变更事件
        /// </summary>
        public static event Action? OnLanguageChanged;

        /// <summary>
        /// 设置语言
        /// </summary>
        public static void SetLanguage(string langCode)
        {
            // The comparison is ordinal and case-sensitive, so "EN" against a stored "en" counts
            // as a change. The code is not checked against SupportedLanguages. An unknown code
            // such as "de" is stored as given, and T then serves English for every key.
            var current = ConfigService.Instance.Language;
            // Setting the current language again does nothing: nothing is saved and no event
            // fires, so handlers do not redraw for a no-op.
            if (current != langCode)
            {
                // The new code is written before saving so that the save persists it.
                ConfigService.Instance.Language = langCode;
                // Saving happens before the event so that the stored setting already holds the new
                // value when handlers run.
                ConfigService.Instance.Save();
                // This fires last, so any handler that calls T already reads the new language from
                // the config. With no subscribers, the null-conditional call does nothing.
                OnLanguageChanged?.Invoke();
            }
        }

        /// <summary>
        /// 获取翻译 - 优先返回当前语言，未找到返回英文
        /// </summary>
        public static string T(string key)
        {
            // This reads the config on every call instead of caching it, so T follows SetLanguage
            // at once. A null language falls back to "en", the same rule CurrentLanguage uses.
            var lang = ConfigService.Instance.Language ?? "en";

            // A language code with no table, such as "de", skips straight to the English lookup. A
            // null key throws ArgumentNullException from the dictionary lookup instead of falling
            // through.
            if (Translations.TryGetValue(lang, out var dict))
            {
                // A key that exists in the table always wins, even if its value is an empty
                // string.
                if (dict.TryGetValue(key, out var value))
                    return value;
            }

            // Fallback to English
            if (Translations["en"].TryGetValue(key, out var enValue))
                return enValue;

            // A key found in no table comes back unchanged. For example, T("sttings") returns
            // "sttings", so a mistyped key shows up as raw text in the UI and does not throw.
            return key;
        }

        /// <summary>
        /// 获取系统语言代码，返回支持的语言之一，默认英文
        /// </summary>
        public static string GetSystemLanguage()
        {
            // CurrentUICulture is the thread's UI language, not its number and date format
            // culture. It is read on each call, so a change to it is picked up the next time this
            // runs.
            var culture = CultureInfo.CurrentUICulture;
            // This keeps only the base language, so regional forms collapse. For example, "pt-BR"
            // gives "pt", "es-MX" gives "es" and "fr-CA" gives "fr".
            var lang = culture.TwoLetterISOLanguageName;
            // The full culture name is kept because the base code "zh" cannot tell Simplified from
            // Traditional Chinese. The region or script part of the name is needed for that.
            var name = culture.Name;

            // 处理中文的两种形式
            if (lang == "zh")
            {
                // These are case-sensitive substring tests on the full name. "zh-TW", "zh-HK" and
                // "zh-Hant-MO" give Traditional Chinese. "zh-MO" contains none of the three
                // markers and so falls through to Simplified.
                if (name.Contains("TW") || name.Contains("HK") || name.Contains("Hant"))
                    return "zh-Hant";
                // All other Chinese cultures, such as "zh-CN", "zh-SG" and "zh-Hans", get
                // Simplified Chinese.
                return "zh-Hans";
            }

            // 检查是否支持该语言
            foreach (var (code, _) in SupportedLanguages)
            {
                // Only the single-part codes can match here, since lang never contains a hyphen.
                // The two Chinese codes are settled by the branch above. For example, "ru-RU"
                // gives lang "ru", which matches and is returned.
                if (code == lang)
                    return code;
            }

            // Any language outside the list falls back to English. For example, "de-DE" gives
            // "de", which has no entry, so the result is "en".
            return "en";
        }

        /// <summary>
        /// 根据语言代码获取语言显示名称
        /// </summary>
        public static string GetLanguageName(string code)
        {
            // This is a linear scan over the nine-entry array, so list order only matters if a
            // code appeared twice, in which case the first entry would win.
            foreach (var (c, name) in SupportedLanguages)
            {
                if (c == code)
                    return name;
            }
            // An unknown or null code shows "English". This matches T, which serves English text
            // for codes without a table.
            return "English";
        }

        // ==================== 翻译表 ====================

        private static readonly Dictionary<string, Dictionary<string, string>> Translations = new()
        {
            // ========== English ==========
            ["en"] = new Dictionary<string, string>
            {
                // 通用
                ["app_name"] = "TELDALIO",
                ["app_slogan"] = "Free Forever",

                // 主界面
                ["disconnected"] = "Disconnected",
                ["connecting"] = "Connecting...",
                ["connected"] = "Connected",
                ["disconnecting"] = "Disconnecting...",
                ["select_node"] = "Select Node",
                ["current_node"] = "Current Node",
                ["click_to_select"] = "Tap to select",

                // 设置
                ["settings"] = "Settings",
                ["language"] = "Language",
                ["dns"] = "DNS",
                ["about"] = "About",

                // 节点列表
                ["smart_recommend"] = "Smart Pick",
                ["test_speed"] = "Speed Test",
                ["testing"] = "Testing...",

                // 状态
                ["no_nodes"] = "No Nodes",
                ["excellent"] = "Excellent",
                ["good"] = "Good",
                ["fair"] = "Fair",
                ["timeout"] = "Timeout",

                // 设置页
                ["dns_system_default"] = "System Default",
                ["dns_alibaba"] = "Alibaba DNS",
                ["dns_hint"] = "Affects speed and privacy",
                ["internet_freedom"] = "Internet Freedom For All",

                // 关于页
                ["basic_settings"] = "Basic Settings",
                ["visit_website"] = "Visit Website",
                ["contact_us"] = "Contact Us",

                // 托盘
                ["show_window"] = "Show Window",
                ["exit"] = "Exit",

                // 更新
                ["new_version_found"] = "New Version",
                ["update_now"] = "Update Now",
                ["update_message_default"] = "This update enhances connection stability, strengthens security encryption, and improves overall experience. Please update now for your network security.",

                // 代理模式
                ["proxy_mode"] = "Proxy Mode",
                ["proxy_mode_hint"] = "Smart mode only accelerates overseas access. Local sites use your real network for faster speed.",
                ["proxy_mode_smart"] = "Smart Mode (Overseas Only)",
                ["proxy_mode_smart_desc"] = "Local sites bypass VPN for speed. Overseas sites use VPN for stability.",
                ["proxy_mode_smart_short"] = "Overseas Only",
                ["proxy_mode_global"] = "Global Mode (All via VPN)",
                ["proxy_mode_global_desc"] = "All traffic routed through VPN nodes. Maximum privacy protection.",
                ["proxy_mode_global_short"] = "All via VPN",
                ["proxy_mode_switch_reconnect_hint"] = "VPN will reconnect automatically after switching.",
            },

            // ========== 简体中文 ==========
            ["zh-Hans"] = new Dictionary<string, string>
            {
                ["app_name"] = "最强VPN",
                ["app_slogan"] = "永久免费",

                ["disconnected"] = "未连接",
                ["connecting"] = "正在连接...",
                ["connected"] = "已连接",
                ["disconnecting"] = "正在断开...",
                ["select_node"] = "选择节点",
                ["current_node"] = "当前节点",
                ["click_to_select"] = "点击选择节点",

                ["settings"] = "设置",
                ["language"] = "语言",
                ["dns"] = "DNS",
                ["about"] = "关于",

                ["smart_recommend"] = "智能推荐",
                ["test_speed"] = "测速",
                ["testing"] = "测速中...",

                ["no_nodes"] = "暂无节点",
                ["excellent"] = "极佳",
                ["good"] = "良好",
                ["fair"] = "一般",
                ["timeout"] = "超时",

                ["dns_system_default"] = "系统默认",
                ["dns_alibaba"] = "阿里DNS",
                ["dns_hint"] = "影响访问速度和隐私",
                ["internet_freedom"] = "互联网自由 人人应有",

                ["basic_settings"] = "基础设置",
                ["visit_website"] = "访问官网",
                ["contact_us"] = "联系我们",

                ["show_window"] = "显示窗口",
                ["exit"] = "退出",

                ["new_version_found"] = "发现新版本",
                ["update_now"] = "立即更新",
                ["update_message_default"] = "本次更新优化了连接稳定性，增强了安全加密算法，提升了整体使用体验。为保障您的网络安全，请立即更新。",

                ["proxy_mode"] = "代理模式",
                ["proxy_mode_hint"] = "智能模式仅加速海外访问，国内网站走本地真实网络速度更快",
                ["proxy_mode_smart"] = "智能模式（仅加速海外）",
                ["proxy_mode_smart_desc"] = "访问国内网站不走 VPN，速度更快；访问海外网站才走 VPN，更稳定",
                ["proxy_mode_smart_short"] = "仅加速海外",
                ["proxy_mode_global"] = "全局模式（全部走 VPN）",
                ["proxy_mode_global_desc"] = "所有网络流量都通过 VPN 节点，最大化隐私保护",
                ["proxy_mode_global_short"] = "全部走 VPN",
                ["proxy_mode_switch_reconnect_hint"] = "切换模式将自动重新连接 VPN",
            },

            // ========== 繁體中文 ==========
            ["zh-Hant"] = new Dictionary<string, string>
            {
                ["app_name"] = "最強VPN",
                ["app_slogan"] = "永久免費",

                ["disconnected"] = "未連接",
                ["connecting"] = "正在連接...",
                ["connected"] = "已連接",
                ["disconnecting"] = "正在斷開...",
                ["select_node"] = "選擇節點",
                ["current_node"] = "當前節點",
                ["click_to_select"] = "點擊選擇節點",

                ["settings"] = "設定",
                ["language"] = "語言",
                ["dns"] = "DNS",
                ["about"] = "關於",

                ["smart_recommend"] = "智慧推薦",
                ["test_speed"] = "測速",
                ["testing"] = "測速中...",

                ["no_nodes"] = "暫無節點",
                ["excellent"] = "極佳",
                ["good"] = "良好",
                ["fair"] = "一般",
                ["timeout"] = "超時",

                ["dns_system_default"] = "系統預設",
                ["dns_alibaba"] = "阿里DNS",
                ["dns_hint"] = "影響訪問速度和隱私",
                ["internet_freedom"] = "網際網路自由 人人應有",

                ["basic_settings"] = "基礎設定",
                ["visit_website"] = "訪問官網",
                ["contact_us"] = "聯繫我們",

                ["show_window"] = "顯示視窗",
                ["exit"] = "退出",

                ["new_version_found"] = "發現新版本",
                ["update_now"] = "立即更新",
                ["update_message_default"] = "本次更新優化了連接穩定性，增強了安全加密算法，提升了整體使用體驗。為保障您的網絡安全，請立即更新。",

                ["proxy_mode"] = "代理模式",
                ["proxy_mode_hint"] = "智慧模式僅加速海外存取，國內網站走本地真實網路速度更快",
                ["proxy_mode_smart"] = "智慧模式（僅加速海外）",
                ["proxy_mode_smart_desc"] = "存取國內網站不走 VPN，速度更快；存取海外網站才走 VPN，更穩定",
                ["proxy_mode_smart_short"] = "僅加速海外",
                ["proxy_mode_global"] = "全局模式（全部走 VPN）",
                ["proxy_mode_global_desc"] = "所有網路流量都通過 VPN 節點，最大化隱私保護",
                ["proxy_mode_global_short"] = "全部走 VPN",
                ["proxy_mode_switch_reconnect_hint"] = "切換模式將自動重新連接 VPN",
            },

            // ========== Español ==========
            ["es"] = new Dictionary<string, string>
            {
                ["app_name"] = "TELDALIO",
                ["app_slogan"] = "Gratis para siempre",

                ["disconnected"] = "Desconectado",
                ["connecting"] = "Conectando...",
                ["connected"] = "Conectado",
                ["disconnecting"] = "Desconectando...",
                ["select_node"] = "Seleccionar nodo",
                ["current_node"] = "Nodo actual",
                ["click_to_select"] = "Toca para seleccionar",

                ["settings"] = "Configuración",
                ["language"] = "Idioma",
                ["dns"] = "DNS",
                ["about"] = "Acerca de",

                ["smart_recommend"] = "Recomendado",
                ["test_speed"] = "Prueba de velocidad",
                ["testing"] = "Probando...",

                ["no_nodes"] = "Sin nodos",
                ["excellent"] = "Excelente",
                ["good"] = "Bueno",
                ["fair"] = "Regular",
                ["timeout"] = "Tiempo agotado",

                ["dns_system_default"] = "Predeterminado del sistema",
                ["dns_alibaba"] = "Alibaba DNS",
                ["dns_hint"] = "Afecta velocidad y privacidad",
                ["internet_freedom"] = "Libertad de Internet para todos",

                ["basic_settings"] = "Configuración básica",
                ["visit_website"] = "Visitar sitio web",
                ["contact_us"] = "Contáctenos",

                ["show_window"] = "Mostrar ventana",
                ["exit"] = "Salir",

                ["new_version_found"] = "Nueva versión",
                ["update_now"] = "Actualizar ahora",
                ["update_message_default"] = "Esta actualización mejora la estabilidad de conexión, fortalece el cifrado de seguridad y mejora la experiencia general. Actualice ahora para su seguridad.",

                ["proxy_mode"] = "Modo de proxy",
                ["proxy_mode_hint"] = "El modo inteligente solo acelera el acceso al extranjero; los sitios locales usan tu red real para mayor velocidad.",
                ["proxy_mode_smart"] = "Modo inteligente (solo extranjero)",
                ["proxy_mode_smart_desc"] = "Los sitios locales no pasan por VPN, mayor velocidad. Los sitios extranjeros pasan por VPN, más estable.",
                ["proxy_mode_smart_short"] = "Solo extranjero",
                ["proxy_mode_global"] = "Modo global (todo por VPN)",
                ["proxy_mode_global_desc"] = "Todo el tráfico pasa por los nodos VPN. Protección máxima de la privacidad.",
                ["proxy_mode_global_short"] = "Todo por VPN",
                ["proxy_mode_switch_reconnect_hint"] = "La VPN se reconectará automáticamente al cambiar de modo.",
            },

            // ========== हिन्दी ==========
            ["hi"] = new Dictionary<string, string>
            {
                ["app_name"] = "TELDALIO",
                ["app_slogan"] = "हमेशा मुफ्त",

                ["disconnected"] = "डिस्कनेक्ट",
                ["connecting"] = "कनेक्ट हो रहा है...",
                ["connected"] = "कनेक्ट",
                ["disconnecting"] = "डिस्कनेक्ट हो रहा है...",
                ["select_node"] = "नोड चुनें",
                ["current_node"] = "वर्तमान नोड",
                ["click_to_select"] = "चुनने के लिए टैप करें",

                ["settings"] = "सेटिंग्स",
                ["language"] = "भाषा",
                ["dns"] = "DNS",
                ["about"] = "के बारे में",

                ["smart_recommend"] = "अनुशंसित",
                ["test_speed"] = "स्पीड टेस्ट",
                ["testing"] = "परीक्षण...",

                ["no_nodes"] = "कोई नोड नहीं",
                ["excellent"] = "उत्कृष्ट",
                ["good"] = "अच्छा",
                ["fair"] = "ठीक",
                ["timeout"] = "समय समाप्त",

                ["dns_system_default"] = "सिस्टम डिफ़ॉल्ट",
                ["dns_alibaba"] = "अलीबाबा DNS",
                ["dns_hint"] = "गति और गोपनीयता प्रभावित करता है",
                ["internet_freedom"] = "सभी के लिए इंटरनेट स्वतंत्रता",

                ["basic_settings"] = "बुनियादी सेटिंग्स",
                ["visit_website"] = "वेबसाइट पर जाएं",
                ["contact_us"] = "संपर्क करें",

                ["show_window"] = "विंडो दिखाएं",
                ["exit"] = "बाहर निकलें",

                ["new_version_found"] = "नया संस्करण",
                ["update_now"] = "अभी अपडेट करें",
                ["update_message_default"] = "यह अपडेट कनेक्शन स्थिरता में सुधार करता है, सुरक्षा एन्क्रिप्शन को मजबूत करता है। अपनी नेटवर्क सुरक्षा के लिए कृपया अभी अपडेट करें।",

                ["proxy_mode"] = "प्रॉक्सी मोड",
                ["proxy_mode_hint"] = "स्मार्ट मोड केवल विदेशी पहुँच को तेज़ करता है; स्थानीय साइटें आपकी असली नेटवर्क का उपयोग करती हैं।",
                ["proxy_mode_smart"] = "स्मार्ट मोड (केवल विदेशी)",
                ["proxy_mode_smart_desc"] = "स्थानीय साइटें VPN को बायपास करती हैं, अधिक तेज़। विदेशी साइटें VPN से जाती हैं, अधिक स्थिर।",
                ["proxy_mode_smart_short"] = "केवल विदेशी",
                ["proxy_mode_global"] = "वैश्विक मोड (सब VPN से)",
                ["proxy_mode_global_desc"] = "सभी ट्रैफ़िक VPN नोड्स से गुज़रता है। अधिकतम गोपनीयता सुरक्षा।",
                ["proxy_mode_global_short"] = "सब VPN से",
                ["proxy_mode_switch_reconnect_hint"] = "मोड बदलने के बाद VPN स्वतः पुनः कनेक्ट हो जाएगा।",
            },

            // ========== العربية ==========
            ["ar"] = new Dictionary<string, string>
            {
                ["app_name"] = "TELDALIO",
                ["app_slogan"] = "مجاني للأبد",

                ["disconnected"] = "غير متصل",
                ["connecting"] = "جارٍ الاتصال...",
                ["connected"] = "متصل",
                ["disconnecting"] = "جارٍ قطع الاتصال...",
                ["select_node"] = "اختر العقدة",
                ["current_node"] = "العقدة الحالية",
                ["click_to_select"] = "اضغط للاختيار",

                ["settings"] = "الإعدادات",
                ["language"] = "اللغة",
                ["dns"] = "DNS",
                ["about"] = "حول",

                ["smart_recommend"] = "موصى به",
                ["test_speed"] = "اختبار السرعة",
                ["testing"] = "جارٍ الاختبار...",

                ["no_nodes"] = "لا توجد عقد",
                ["excellent"] = "ممتاز",
                ["good"] = "جيد",
                ["fair"] = "متوسط",
                ["timeout"] = "انتهت المهلة",

                ["dns_system_default"] = "الافتراضي للنظام",
                ["dns_alibaba"] = "Alibaba DNS",
                ["dns_hint"] = "يؤثر على السرعة والخصوصية",
                ["internet_freedom"] = "حرية الإنترنت للجميع",

                ["basic_settings"] = "الإعدادات الأساسية",
                ["visit_website"] = "زيارة الموقع",
                ["contact_us"] = "اتصل بنا",

                ["show_window"] = "إظهار النافذة",
                ["exit"] = "خروج",

                ["new_version_found"] = "إصدار جديد",
                ["update_now"] = "تحديث الآن",
                ["update_message_default"] = "يعمل هذا التحديث على تحسين استقرار الاتصال وتعزيز تشفير الأمان. يرجى التحديث الآن لأمان شبكتك.",

                ["proxy_mode"] = "وضع الوكيل",
                ["proxy_mode_hint"] = "الوضع الذكي يسرّع الوصول إلى المواقع الأجنبية فقط، أما المواقع المحلية فتستخدم شبكتك الحقيقية لسرعة أعلى.",
                ["proxy_mode_smart"] = "الوضع الذكي (الخارجي فقط)",
                ["proxy_mode_smart_desc"] = "المواقع المحلية تتخطى VPN لسرعة أعلى. المواقع الأجنبية تمر عبر VPN للاستقرار.",
                ["proxy_mode_smart_short"] = "الخارجي فقط",
                ["proxy_mode_global"] = "الوضع الشامل (الكل عبر VPN)",
                ["proxy_mode_global_desc"] = "جميع حركة المرور تمر عبر عقد VPN. أقصى حماية للخصوصية.",
                ["proxy_mode_global_short"] = "الكل عبر VPN",
                ["proxy_mode_switch_reconnect_hint"] = "سيُعاد الاتصال بـ VPN تلقائيًا بعد التبديل.",
            },

            // ========== Português ==========
            ["pt"] = new Dictionary<string, string>
            {
                ["app_name"] = "TELDALIO",
                ["app_slogan"] = "Grátis para sempre",

                ["disconnected"] = "Desconectado",
                ["connecting"] = "Conectando...",
                ["connected"] = "Conectado",
                ["disconnecting"] = "Desconectando...",
                ["select_node"] = "Selecionar nó",
                ["current_node"] = "Nó atual",
                ["click_to_select"] = "Toque para selecionar",

                ["settings"] = "Configurações",
                ["language"] = "Idioma",
                ["dns"] = "DNS",
                ["about"] = "Sobre",

                ["smart_recommend"] = "Recomendado",
                ["test_speed"] = "Teste de velocidade",
                ["testing"] = "Testando...",

                ["no_nodes"] = "Sem nós",
                ["excellent"] = "Excelente",
                ["good"] = "Bom",
                ["fair"] = "Regular",
                ["timeout"] = "Tempo esgotado",

                ["dns_system_default"] = "Padrão do sistema",
                ["dns_alibaba"] = "Alibaba DNS",
                ["dns_hint"] = "Afeta velocidade e privacidade",
                ["internet_freedom"] = "Liberdade na Internet para todos",

                ["basic_settings"] = "Configurações básicas",
                ["visit_website"] = "Visitar site",
                ["contact_us"] = "Contate-nos",

                ["show_window"] = "Mostrar janela",
                ["exit"] = "Sair",

                ["new_version_found"] = "Nova versão",
                ["update_now"] = "Atualizar agora",
                ["update_message_default"] = "Esta atualização melhora a estabilidade da conexão e fortalece a criptografia de segurança. Atualize agora para sua segurança de rede.",

                ["proxy_mode"] = "Modo de proxy",
                ["proxy_mode_hint"] = "O modo inteligente acelera apenas o acesso ao exterior; os sites locais usam sua rede real para maior velocidade.",
                ["proxy_mode_smart"] = "Modo inteligente (apenas exterior)",
                ["proxy_mode_smart_desc"] = "Sites locais não passam pela VPN, mais rápido. Sites estrangeiros passam pela VPN, mais estável.",
                ["proxy_mode_smart_short"] = "Apenas exterior",
                ["proxy_mode_global"] = "Modo global (tudo via VPN)",
                ["proxy_mode_global_desc"] = "Todo o tráfego passa pelos nós VPN. Proteção máxima da privacidade.",
                ["proxy_mode_global_short"] = "Tudo via VPN",
                ["proxy_mode_switch_reconnect_hint"] = "A VPN reconectará automaticamente após a troca.",
            },

            // ========== Français ==========
            ["fr"] = new Dictionary<string, string>
            {
                ["app_name"] = "TELDALIO",
                ["app_slogan"] = "Gratuit pour toujours",

                ["disconnected"] = "Déconnecté",
                ["connecting"] = "Connexion...",
                ["connected"] = "Connecté",
                ["disconnecting"] = "Déconnexion...",
                ["select_node"] = "Sélectionner un nœud",
                ["current_node"] = "Nœud actuel",
                ["click_to_select"] = "Appuyez pour sélectionner",

                ["settings"] = "Paramètres",
                ["language"] = "Langue",
                ["dns"] = "DNS",
                ["about"] = "À propos",

                ["smart_recommend"] = "Recommandé",
                ["test_speed"] = "Test de vitesse",
                ["testing"] = "Test en cours...",

                ["no_nodes"] = "Aucun nœud",
                ["excellent"] = "Excellent",
                ["good"] = "Bon",
                ["fair"] = "Moyen",
                ["timeout"] = "Délai expiré",

                ["dns_system_default"] = "Par défaut du système",
                ["dns_alibaba"] = "Alibaba DNS",
                ["dns_hint"] = "Affecte vitesse et confidentialité",
                ["internet_freedom"] = "Liberté d'Internet pour tous",

                ["basic_settings"] = "Paramètres de base",
                ["visit_website"] = "Visiter le site",
                ["contact_us"] = "Contactez-nous",

                ["show_window"] = "Afficher la fenêtre",
                ["exit"] = "Quitter",

                ["new_version_found"] = "Nouvelle version",
                ["update_now"] = "Mettre à jour",
                ["update_message_default"] = "Cette mise à jour améliore la stabilité de connexion et renforce le chiffrement de sécurité. Mettez à jour maintenant pour votre sécurité réseau.",

                ["proxy_mode"] = "Mode proxy",
                ["proxy_mode_hint"] = "Le mode intelligent n'accélère que l'accès à l'étranger ; les sites locaux utilisent votre réseau réel pour plus de vitesse.",
                ["proxy_mode_smart"] = "Mode intelligent (étranger uniquement)",
                ["proxy_mode_smart_desc"] = "Les sites locaux contournent le VPN pour plus de vitesse. Les sites étrangers passent par le VPN pour plus de stabilité.",
                ["proxy_mode_smart_short"] = "Étranger uniquement",
                ["proxy_mode_global"] = "Mode global (tout via VPN)",
                ["proxy_mode_global_desc"] = "Tout le trafic passe par les nœuds VPN. Protection maximale de la vie privée.",
                ["proxy_mode_global_short"] = "Tout via VPN",
                ["proxy_mode_switch_reconnect_hint"] = "Le VPN se reconnectera automatiquement après le changement.",
            },

            // ========== Русский ==========
            ["ru"] = new Dictionary<string, string>
            {
                ["app_name"] = "TELDALIO",
                ["app_slogan"] = "Бесплатно навсегда",

                ["disconnected"] = "Отключено",
                ["connecting"] = "Подключение...",
                ["connected"] = "Подключено",
                ["disconnecting"] = "Отключение...",
                ["select_node"] = "Выбрать узел",
                ["current_node"] = "Текущий узел",
                ["click_to_select"] = "Нажмите для выбора",

                ["settings"] = "Настройки",
                ["language"] = "Язык",
                ["dns"] = "DNS",
                ["about"] = "О приложении",

                ["smart_recommend"] = "Рекомендуемый",
                ["test_speed"] = "Тест скорости",
                ["testing"] = "Тестирование...",

                ["no_nodes"] = "Нет узлов",
                ["excellent"] = "Отлично",
                ["good"] = "Хорошо",
                ["fair"] = "Средне",
                ["timeout"] = "Таймаут",

                ["dns_system_default"] = "По умолчанию",
                ["dns_alibaba"] = "Alibaba DNS",
                ["dns_hint"] = "Влияет на скорость и приватность",
                ["internet_freedom"] = "Свобода интернета для всех",

                ["basic_settings"] = "Основные настройки",
                ["visit_website"] = "Посетить сайт",
                ["contact_us"] = "Связаться с нами",

                ["show_window"] = "Показать окно",
                ["exit"] = "Выход",

                ["new_version_found"] = "Новая версия",
                ["update_now"] = "Обновить сейчас",
                ["update_message_default"] = "Это обновление улучшает стабильность соединения и усиливает шифрование безопасности. Обновите сейчас для вашей сетевой безопасности.",

                ["proxy_mode"] = "Режим прокси",
                ["proxy_mode_hint"] = "Умный режим ускоряет доступ только к зарубежным сайтам. Локальные сайты используют вашу реальную сеть для большей скорости.",
                ["proxy_mode_smart"] = "Умный режим (только зарубежные)",
                ["proxy_mode_smart_desc"] = "Локальные сайты идут в обход VPN — быстрее. Зарубежные сайты идут через VPN — стабильнее.",
                ["proxy_mode_smart_short"] = "Только зарубежные",
                ["proxy_mode_global"] = "Глобальный режим (всё через VPN)",
                ["proxy_mode_global_desc"] = "Весь трафик идёт через узлы VPN. Максимальная защита конфиденциальности.",
                ["proxy_mode_global_short"] = "Всё через VPN",
                ["proxy_mode_switch_reconnect_hint"] = "VPN автоматически переподключится после переключения.",
            },
        };
    }
}
