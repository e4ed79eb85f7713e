/*
 * Translates Turkish interface text to English at call time, using the Turkish source string
 * itself as the lookup key. The static English switch is read on every call. When it is false, T
 * and Pick return the Turkish text unchanged. When it is true, Pick returns a caller-supplied
 * English string if one is given, and otherwise falls back to T, which looks the key up in the _en
 * table and returns the key itself when there is no entry. The table uses an ordinal comparer, so
 * a key matches only on exact characters and case: "Çıkış" and "ÇIKIŞ" are separate entries.
 * Entries are added through the indexer, so a key written twice keeps its last value instead of
 * throwing. Keys with placeholders such as {0} or {0:N0} keep the same indexes in their English
 * values (for example "%{0}" becomes "{0}%"), so later formatting takes the same arguments in
 * either language. Text that was already returned does not change when English is switched
 * afterwards.
 */
using System;
using System.Collections.Generic;

namespace Torsario.Launcher.Infrastructure;

/// <summary>
/// Arayüz çeviri şalteri (Türkçe ⇄ İngilizce). Türkçe kaynak metin anahtar olarak kalır;
/// <see cref="English"/> bayrağına göre ya Türkçe anahtar döner ya da İngilizce tabloya bakılır.
/// Tabloda karşılığı yoksa anahtarın kendisi gösterilir.
/// </summary>
public static class Loc
{
    /// <summary>true → İngilizce tabloya bakar; false → Türkçe (anahtar) kullanılır.</summary>
    public static bool English { get; set; }

    /// <summary>Anahtarı (Türkçe kaynak metin) seçili dile çevirir.</summary>
    public static string T(string key) =>
        English && _en.TryGetValue(key, out var value) ? value : key;

    /// <summary>
    /// Aynı yerel değer için Türkçe + İngilizce iki açık metin; etkin dile göre biri seçilir.
    /// İngilizce boşsa mevcut sözlük anahtarı (<see cref="T"/>) kullanılır.
    /// </summary>
    public static string Pick(string tr, string en)
    {
        // A null tr becomes an empty string before any other step. This lets Turkish mode return
        // "" instead of null, and it means T never receives a null key from here, which matters
        // because a Dictionary lookup with a null key throws. For example, Pick(null, null) in
        // English mode ends up as T(""), finds no entry and returns "".
        tr ??= "";
        // In Turkish mode the en argument is ignored completely, and tr is returned exactly as
        // passed, without trimming. For example, Pick("Kaydet", "Save ") returns "Kaydet".
        if (!English) return tr;
        // In English mode, a null, empty or all-whitespace en falls back to the table lookup, so
        // Pick("Ayarlar", "  ") gives T("Ayarlar"), which is "Settings", and a tr with no entry
        // comes back as itself. A non-blank en wins over the table and has its outer whitespace
        // removed, so Pick("Ayarlar", " Options ") gives "Options". IsNullOrWhiteSpace accepts
        // null, so Trim is only reached when en is non-null.
        return string.IsNullOrWhiteSpace(en) ? T(tr) : en.Trim();
    }

