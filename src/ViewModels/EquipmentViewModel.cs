/*
 * Backs the equipment screen: it loads a character's worn gear and carried inventory through
 * SocialService, splits it into slot groups for binding, and fetches item icons in the background.
 * Typing in the search box triggers a 300 ms debounced name lookup, and its suggestions, like the
 * recent list, can be picked to inspect an account by id. Every load path ends in LoadAsync, which
 * reads SearchName and _targetId, so each caller sets both before calling it. EquipmentOptions
 * decides the HT slots, inventory ranges, not-installed message and icon source, while the static
 * layout tables fix which slot numbers land in which group.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Torsario.Launcher.Mvvm;
using Torsario.Launcher.Services;

namespace Torsario.Launcher.ViewModels;

/// <summary>
/// One displayed slot. All data is fixed at creation except IconSource, which is set later when the
/// background icon load finishes; its setter also raises HasIcon so bindings that show or hide the
/// image refresh.
/// </summary>
public sealed class EquipSlotItem : ObservableObject
{
    private ImageSource _icon;
    public int    Slot { get; init; }
    public string Name { get; init; } = "";
    public int    Plus { get; init; }
    public int    Type { get; init; }
    public string Uif  { get; init; } = "";
    public bool   HasItem { get; init; }
    public string Label { get; init; } = "";
    public string Upgrade { get; init; } = "";
    public EquipIconRef IconRef { get; init; }
    public ImageSource IconSource { get => _icon; set { if (SetProperty(ref _icon, value)) OnPropertyChanged(nameof(HasIcon)); } }
    public bool HasIcon => IconSource != null;
    public bool IsEmpty => !HasItem;
    public string SlotLabel => Label ?? "";
    public bool HasSlotLabel => !string.IsNullOrEmpty(Label);
    /// <summary>
    /// Empty slots show the same localized text that Tooltip uses for an empty slot, instead of a
    /// name.
    /// </summary>
    public string Display => HasItem ? Name : Infrastructure.Loc.T("Boş");
    public string Tooltip
    {
        get
        {
            var nm = Plus > 0 ? "+" + Plus + " " + Name : Name;
            // The label prefix appears only when a label exists. For example, Label "Armor", Plus
            // 7 and Name "Sword" give "Armor: +7 Sword", while an empty slot with no label gives
            // just the localized empty text.
            return HasItem ? (!string.IsNullOrEmpty(Label) ? Label + ": " + nm : nm) : (!string.IsNullOrEmpty(Label) ? Label + ": " + Infrastructure.Loc.T("Boş") : Infrastructure.Loc.T("Boş"));
        }
    }
    /// <summary>
    /// A Plus of zero or below yields no text, which keeps PlusText and HasPlus in agreement.
    /// </summary>
    public string PlusText => Plus > 0 ? "+" + Plus : "";
    public bool HasPlus => Plus > 0;
    public bool HasUpgrade => !string.IsNullOrEmpty(Upgrade);
}

// Which strip / labels the screen uses. Entire-inventory mode only exists on 2008.
public sealed class EquipmentOptions
{
    /// <summary>
    /// Each access returns a fresh instance holding the defaults below.
    /// </summary>
    public static EquipmentOptions Hero2026 => new();
    public static EquipmentOptions Hero2008 => new()
    {
        ShowSecondAccessory = false,
        HtLayout        = new[] { (307, "HT Miğfer"), (308, "HT Maske"), (309, "HT Armor"), (310, "HT Botlar"), (311, "HT Armor 2") },
        InventoryRanges = new[] { (11, 66), (341, 396) },                 // carried bag + treasure chest
        NotInstalledKey = "Karakter bilgini görmek için önce Hero Online 2008'i yüklemelisin.",
        ServerIcons     = true
    };
    public bool ShowSecondAccessory { get; init; } = true;
    public (int Slot, string Label)[] HtLayout { get; init; } = { (307, "HT Miğfer"), (308, "HT Maske"), (309, "HT Armor"), (310, "HT Botlar") };
    public (int From, int To)[] InventoryRanges { get; init; } = { (11, 306) };
    public string NotInstalledKey { get; init; } = "Karakter bilgini görmek için önce Hero Online'ı yüklemelisin.";
    /// <summary>
    /// Ranges are inclusive at both ends. With the Hero2008 ranges, slots 66 and 341 count as
    /// inventory and slot 200 does not.
    /// </summary>
    public bool IsInventorySlot(int slot) { foreach (var (f, t) in InventoryRanges) if (slot >= f && slot <= t) return true; return false; }
    // 2008 slots really carry server-rendered icons (spritesheet crops).
    public bool ServerIcons { get; init; }
}

public sealed class EquipSearchItem
{
    public int    Id       { get; init; }
    public string Name     { get; init; } = "";
    public string Sub      { get; init; } = "";
    public string Initial  => string.IsNullOrEmpty(Name) ? "?" : Name.Substring(0, 1).ToUpperInvariant();
}

public sealed class EquipmentViewModel : ObservableObject
{
    private readonly SocialService _social;
    private readonly HeroIconService _icons;
    private readonly HeroUpgradeTable _upgrades;
    private readonly Action _onInstall;
    private readonly EquipmentOptions _opt;
    private int _loadSeq;                         // guards against out-of-order loads

    /// <summary>
    /// options may be null, and then the Hero2026 defaults are used. onInstall may also be null,
    /// because InstallCommand invokes it null-conditionally.
    /// </summary>
    public EquipmentViewModel(SocialService social, HeroIconService icons, Action onInstall, EquipmentOptions options = null)
    {
        _social = social;
        _icons  = icons;
        _upgrades = new HeroUpgradeTable(icons);
        _onInstall = onInstall;
        _opt = options ?? EquipmentOptions.Hero2026;
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
        SearchCommand  = new AsyncRelayCommand(LoadAsync);      // Enter looks up the typed name now
        InstallCommand = new RelayCommand(() => _onInstall?.Invoke());

        // Click a search suggestion → inspect exactly that account (no name re-resolution).
        PickResultCommand = new RelayCommand(p => { if (p is EquipSearchItem s) _ = PickAsync(s); });
        // Recent entries already carry an id, so they go through ShowPlayerAsync the same way a
        // People-tab pick does.
        PickRecentCommand = new RelayCommand(p => { if (p is EquipSearchItem s) _ = ShowPlayerAsync(s.Id, s.Name); });

        // The SearchName setter stops and restarts this timer on every change, so the lookup runs
        // only after 300 ms without typing.
        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // Stopping the timer first makes each tick one-shot. The search then runs on the
        // dispatcher thread that owns the timer, so it can touch SearchResults directly.
        _searchDebounce.Tick += async (_, _) => { _searchDebounce.Stop(); await DoSearchAsync(); };
    }

    public bool ShowSecondAccessory => _opt.ShowSecondAccessory;
    public string NotInstalledText => Infrastructure.Loc.T(_opt.NotInstalledKey);

    public ObservableCollection<EquipSlotItem> Slots { get; } = new();
    public ObservableCollection<EquipSlotItem> ArmorSlots { get; } = new();
    public ObservableCollection<EquipSlotItem> AccessorySlots { get; } = new();
    public ObservableCollection<EquipSlotItem> WeaponSlots { get; } = new();
    public ObservableCollection<EquipSlotItem> PetSlots { get; } = new();
    public ObservableCollection<EquipSlotItem> HtSlots { get; } = new();
    public ObservableCollection<EquipSlotItem> SecondAccessorySlots { get; } = new();
    public ObservableCollection<EquipSlotItem> InventorySlots { get; } = new();

    // ---- live account search suggestions ------------------------------------
    public ObservableCollection<EquipSearchItem> SearchResults { get; } = new();
    public ObservableCollection<EquipSearchItem> RecentChars { get; } = new();
    /// <summary>
    /// These flags are not tracked automatically, so every method that changes SearchResults or
    /// RecentChars raises the matching property itself.
    /// </summary>
    public bool HasSearchResults => SearchResults.Count > 0;
    public bool HasRecent => RecentChars.Count > 0;

    private string _searchName = "";
    private readonly DispatcherTimer _searchDebounce;
    private int _targetId;                      // 0 = own account

    public string SearchName
    {
        get => _searchName;
        set
        {
            // An unchanged value returns early, so setting the same text again neither drops a
            // picked account nor restarts a search.
            if (!SetProperty(ref _searchName, value)) return;
            _targetId = 0;                      // typing means browsing by name again
            _searchDebounce.Stop();
            // Blank input clears the suggestions at once and skips the timer, so whitespace never
            // sends a search.
            if (string.IsNullOrWhiteSpace(value)) { SearchResults.Clear(); OnPropertyChanged(nameof(HasSearchResults)); return; }
            _searchDebounce.Start();
        }
    }

    private async Task DoSearchAsync()
    {
        try
        {
            // The current text is read at tick time rather than captured, so the query is whatever
            // was typed last.
            var q = (SearchName ?? "").Trim();
            if (q.Length < 1) { SearchResults.Clear(); OnPropertyChanged(nameof(HasSearchResults)); return; }
            var list = await _social.SearchAsync(q);
            if (_targetId != 0 || q != (SearchName ?? "").Trim()) return; // picked or typed further meanwhile
            SearchResults.Clear();
            foreach (var x in list)
                SearchResults.Add(new EquipSearchItem { Id = x.Id, Name = x.Name, Sub = string.Format(Infrastructure.Loc.T("Seviye {0}"), x.Level) });
            OnPropertyChanged(nameof(HasSearchResults));
        }
        catch { SearchResults.Clear(); OnPropertyChanged(nameof(HasSearchResults)); }
    }

    // ---- public API (own + cross) -------------------------------------------

    // Click a suggestion: inspect exactly that account by id (no name round-trip).
    private async Task PickAsync(EquipSearchItem s)
    {
        SearchResults.Clear(); OnPropertyChanged(nameof(HasSearchResults));
        // This writes the backing field instead of SearchName so the setter does not reset
        // _targetId to 0 or restart the debounce; the manual notification still updates the search
        // box.
        _searchName = s.Name; _targetId = s.Id; OnPropertyChanged(nameof(SearchName));
        await LoadAsync();
    }

    // Pick a character from the People-tab search list (id known) — no name round-trip.
    public async Task ShowPlayerAsync(int id, string name)
    {
        SearchResults.Clear(); OnPropertyChanged(nameof(HasSearchResults));
        // This makes the same direct write as PickAsync, and a null name becomes empty so
        // SearchName does not turn null here.
        _searchName = name ?? ""; _targetId = id; OnPropertyChanged(nameof(SearchName));
        await LoadAsync();
    }

    // Show your own gear (main Equipment tab / open-profile of yourself).
    public async Task LoadOwnAsync()
    {
        SearchResults.Clear(); OnPropertyChanged(nameof(HasSearchResults));
        // Clearing both the name and the id selects the own account, following the _targetId
        // convention that 0 means your own account.
        _searchName = ""; _targetId = 0; OnPropertyChanged(nameof(SearchName));
        await LoadAsync();
    }

    // Remember accounts you actually inspected (works for your own owner account too).
    private void AddRecent(int id, string name, int level)
    {
        // Ids of zero or below and blank names are ignored, so an entry with id 0 never enters the
        // list.
        if (id <= 0 || string.IsNullOrWhiteSpace(name)) return;
        // Any existing entry with the same id is removed first, so inspecting it again moves it to
        // the top instead of adding a duplicate.
        var exists = RecentChars.FirstOrDefault(x => x.Id == id);
        if (exists != null) RecentChars.Remove(exists);
        RecentChars.Insert(0, new EquipSearchItem { Id = id, Name = name, Sub = level > 0 ? string.Format(Infrastructure.Loc.T("Seviye {0}"), level) : "" });
        while (RecentChars.Count > 8) RecentChars.RemoveAt(RecentChars.Count - 1);
        OnPropertyChanged(nameof(HasRecent));
    }

    private string _characterName = "";
    public string CharacterName { get => _characterName; private set => SetProperty(ref _characterName, value); }

    private string _initial = "?";
    public string Initial { get => _initial; private set => SetProperty(ref _initial, value); }

    private string _levelText = "";
    public string LevelText { get => _levelText; private set => SetProperty(ref _levelText, value); }

    private string _classText = "";
    public string ClassText { get => _classText; private set => SetProperty(ref _classText, value); }

    private string _rebornsText = "";
    public string RebornsText { get => _rebornsText; private set { if (SetProperty(ref _rebornsText, value)) OnPropertyChanged(nameof(HasReborns)); } }
    public bool HasReborns => !string.IsNullOrEmpty(RebornsText);

    private string _honorText = "";
    public string HonorText { get => _honorText; private set => SetProperty(ref _honorText, value); }

    private string _goldText = "";
    public string GoldText { get => _goldText; private set => SetProperty(ref _goldText, value); }

    private bool _busy;
    public bool IsBusy { get => _busy; private set { if (SetProperty(ref _busy, value)) OnPropertyChanged(nameof(IsNotBusy)); } }
    public bool IsNotBusy => !IsBusy;

    private string _status;
    public string Status { get => _status; private set { if (SetProperty(ref _status, value)) OnPropertyChanged(nameof(HasStatus)); } }
    public bool HasStatus => !string.IsNullOrEmpty(Status);

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand SearchCommand { get; }
    public RelayCommand InstallCommand { get; }
    public RelayCommand PickResultCommand { get; }
    public RelayCommand PickRecentCommand { get; }

    private bool _notInstalled;
    public bool IsNotInstalled { get => _notInstalled; private set => SetProperty(ref _notInstalled, value); }

    public async Task LoadAsync()
    {
        // Sign-in and client installation are checked before any request. Both early exits clear
        // the slots and the character header.
        if (!_social.HasToken)
        {
            ClearSlots(); ApplyChar(null);
            Status = Infrastructure.Loc.T("Kuşanımı görmek için giriş yapman gerekiyor.");
            return;
        }
        // Equipment icons come from the locally installed game client.
        if (!_icons.IsInstalled())
        {
            ClearSlots(); ApplyChar(null);
            // In the not-installed case Status is cleared, so only the install prompt shows.
            Status = null;
            IsNotInstalled = true;
            return;
        }

        // This is reset here so that a later check that passes hides the install prompt again.
        IsNotInstalled = false;
        IsBusy = true;
        Status = null;
        int seq = ++_loadSeq;          // a newer click supersedes this load

        try
        {
            // The name and id are read as they stand when the call starts. The await may finish
            // after newer loads have begun, and the sequence check below handles that.
            var data = await _social.GetEquipmentAsync(SearchName, _targetId);
            if (seq != _loadSeq) return;                 // a newer load started; discard this one
            // Items are keyed by slot number. If two items arrive for one slot, only the first is
            // kept.
            var bySlot = data.Items.GroupBy(x => x.Slot).ToDictionary(g => g.Key, g => g.First());

            ApplyChar(data.Char);
            // Only remember real inspections of other people (typed lookup or pick). An
            // empty name with an id is just your own account / a transient search result.
            if (_targetId > 0 && !string.IsNullOrEmpty(CharacterName))
                AddRecent(_targetId, CharacterName, data.Char?.Level ?? 0);

            // Nothing came back for a typed name (and no previous character) → tell them
            // instead of silently leaving the previously-loaded account on screen.
            if (!string.IsNullOrWhiteSpace(SearchName) && string.IsNullOrEmpty(CharacterName))
                Status = string.Format(Infrastructure.Loc.T("'{0}' için bilgi gelmedi — sunucu karakteri bulamadı."), SearchName);

            // Slots are cleared only after the response arrives, so the previous character stays
            // visible while the request runs, and a failed request leaves it in place.
            ClearSlots();
            // Each BuildSlots call also appends to Slots, so Slots ends up with every grouped
            // entry in this order, followed by the inventory items.
            BuildSlots(ArmorSlots, ArmorLayout, bySlot);
            BuildSlots(AccessorySlots, AccessoryLayout, bySlot);
            BuildSlots(WeaponSlots, WeaponLayout, bySlot);
            BuildSlots(PetSlots, PetLayout, bySlot);
            BuildSlots(HtSlots, _opt.HtLayout, bySlot);
            // When ShowSecondAccessory is false, slots 312–315 fall outside every group and every
            // inventory range, so they are not shown.
            if (_opt.ShowSecondAccessory) BuildSlots(SecondAccessorySlots, SecondAccessoryLayout, bySlot);
            // Carried inventory on top (2008: the whole bag + treasure chest, 396 slots).
            foreach (var it in data.Items.Where(i => _opt.IsInventorySlot(i.Slot)).OrderBy(i => i.Slot))
            {
                // Inventory entries exist only for occupied slots and carry no label. They are
                // added to Slots as well, so the icon loader below includes them.
                var inv = new EquipSlotItem
                {
                    Slot = it.Slot, Name = it.Name, Plus = it.Plus, Type = it.Type, Uif = it.Uif,
                    HasItem = true, Upgrade = UpgradeText(it), IconRef = it.Icon
                };
                InventorySlots.Add(inv);
                Slots.Add(inv);
            }

            // Load icons off the UI thread and apply them as each one decodes.
            var serverIcons = _opt.ServerIcons;
            // The list is built on the UI thread so the background loop never enumerates an
            // ObservableCollection that a newer load might clear. ServerIcons chooses atlas crops
            // over the Uif lookup.
            var toLoad = Slots.Where(x => x.HasItem && (serverIcons ? x.IconRef != null : !string.IsNullOrWhiteSpace(x.Uif))).ToList();
            // This task is not awaited: the load completes and IsBusy clears while icons keep
            // arriving.
            _ = Task.Run(() =>
            {
                foreach (var slot in toLoad)
                {
                    var ir = slot.IconRef;
                    var icon = serverIcons
                        ? (ir == null ? null : _icons.LoadIconFromAtlas(ir.Dxt, ir.U0, ir.V0, ir.U1, ir.V1))
                        : _icons.LoadIcon(slot.Uif);
                    if (icon != null)
                        System.Windows.Application.Current?.Dispatcher.Invoke(() => { slot.IconSource = icon; });
                }
            });
        }
        catch
        {
            // Only the newest load reports a failure, so a stale request cannot overwrite a newer
            // load's status.
            if (seq == _loadSeq) Status = Infrastructure.Loc.T("Sunuculara şu an erişilemiyor.");
        }
        finally
        {
            // Only the latest load may clear the busy flag (otherwise an older
            // still-running load would hide the spinner of a newer one).
            if (seq == _loadSeq) IsBusy = false;
        }
    }

    private void ClearSlots()
    {
        Slots.Clear();
        ArmorSlots.Clear(); AccessorySlots.Clear(); WeaponSlots.Clear();
        PetSlots.Clear(); HtSlots.Clear(); SecondAccessorySlots.Clear(); InventorySlots.Clear();
    }

    /// <summary>
    /// A null character resets every header field to empty, with Initial set to "?". The early
    /// exits in LoadAsync clear the header this way.
    /// </summary>
    private void ApplyChar(CharInfo c)
    {
        CharacterName = c?.Name ?? "";
        Initial = string.IsNullOrEmpty(CharacterName) ? "?" : CharacterName.Substring(0, 1).ToUpperInvariant();
        LevelText = c != null ? string.Format(Infrastructure.Loc.T("Seviye {0}"), c.Level) : "";
        // Class and reborn text stay empty for a value of zero. RebornsText also drives
        // HasReborns.
        ClassText = c != null && c.Class > 0 ? string.Format(Infrastructure.Loc.T("Sınıf {0}"), c.Class) : "";
        RebornsText = c != null && c.Reborns > 0 ? ("Reborn " + c.Reborns) : "";
        HonorText = c != null ? string.Format(Infrastructure.Loc.T("Şeref {0}"), c.Honor) : "";
        // N0 groups thousands with no decimals in the current culture; for example, 1234567
        // becomes "1,234,567" under en-US.
        GoldText = c != null ? string.Format(Infrastructure.Loc.T("{0} altın"), c.Gold.ToString("N0")) : "";
    }

    /// <summary>
    /// Every layout entry produces an item, occupied or not, so each group keeps a fixed count and
    /// order. A missing slot gets an empty item that still shows its localized label.
    /// </summary>
    private void BuildSlots(ObservableCollection<EquipSlotItem> col, (int Slot, string Label)[] layout,
                            System.Collections.Generic.Dictionary<int, EquipItem> bySlot)
    {
        foreach (var (slot, label) in layout)
        {
            EquipSlotItem e;
            if (!bySlot.TryGetValue(slot, out var it))
                e = new EquipSlotItem { Slot = slot, Label = Infrastructure.Loc.T(label), HasItem = false };
            else
                e = new EquipSlotItem { Slot = slot, Label = Infrastructure.Loc.T(label), Name = it.Name, Plus = it.Plus, Type = it.Type, Uif = it.Uif, HasItem = true, Upgrade = UpgradeText(it), IconRef = it.Icon };
            col.Add(e);
            Slots.Add(e);
        }
    }

    // Upgrade numbers resolved through the game's own table; the server's code when the table has none.
    private string UpgradeText(EquipItem it)
    {
        // An empty result from the upgrade table falls back to the server-supplied code; if both
        // are empty, no upgrade text is shown.
        var code = _upgrades.Build(it.Upgrades);
        if (code.Length == 0) code = it.UpgradeCode;
        return string.IsNullOrEmpty(code) ? "" : string.Format(Infrastructure.Loc.T("Güçlendirme: {0}"), code);
    }

    // Hero 2026 slots the server actually sends, grouped by where they live.
    private static readonly (int, string)[] ArmorLayout = { (0, "Miğfer"), (1, "Maske"), (2, "Armor"), (9, "Botlar") };
    private static readonly (int, string)[] PetLayout = { (10, "Evcil") };
    private static readonly (int, string)[] AccessoryLayout = { (5, "Küpe"), (6, "Tılsım"), (7, "Bileklik"), (8, "Yüzük") };
    private static readonly (int, string)[] WeaponLayout = { (3, "Silah"), (4, "Silah 2") };
    /// <summary>
    /// These slots are built only when ShowSecondAccessory is true, which Hero2008 turns off.
    /// </summary>
    private static readonly (int, string)[] SecondAccessoryLayout = { (312, "Taş"), (313, "Büyü"), (314, "Küre"), (315, "Tablet") };
}