    // Türkçe → İngilizce. Eksik anahtar = Türkçe.
    private static readonly Dictionary<string, string> _en = new(StringComparer.Ordinal)
    {
        // ── Üst menü / istemci ayarları ──
        ["Ayarlar"] = "Settings",
        ["Şifre Değiştir"] = "Change Password",
        ["Çıkış Yap"] = "Sign Out",
        ["Hesabım"] = "My Account",
        ["Oturumu Kapat"] = "Sign Out",
        ["Çık"] = "Quit",
        ["Çıkış"] = "Quit",
        ["Vazgeç"] = "Cancel",
        ["Evet"] = "Yes",
        ["Evet, Sil"] = "Yes, Delete",
        ["Kapat"] = "Close",
        ["Aç"] = "Open",
        ["ADMIN"] = "ADMIN",
        ["İstemciyi Aç"] = "Open Client",
        ["Çıkmak istediğinden emin misin?"] = "Are you sure you want to quit?",
        ["Uygulamadan tamamen çıkabilir ya da yalnızca oturumunu kapatabilirsin."] =
            "You can fully quit the app, or just sign out of your account.",

        // ── Ayarlar ──
        ["İSTEMCİ AYARLARI"] = "CLIENT SETTINGS",
        ["SESLİ SOHBET AYARLARI"] = "VOICE CHAT SETTINGS",

        // Ayarlar modalı — "İstemci Ayarları — Genel" sekmesi
        ["İstemci Ayarları — Genel"] = "Client Settings — General",
        ["İSTEMCİ DİLİ"] = "CLIENT LANGUAGE",
        ["BAŞLANGIÇ DAVRANIŞI"] = "STARTUP BEHAVIOR",
        ["Bilgisayar açıldığında çalışsın"] = "Run when the computer starts",
        ["İstemci sistem tepsisinde başlar, oyunlar güncel kalır."] =
            "The client starts in the system tray; your games stay up to date.",
        ["PENCEREYİ KAPAT"] = "WHEN CLOSING THE WINDOW",
        ["Sistem tepsisine küçült"] = "Minimize to system tray",
        ["İstemci çalışmaya devam eder; oyunlar daha hızlı başlar ve güncel kalır."] =
            "The client keeps running; games launch faster and stay up to date.",
        ["Uygulamadan çık"] = "Exit the application",
        ["İSTEMCİ SÜRÜMÜ"] = "CLIENT VERSION",
        ["Sürüm"] = "Version",

        // Ayarlar modalı — "Sesli Sohbet — Genel" sekmesi
        ["Sesli Sohbet — Genel"] = "Voice Chat — General",
        ["Sesli sohbet yakında geliyor — bu ayarlar şimdiden hazır."] =
            "Voice chat is coming soon — these settings are ready.",
        ["GİRİŞ CİHAZI (MİKROFON)"] = "INPUT DEVICE (MICROPHONE)",
        ["GİRİŞ SES SEVİYESİ"] = "INPUT VOLUME",
        ["ÇIKIŞ CİHAZI (HOPARLÖR)"] = "OUTPUT DEVICE (SPEAKER)",
        ["ÇIKIŞ SES SEVİYESİ"] = "OUTPUT VOLUME",
        ["KONUŞMA MODU"] = "VOICE MODE",
        ["Ses algılama (otomatik)"] = "Voice activity (automatic)",
        ["Bas-konuş"] = "Push-to-talk",
        ["MİKROFON HASSASİYETİ"] = "MICROPHONE SENSITIVITY",
        ["BAS-KONUŞ TUŞU"] = "PUSH-TO-TALK KEY",
        ["Bir tuşa bas…"] = "Press a key…",
        ["Butona tıkla, ardından atamak istediğin tuşa bas (İptal: Esc)."] =
            "Click the button, then press the key to assign (Cancel: Esc).",
        ["MİKROFON TESTİ"] = "MICROPHONE TEST",
        ["Mikrofonu Test Et"] = "Test Microphone",
        ["Testi Durdur"] = "Stop Test",
        ["Konuş; çubuk hareket ediyorsa mikrofonun çalışıyor."] = "Speak; if the bar moves, your microphone works.",
        ["Konuş; seçtiğin çıkıştan kendini duymalısın, çubuk da hareket etmeli."] =
            "Speak; you should hear yourself from the selected output and the bar should move.",
        ["Belirlenmedi"] = "Not set",
        ["Dili değiştirdin — tam uygulanması için istemciyi yeniden başlat."] =
            "You changed the language — restart the client to fully apply it.",

        // ── Anasayfa ──
        ["Genel Bakış"] = "Overview",
        ["Anasayfa"] = "Home",
        ["Kuşanım"] = "Equipment",
        ["Aktif oyuncular"] = "Active players",
        ["Şu anda online arkadaşın yok."] = "You have no friends online right now.",
        ["Karakter ara, arkadaş ekle…"] = "Search characters, add friends…",
        ["ARAMA SONUÇLARI"] = "SEARCH RESULTS",
        ["SOHBETLER"] = "CHATS",
        ["ARKADAŞLAR"] = "FRIENDS",
        ["Karakter seç"] = "Select character",
        ["Ekipman göster"] = "Show equipment",
        ["Arkadaş ekle"] = "Add friend",
        ["Arkadaşlıktan çıkar"] = "Remove friend",
        ["Cash gönder"] = "Send cash",
        ["Mesaj yaz…"] = "Write a message…",
        ["Gönder"] = "Send",

        // ── Giriş ──
        ["KULLANICI ADI"] = "USERNAME",
        ["İSİM"] = "FIRST NAME",
        ["SOYİSİM"] = "LAST NAME",
        ["E-POSTA"] = "EMAIL",
        ["ŞİFRE"] = "PASSWORD",
        ["İsim ve soyisim gereklidir."] = "First name and last name are required.",
        ["Geçerli bir isim gir."] = "Enter a valid first name.",
        ["Geçerli bir soyisim gir."] = "Enter a valid last name.",
        ["Lütfen geçerli bir isim gir (2-40 harf)."] = "Please enter a valid first name (2-40 letters).",
        ["Lütfen geçerli bir soyisim gir (2-40 harf)."] = "Please enter a valid last name (2-40 letters).",
        ["Oturumum açık kalsın"] = "Keep me signed in",
        ["Kayıtlı hesaplar"] = "Saved accounts",
        ["Şifremi unuttum?"] = "Forgot password?",
        ["E-postanı doğrula"] = "Verify your email",
        ["Doğrulama e-postasını tekrar gönder"] = "Resend verification email",
        ["Girişe dön"] = "Back to sign in",
        ["Şifreni mi unuttun?"] = "Forgot your password?",
        ["Hesabının e-posta adresini gir; sana bir sıfırlama bağlantısı gönderelim."] =
            "Enter your account's email address and we'll send you a reset link.",
        ["Kullanıcı adını ve e-postanı gir; sana bir sıfırlama bağlantısı gönderelim."] =
            "Enter your username and email; we'll send you a reset link.",
        ["Lütfen kullanıcı adını gir."] = "Please enter your username.",
        ["Sıfırlama bağlantısı gönder"] = "Send reset link",
        ["Lütfen bekleyin..."] = "Please wait...",

        // ── Vitrin ──
        ["ÖNE ÇIKAN"] = "FEATURED",
        ["OYNA"] = "PLAY",
        ["DUYURULAR"] = "ANNOUNCEMENTS",
        ["OYUN"] = "GAME",
        ["GÜNCELLEME"] = "UPDATE",
        ["Yüklü"] = "Installed",
        ["Son sürüm"] = "Latest version",
        ["Güncellemeleri Denetle"] = "Check for Updates",
        ["YAMA NOTLARI"] = "PATCH NOTES",
        ["Yama Notları"] = "Patch Notes",
        ["Topluluk"] = "Community",
        ["Ekipman Kontrolü"] = "Equipment Check",
        ["SİSTEM GEREKSİNİMLERİ"] = "SYSTEM REQUIREMENTS",
        ["PLATFORM"] = "PLATFORM",
        ["İŞLETİM SİSTEMİ"] = "OPERATING SYSTEM",
        ["İŞLEMCİ"] = "PROCESSOR",
        ["BELLEK"] = "MEMORY",
        ["EKRAN KARTI"] = "GRAPHICS CARD",
        ["DEPOLAMA"] = "STORAGE",

        // ── Topluluk ──
        ["Topluluk — yakında"] = "Community — coming soon",
        ["Oyuncuların kendi aralarında sesli konuşabileceği sistem yakında burada olacak."] =
            "A system for players to talk to each other by voice will be here soon.",

        // ── Anasayfa (mağaza + karakter paneli) ──
        ["Boş"] = "Empty",
        ["KARAKTER BİLGİSİ"] = "CHARACTER INFO",
        ["Oyuncu Ara"] = "Search Player",
        ["Yenile"] = "Refresh",
        ["2. TAKI"] = "2ND JEWELRY",
        ["ENVANTER"] = "INVENTORY",
        ["Karakter bilgini görmek için önce Hero Online 2008'i yüklemelisin."] =
            "You must install Hero Online 2008 first to see your character info.",
        ["HT Armor 2"] = "HT Armor 2",
        ["OYUNU YÜKLE"] = "INSTALL GAME",
        ["ÖNCEKİ BAKTIKLARIN"] = "RECENTLY VIEWED",
        ["Çıkış yap"] = "Log out",
        ["TORSARIOGAMES İSTEMCİ"] = "TORSARIOGAMES CLIENT",
        ["AKTİF OYUNCULAR"] = "ACTIVE PLAYERS",

        // ── Arkadaşlar / sohbet ──
        ["Sohbet"] = "Chat",
        ["KARAKTER"] = "CHARACTER",
        ["Ekle"] = "Add",
        ["Sohbeti sil"] = "Delete chat",
        ["Arkadaşın"] = "Your friend",
        ["Mesaj gönder"] = "Send message",
        ["Arkadaşı sil"] = "Remove friend",
        ["Karakter bilgini görmek için önce Hero Online'ı yüklemelisin."] =
            "You must install Hero Online first to see your character info.",
        ["Henüz arkadaşın yok. Yukarıdan karakter arayıp Ekle'ye bas."] =
            "You have no friends yet. Search for a character above and press Add.",
        ["BAKIMDA"] = "MAINTENANCE",
        ["SUNUCU ÇEVRİM İÇİ"] = "SERVER ONLINE",
        ["Oyun zaten yüklü mü? Konumunu doğrula"] = "Already have the game installed? Verify its location",
        ["OYUNU BAŞTAN YÜKLE"] = "REINSTALL GAME",
        ["Oyunu Baştan Yükle"] = "Reinstall Game",
        ["Oyun dosyalarını KALICI olarak siler ve oyunu sıfırdan indirtir. Karakterlerin ve hesabın etkilenmez; yalnızca bu bilgisayardaki oyun dosyaları silinir."] =
            "Permanently deletes the game files and downloads the game from scratch. Your characters and account are not affected; only the game files on this computer are removed.",
        ["Tüm oyun dosyaları kalıcı olarak silinecek ve oyun sıfırdan indirilecek. Devam edilsin mi?"] =
            "All game files will be permanently deleted and the game will be downloaded from scratch. Continue?",
        ["Oyun dosyaları siliniyor..."] = "Deleting game files...",
        ["Silme başarısız. Oyun açık olabilir — kapatıp tekrar dene."] =
            "Delete failed. The game may be running — close it and try again.",
        ["Çevrim içi"] = "Online",
        ["Kaydet"] = "Save",
        ["Profili Düzenle"] = "Edit Profile",
        ["Karakter Değiştir"] = "Switch Character",
        ["Boşta"] = "Idle",
        ["Rahatsız Etmeyin"] = "Do Not Disturb",
        ["Görünmez"] = "Invisible",
        ["Arama ve mesaj bildirimi almazsın"] = "You won't receive call or message notifications",
        ["Herkese çevrimdışı görünürsün"] = "You will appear offline to everyone",
        ["DURUM"] = "STATUS",
        ["Resim Seç"] = "Choose Image",
        ["Resmi Kaldır"] = "Remove Image",
        ["Profil resmi seç"] = "Choose profile picture",
        ["Boş bırakırsan çevrim içi durumun görünür. Durumun katıldığın topluluk sunucularında gösterilir."] =
            "If left empty, your online status is shown. Your status is visible in the community servers you've joined.",
        ["Vazgeç"] = "Cancel",

        // ── Hızlı menü (köşedeki açılır kutu) ──
        ["DENETLENİYOR..."] = "CHECKING...",
        ["GÜNCELLE"] = "UPDATE",
        ["İNDİR"] = "DOWNLOAD",
        ["DEVAM ET"] = "RESUME",
        ["DURAKLAT"] = "PAUSE",
        ["TEKRAR DENE"] = "RETRY",
        ["YÜKLÜ SÜRÜM"] = "INSTALLED VERSION",
        ["YAMALAR"] = "PATCHES",
        ["Yamaları Yeniden İndir"] = "Re-download Patches",
        ["Oyunda eksik ya da bozuk dosya olduğunu düşünüyorsan sürümü sıfırlayıp tüm yamaları baştan indirebilirsin. Oyun dosyaların silinmez; güncel dosyalar üzerine yazılır."] =
            "If you think game files are missing or corrupted, you can reset the version and re-download all patches. Your game files aren't deleted; current files are written over them.",
        ["ÇÖZÜNÜRLÜK"] = "RESOLUTION",
        ["Oyun yalnızca listedeki çözünürlükleri kabul eder."] = "The game only accepts the resolutions in this list.",
        ["Pencere modu (önerilir)"] = "Windowed mode (recommended)",
        ["Açılış videosu"] = "Intro video",
        ["Oyun açılırken giriş videosu oynatılır. Kapatırsan oyun doğrudan giriş ekranıyla açılır."] =
            "The intro video plays when the game starts. Turn it off to go straight to the login screen.",
        ["Tam ekran eski exclusive mod kullanır; oyun kapanınca masaüstü çözünürlüğü bozulursa pencere modunu kullan."] =
            "Full screen uses the old exclusive mode; if your desktop resolution breaks after closing the game, use windowed mode.",
        ["Açılış videosu ve duyuru penceresi her zaman açık."] = "The intro video and the notice window are always on.",
        ["GRAFİK"] = "GRAPHICS",
        ["Görüş mesafesi"] = "View distance",
        ["Karakter görüşü"] = "Character view",
        ["Şekil kalitesi"] = "Model quality",
        ["Doku kalitesi"] = "Texture quality",
        ["Efekt kalitesi"] = "Effect quality",
        ["Hareket bulanıklığı"] = "Motion blur",
        ["Kamera hızı"] = "Camera speed",
        ["Parlama"] = "Bloom",
        ["Doku yumuşatma"] = "Texture filtering",
        ["Karakter gölgesi"] = "Character shadow",
        ["İsimleri göster"] = "Show names",
        ["Cam efekti"] = "Glass effect",
        ["Kamera efekti"] = "Camera effect",
        ["SES"] = "SOUND",
        ["Ana ses"] = "Master volume",
        ["Efekt"] = "Effects",
        ["Müzik"] = "Music",
        ["Ses efektleri"] = "Sound effects",
        ["Düşük"] = "Low",
        ["Orta"] = "Medium",
        ["Yüksek"] = "High",
        ["Ayarlar oyun klasöründeki TDH_Launcher.ini dosyasına hemen yazılır. Oyun açıksa bir sonraki açılışta geçerli olur."] =
            "Settings are written to TDH_Launcher.ini in the game folder right away. If the game is running, they apply the next time it starts.",
        ["Ayar kaydedilemedi — oyun klasörüne yazılamıyor."] = "Could not save the setting — the game folder is not writable.",
        ["Sürüm sıfırlanıyor..."] = "Resetting version...",
        ["Sürüm sıfırlandı — Hero 2008 panelinde GÜNCELLE'ye basıp yamaları yeniden indir."] =
            "Version reset — press UPDATE on the Hero 2008 panel to re-download the patches.",
        ["İşlem başarısız. Tekrar dene."] = "Operation failed. Try again.",
        ["Hero Online 2008'in tüm oyun dosyaları kalıcı olarak silinecek ve oyun sıfırdan indirilecek. Devam edilsin mi?"] =
            "All Hero Online 2008 game files will be permanently deleted and the game downloaded from scratch. Continue?",

        // ── Sesli Sohbet ──
        ["Sesli Sohbet"] = "Voice Chat",
        ["Sesli Oda Oluştur"] = "Create Voice Room",
        ["veya"] = "or",
        ["Oda kodu"] = "Room code",
        ["Katıl"] = "Join",
        ["Arkadaşlarına oda kodunu ver; aynı kodla katılıp konuşun."] =
            "Share the room code with friends; join with the same code and talk.",
        ["ODA KODU"] = "ROOM CODE",
        ["Bağlı"] = "Connected",
        ["Sustur"] = "Mute",
        ["Susturuldu"] = "Muted",
        ["Ayrıl"] = "Leave",
        ["ODADAKİLER"] = "IN THE ROOM",
        ["sen"] = "you",
        ["Sesli sohbet için giriş gerekli."] = "Sign in required for voice chat.",
        ["Bağlanılıyor…"] = "Connecting…",
        ["Bağlanılamadı. Sunucuya ya da ses portuna erişilemiyor."] =
            "Couldn't connect. The server or voice port may be unreachable.",
        ["Bağlantı koptu."] = "Connection lost.",

        // ── Topluluk / sunucular ──
        ["METİN KANALLARI"] = "TEXT CHANNELS",
        ["SES KANALLARI"] = "VOICE CHANNELS",
        ["+ Metin"] = "+ Text",
        ["+ Ses"] = "+ Voice",
        ["Ses bağlı"] = "Voice connected",
        ["Henüz bir ailede değilsin"] = "You're not in a family yet",
        ["Oyun içinde bir aile (lonca) kur ya da katıl; topluluk odan otomatik oluşur."] =
            "Create or join a family (guild) in-game; your community room is created automatically.",
        ["Arkadaşlar"] = "Friends",
        ["Arkadaşların"] = "Your Friends",
        ["ARKADAŞ EKLE"] = "ADD FRIEND",
        ["İstek Gönder"] = "Send Request",
        ["GELEN İSTEKLER"] = "INCOMING REQUESTS",
        ["Kabul et"] = "Accept",
        ["Reddet"] = "Decline",
        ["· bekliyor"] = "· pending",
        ["Henüz arkadaşın yok"] = "No friends yet",
        ["Soldan karakter adıyla arkadaşlık isteği gönder."] = "Send a friend request by character name on the left.",
        ["Sesli ara"] = "Voice call",
        ["Arkadaşlıktan çıkar"] = "Remove friend",
        ["seni arıyor…"] = "is calling you…",
        ["Aranıyor:"] = "Calling:",
        ["İptal"] = "Cancel",
        ["ÜYELER"] = "MEMBERS",
        ["ÇEVRİMİÇİ"] = "ONLINE",
        ["ÇEVRİMDIŞI"] = "OFFLINE",
        ["Yeniden Adlandır"] = "Rename",
        ["Sil"] = "Delete",
        ["ROLLER"] = "ROLES",
        ["+ Rol"] = "+ Role",
        ["Üyeye sağ tıkla → rol ata"] = "Right-click a member → assign role",
        ["Sunucu Ayarları"] = "Server Settings",
        ["Roller"] = "Roles",
        ["Rol oluştur, sonra üye listesinde bir üyeye sağ tıklayıp ata."] =
            "Create a role, then right-click a member in the list to assign it.",
        ["+ Rol Ekle"] = "+ Add Role",
        ["Bu sunucuyu yalnızca aile lideri düzenleyebilir."] = "Only the family leader can edit this server.",
        ["Metin Kanalı Oluştur"] = "Create Text Channel",
        ["Sunucuya Davet Et"] = "Invite to Server",
        ["Sunucu Profili"] = "Server Profile",
        ["Sunucunun davet kodlarında ve üye listesinde nasıl görüneceğini özelleştir."] =
            "Customize how the server appears in invite codes and the member list.",
        ["Ad"] = "Name",
        ["Aile odasının adı oyundaki aile adından gelir, buradan değiştirilemez."] =
            "The family room's name comes from the in-game guild name and can't be changed here.",
        ["Simge"] = "Icon",
        ["Kare bir görsel öneririz. Sol raydaki baş harfin yerine görünür."] =
            "We recommend a square image. It replaces the initial in the left rail.",
        ["Sunucu Simgesini Değiştir"] = "Change Server Icon",
        ["Simgeyi Kaldır"] = "Remove Icon",
        ["Sunucu simgesi seç"] = "Choose server icon",
        ["Afiş"] = "Banner",
        ["Açıklama"] = "Description",
        ["Sunucun nasıl başladı? İnsanlar neden katılmalı?"] = "How did your server start? Why should people join?",
        ["Sunucudan Ayrıl"] = "Leave Server",
        ["Sunucuyu Sil"] = "Delete Server",
        ["Bu sunucu tüm kanalları ve mesajlarıyla birlikte KALICI olarak silinecek. Bu işlem geri alınamaz. Devam edilsin mi?"] =
            "This server will be PERMANENTLY deleted along with all its channels and messages. This cannot be undone. Continue?",
        ["Üye"] = "Members",
        ["Kaydedildi."] = "Saved.",
        ["Kaydedilemedi. Tekrar dene."] = "Could not save. Try again.",
        ["Profil"] = "Profile",
        ["Sesli Arama Başlat"] = "Start Voice Call",
        ["Rol Ata"] = "Assign Role",
        ["Sunucu üyelerini gruplandırmak ve yetkilerini yönetmek için rolleri kullanabilirsin."] =
            "Use roles to group your server members and manage their permissions.",
        ["Rolleri Ara"] = "Search Roles",
        ["Rol Oluştur"] = "Create Role",
        ["Rolü Düzenle"] = "Edit Role",
        ["ROLÜ DÜZENLE"] = "EDIT ROLE",
        ["ROLLER"] = "ROLES",
        ["ÜYELER"] = "MEMBERS",
        ["Görünüm"] = "Display",
        ["İzinler"] = "Permissions",
        ["Üyeleri Yönet"] = "Manage Members",
        ["Rol adı"] = "Role name",
        ["Rol rengi"] = "Role color",
        ["Üyeler, üye listesinde rollerinin rengini kullanır."] = "Members use their role's color in the member list.",
        ["Şimdilik yalnız Kanalları Yönet izni uygulanır; diğerleri kaydedilir ve gelecek güncellemelerde devreye girer."] =
            "For now only Manage Channels is enforced; the rest are saved and will take effect in future updates.",
        ["Kanalları Yönet"] = "Manage Channels",
        ["Üyelere kanal oluşturma, yeniden adlandırma, silme ve sıralama izni verir."] =
            "Allows members to create, rename, delete and reorder channels.",
        ["Rolleri Yönet"] = "Manage Roles",
        ["Üyelere rol oluşturma ve atama izni verir."] = "Allows members to create and assign roles.",
        ["Mesaj Gönder"] = "Send Messages",
        ["Üyelerin metin kanallarında mesaj göndermesine izin verir."] = "Allows members to send messages in text channels.",
        ["Davet Oluştur"] = "Create Invite",
        ["Üyelerin sunucuya yeni kişiler davet edebilmesini sağlar."] = "Allows members to invite new people to the server.",
        ["Üyeleri Sustur"] = "Mute Members",
        ["Üyelerin ses kanallarında başkalarını susturmasına izin verir."] = "Allows members to mute others in voice channels.",
        ["Sunucuyu Yönet"] = "Manage Server",
        ["Üyelerin sunucu adını, simgesini ve profilini değiştirmesine izin verir."] =
            "Allows members to change the server name, icon and profile.",
        ["Eklemek istediğin üyenin adını yukarıya yaz."] = "Type the name of the member you want to add above.",
        ["+ Ekle"] = "+ Add",
        ["Rolden çıkar"] = "Remove from role",
        ["yeni rol"] = "new role",
        ["Rol adı boş olamaz."] = "Role name cannot be empty.",

        // ── Sağ tık menüsü (üye) ──
        ["Aramada"] = "In a call",
        ["Ekipman Göster"] = "Show Equipment",
        ["Yok Say"] = "Ignore",
        ["Yok Saymayı Bırak"] = "Stop Ignoring",
        ["Yok sayılıyor"] = "Ignored",
        ["Engelle"] = "Block",
        ["Engeli Kaldır"] = "Unblock",
        ["Engellendi"] = "Blocked",

        // ── Profil ──
        ["TAKMA AD (sen ve o görür)"] = "NICKNAME (you and they can see)",
        ["NOT (yalnızca sen görürsün)"] = "NOTE (only you can see)",
        ["Yok sayılan kullanıcıdan 1 mesaj — görmek için tıkla"] =
            "1 message from an ignored user — click to view",
        ["Gizle"] = "Hide",
        ["Sunucu daveti"] = "Server invite",
        ["{0} seni \"{1}\" sunucusuna davet etti."] = "{0} invited you to the server \"{1}\".",
        ["Kabul Et"] = "Accept",
        ["Reddet"] = "Decline",
        ["Yenile"] = "Refresh",

        // ── Destek / geri bildirim ──
        ["Destek Bileti"] = "Support Ticket",
        ["Geri Bildirim"] = "Feedback",
        ["Destek Bileti Oluştur"] = "Create Support Ticket",
        ["Geri Bildirim Gönder"] = "Send Feedback",
        ["Ekibimiz en kısa sürede inceleyecek."] = "Our team will review it as soon as possible.",
        ["KONU"] = "SUBJECT",
        ["İÇERİK"] = "CONTENT",
        ["Gönder"] = "Send",
        ["Gönderiliyor..."] = "Sending...",
        ["Gönderildi. Teşekkürler!"] = "Sent. Thank you!",
        ["Gönderilemedi. Tekrar dene."] = "Could not send. Try again.",
        ["Konu ve içerik boş olamaz."] = "Subject and content cannot be empty.",
        ["Katılınamadı — davet kodu geçersiz."] = "Could not join — the invite code is invalid.",

        // ── Metin/ses kanalı menüsü ──
        ["Ses bağlı"] = "Voice connected",
        ["Aramayı Sonlandır"] = "End Call",
        ["Bir üyeye rol vermek için: rolü düzenle → Üyeleri Yönet, ya da üye listesinde üyeye sağ tıkla → Rol Ata."] =
            "To give a member a role: edit the role → Manage Members, or right-click a member in the member list → Assign Role.",
        ["Kanalı Sustur"] = "Mute Channel",
        ["Susturmayı Aç"] = "Unmute Channel",
        ["Ses Kanalı Oluştur"] = "Create Voice Channel",

        // ── Sol rayın sağ tık menüsü ──
        ["Sunucu Adını Kopyala"] = "Copy Server Name",
        ["Sunucu Ekle"] = "Add Server",
        ["Kendi sunucunu kur"] = "Create your own server",
        ["Davet koduyla katıl"] = "Join with invite code",
        ["Oluştur"] = "Create",
        ["Kopyala"] = "Copy",
        ["Davet Kodunu Kopyala"] = "Copy Invite Code",

        // ── Footer ──
        ["Sunucudan Ayrıl"] = "Leave Server",
        ["Sesi Kapat"] = "Deafen",
        ["Giriş Ayarları"] = "Input Settings",
        ["Çıkış Ayarları"] = "Output Settings",
        ["Giriş Aygıtı"] = "Input Device",
        ["Çıkış Aygıtı"] = "Output Device",
        ["Giriş Sesi"] = "Input Volume",
        ["Çıkış Sesi"] = "Output Volume",
        ["Ses Ayarları"] = "Audio Settings",

        // ── Üst bilgi şeridi ──
        ["Ekran Paylaş"] = "Share Screen",

        // ── Dil değiştirildiğinde uyarı diyaloğu ──
        ["İstemci yeniden başlatılsın mı?"] = "Restart the client?",
        ["Hero Online 2008 açıkken istemci yeniden başlatılırsa açık oyun da kapanır (ArcGuard koruması). Yeni dil, istemci bir sonraki açılışında da uygulanır."] =
            "Restarting the client while Hero Online 2008 is running also closes the game (ArcGuard protection). The new language will also apply the next time the client starts.",
        ["Yeniden Başlat"] = "Restart",

        // ── Arayüz etiketleri, tepsi ve güncelleme bildirimleri ──
        ["Aktif Oyuncular"] = "Active Players",
        ["Arkadaş Ekle"] = "Add Friend",
        ["Arkadaş Ekle sekmesinden karakter adıyla arkadaş ekle."] = "Add friends by character name from the Add Friend tab.",
        ["Arkadaşların çevrim içi olduğunda burada görünür."] = "Your friends appear here when they're online.",
        ["Bir arkadaşın oyuna girdiğinde burada görünür."] = "When a friend enters the game, they'll appear here.",
        ["DIRECTX"] = "DIRECTX",
        ["Diğer"] = "Other",
        ["DİREKT MESAJLAR"] = "DIRECT MESSAGES",
        ["Ekran Ayarları"] = "Screen Settings",
        ["Ekran Paylaşımı"] = "Screen Sharing",
        ["Geri"] = "Back",
        ["HT SET"] = "HT SET",
        ["Henüz mesajın yok. Yukarıdan birini arayıp sohbet başlat."] =
            "No messages yet. Search for someone above and start a chat.",
        ["Hero Online yüklü ama hiç karakterin yok. Oyuna girip bir karakter oluştur; sonra Topluluk açılır."] =
            "Hero Online is installed, but you have no characters. Enter the game and create one; then Community opens.",
        ["Karakter adıyla ara, arkadaş ekle…"] = "Search by character name, add friends…",
        ["Karakter değiştir"] = "Switch character",
        ["Mesajlar"] = "Messages",
        ["OYUN DİLİ"] = "GAME LANGUAGE",
        ["Oyun içi yazılar (item, skill, NPC, görev, arayüz) seçilen dilde açılır. Sunucu mesajları Türkçe kalabilir."] =
            "In-game texts (items, skills, NPCs, quests, interface) open in the selected language. Server messages may stay in Turkish.",
        ["Paylaşımı Başlat"] = "Start Sharing",
        ["Paylaşımı Durdur"] = "Stop Sharing",
        ["Sabitle"] = "Pin",
        ["Sohbet bul ya da başlat"] = "Find or start a conversation",
        ["Topluluğu kullanabilmek için önce Hero Online yüklemelisin. Anasayfadan Hero Online seçip İNDİR de."] =
            "To use Community you must install Hero Online first. Select Hero Online on the home page and press DOWNLOAD.",
        ["Tümü"] = "All",
        ["Önce karakter oluştur"] = "Create a character first",
        ["Önce oyunu yükle"] = "Install the game first",
        ["Şimdi Aktif"] = "Active Now",
        ["Şu an sessiz…"] = "It's quiet right now…",
        ["Şu anda çevrim içi arkadaşın yok"] = "You have no friends online right now",
        ["ArcGuard — Hero 2008 korunuyor"] = "ArcGuard — Hero 2008 protected",
        ["Oyunlar"] = "Games",
        ["Hero 2008 korunuyor"] = "Hero 2008 protected",
        ["Hesap bilinmiyor"] = "Unknown account",
        ["Launcher'ı aç"] = "Open launcher",
        ["Güncelleme mevcut"] = "Update available",
        ["Yeni sürüm {0} hazır. Kurmak için buraya tıkla."] = "New version {0} is ready. Click here to install.",
        ["güncelleme mevcut"] = "update available",
        ["Yeni sürüm {0} hazır.\n\nŞimdi güncellensin mi? İstemci kapanıp güncellenecek ve yeniden açılacak."] =
            "New version {0} is ready.\n\nUpdate now? The client will close, update and reopen.",
        ["Güncelleme"] = "Update",
        ["İstemci yeniden başlatılamadı. Dil değişikliği bir sonraki açılışta uygulanacak."] =
            "Could not restart the client. The language change will apply the next time it starts.",
        ["appsettings.json okunamadı, demo moduna geçiliyor."] = "Could not read appsettings.json, switching to demo mode.",
        ["Beklenmeyen bir hata oluştu:"] = "An unexpected error occurred:",
        ["Efsane geri dönüyor."] = "The legend returns.",
        ["Sürüm sıfırlandı — Hero panelinde GÜNCELLE'ye basıp yamaları yeniden indir."] =
            "Version reset — press UPDATE on the Hero panel to re-download the patches.",

        // ── Giriş ekranı ──
        ["HESAP OLUŞTUR"] = "CREATE ACCOUNT",
        ["GİRİŞ YAP"] = "SIGN IN",
        ["{0} için yeni bir hesap oluştur."] = "Create a new account for {0}.",
        ["Hangi sunucuya gireceğini seç, sonra hesabınla giriş yap."] =
            "Choose which server to enter, then sign in with your account.",
        ["Yeni bir Torsario hesabı oluştur."] = "Create a new Torsario account.",
        ["Devam etmek için hesabınla giriş yap."] = "Sign in with your account to continue.",
        ["KAYIT OL"] = "SIGN UP",
        ["Zaten hesabın var mı? Giriş yap"] = "Already have an account? Sign in",
        ["Hesabın yok mu? Kayıt ol"] = "Don't have an account? Sign up",
        ["Bu hesabın e-postası doğrulanmamış."] = "This account's email has not been verified.",
        ["Giriş başarısız."] = "Sign-in failed.",
        ["Sunuculara şu an erişilemiyor. Lütfen birazdan tekrar dene."] =
            "The servers can't be reached right now. Please try again shortly.",
        ["Hesabın oluştu. E-postana gelen bağlantıyı onayla."] =
            "Your account has been created. Confirm the link sent to your email.",
        ["Kayıt başarısız."] = "Sign-up failed.",
        ["Sunuculara şu an erişilemiyor."] = "The servers can't be reached right now.",

        // ── Güncelleme akışı / kurulum konumu ──
        ["Lütfen geçerli bir e-posta adresi gir."] = "Please enter a valid email address.",
        ["Oyuncu"] = "Player",
        ["Hesabında kayıtlı e-posta bulunamadı."] = "No email address is registered to your account.",
        ["Sunucuya ulaşılamadı, lütfen tekrar dene."] = "Could not reach the server, please try again.",
        ["Oyun dosyası sunucuda hazır değil, lütfen daha sonra tekrar dene."] =
            "The game file isn't ready on the server yet, please try again later.",
        ["Oyun dosyası indirilemedi, lütfen tekrar dene."] = "The game file could not be downloaded, please try again.",
        ["Simge durumuna küçült"] = "Minimize",
        ["CASH GÖNDER"] = "SEND CASH",
        ["Mevcut cash"] = "Current cash",
        ["Gönderilecek tutar"] = "Amount to send",
        ["İşlem SHA-256 ile imzalanır, %5 komisyon uygulanır."] =
            "The transaction is signed with SHA-256; a 5% fee applies.",
        ["Tekrar göndermek için beklemen gerekiyor"] = "You need to wait before sending again",
        ["Kurulum Konumu"] = "Install Location",
        ["Oyunun kurulacağı diski seç. Klasör otomatik oluşturulur."] =
            "Choose the drive to install the game on. The folder is created automatically.",
        ["KURULUM YOLU"] = "INSTALL PATH",
        ["İNDİR ve KUR"] = "DOWNLOAD & INSTALL",
        ["Torsario Games Client kuruluyor"] = "Installing Torsario Games Client",
        ["Dosyalar kopyalanıyor..."] = "Copying files...",
        ["Bu konumdan başlat"] = "Start from this location",
        ["Launcher güncelleniyor"] = "Updating launcher",
        ["Güncelleme denetleniyor..."] = "Checking for updates...",
        ["Yine de başlat"] = "Start anyway",

        // ── Ayarlar ──
        ["Dil değiştiriliyor — istemci yeniden başlatılıyor…"] = "Changing language — restarting the client…",
        ["Dil"] = "Language",

        // ── Sesli sohbet dialogları ──
        ["Resim"] = "Image",
        ["Yeni Ses Kanalı"] = "New Voice Channel",
        ["yeni-kanal"] = "new-channel",
        ["Bir sunucu adı gir."] = "Enter a server name.",
        ["Oluşturuluyor…"] = "Creating…",
        ["Oluşturulamadı."] = "Could not create.",
        ["“{0}” kuruldu. Davet kodu:"] = "“{0}” created. Invite code:",
        ["Hata."] = "Error.",
        ["Davet kodunu gir."] = "Enter the invite code.",
        ["Katılınıyor…"] = "Joining…",
        ["Davet kodu kopyalandı."] = "Invite code copied.",
        ["(Rolsüz)"] = "(No role)",
        ["Arkadaşlık isteği"] = "Friend request",
        ["{0} sana arkadaşlık isteği gönderdi."] = "{0} sent you a friend request.",
        ["Arkadaşlık istekleri"] = "Friend requests",
        ["{0} bekleyen arkadaşlık isteğin var."] = "You have {0} pending friend requests.",
        ["Gönderiliyor…"] = "Sending…",
        ["İstek gönderildi: {0}"] = "Request sent: {0}",
        ["Oyuncu bulunamadı ya da gönderilemedi."] = "Player not found, or the request could not be sent.",
        ["Arama başlatılamadı."] = "Could not start the call.",
        ["Sese bağlanılamadı."] = "Could not connect to voice.",
        ["Arama hatası."] = "Call error.",
        ["Aramak için oyuncu topluluk arkadaşın olmalı."] = "The player must be your community friend to call them.",
        ["Gelen arama"] = "Incoming call",
        ["{0} seni arıyor…"] = "{0} is calling you…",
        ["{0} cevap vermedi."] = "{0} didn't answer.",
        ["{0} bağlandı."] = "{0} connected.",
        ["{0} reddetti."] = "{0} declined.",
        ["Takma ad değiştirilemedi"] = "Could not change the nickname",
        ["Varsayılan Mikrofon"] = "Default Microphone",
        ["Varsayılan Hoparlör"] = "Default Speaker",

        // ── Sistem gereksinimleri ──
        ["Intel Core i3 ya da dengi"] = "Intel Core i3 or equivalent",
        ["DirectX 9.0c uyumlu ekran kartı, 1 GB"] = "DirectX 9.0c compatible graphics card, 1 GB",
        ["8 GB boş disk alanı"] = "8 GB free disk space",

        // ── Oturum/ayar/erişim uyarıları ──
        ["Yükleniyor..."] = "Loading...",
        ["Hazır"] = "Ready",
        ["%{0}"] = "{0}%",
        ["Bu oyunu oynamak için Hero Online 2008 hesabıyla giriş yapmalısın."] =
            "You must sign in with a Hero Online 2008 account to play this game.",
        ["Güncel sürümü oynuyorsun."] = "You're playing the latest version.",
        ["Sürüm bilgisi alınıyor..."] = "Fetching version info...",
        ["Kurulu değil"] = "Not installed",
        ["Sunucuya ulaşılamadı — oyun kuruluysa 'Oyun zaten yüklü mü?' ile tanıtabilirsin."] =
            "Couldn't reach the server — if the game is already installed, you can add it via 'Already have the game installed?'.",
        ["Yama notu bulunamadı."] = "No patch notes found.",
        ["Henüz yama notu yok."] = "No patch notes yet.",
        ["Bu diskte kurulu oyun bulunamadı. İNDİR ile yükleyebilirsin."] =
            "No installed game found on this drive. You can install it with DOWNLOAD.",
        ["Klasör bulundu ama oyun dosyaları eksik görünüyor. İNDİR ile yeniden yükle."] =
            "Folder found, but game files seem to be missing. Reinstall with DOWNLOAD.",
        ["Kurulu oyun bulundu. Sürüm doğrulanamadı — GÜNCELLE ile yamaları tamamla."] =
            "Installed game found. The version couldn't be verified — complete the patches with UPDATE.",
        ["Kurulu oyun doğrulandı (sürüm {0})."] = "Installed game verified (version {0}).",
        ["Kurulum klasörü belirlenmedi."] = "No install folder selected.",
        ["Oynamaya hazır"] = "Ready to play",
        ["Sunucuya şu an erişilemiyor. Lütfen birazdan tekrar dene."] =
            "The server is currently unreachable. Please try again shortly.",
        ["Oyun başlatılamadı, lütfen tekrar dene."] = "Couldn't launch the game, please try again.",
        ["Oyun dosyaları bulunamadı. Lütfen yeniden indirin."] = "Game files not found. Please download the game again.",
        ["Oyun başlatılamadı. Dosyalar eksik olabilir, yeniden indirmeyi dene."] =
            "Couldn't launch the game. Files may be missing; try downloading again.",
        ["Oyun başlatıldı. İstersen tekrar başlatabilirsin."] = "Game launched. You can launch it again if you like.",
        ["OYUN AÇIK"] = "GAME RUNNING",

        // ── Hesap limiti ──
        ["Bu bilgisayardan en fazla 2 hesapla oyuna girilebilir."] =
            "At most 2 accounts can be in game from this computer.",
        ["Yeni güncelleme var. GÜNCELLE'ye bas."] = "A new update is available. Press UPDATE.",

        // ── İstemci güncelleme ──
        ["Güncellemek için önce oyunu kapat. Oyun kapanınca GÜNCELLE butonu gelecek."] =
            "Close the game first to update. The UPDATE button will return once the game closes.",

        // ── Oyun durumu / indirme ──
        ["Oyun kapandı. GÜNCELLE'ye basabilirsin."] = "The game has closed. You can press UPDATE now.",
        ["Oyun kurulu değil — indirilecek (demo)"] = "Game not installed — will be downloaded (demo)",
        ["Oyun kurulu (demo)"] = "Game installed (demo)",
        ["Oyun kurulu değil — indirilecek"] = "Game not installed — will be downloaded",
        ["Güncelleme mevcut: {0} → {1}"] = "Update available: {0} → {1}",
        ["Oyun güncel"] = "Game is up to date",
        ["Oyun indiriliyor"] = "Downloading game",
        ["Yama indiriliyor"] = "Downloading patch",
        ["Yama {0} indiriliyor"] = "Downloading patch {0}",
        ["Kurulum tamamlandı"] = "Installation complete",
        ["Dosyalar çıkarılıyor..."] = "Extracting files...",
        ["Çıkarılıyor ({0}/{1})"] = "Extracting ({0}/{1})",
        ["İndiriliyor: {0}"] = "Downloading: {0}",
        ["Dosyalar indiriliyor... %{0}"] = "Downloading files... {0}%",
        ["Sürüm bilgisi alınamadı."] = "Couldn't fetch version info.",
        ["Yeni sürüm {0} indiriliyor..."] = "Downloading new version {0}...",
        ["Güncelleme uygulanıyor, istemci yeniden başlatılıyor..."] = "Applying update, restarting the client...",
        ["Güncelleme şu an yapılamadı. Yine de başlatabilirsin."] =
            "The update couldn't be applied right now. You can start anyway.",

        // ── Kurulum ──
        ["Kurulum tamamlandı, başlatılıyor..."] = "Installation complete, launching...",
        ["Kurulum yapılamadı. Bu konumdan başlatabilirsin."] = "Installation failed. You can start from this location.",
        ["{0} — Kurulum Konumu"] = "{0} — Install Location",
        ["{0} boş / {1}"] = "{0} free / {1}",
        ["(yetersiz alan)"] = "(not enough space)",
        ["Yaklaşık {0} indirilecek."] = "About {0} will be downloaded.",

        // ── Diğer ──
        ["[DEMO] {0} başlatılıyor.\n\nGerçek ortamda çalıştırılacak:\n{1} {2}"] =
            "[DEMO] Launching {0}.\n\nIn a real environment this would run:\n{1} {2}",
        ["Tekrar hoş geldin, {0}"] = "Welcome back, {0}",

        // ── Vitrin kartı ──
        ["İSTEMCİDE NELER VAR"] = "WHAT'S IN THE CLIENT",
        ["İki oyun, tek istemci"] = "Two games, one client",
        ["Hero Online ve Hero Online 2008 yan yana. Oyunu tek tıkla kur, yamalar kendiliğinden insin."] =
            "Hero Online and Hero Online 2008 side by side. Install a game in one click and patches download on their own.",
        ["Oyununa göre sohbet"] = "Chat for each game",
        ["Sağ üstteki sohbet butonundan oyununu seç; Hero Online ya da 2008 arkadaşlarınla yazış. 2008'de oyundaki arkadaş listen burada, mesajların oyuna da ulaşır."] =
            "Pick your game from the chat button at the top right and talk to your Hero Online or 2008 friends. In 2008 your in-game friend list is here, and your messages reach the game too.",
        ["Discord'u tek tıkla bağla"] = "Link Discord in one click",
        ["Hesap menüsünde, Ayarlar'ın altında. Oyuncu rolün otomatik verilir; sunucumuzda değilsen seni kendiliğinden ekleriz."] =
            "In the account menu, under Settings. You get the Player role automatically, and if you're not on our server yet, we add you.",
        ["ArcGuard koruması"] = "ArcGuard protection",
        ["Hero Online 2008 ArcGuard ile korunur. Oynarken istemciyi kapatma, simge durumuna küçült; kapatmaya çalışırsan seni uyarırız."] =
            "Hero Online 2008 is protected by ArcGuard. Don't close the client while you play, minimize it instead; we'll warn you if you try.",
        ["Arkadaşına cash gönder"] = "Send cash to a friend",
        ["Hero Online'da arkadaşının adına sağ tıkla: cash gönder ya da ekipmanına göz at."] =
            "In Hero Online, right-click a friend's name to send cash or look at their equipment.",
        ["Hep güncel"] = "Always up to date",
        ["İstemci yeni sürümü açılışta kendisi kurar; elle indirmen gereken bir şey yok."] =
            "The client installs new versions by itself at startup; there's nothing to download by hand.",

        // ── Destek sekmesi ──
        ["Destek"] = "Support",
        ["DESTEK"] = "SUPPORT",
        ["Hero Online ve Hero Online 2008 için tek yer."] = "One place for Hero Online and Hero Online 2008.",
        ["Yeni Talep"] = "New Request",
        ["Yeni Destek Talebi"] = "New Support Request",
        ["Henüz talebin yok."] = "You have no requests yet.",
        ["Bir sorunun mu var?"] = "Having a problem?",
        ["Yeni bir talep aç ya da soldan bir talebini seç. Ekibimiz yanıtlayınca e-posta ile haber veririz; Discord hesabın bağlıysa Discord’dan da mesaj gelir."] =
            "Open a new request or pick one on the left. We'll e-mail you when our team answers; if your Discord is linked, you'll get a Discord message too.",
        ["Sorununu olabildiğince ayrıntılı yaz: ne yaptın, ne oldu, hangi karakterde. Şifreni asla yazma."] =
            "Describe the problem in as much detail as you can: what you did, what happened, on which character. Never write your password.",
        ["KONU TÜRÜ"] = "TOPIC",
        ["MESAJ"] = "MESSAGE",
        ["Hesap / giriş"] = "Account / login",
        ["Ödeme / ArchCash"] = "Payment / ArchCash",
        ["Hata / çökme"] = "Bug / crash",
        ["Oyun içi sorun"] = "In-game problem",
        ["Öneri / geri bildirim"] = "Suggestion / feedback",
        ["Yanıt bekleniyor"] = "Awaiting reply",
        ["Yanıtlandı"] = "Answered",
        ["Kapalı"] = "Closed",
        ["Destek Ekibi"] = "Support Team",
        ["Sen"] = "You",
        ["Talebi kapat"] = "Close request",
        ["Talep kapatılınca yeniden yazamazsın; sorun sürerse yeni bir talep açarsın. Kapatılsın mı?"] =
            "Once closed you can't write to it again; if the problem continues you'll open a new request. Close it?",
        ["Talep kapatıldı."] = "Request closed.",
        ["Bu talep kapandı. Sorun sürerse yeni bir talep açabilirsin."] =
            "This request is closed. If the problem continues, you can open a new one.",
        ["Konu 3-80 karakter olmalı."] = "The subject must be 3-80 characters.",
        ["Mesaj 5-2000 karakter olmalı."] = "The message must be 5-2000 characters.",
        ["Talebin alındı. Yanıt gelince e-posta ile haber vereceğiz."] =
            "Your request was received. We'll e-mail you when there's a reply.",
        ["Destek için hesabına giriş yapmış olman gerekiyor."] = "You need to be signed in to your account to use support.",
        ["Hesabın Hero Online 2008 sunucusunda açılamadıysa Discord sunucumuzdan bize ulaşabilirsin."] =
            "If your account couldn't be opened on the Hero Online 2008 server, you can reach us on our Discord server.",
        ["Sunucuda destek sistemi bulunamadı — sunucu güncel olmayabilir."] =
            "The support system was not found on the server — it may not be up to date.",
        ["Destek talebine yanıt geldi."] = "Your support request has a reply.",

        // ── Kuşanım sekmesi ──
        ["Seviye {0}"] = "Level {0}",
        ["Sınıf {0}"] = "Class {0}",
        ["Şeref {0}"] = "Honor {0}",
        ["{0} altın"] = "{0} gold",
        ["Kuşanımı görmek için giriş yapman gerekiyor."] = "You need to sign in to view equipment.",
        ["'{0}' için bilgi gelmedi — sunucu karakteri bulamadı."] = "No info for '{0}' — the server couldn't find the character.",
        ["Miğfer"] = "Helmet",
        ["Maske"] = "Mask",
        ["Botlar"] = "Boots",
        ["Evcil"] = "Pet",
        ["Küpe"] = "Earring",
        ["Tılsım"] = "Talisman",
        ["Bileklik"] = "Bracelet",
        ["Yüzük"] = "Ring",
        ["Silah"] = "Weapon",
        ["Silah 2"] = "Weapon 2",
        ["HT Miğfer"] = "HT Helmet",
        ["HT Maske"] = "HT Mask",
        ["HT Botlar"] = "HT Boots",
        ["Taş"] = "Stone",
        ["Büyü"] = "Spell",
        ["Küre"] = "Orb",

        // ── Demo + sunucu mesajları ──
        ["(Demo) Doğrulama e-postası tekrar gönderildi."] = "(Demo) Verification email sent again.",
        ["(Demo) Hesabın oluştu. Gerçek ortamda e-postana bir doğrulama bağlantısı gider; onayladıktan sonra giriş yapabilirsin."] =
            "(Demo) Your account has been created. In the real environment a verification link is sent to your email; you can sign in after confirming it.",
        ["(Demo) Şifre sıfırlama bağlantısı e-postana gönderildi."] = "(Demo) A password reset link has been sent to your email.",
        ["Alıcı bulunamadı."] = "Recipient not found.",
        ["Alıcıya gidecek: {0:N0}  •  komisyon %5: {1:N0}"] = "Recipient gets: {0:N0}  •  5% fee: {1:N0}",
        ["Bilgisayarının saati yanlış olduğu için giriş yapılamadı. Sağ alttaki saate sağ tıkla → \"Tarih/saati ayarla\" → \"Saati otomatik olarak ayarla\"yı aç ve \"Şimdi eşitle\"ye bas, sonra tekrar dene."] =
            "Couldn't sign in because your computer's clock is wrong. Right-click the clock in the bottom-right → \"Adjust date/time\" → turn on \"Set time automatically\" and press \"Sync now\", then try again.",
        ["Bilgisayarının saati yanlış. Saatini otomatik eşitleyip tekrar dene."] =
            "Your computer's clock is wrong. Sync your clock automatically and try again.",
        ["Bir tutar gir."] = "Enter an amount.",
        ["Bu e-posta adresi zaten kayıtlı."] = "This email address is already registered.",
        ["Bu hesabın e-postası doğrulanmamış. Gelen kutunu kontrol et ya da doğrulama e-postasını yeniden gönder."] =
            "This account's email hasn't been verified. Check your inbox or resend the verification email.",
        ["Bu hesap zaten onaylı. Giriş yapabilirsin."] = "This account is already verified. You can sign in.",
        ["Bu işlem zaten gerçekleşti."] = "This transaction has already been completed.",
        ["Bu kullanıcı adı veya e-posta zaten kullanımda."] = "This username or email is already in use.",
        ["Bu kullanıcı adı zaten alınmış."] = "This username is already taken.",
        ["Bu modda e-posta doğrulama desteklenmiyor."] = "Email verification isn't supported in this mode.",
        ["Bu modda şifre değiştirme desteklenmiyor."] = "Changing the password isn't supported in this mode.",
        ["Cooldown henüz bitmedi, biraz bekle."] = "The cooldown hasn't finished yet, please wait a bit.",
        ["Demo modu: kullanıcı adı 'demo', şifre 'demo' olmalıdır."] = "Demo mode: username must be 'demo' and password 'demo'.",
        ["Doğrulama e-postası tekrar gönderildi."] = "Verification email sent again.",
        ["E-posta adresini onaylaman gerekiyor."] = "You need to verify your email address.",
        ["E-posta gerekli."] = "Email is required.",
        ["E-posta gönderilemedi. Daha sonra tekrar dene."] = "The email couldn't be sent. Try again later.",
        ["E-postana şifre sıfırlama bağlantısı gönderildi. Bağlantıdan yeni şifreni belirleyebilirsin."] =
            "A password reset link has been sent to your email. You can set your new password from the link.",
        ["Geçerli bir e-posta adresi gir."] = "Enter a valid email address.",
        ["Geçerli bir e-posta giriniz."] = "Please enter a valid email.",
        ["Geçersiz istek."] = "Invalid request.",
        ["Geçersiz kullanıcı adı."] = "Invalid username.",
        ["Gönderdiğin tutar bakiyenden düşük olmalı."] = "The amount you send must be less than your balance.",
        ["Gönderilemedi, birazdan tekrar dene."] = "Couldn't send, try again shortly.",
        ["Güvenlik imzası eksik."] = "Security signature is missing.",
        ["Hesabın oluştu ama e-posta gönderilemedi. 'Tekrar gönder' ile yeniden dene."] =
            "Your account was created but the email couldn't be sent. Try again with 'Resend'.",
        ["Hesabın oluştu! E-postana gönderdiğimiz bağlantıya tıklayarak doğrula, sonra giriş yap."] =
            "Your account has been created! Verify it by clicking the link we sent to your email, then sign in.",
        ["Hesabın yasaklı."] = "Your account is banned.",
        ["Hesabında kayıtlı bir e-posta yok."] = "There is no email registered on your account.",
        ["Hesabınız devre dışı bırakılmış."] = "Your account has been disabled.",
        ["Hesap oluşturulamadı. Bilgilerini kontrol edip tekrar dene."] = "Couldn't create the account. Check your details and try again.",
        ["Karakter bulunamadı."] = "Character not found.",
        ["Kendine cash gönderemezsin."] = "You can't send cash to yourself.",
        ["Kullanıcı adı en az 3 karakter olmalıdır."] = "Username must be at least 3 characters.",
        ["Kullanıcı adı ve şifre gereklidir."] = "Username and password are required.",
        ["Kullanıcı adı veya şifre hatalı."] = "Incorrect username or password.",
        ["Kullanıcı adı ya da e-posta gerekli."] = "Username or email is required.",
        ["Kullanıcı adı {0}-{1} karakter olmalı ve yalnızca izin verilen karakterleri içerebilir."] =
            "Username must be {0}-{1} characters and may only contain allowed characters.",
        ["Kullanıcı adı 4-18 karakter olmalı ve yalnızca harf ve rakam içerebilir."] =
            "Username must be 4-18 characters and may only contain letters and digits.",
        ["Kullanıcı adı, e-posta ve şifre gereklidir."] = "Username, email and password are required.",
        ["Oturumun sona erdi. Lütfen tekrar giriş yap."] = "Your session has expired. Please sign in again.",
        ["Hesabına başka bir bilgisayardan giriş yapıldı. Lütfen tekrar giriş yap."] =
            "Your account was signed in from another computer. Please sign in again.",
        ["Hesabınıza başka bir bilgisayardan giriş yapıldı"] = "Your account was signed in from another computer",
        ["{0} hesabıyla {1} saatinde başka bir bilgisayardan oyun başlatıldı. Bu bilgisayardaki oturumun kapatıldı."] =
            "The game was started on another computer with the account {0} at {1}. Your session on this computer has been closed.",
        ["Hesabınla başka bir bilgisayardan oyun başlatıldı. Bu bilgisayardaki oturumun kapatıldı."] =
            "The game was started on another computer with your account. Your session on this computer has been closed.",
        ["{0} hesabına {1} saatinde başka bir bilgisayardan launcher girişi yapıldı."] =
            "Someone signed in to the launcher with the account {0} on another computer at {1}.",
        ["Hesabına başka bir bilgisayardan launcher girişi yapıldı."] =
            "Someone signed in to the launcher with your account on another computer.",
        ["Bu sen değilsen hemen şifreni değiştir."] = "If this wasn't you, change your password right away.",
        ["Anladım"] = "Got it",
        ["Oyunda"] = "In game",
        ["Sosyal özellik için yeniden giriş yapman gerekiyor."] = "You need to sign in again to use social features.",
        ["Hero Online 2008 sohbeti için yeniden giriş yapman gerekiyor."] =
            "You need to sign in again to use Hero Online 2008 chat.",
        ["Hero Online 2008'de henüz karakterin yok."] = "You don't have a Hero Online 2008 character yet.",

        // ── Discord bağlama ──
        ["Discord: {0}"] = "Discord: {0}",
        ["Discord'u bağla"] = "Link Discord",
        ["Discord bekleniyor…"] = "Waiting for Discord…",
        ["Discord bağı kaldırılsın mı?"] = "Unlink Discord?",
        ["Hesabının {0} Discord hesabıyla bağı kalkacak ve Oyuncu rolün geri alınacak."] =
            "Your account will be unlinked from the Discord account {0} and the Player role will be removed.",
        ["Bağı Kaldır"] = "Unlink",

        // ── Oyun açıkken çıkış uyarısı ──
        ["Oyun açık"] = "The game is running",
        ["Hero Online 2008 açıkken istemciden çıkarsan oyun da hemen kapanır (ArcGuard koruması; karakterin kaydedilir). Önce oyunu kapat; ya da istemciyi kapatmak yerine simge durumuna küçült."] =
            "If you quit the client while Hero Online 2008 is running, the game closes right away too (ArcGuard protection; your character is saved). Close the game first, or minimize the client instead of quitting.",
        ["Yine de Çık"] = "Quit Anyway",

        // ── Cash gönderimi ──
        ["Sunucu yanıtı çözümlenemedi."] = "Couldn't read the server response.",
        ["Tutar çok düşük."] = "The amount is too low.",
        ["Tutar çok yüksek."] = "The amount is too high.",
        ["Yetersiz cash — tutar bakiyenden düşük olmalı."] = "Insufficient cash — the amount must be less than your balance.",
        ["{0:N0} cash gönderildi ✓"] = "{0:N0} cash sent ✓",

        // ── UI'da görünür etiketler ──
        ["Çevrimdışı"] = "Offline",
        ["Çok fazla istek. Lütfen biraz bekle."] = "Too many requests. Please wait a moment.",
        ["İstek okunamadı."] = "The request couldn't be read.",
        ["İstemcide"] = "In client",
        ["İşlem tamamlandı."] = "Done.",

        // ── Şifre (kayıt + değiştir) ──
        ["Şifre en az 6 karakter olmalıdır."] = "Password must be at least 6 characters.",
        ["Şifre en az 8 karakter olmalı."] = "Password must be at least 8 characters.",
        ["Şifre en az bir büyük harf içermeli."] = "Password must contain at least one uppercase letter.",
        ["Şifre en az bir küçük harf içermeli."] = "Password must contain at least one lowercase letter.",
        ["Şifre en fazla 32 karakter olabilir."] = "Password can be at most 32 characters.",
        ["Şifre geçersiz."] = "Invalid password.",
        ["Şifre yalnızca harf ve rakam içerebilir."] = "Password may only contain letters and numbers.",

        // ── Şifre değiştirme ──
        ["Mevcut şifren hatalı."] = "Your current password is incorrect.",
        ["Yeni şifre eskisiyle aynı olamaz."] = "The new password can't be the same as the old one.",

        // ── Anahtar / giriş / hesap ──
        ["Bilinmeyen oyun kodu."] = "Unknown game code.",
        ["Bağlantı geçersiz ya da süresi dolmuş."] = "The link is invalid or has expired.",
        ["İşlem tamamlanamadı. Lütfen tekrar dene."] = "The request couldn't be completed. Please try again.",
        ["Sunucu zamanında yanıt vermedi. Tekrar dene."] = "The server didn't respond in time. Try again.",
        ["Sunucuya ulaşılamadı. Bağlantını kontrol edip tekrar dene."] = "Couldn't reach the server. Check your connection and try again.",
        ["Sunucu bakımda. Lütfen daha sonra tekrar dene."] = "The server is under maintenance. Please try again later.",
        ["Bakım modu açık — yönetici olarak girebilirsin."] = "Maintenance mode is on — you can still enter as staff.",

        // ── Güncelleme — oyun açıkken ──
        ["Yeni sürüm {0} hazır. Hero Online 2008 açıkken istemci güncellenirse açık oyun da kapanır (ArcGuard koruması). İstersen oyunu kapattıktan sonra güncelle."] =
            "New version {0} is ready. If the client updates while Hero Online 2008 is open, the game closes too (ArcGuard protection). You can update after closing the game instead.",
        ["Yine de Güncelle"] = "Update Anyway",

        // ── Referans kodu (KAYIT) ──
        ["REFERANS KODU (İSTEĞE BAĞLI)"] = "REFERRAL CODE (OPTIONAL)",
        ["Seni davet eden oyuncunun 8 karakterlik kodu. Yoksa boş bırak."] =
            "The 8-character code of the player who invited you. Leave it empty if you don't have one.",
        ["Referans kodu geçersiz. 8 karakterlik kodu kontrol et ya da alanı boş bırak."] =
            "The referral code is invalid. Check the 8-character code or leave the field empty.",
        ["Referans kodu {0}, bu bilgisayardan ilk girişinde hesabına eklenecek."] =
            "Referral code {0} will be added to your account when you first sign in on this computer.",

        // ── Referans kodu (getirilen oyuncular) ──
        ["Referans Kodun: {0}"] = "Your Referral Code: {0}",
        ["Referans Kodun:"] = "Your Referral Code:",
        ["REFERANS KODUN"] = "YOUR REFERRAL CODE",
        ["{0} oyuncu getirdin · {1} Bonus ArchCash kazandın"] = "{0} players referred · {1} Bonus ArchCash earned",
        ["Kodunla kayıt olan oyuncu ArchCash yükleyince, yüklediğinin %{0} kadarı Bonus ArchCash olarak hesabına eklenir."] =
            "When a player who signed up with your code buys ArchCash, {0}% of it is added to your account as Bonus ArchCash.",
        ["Kodunla kayıt olan oyuncular burada sayılır."] = "Players who sign up with your code are counted here.",
        ["Kopyalandı"] = "Copied",
        ["Tamam"] = "OK",

        // ── İlk girişte referans kodunun bağlanması ──
        ["Referans kodu"] = "Referral code",
        ["Referans kodu {0} hesabına eklendi."] = "Referral code {0} has been added to your account.",
        ["Referans kodu {0} geçersiz ya da bulunamadı; hesabına eklenmedi."] =
            "Referral code {0} is invalid or was not found; it wasn't added to your account.",
        ["Kendi referans kodunu kullanamazsın."] = "You can't use your own referral code.",
        ["Bu hesaba zaten bir referans kodu bağlı."] = "This account already has a referral code.",
        ["Referans kodu {0} eklenemedi: kod yalnız kayıttan sonraki ilk saatlerde eklenebilir ve bu süre geçti."] =
            "Referral code {0} couldn't be added: a code can only be added in the first hours after sign-up, and that time has passed.",
        ["ArchCash yüklemiş bir hesaba referans kodu eklenemez."] =
            "A referral code can't be added to an account that has already bought ArchCash.",
        ["Referans kodu eklenemedi."] = "The referral code couldn't be added.",

        // ── Sürüm etiketi ──
        ["Sürüm {0}"] = "Version {0}",

        // ── Güçlendirme payı ──
        ["Güçlendirme: {0}"] = "Upgrade: {0}",
    };
}
