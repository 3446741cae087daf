/*
 * Runs a per-frame script that keeps a configured dealer ped spawned near a fixed point, lets the
 * player buy "Flash" doses from it through a scripted hand-off, and lets the player hold a control
 * to take a dose and start a timed rage state. Each tick, OnTick refreshes the current character's
 * dose count, spawns or despawns the dealer by distance, and keeps its blip, combat or flee
 * behaviour and idle scenario current. It then maintains rage and sends input to either the
 * purchase path or the use path. Dealer state lives in sets and dictionaries keyed by ped handle,
 * and all of them are cleared together when a dealer goes away. Purchases and uses block in
 * Script.Wait while _interactionInProgress is set, and dose counts are stored per player model in
 * the settings ini.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;

/// <summary>
/// The class is a single script: all state sits in these fields and is shared by the tick handler,
/// the blocking purchase and use sequences, and the abort cleanup.
/// </summary>
public sealed class FlashDealers : Script {
    /// <summary>
    /// The ini file is read and written only by LoadState and SaveState, to keep one dose count per
    /// player model section.
    /// </summary>
    private const string SettingsFilePath = @"scripts\FlashDealers.ini";
    /// <summary>
    /// Control index polled with IS_CONTROL_JUST_PRESSED to buy, and disabled during interactions
    /// and while the two peds turn to face each other.
    /// </summary>
    private const int InteractionControl = 51;
    /// <summary>
    /// Control index that must be held to take a dose; it is also disabled on every held tick so
    /// its normal in-game action does not fire.
    /// </summary>
    private const int UseFlashControl = 45;
    private const string ExchangeAnimDictionary = "mp_common";
    private const string PlayerExchangeAnimation = "givetake1_a";
    private const string SupplierExchangeAnimation = "givetake1_b";
    /// <summary>
    /// Bone id passed to GET_PED_BONE_INDEX; every attached prop hangs from the bone index it
    /// resolves to.
    /// </summary>
    private const int RightHandBoneId = 57005;
    /// <summary>
    /// Scenario that dealers are put into whenever they are not hostile, fleeing or defending.
    /// </summary>
    private const string DealerIdleScenario = "WORLD_HUMAN_DRUG_DEALER_HARD";

    private const ulong SetPlayerInvincibleHash = 2564000551796991966UL;
    private const ulong SetPlayerWeaponDamageModifierHash = 14846039169330490787UL;
    private const ulong SetPlayerMeleeWeaponDamageModifierHash = 5349651752238059570UL;
    private const ulong AnimpostfxPlayHash = 2451857716230485796UL;
    private const ulong AnimpostfxStopHash = 472459433978216675UL;
    private const ulong SetEntityInvincibleHash = 4071836030646819540UL;
    private const ulong SetEntityProofsHash = 18081400121429920696UL;
    private const ulong SetTimecycleModifierHash = 3211975551654944577UL;
    private const ulong SetTimecycleModifierStrengthHash = 9432789202013202099UL;
    private const ulong ClearTimecycleModifierHash = 1083088722320385809UL;

    private const ulong BeginTextCommandDisplayHelpHash = 9586393620515641873UL;
    private const ulong AddTextComponentSubstringPlayerNameHash = 7789129354908300458UL;
    private const ulong EndTextCommandDisplayHelpHash = 2562546386151446694UL;
    private const ulong BeginTextCommandThefeedPostHash = 2316831480196236324UL;
    private const ulong EndTextCommandThefeedPostTickerHash = 3375311854262816803UL;

    /// <summary>
    /// Rebuilt by LoadSettings; each definition owns at most one spawned ped through SpawnedPed.
    /// </summary>
    private readonly List<FlashDealerSpawnDefinition> _dealerSpawns = new List<FlashDealerSpawnDefinition>();
    /// <summary>
    /// Handles of spawned dealers alive this tick, rebuilt at the start of
    /// UpdateConfiguredDealerSpawns; UpdateSupplierHostility acts only on peds in this set, so the
    /// spawn update must run first.
    /// </summary>
    private readonly HashSet<int> _managedSupplierHandles = new HashSet<int>();
    private int _maximumConfiguredDealers = 50;
    /// <summary>
    /// Extra distance beyond a definition's spawn radius before its dealer is deleted, floored at
    /// 10 in use; it leaves a band where the dealer is neither spawned nor removed.
    /// </summary>
    private float _dealerDespawnBuffer = 75f;
    private readonly Keys _reloadIniKey = Keys.Oemplus;
    /// <summary>
    /// Range in which the nearest dealer offers the buy prompt; it is compared squared, so 2.0
    /// becomes 4.0.
    /// </summary>
    private float _supplierPromptDistance = 2.0f;
    private int _flashCost = 100;
    /// <summary>
    /// Doses added per purchase, treated as at least 1; the total is capped at _maximumDoses.
    /// </summary>
    private int _dosesPerPurchase = 1;
    private int _maximumDoses = 3;
    /// <summary>
    /// How long the use control must be held before a dose is taken, floored at 250 ms.
    /// </summary>
    private int _holdDurationMs = 1500;
    /// <summary>
    /// Rage length counted from the moment a dose is taken, floored at 1000 ms.
    /// </summary>
    private int _effectDurationMs = 26500;
    private bool _requireOnFoot = false;
    /// <summary>
    /// When true, only the three story-character models pay and any other player model buys for
    /// free; when false, every model pays.
    /// </summary>
    private bool _allowAddonPedsWithoutPayment = true;
    private bool _showInventoryPrompt = false;

    private string _snortAnimDictionary = "amb@world_human_smoking_fat@male@male_a@enter";
    private string _snortAnimation = "enter";
    /// <summary>
    /// Passed to TASK_PLAY_ANIM, and also the total time UseFlash blocks (floored at 250 ms), even
    /// in a vehicle where no animation plays.
    /// </summary>
    private int _snortAnimationDurationMs = 3800;
    private float _snortBlendInSpeed = 8f;
    private float _snortBlendOutSpeed = -8f;
    private int _snortAnimationFlags = 0;

    private bool _useSoundEnabled = true;
    private string _useSoundFile = @"scripts\FlashDealers\flash_snort.mp3";
    /// <summary>
    /// Offset into the use sequence at which the use sound starts, clamped to the sequence length.
    /// </summary>
    private int _useSoundDelayMs = 1900;
    private int _useSoundVolume = 1000;

    private bool _rageSoundEnabled = true;
    private string _rageSoundFile = @"scripts\FlashDealers\rampage.mp3";
    private int _rageSoundVolume = 1000;
    /// <summary>
    /// Delay from rage start to the rage sound, floored at 100 ms; OnTick checks it each tick.
    /// </summary>
    private int _rageSoundDelayMs = 300;

    private bool _dealerSoundEnabled = true;
    /// <summary>
    /// Folder scanned for top-level .mp3 files; one of them is picked at random for each purchase.
    /// </summary>
    private string _dealerSoundFolder = @"scripts\FlashDealers\Dealer";
    private int _dealerSoundVolume = 1000;
    private readonly List<string> _dealerSoundFiles = new List<string>();
    private readonly Random _random = new Random();

    /// <summary>
    /// One blip per live dealer handle, created and pruned by UpdateSupplierBlips and also removed
    /// by CleanupDealerRuntimeState.
    /// </summary>
    private readonly Dictionary<int, Blip> _supplierBlips = new Dictionary<int, Blip>();
    /// <summary>
    /// Dealers fighting the player; they are left out of purchases and idle-scenario upkeep.
    /// </summary>
    private readonly HashSet<int> _hostileSupplierHandles = new HashSet<int>();
    /// <summary>
    /// Hits each hostile dealer has been credited with; two hits switch it to fleeing.
    /// </summary>
    private readonly Dictionary<int, int> _dealerSuccessfulHitCounts = new Dictionary<int, int>();
    /// <summary>
    /// Player health plus armour as last seen for each hostile dealer; a drop below it that the
    /// game attributes to that dealer counts as a hit.
    /// </summary>
    private readonly Dictionary<int, int> _dealerLastCountedPlayerVitality = new Dictionary<int, int>();
    /// <summary>
    /// Dealers switched to fleeing; for these, UpdateSupplierHostility only keeps the flee going
    /// and checks nothing else.
    /// </summary>
    private readonly HashSet<int> _fleeingSupplierHandles = new HashSet<int>();
    /// <summary>
    /// Dealers fighting police near a wanted player; once the wanted reaction no longer applies,
    /// they switch to fleeing.
    /// </summary>
    private readonly HashSet<int> _policeDefendingSupplierHandles = new HashSet<int>();
    /// <summary>
    /// Police ped each defending dealer was last sent after.
    /// </summary>
    private readonly Dictionary<int, int> _dealerPoliceTargetHandles = new Dictionary<int, int>();
    /// <summary>
    /// Game time of each defending dealer's last forced shoot task, used to allow one every 700 ms.
    /// </summary>
    private readonly Dictionary<int, int> _dealerLastForcedShotTimes = new Dictionary<int, int>();

    private string _dealerWeaponModel = "WEAPON_APPISTOL";
    private int _dealerWeaponAmmo = 250;
    /// <summary>
    /// Radius around the player in which a nonzero wanted level makes a dealer defend or flee; it
    /// is compared squared.
    /// </summary>
    private float _dealerWantedReactionDistance = 35f;
    /// <summary>
    /// Radius around the dealer in which police in combat with the player are candidate targets.
    /// </summary>
    private float _dealerPoliceDefenseDistance = 55f;
    private bool _dealerHostilityEnabled = true;
    private bool _dealerHostileWhenTargeted = true;
    private bool _dealerHostileWhenAttacked = true;

    /// <summary>
    /// One channel instance per sound category, so each category is played, stopped and disposed on
    /// its own.
    /// </summary>
    private readonly FlashDealersNAudioChannel _useAudio = new FlashDealersNAudioChannel();
    private readonly FlashDealersNAudioChannel _dealerAudio = new FlashDealersNAudioChannel();
    private readonly FlashDealersNAudioChannel _rageAudio = new FlashDealersNAudioChannel();

    private string _exchangeCashPropModel = "prop_anim_cash_pile_01";
    /// <summary>
    /// Position offset and rotation of the cash prop relative to the hand bone; the same values
    /// serve both the player's and the dealer's cash.
    /// </summary>
    private float  _cashPosX =  0.11f, _cashPosY =  0.0200f, _cashPosZ = -0.0100f;
    private float  _cashRotX =  0.0f,  _cashRotY = -90.0f,   _cashRotZ =  10.00f;

    private string _flashPropModel       = "p_meth_bag_01_s";
    /// <summary>
    /// How long the player holds the bought item during the exchange before it is deleted, floored
    /// at 0.
    /// </summary>
    private int    _flashExchangeCleanupMs = 1500;
    /// <summary>
    /// Offset into the use sequence at which the item appears in the player's hand, clamped to the
    /// sequence length.
    /// </summary>
    private int    _useFlashPropAppearanceDelayMs = 1000;
    private float _supplierFlashPosX = 0.11f, _supplierFlashPosY = 0.02f, _supplierFlashPosZ = -0.02f;
    private float _supplierFlashRotX = 0f, _supplierFlashRotY = 90f, _supplierFlashRotZ = 0f;
    private float _exchangePlayerFlashPosX = 0.11f, _exchangePlayerFlashPosY = 0.02f, _exchangePlayerFlashPosZ = -0.02f;
    private float _exchangePlayerFlashRotX = 0f, _exchangePlayerFlashRotY = 90f, _exchangePlayerFlashRotZ = 0f;
    private float _useFlashPosX = 0.11f, _useFlashPosY = 0.02f, _useFlashPosZ = -0.02f;
    private float _useFlashRotX = 0f, _useFlashRotY = 90f, _useFlashRotZ = 0f;

    /// <summary>
    /// When true, rage re-applies invincibility and all eight proofs on every tick.
    /// </summary>
    private bool  _rageInvincible               = true;
    /// <summary>
    /// Applied by hand in ApplyManualRageDamage to damage the player causes, floored at 1.
    /// </summary>
    private float _rageWeaponDamageMultiplier   = 8f;
    /// <summary>
    /// Passed to the melee damage modifier native on every rage tick, floored at 1.
    /// </summary>
    private float _rageMeleeDamageMultiplier    = 8f;
    private string _rageScreenEffect            = "Rampage";
    private string _rageTimecycleModifier       = "REDMIST_blend";
    /// <summary>
    /// Clamped to the range 0 to 1 before it is applied.
    /// </summary>
    private float _rageTimecycleStrength        = 1f;
    /// <summary>
    /// Last seen health plus armour for each non-player ped during rage; ApplyManualRageDamage
    /// measures losses against this baseline.
    /// </summary>
    private readonly Dictionary<int, int> _ragePedLastVitality = new Dictionary<int, int>();
    private int  _rageSoundStartTime    = 0;
    private bool _rageSoundPending      = false;
    /// <summary>
    /// Rage sound path found by PrepareRageAudioPath, or null when the sound is disabled, the file
    /// is missing, or the file is under 1024 bytes.
    /// </summary>
    private string _resolvedRageSoundPath = null;

    /// <summary>
    /// Hashes computed from the weapon and prop names in LoadSettings; a value of 0 makes the
    /// feature that uses it skip its work.
    /// </summary>
    private int _dealerWeaponHash;
    private int _exchangeCashPropModelHash;
    private int _flashPropModelHash;
    /// <summary>
    /// Doses held by the current player model, kept between 0 and _maximumDoses.
    /// </summary>
    private int  _flashDoses;
    /// <summary>
    /// Model hash whose dose count is loaded; when it changes, the old count is saved and the new
    /// one is loaded.
    /// </summary>
    private int  _activePlayerModelHash;
    /// <summary>
    /// False until the first model's count is loaded; SaveState does nothing before then.
    /// </summary>
    private bool _playerStateLoaded;
    /// <summary>
    /// Set while a purchase or use is running; it blocks reloads, idle-scenario upkeep, dealer
    /// despawn and new input.
    /// </summary>
    private bool _interactionInProgress;
    /// <summary>
    /// Set by the key handler and acted on in OnTick once no interaction is running.
    /// </summary>
    private bool _reloadRequested;
    /// <summary>
    /// Hold-to-use state: whether a hold is in progress, whether it has already fired, and when it
    /// began.
    /// </summary>
    private bool _useHoldActive;
    private bool _useTriggered;
    private int  _useHoldStarted;
    /// <summary>
    /// Game time at which rage ends; 0 means no rage timer is running.
    /// </summary>
    private int  _rageEndTime;
    private bool _universalRageActive;
    /// <summary>
    /// Dealer found within prompt range this tick, or null; the spawn update never deletes this
    /// ped.
    /// </summary>
    private Ped  _supplier;
    /// <summary>
    /// Props created during an exchange or a use; each is removed through DeleteProp, which also
    /// nulls the field.
    /// </summary>
    private Prop _playerCashProp;
    private Prop _supplierCashProp;
    private Prop _supplierFlashProp;
    private Prop _playerFlashProp;
    private Prop _useFlashProp;

    /// <summary>
    /// Interval 0 runs OnTick every frame. Settings load before the handlers are attached, so the
    /// first tick already has the spawn list and hashes.
    /// </summary>
    public FlashDealers() {
        Interval = 0;
        LoadSettings(initialLoad: true);
        PrepareRageAudioPath();
        Tick    += OnTick;
        KeyDown += OnKeyDown;
        Aborted += OnAborted;
    }

    /// <summary>
    /// Only raises a flag; the reload itself waits for a tick so it never runs during a purchase or
    /// a use.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e) {
        if (e.KeyCode == _reloadIniKey) _reloadRequested = true;
    }

    /// <summary>
    /// Each tick runs the upkeep steps in a fixed order, then handles at most one of: blocked
    /// interaction, purchase prompt, or use hold.
    /// </summary>
    private void OnTick(object sender, EventArgs e) {
        Ped player = Game.Player.Character;
        if (player == null || !player.Exists()) return;

        // Dealers and blips are removed before settings reload, so LoadSettings rebuilds the spawn
        // list without leaving orphan peds behind.
        if (_reloadRequested && !_interactionInProgress) {
            DeleteSupplierBlips();
            DeleteConfiguredDealers();
            LoadSettings(initialLoad: false);
            _reloadRequested = false;
            ShowNotification("~b~FlashDealers hardcoded assets refreshed.");
        }

        // The model update runs first so the dose count belongs to the current character; the
        // spawn update then rebuilds the managed set that the hostility update reads.
        UpdateActivePlayerModel(player);
        UpdateConfiguredDealerSpawns(player);
        UpdateSupplierBlips();
        UpdateSupplierHostility(player);
        MaintainDealerIdleScenarios();

        // On death, rage and any use hold are cleared and no input is handled for this tick.
        if (player.IsDead)
        {
            StopUniversalRage();
            ResetUseHold();
            return;
        }

        // The rage sound starts on the first tick at or after its scheduled time, and only once,
        // because the pending flag is cleared first.
        if (_rageSoundPending && _universalRageActive && Game.GameTime >= _rageSoundStartTime)
        {
            _rageSoundPending = false;
            PlayRageSoundSafely();
        }

        // The end time is checked before upkeep, so rage stops on the first tick at or past it; a
        // dose taken at 10000 with the default length ends at 36500.
        if (_rageEndTime > 0 && Game.GameTime >= _rageEndTime)
            StopUniversalRage();
        else if (_universalRageActive)
        {
            MaintainUniversalRage(player);   // invincibility + melee only
            ApplyManualRageDamage(player);
        }

        // While a purchase or use is blocked in a wait, each other tick only disables the two
        // controls.
        if (_interactionInProgress) { DisableInteractionControls(); return; }

        _supplier = FindNearestSupplier(player.Position, _supplierPromptDistance);

        // Being in range of a dealer takes priority: the hold is reset so the use control cannot
        // fire while the buy prompt shows.
        if (_supplier != null && _supplier.Exists())
        {
            ResetUseHold();
            HandleSupplierPurchase(player, _supplier);
            return;
        }

        HandleFlashUse(player);
    }

    /// <summary>
    /// Shows the prompt every tick while in range and buys on a fresh press, unless the inventory
    /// is full or a paying player is short of money.
    /// </summary>
    private void HandleSupplierPurchase(Ped player, Ped supplier) {
        if (_flashDoses >= _maximumDoses) {
            ShowHelpTextThisFrame("Flash inventory full");
            return;
        }

        // The cost is formatted with group separators in the current culture, so 1500 shows as
        // "$1,500".
        ShowHelpTextThisFrame("~INPUT_CELLPHONE_RIGHT~ Buy Flash $" + _flashCost.ToString("N0"));
        // Only the first frame of a press counts, so holding the control does not chain purchases.
        if (!Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 0, InteractionControl)) return;

        if (PlayerMustPay(player) && Game.Player.Money < _flashCost) {
            ShowNotification("~r~You need $" + _flashCost.ToString("N0") + " to buy Flash.");
            return;
        }

        StartPurchaseSequence(player, supplier);
    }

    /// <summary>
    /// Blocking exchange: turns both peds to face each other, plays the hand-off with props
    /// swapping at set times, then charges money and adds doses.
    /// </summary>
    private void StartPurchaseSequence(Ped player, Ped supplier) {
        if (_interactionInProgress || supplier == null || !supplier.Exists()) return;
        // Set before anything waits and cleared only in finally, so every return and exception
        // path releases it.
        _interactionInProgress = true;

        try {
            // Props left from an earlier run are removed before new ones are made.
            DeleteExchangeProps();
            // If the peds cannot face each other within the timeout, the purchase ends here with
            // no charge.
            if (!FacePedsBeforeExchange(player, supplier)) {
                ShowNotification("~y~Move into a clear position in front of the Flash dealer.");
                return;
            }

            PlayRandomDealerSound();
            // The player holds the cash and the dealer holds the item while the hand-off animation
            // starts.
            _playerCashProp = CreateAttachedCashProp(player);
            _supplierFlashProp = CreateAttachedProp(supplier, _flashPropModelHash, _supplierFlashPosX, _supplierFlashPosY, _supplierFlashPosZ, _supplierFlashRotX, _supplierFlashRotY, _supplierFlashRotZ);

            RequestAnimationDictionary(ExchangeAnimDictionary, 3000);
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, ExchangeAnimDictionary)) {
                ShowNotification("~r~The purchase animation could not be loaded.");
                return;
            }

            // Both peds play matching halves of the give-and-take animation for 1800 ms.
            Function.Call(Hash.TASK_PLAY_ANIM, player.Handle, ExchangeAnimDictionary, PlayerExchangeAnimation,
                8.0f, -8.0f, 1800, 0, 0.0f, false, false, false);
            Function.Call(Hash.TASK_PLAY_ANIM, supplier.Handle, ExchangeAnimDictionary, SupplierExchangeAnimation,
                8.0f, -8.0f, 1800, 0, 0.0f, false, false, false);

            // At 800 ms the items swap hands: the cash moves to the dealer and the item moves to
            // the player.
            Script.Wait(800);
            DeleteProp(ref _playerCashProp);
            _supplierCashProp  = CreateAttachedCashProp(supplier);
            DeleteProp(ref _supplierFlashProp);
            _playerFlashProp = CreateAttachedProp(player, _flashPropModelHash, _exchangePlayerFlashPosX, _exchangePlayerFlashPosY, _exchangePlayerFlashPosZ, _exchangePlayerFlashRotX, _exchangePlayerFlashRotY, _exchangePlayerFlashRotZ);

            // The item stays in the player's hand for the configured cleanup time, then 600 ms
            // more pass before the sale is booked.
            Script.Wait(Math.Max(0, _flashExchangeCleanupMs));
            DeleteProp(ref _playerFlashProp);
            Script.Wait(600);

            // Money is taken only after the animation, so a failed or thrown exchange costs
            // nothing.
            if (PlayerMustPay(player)) Game.Player.Money -= _flashCost;
            // With 2 held, 1 per purchase and a cap of 3, the result is 3; with 3 per purchase it
            // is still capped at 3.
            _flashDoses = Math.Min(_maximumDoses, _flashDoses + Math.Max(1, _dosesPerPurchase));
            SaveState();

            ShowNotification("~g~Purchased Flash.~s~ Inventory: " + _flashDoses.ToString() + "/" + _maximumDoses.ToString() + ".");
        } catch (Exception ex) {
            ShowNotification("~r~Flash purchase error:~s~ " + ex.Message);
        } finally {
            DeleteExchangeProps();
            Function.Call(Hash.REMOVE_ANIM_DICT, ExchangeAnimDictionary);
            _interactionInProgress = false;

            // The dealer returns to its idle scenario only if it did not turn hostile, flee or
            // start defending during the exchange.
            if (supplier != null && supplier.Exists() && !supplier.IsDead && !_hostileSupplierHandles.Contains(supplier.Handle) && !_fleeingSupplierHandles.Contains(supplier.Handle) && !_policeDefendingSupplierHandles.Contains(supplier.Handle))
            {
                StartDealerIdleScenario(supplier, true);
            }
        }
    }

    /// <summary>
    /// Detects a continuous hold of the use control and fires a single use once the hold lasts long
    /// enough.
    /// </summary>
    private void HandleFlashUse(Ped player) {
        if (_flashDoses <= 0) {
            ResetUseHold();
            return;
        }

        if (_showInventoryPrompt) {
            ShowHelpTextThisFrame("Hold ~INPUT_RELOAD~ to take Flash");
        }

        // The disabled-state query is also checked because the control is disabled on every held
        // tick below, and the normal query reports a disabled control as not pressed.
        bool pressed = Function.Call<bool>(Hash.IS_CONTROL_PRESSED, 0, UseFlashControl) ||
                       Function.Call<bool>(Hash.IS_DISABLED_CONTROL_PRESSED, 0, UseFlashControl);

        if (!pressed) {
            ResetUseHold();
            return;
        }

        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, UseFlashControl, true);

        // The first held tick only records the start time.
        if (!_useHoldActive) {
            _useHoldActive = true;
            _useTriggered  = false;
            _useHoldStarted = Game.GameTime;
            return;
        }

        // With a 1500 ms hold starting at 10000, the dose fires on the first tick at or after
        // 11500; _useTriggered stops it from firing again until a release resets the hold.
        if (_useTriggered || Game.GameTime - _useHoldStarted < Math.Max(250, _holdDurationMs)) return;
        _useTriggered = true;
        UseFlash(player);
    }

    /// <summary>
    /// Blocking use sequence: puts the player's weapon away, plays the animation with a timed prop
    /// and sound, then restores health, starts rage and spends one dose.
    /// </summary>
    private void UseFlash(Ped player) {
        if (_interactionInProgress || _flashDoses <= 0) return;
        _interactionInProgress = true;

        int heldWeaponHashBeforeUse = 0;
        bool unholsteredForUse = false;

        try {
            try {
                // The player is switched to unarmed for the animation; if anything other than
                // unarmed was held, finally re-equips it.
                heldWeaponHashBeforeUse = Function.Call<int>(Hash.GET_SELECTED_PED_WEAPON, player.Handle);
                unholsteredForUse = heldWeaponHashBeforeUse != 0 && heldWeaponHashBeforeUse != GetHash("WEAPON_UNARMED");
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, player.Handle, GetHash("WEAPON_UNARMED"), true);
            } catch {
                heldWeaponHashBeforeUse = 0;
                unholsteredForUse = false;
            }

            bool inVehicle = player.IsInVehicle();
            // In a vehicle no animation plays and no prop is shown, but the full timed wait still
            // runs.
            if (!inVehicle) {
                RequestAnimationDictionary(_snortAnimDictionary, 3000);
                // A failed load returns before a dose is spent; finally still restores the weapon
                // and clears the interaction flag.
                if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, _snortAnimDictionary)) {
                    ShowNotification("~r~The Flash ingestion animation could not be loaded.");
                    return;
                }

                Function.Call(Hash.TASK_PLAY_ANIM, player.Handle, _snortAnimDictionary, _snortAnimation,
                    _snortBlendInSpeed, _snortBlendOutSpeed, _snortAnimationDurationMs,
                    _snortAnimationFlags, 0.0f, false, false, false);
            }

            // Works out when the prop appears and the sound starts, each clamped into the sequence
            // length.
            int totalMs = Math.Max(250, _snortAnimationDurationMs);
            int propAppearMs = Math.Max(0, Math.Min(_useFlashPropAppearanceDelayMs, totalMs));
            int soundMs = Math.Max(0, Math.Min(_useSoundDelayMs, totalMs));
            int elapsedMs = 0;
            bool propCreated = inVehicle;
            bool soundPlayed = false;

            // Waits in steps to the next due event. With the defaults (total 3800, prop 1000,
            // sound 1900) it waits 1000 and creates the prop, waits 900 and plays the sound, then
            // waits 1900 and ends.
            while (elapsedMs < totalMs) {
                int nextMs = totalMs;
                if (!propCreated) nextMs = Math.Min(nextMs, propAppearMs);
                if (!soundPlayed && _useSoundEnabled) nextMs = Math.Min(nextMs, soundMs);
                if (nextMs > elapsedMs) {
                    Script.Wait(nextMs - elapsedMs);
                    elapsedMs = nextMs;
                }
                if (!propCreated && elapsedMs >= propAppearMs) {
                    _useFlashProp = CreateAttachedProp(player, _flashPropModelHash,
                        _useFlashPosX, _useFlashPosY, _useFlashPosZ,
                        _useFlashRotX, _useFlashRotY, _useFlashRotZ);
                    propCreated = true;
                }
                if (!soundPlayed && _useSoundEnabled && elapsedMs >= soundMs) {
                    PlayUseSound();
                    soundPlayed = true;
                }
                if (elapsedMs >= totalMs) break;
                // If this pass did no waiting and both events are done, the rest of the time is
                // waited out in one step.
                if (nextMs == elapsedMs && propCreated && (soundPlayed || !_useSoundEnabled)) {
                    Script.Wait(totalMs - elapsedMs);
                    elapsedMs = totalMs;
                }
            }

            DeleteProp(ref _useFlashProp);

            // Health is topped up only when it is below maximum, and the flag picks which message
            // is shown.
            bool restoredHealth = player.Health < player.MaxHealth;
            if (restoredHealth) player.Health = player.MaxHealth;

            // Rage starts before the dose is counted down and saved.
            StartUniversalRage();
            _flashDoses--;
            SaveState();

            ShowNotification(restoredHealth
                ? "~g~Flash taken.~s~ Health restored and rage active. " + _flashDoses.ToString() + " dose" + (_flashDoses == 1 ? "" : "s") + " remaining."
                : "~g~Flash taken.~s~ Rage active. " + _flashDoses.ToString() + " dose" + (_flashDoses == 1 ? "" : "s") + " remaining.");
        } catch (Exception ex) {
            ShowNotification("~r~Flash use error:~s~ " + ex.Message);
        } finally {
            // Repeats the prop deletion for exit paths that skipped it.
            DeleteProp(ref _useFlashProp);
            try { Function.Call(Hash.REMOVE_ANIM_DICT, _snortAnimDictionary); } catch { }

            // The weapon is restored only if the player still exists and is alive; errors are
            // ignored.
            if (unholsteredForUse && heldWeaponHashBeforeUse != 0 && player != null && player.Exists() && !player.IsDead) {
                try { Function.Call(Hash.SET_CURRENT_PED_WEAPON, player.Handle, heldWeaponHashBeforeUse, true); } catch { }
            }

            _interactionInProgress = false;
        }
    }

    /// <summary>
    /// Returns the full path of the first existing file among a list of candidate locations, or
    /// null if none exists. Rooted paths are tried as given; relative paths are tried against the
    /// working and assembly directories, their parents when those directories are named "scripts",
    /// and their "scripts" subfolders.
    /// </summary>
    private static string ResolveExistingFilePath(string configuredPath) {
        if (string.IsNullOrWhiteSpace(configuredPath)) return null;

        // Trims spaces and quotes, then maps both slash kinds to the platform separator.
        string normalized = configuredPath.Trim().Trim('"').Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
        var candidates = new List<string>();

        if (Path.IsPathRooted(normalized)) {
            candidates.Add(normalized);
        } else {
            string currentDirectory = Directory.GetCurrentDirectory();
            string assemblyDirectory = AppDomain.CurrentDomain.BaseDirectory;
            candidates.Add(Path.Combine(currentDirectory, normalized));
            candidates.Add(Path.Combine(assemblyDirectory, normalized));

            // When the assembly directory is named "scripts", the path is also tried relative to
            // its parent.
            if (string.Equals(new DirectoryInfo(assemblyDirectory).Name, "scripts", StringComparison.OrdinalIgnoreCase)) {
                string gtaDirectory = Directory.GetParent(assemblyDirectory)?.FullName;
                if (!string.IsNullOrWhiteSpace(gtaDirectory)) candidates.Add(Path.Combine(gtaDirectory, normalized));
            }
            if (string.Equals(new DirectoryInfo(currentDirectory).Name, "scripts", StringComparison.OrdinalIgnoreCase)) {
                string gtaDirectory = Directory.GetParent(currentDirectory)?.FullName;
                if (!string.IsNullOrWhiteSpace(gtaDirectory)) candidates.Add(Path.Combine(gtaDirectory, normalized));
            }

            // A leading "scripts" segment is stripped so that joining with a scripts folder does
            // not repeat it: "scripts\FlashDealers\rampage.mp3" becomes "FlashDealers\rampage.mp3"
            // under each scripts folder.
            string relative = normalized;
            string scriptsPrefix = "scripts" + Path.DirectorySeparatorChar;
            if (relative.StartsWith(scriptsPrefix, StringComparison.OrdinalIgnoreCase))
                relative = relative.Substring(scriptsPrefix.Length);

            candidates.Add(Path.Combine(currentDirectory, "scripts", relative));
            candidates.Add(Path.Combine(assemblyDirectory, "scripts", relative));
            if (string.Equals(new DirectoryInfo(assemblyDirectory).Name, "scripts", StringComparison.OrdinalIgnoreCase))
                candidates.Add(Path.Combine(assemblyDirectory, relative));
            if (string.Equals(new DirectoryInfo(currentDirectory).Name, "scripts", StringComparison.OrdinalIgnoreCase))
                candidates.Add(Path.Combine(currentDirectory, relative));
        }

        // Distinct keeps the first occurrence, so earlier candidates win; a candidate that throws
        // in GetFullPath is skipped.
        foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase)) {
            try {
                string fullPath = Path.GetFullPath(candidate);
                if (File.Exists(fullPath)) return fullPath;
            } catch { }
        }
        return null;
    }

    /// <summary>
    /// Same search for a directory; here the parent-directory candidates come after the
    /// scripts-folder candidates.
    /// </summary>
    private static string ResolveExistingFolderPath(string configuredPath) {
        if (string.IsNullOrWhiteSpace(configuredPath)) return null;

        string normalized = configuredPath.Trim().Trim('"').Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
        var candidates = new List<string>();

        if (Path.IsPathRooted(normalized)) {
            candidates.Add(normalized);
        } else {
            string currentDirectory = Directory.GetCurrentDirectory();
            string assemblyDirectory = AppDomain.CurrentDomain.BaseDirectory;
            candidates.Add(Path.Combine(currentDirectory, normalized));
            candidates.Add(Path.Combine(assemblyDirectory, normalized));

            string relative = normalized;
            string scriptsPrefix = "scripts" + Path.DirectorySeparatorChar;
            if (relative.StartsWith(scriptsPrefix, StringComparison.OrdinalIgnoreCase))
                relative = relative.Substring(scriptsPrefix.Length);

            candidates.Add(Path.Combine(currentDirectory, "scripts", relative));
            candidates.Add(Path.Combine(assemblyDirectory, "scripts", relative));

            if (string.Equals(new DirectoryInfo(assemblyDirectory).Name, "scripts", StringComparison.OrdinalIgnoreCase)) {
                candidates.Add(Path.Combine(assemblyDirectory, relative));
                string gtaDirectory = Directory.GetParent(assemblyDirectory)?.FullName;
                if (!string.IsNullOrWhiteSpace(gtaDirectory)) candidates.Add(Path.Combine(gtaDirectory, normalized));
            }
            if (string.Equals(new DirectoryInfo(currentDirectory).Name, "scripts", StringComparison.OrdinalIgnoreCase)) {
                candidates.Add(Path.Combine(currentDirectory, relative));
                string gtaDirectory = Directory.GetParent(currentDirectory)?.FullName;
                if (!string.IsNullOrWhiteSpace(gtaDirectory)) candidates.Add(Path.Combine(gtaDirectory, normalized));
            }
        }

        foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase)) {
            try {
                string fullPath = Path.GetFullPath(candidate);
                if (Directory.Exists(fullPath)) return fullPath;
            } catch { }
        }
        return null;
    }

    /// <summary>
    /// Rebuilt on each settings load; any failure leaves the list empty, which turns dealer sounds
    /// off.
    /// </summary>
    private void RefreshDealerSoundFiles() {
        _dealerSoundFiles.Clear();
        if (!_dealerSoundEnabled || string.IsNullOrWhiteSpace(_dealerSoundFolder)) return;
        try {
            string resolvedFolder = ResolveExistingFolderPath(_dealerSoundFolder);
            if (string.IsNullOrWhiteSpace(resolvedFolder)) return;
            _dealerSoundFiles.AddRange(Directory.GetFiles(resolvedFolder, "*.mp3", SearchOption.TopDirectoryOnly));
        } catch { _dealerSoundFiles.Clear(); }
    }

    /// <summary>
    /// The chosen file is checked again because the list is refreshed only on load.
    /// </summary>
    private void PlayRandomDealerSound() {
        if (!_dealerSoundEnabled || _dealerSoundFiles.Count == 0) return;
        try {
            string soundPath = _dealerSoundFiles[_random.Next(_dealerSoundFiles.Count)];
            if (string.IsNullOrWhiteSpace(soundPath) || !File.Exists(soundPath)) return;
            if (!_dealerAudio.Play(soundPath, _dealerSoundVolume))
                ShowNotification("~r~Dealer sound error:~s~ NAudio could not play " + Path.GetFileName(soundPath));
        } catch (Exception ex) {
            _dealerAudio.Stop();
            ShowNotification("~r~Dealer sound error:~s~ " + ex.Message);
        }
    }

    private void StopDealerSound() { _dealerAudio.Stop(); }

    /// <summary>
    /// Resolved on each use: first the configured path, then two default locations, then the
    /// configured name with ".mp3" appended.
    /// </summary>
    private void PlayUseSound() {
        if (!_useSoundEnabled || string.IsNullOrWhiteSpace(_useSoundFile)) return;
        try {
            string soundPath = ResolveExistingFilePath(_useSoundFile)
                ?? ResolveExistingFilePath(@"scripts\FlashDealers\flash_snort.mp3")
                ?? ResolveExistingFilePath(@"FlashDealers\flash_snort.mp3")
                ?? ResolveExistingFilePath(_useSoundFile + ".mp3");
            if (string.IsNullOrWhiteSpace(soundPath)) { ShowNotification("~r~Flash sound file not found:~s~ " + _useSoundFile); return; }
            if (!_useAudio.Play(soundPath, _useSoundVolume))
                ShowNotification("~r~Flash sound error:~s~ NAudio could not play " + Path.GetFileName(soundPath));
        } catch (Exception ex) { _useAudio.Stop(); ShowNotification("~r~Flash sound error:~s~ " + ex.Message); }
    }

    private void StopUseSound() { _useAudio.Stop(); }

    /// <summary>
    /// Resolved at load with the same fallbacks as the use sound; files under 1024 bytes are
    /// rejected. The cached path is cleared first, so a disabled setting leaves it null.
    /// </summary>
    private void PrepareRageAudioPath()
    {
        _resolvedRageSoundPath = null;
        if (!_rageSoundEnabled || string.IsNullOrWhiteSpace(_rageSoundFile)) return;
        try
        {
            string resolved = ResolveExistingFilePath(_rageSoundFile)
                ?? ResolveExistingFilePath(@"scripts\FlashDealers\rampage.mp3")
                ?? ResolveExistingFilePath(@"FlashDealers\rampage.mp3")
                ?? ResolveExistingFilePath(_rageSoundFile + ".mp3");
            if (string.IsNullOrWhiteSpace(resolved) || !File.Exists(resolved)) return;
            if (new FileInfo(resolved).Length < 1024) return;
            _resolvedRageSoundPath = resolved;
        }
        catch { _resolvedRageSoundPath = null; }
    }

    /// <summary>
    /// Resolves the path again if the cached file has gone, and plays only while rage is still
    /// active.
    /// </summary>
    private void PlayRageSoundSafely()
    {
        if (!_rageSoundEnabled || !_universalRageActive) return;
        try
        {
            if (string.IsNullOrWhiteSpace(_resolvedRageSoundPath) || !File.Exists(_resolvedRageSoundPath)) { PrepareRageAudioPath(); }
            if (string.IsNullOrWhiteSpace(_resolvedRageSoundPath)) return;
            if (!_rageAudio.Play(_resolvedRageSoundPath, _rageSoundVolume))
                ShowNotification("~r~Rampage sound error:~s~ NAudio could not play " + Path.GetFileName(_resolvedRageSoundPath));
        }
        catch (Exception ex) { _rageAudio.Stop(); ShowNotification("~r~Rampage sound error:~s~ " + ex.Message); }
    }

    /// <summary>
    /// Cancels a scheduled rage sound as well as stopping one that is playing.
    /// </summary>
    private void StopRageSound(bool releasePlayer)
    {
        _rageSoundPending  = false;
        _rageSoundStartTime = 0;
        _rageAudio.Stop();
    }

    /// <summary>
    /// Starts rage: sets the end time, schedules the sound, applies invincibility and the melee
    /// boost at once, and turns on the screen effect and timecycle modifier.
    /// </summary>
    private void StartUniversalRage()
    {
        // Taking a dose during rage fully stops the old rage first, resetting effects, timer and
        // ped baselines.
        if (_universalRageActive) StopUniversalRage();
        _universalRageActive = true;
        _ragePedLastVitality.Clear();
        // At game time 10000 with the defaults, rage ends at 36500 and the sound becomes due at
        // 10300.
        _rageEndTime = Game.GameTime + Math.Max(1000, _effectDurationMs);

        // Schedule rage sound via offset
        _rageSoundPending  = _rageSoundEnabled;
        _rageSoundStartTime = Game.GameTime + Math.Max(100, _rageSoundDelayMs);

        // Apply invincibility + melee boost immediately
        Ped p = Game.Player.Character;
        // Applied immediately instead of waiting for the next tick's upkeep.
        if (p != null && p.Exists()) MaintainUniversalRage(p);

        // Screen effect
        if (!string.IsNullOrWhiteSpace(_rageScreenEffect))
        {
            try { Function.Call(Hash.ANIMPOSTFX_PLAY, _rageScreenEffect.Trim(), 0, true); } catch { }
        }

        // Timecycle modifier
        if (!string.IsNullOrWhiteSpace(_rageTimecycleModifier))
        {
            try
            {
                Function.Call(Hash.SET_TIMECYCLE_MODIFIER, _rageTimecycleModifier.Trim());
                Function.Call(Hash.SET_TIMECYCLE_MODIFIER_STRENGTH, Math.Max(0.0f, Math.Min(1.0f, _rageTimecycleStrength)));
            }
            catch { }
        }
    }

    // Called every tick: invincibility + melee boost only.
    private void MaintainUniversalRage(Ped player)
    {
        // The weapon damage modifier is not set here; ApplyManualRageDamage scales that damage
        // instead.
        if (!_universalRageActive || player == null || !player.Exists()) return;
        if (_rageInvincible)
        {
            try { Function.Call(Hash.SET_PLAYER_INVINCIBLE, Game.Player.Handle, true); } catch { }
            try { Function.Call(Hash.SET_ENTITY_INVINCIBLE, player.Handle, true); } catch { }
            try { Function.Call(Hash.SET_ENTITY_PROOFS, player.Handle, true, true, true, true, true, true, true, true); } catch { }
        }
        try { Function.Call(Hash.SET_PLAYER_MELEE_WEAPON_DAMAGE_MODIFIER, Game.Player.Handle, Math.Max(1f, _rageMeleeDamageMultiplier), true); } catch { }
    }

    // Called every tick while rage is active.
    // 1. Scan every live ped.
    // 2. If a new hit by the player reduced their combined health+armour,
    //    apply the extra damage beyond 1x (which the engine already applied).
    //    Extra = loss * (multiplier - 1).
    private void ApplyManualRageDamage(Ped player)
    {
        // For a ped at 200 health and 50 armour, a hit leaving 200 health and 20 armour is a loss
        // of 30; with multiplier 8 the extra is 210, so 20 comes from armour and 190 from health,
        // leaving 10 health.
        if (!_universalRageActive || player == null || !player.Exists()) return;

        float weap = Math.Max(1f, _rageWeaponDamageMultiplier);
        HashSet<int> seenHandles = new HashSet<int>();

        // Every live non-player ped is checked each tick, and its handle is recorded so stale
        // baselines can be removed afterwards.
        foreach (Ped ped in World.GetAllPeds())
        {
            if (ped == null || !ped.Exists() || ped.IsPlayer || ped.IsDead) continue;

            int handle = ped.Handle;
            seenHandles.Add(handle);

            int currentVitality = Math.Max(0, ped.Health) + Math.Max(0, ped.Armor);

            int lastVitality;
            // A ped seen for the first time only gets a baseline, so damage in the tick it first
            // appears is not scaled.
            if (!_ragePedLastVitality.TryGetValue(handle, out lastVitality))
            {
                _ragePedLastVitality[handle] = currentVitality;
                continue;
            }

            bool recentlyDamaged = false;
            try { recentlyDamaged = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, ped.Handle, player.Handle, true); } catch { }

            if (recentlyDamaged && currentVitality < lastVitality)
            {
                int loss           = lastVitality - currentVitality;
                // Extra damage is rounded to whole points; with multiplier 1 it is 0 and nothing
                // is applied.
                int extraTotal     = (int)Math.Round(loss * (weap - 1.0f));
                if (extraTotal > 0)
                {
                    // Apply to armour first, then health.
                    int armourPortion = Math.Min(Math.Max(0, ped.Armor), extraTotal);
                    if (armourPortion > 0) { ped.Armor = Math.Max(0, ped.Armor - armourPortion); extraTotal -= armourPortion; }
                    if (extraTotal > 0 && !ped.IsDead) ped.Health = Math.Max(0, ped.Health - extraTotal);
                }
                // Clears the damage record so the same hit is not attributed to the player again
                // on a later tick.
                try { Function.Call(Hash.CLEAR_ENTITY_LAST_DAMAGE_ENTITY, ped.Handle); } catch { }
                // Re-read vitality after our corrections so the tracker stays accurate.
                currentVitality = Math.Max(0, ped.Health) + Math.Max(0, ped.Armor);
            }

            // Always keep tracker in sync so the next tick has a fresh baseline.
            _ragePedLastVitality[handle] = currentVitality;
        }

        // Clean up handles for peds that were not seen alive this tick.
        List<int> stale = new List<int>(_ragePedLastVitality.Keys);
        // A copy of the keys is taken so entries can be removed while looping.
        foreach (int h in stale)
            if (!seenHandles.Contains(h))
                _ragePedLastVitality.Remove(h);
    }

    /// <summary>
    /// Undoes everything rage applied, resets both damage modifiers to 1.0, and clears the timer
    /// and ped baselines; it is safe to call when rage is not active.
    /// </summary>
    private void StopUniversalRage()
    {
        StopRageSound(releasePlayer: false);

        Ped p = Game.Player.Character;
        // Restore invincibility and proofs
        try { Function.Call(Hash.SET_PLAYER_INVINCIBLE, Game.Player.Handle, false); } catch { }
        if (p != null && p.Exists())
        {
            try { Function.Call(Hash.SET_ENTITY_INVINCIBLE, p.Handle, false); } catch { }
            try { Function.Call(Hash.SET_ENTITY_PROOFS, p.Handle, false, false, false, false, false, false, false, false); } catch { }
        }
        // Reset damage multipliers to 1.0
        try { Function.Call(Hash.SET_PLAYER_WEAPON_DAMAGE_MODIFIER, Game.Player.Handle, 1.0f); } catch { }
        try { Function.Call(Hash.SET_PLAYER_MELEE_WEAPON_DAMAGE_MODIFIER, Game.Player.Handle, 1.0f, true); } catch { }
        // Stop screen effect
        if (!string.IsNullOrWhiteSpace(_rageScreenEffect))
        {
            try { Function.Call(Hash.ANIMPOSTFX_STOP, _rageScreenEffect.Trim()); } catch { }
        }
        // Clear timecycle modifier
        try { Function.Call(Hash.CLEAR_TIMECYCLE_MODIFIER); } catch { }

        // Cleared last, so the next rage starts from fresh baselines.
        _ragePedLastVitality.Clear();
        _universalRageActive = false;
        _rageEndTime = 0;
    }

    /// <summary>
    /// Turns a name into the hash the natives expect, using the library's string hash cast to a
    /// signed int.
    /// </summary>
    private static int GetHash(string value) { return (int)StringHash.AtStringHash(value, 0u); }

    /// <summary>
    /// Decides whether a purchase costs money, going by the player's model hash.
    /// </summary>
    private bool PlayerMustPay(Ped player) {
        if (!_allowAddonPedsWithoutPayment) return true;
        int hash = player.Model.Hash;
        return hash == GetHash("player_zero") || hash == GetHash("player_one") || hash == GetHash("player_two");
    }

    /// <summary>
    /// Gives every live spawned dealer a short-range blip and deletes blips whose dealer is gone or
    /// whose blip no longer exists.
    /// </summary>
    private void UpdateSupplierBlips() {
        HashSet<int> activeHandles = new HashSet<int>();

        foreach (FlashDealerSpawnDefinition definition in _dealerSpawns) {
            Ped dealer = definition.SpawnedPed;
            if (dealer == null || !dealer.Exists() || dealer.IsDead) continue;

            activeHandles.Add(dealer.Handle);

            Blip blip;
            // An existing valid blip is kept as is, so the blip settings apply only when it is
            // created.
            if (_supplierBlips.TryGetValue(dealer.Handle, out blip) && blip != null && blip.Exists()) continue;

            try {
                Blip newBlip = dealer.AddBlip();
                if (newBlip == null || !newBlip.Exists()) continue;
                newBlip.Sprite = (BlipSprite)354;
                newBlip.Color = BlipColor.White;
                newBlip.Scale = 0.8f;
                newBlip.Name = "Flash Dealer";
                newBlip.IsShortRange = true;
                _supplierBlips[dealer.Handle] = newBlip;
            } catch { }
        }

        // The keys are copied so entries can be removed while looping.
        foreach (int handle in _supplierBlips.Keys.ToList()) {
            Blip blip = _supplierBlips[handle];
            if (activeHandles.Contains(handle) && blip != null && blip.Exists())
                continue;
            try { if (blip != null && blip.Exists()) blip.Delete(); } catch { }
            _supplierBlips.Remove(handle);
        }
    }

    /// <summary>
    /// Spawns each enabled definition's dealer when the player enters its radius, removes it far
    /// outside, and handles dealer death; rebuilds the managed handle set on every call.
    /// </summary>
    private void UpdateConfiguredDealerSpawns(Ped player) {
        if (player == null || !player.Exists()) return;
        _managedSupplierHandles.Clear();

        foreach (FlashDealerSpawnDefinition definition in _dealerSpawns) {
            Ped dealer = definition.SpawnedPed;
            bool deathCleanup = dealer != null && dealer.Exists() && dealer.IsDead;
            // A dead dealer is cleaned up and handed back to the game; a dealer that no longer
            // exists is simply cleared and can respawn at once.
            if (dealer != null && (!dealer.Exists() || dealer.IsDead)) {
                CleanupDealerRuntimeState(dealer);
                // The body is handed back to the game, which clears it away in its own time.
                if (deathCleanup) { try { dealer.MarkAsNoLongerNeeded(); } catch { } }
                definition.SpawnedPed = null;
                dealer = null;
                if (deathCleanup) definition.WaitingForPlayerToLeaveAfterDeath = true;
            }

            // With radius 200 and buffer 75, the dealer spawns within 200 and is deleted beyond
            // 275; in between, neither happens. Squared distances avoid a square root.
            float distanceSquared = definition.Position.DistanceToSquared(player.Position);
            float spawnRadius = Math.Max(10f, definition.SpawnRadius);
            float removalRadius = spawnRadius + Math.Max(10f, _dealerDespawnBuffer);
            bool playerInsideSpawnRadius = distanceSquared <= spawnRadius * spawnRadius;

            // After a death, the point respawns only once the player has left its radius and come
            // back.
            if (definition.WaitingForPlayerToLeaveAfterDeath && !playerInsideSpawnRadius)
                definition.WaitingForPlayerToLeaveAfterDeath = false;

            if (dealer == null && definition.Enabled && playerInsideSpawnRadius && !definition.WaitingForPlayerToLeaveAfterDeath) {
                definition.SpawnedPed = SpawnConfiguredDealer(definition);
                dealer = definition.SpawnedPed;
            } else if (dealer != null && distanceSquared > removalRadius * removalRadius && !_interactionInProgress && (_supplier == null || dealer.Handle != _supplier.Handle)) {
                DeleteConfiguredDealer(definition);
                dealer = null;
            }

            if (dealer != null && dealer.Exists() && !dealer.IsDead) _managedSupplierHandles.Add(dealer.Handle);
        }
    }

    private Ped SpawnConfiguredDealer(FlashDealerSpawnDefinition definition) {
        // Any failure returns null, leaving SpawnedPed empty so the next tick tries again while
        // the player is in range.
        if (definition == null || !definition.Enabled || definition.PedModelHash == 0) return null;
        try {
            Model model = new Model(definition.PedModelHash);
            if (!model.IsInCdImage || !model.IsValid) {
                ShowNotification("~r~FlashDealer" + definition.Index.ToString() + " invalid model:~s~ " + definition.PedModel);
                return null;
            }

            model.Request(3000);
            if (!model.IsLoaded) return null;

            Ped dealer = World.CreatePed(model, definition.Position, definition.Heading);
            model.MarkAsNoLongerNeeded();
            if (dealer == null || !dealer.Exists()) return null;

            // The ped is made a mission entity so the game does not reclaim it, and non-temporary
            // events are blocked so ambient reactions do not override the scripted tasks.
            try { Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, dealer.Handle, true, true); } catch { }
            try { Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, dealer.Handle, true); } catch { }
            try { Function.Call(Hash.SET_PED_KEEP_TASK, dealer.Handle, true); } catch { }
            try { Function.Call(Hash.SET_ENTITY_HEADING, dealer.Handle, definition.Heading); } catch { }
            StartDealerIdleScenario(dealer, true);
            return dealer;
        } catch { return null; }
    }

    /// <summary>
    /// Puts calm dealers back into their idle scenario whenever they drop out of it; it is skipped
    /// during interactions so the exchange animation is not replaced.
    /// </summary>
    private void MaintainDealerIdleScenarios() {
        if (_interactionInProgress) return;

        foreach (FlashDealerSpawnDefinition definition in _dealerSpawns) {
            Ped dealer = definition.SpawnedPed;
            if (dealer == null || !dealer.Exists() || dealer.IsDead) continue;

            int handle = dealer.Handle;
            if (_hostileSupplierHandles.Contains(handle) || _fleeingSupplierHandles.Contains(handle) || _policeDefendingSupplierHandles.Contains(handle)) continue;

            bool usingScenario = false;
            try { usingScenario = Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, handle); } catch { }
            // The scenario is restarted without clearing tasks first.
            if (!usingScenario) StartDealerIdleScenario(dealer, false);
        }
    }

    /// <summary>
    /// Clearing tasks first is used after spawning and after an exchange so the scenario replaces
    /// whatever the dealer was doing.
    /// </summary>
    private static void StartDealerIdleScenario(Ped dealer, bool clearTasksFirst) {
        if (dealer == null || !dealer.Exists() || dealer.IsDead) return;
        try {
            if (clearTasksFirst) Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, dealer.Handle);
            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, dealer.Handle, DealerIdleScenario, 0, true);
            Function.Call(Hash.SET_PED_KEEP_TASK, dealer.Handle, true);
        } catch { }
    }

    /// <summary>
    /// Unlike the death path, the dealer is deleted outright and its runtime state cleared.
    /// </summary>
    private void DeleteConfiguredDealer(FlashDealerSpawnDefinition definition)
    {
        if (definition == null) return;
        Ped dealer = definition.SpawnedPed;
        CleanupDealerRuntimeState(dealer);
        if (dealer != null && dealer.Exists()) { try { dealer.Delete(); } catch { } }
        definition.SpawnedPed = null;
    }

    /// <summary>
    /// Also drops the current prompt target, since its ped no longer exists.
    /// </summary>
    private void DeleteConfiguredDealers() {
        foreach (FlashDealerSpawnDefinition definition in _dealerSpawns) DeleteConfiguredDealer(definition);
        _managedSupplierHandles.Clear();
        _supplier = null;
    }

    /// <summary>
    /// Removes every handle-keyed entry for this dealer, including its blip, so no state outlives
    /// the ped.
    /// </summary>
    private void CleanupDealerRuntimeState(Ped dealer)
    {
        if (dealer == null) return;
        int handle = dealer.Handle;
        Blip blip;
        if (_supplierBlips.TryGetValue(handle, out blip)) {
            try { if (blip != null && blip.Exists()) blip.Delete(); } catch { }
            _supplierBlips.Remove(handle);
        }
        _managedSupplierHandles.Remove(handle);
        _hostileSupplierHandles.Remove(handle);
        _fleeingSupplierHandles.Remove(handle);
        _policeDefendingSupplierHandles.Remove(handle);
        _dealerPoliceTargetHandles.Remove(handle);
        _dealerLastForcedShotTimes.Remove(handle);
        _dealerSuccessfulHitCounts.Remove(handle);
        _dealerLastCountedPlayerVitality.Remove(handle);
    }

    /// <summary>
    /// Per dealer, in priority order: keep a flee going; when the player is wanted nearby, defend
    /// against police or flee; after a defense, flee; keep a hostile dealer attacking; otherwise
    /// react to being aimed at or hit.
    /// </summary>
    private void UpdateSupplierHostility(Ped player) {
        if (!_dealerHostilityEnabled || player == null || !player.Exists()) return;
        HashSet<int> stillActive = new HashSet<int>();

        // Scans all world peds but acts only on the managed dealers found this tick.
        foreach (Ped dealer in World.GetAllPeds()) {
            if (dealer == null || !dealer.Exists() || dealer.IsDead || dealer.IsPlayer) continue;
            if (!_managedSupplierHandles.Contains(dealer.Handle))
                continue;
            stillActive.Add(dealer.Handle);

            // A fleeing dealer stays fleeing: nothing below is checked for it.
            if (_fleeingSupplierHandles.Contains(dealer.Handle)) {
                MaintainDealerFlee(dealer, player);
                continue;
            }

            // The weapon is given again on every tick.
            ArmFlashDealer(dealer);

            // With the default 35, the squared threshold is 1225.
            bool wantedReaction = Game.Player.Wanted.WantedLevel > 0 &&
                                  dealer.Position.DistanceToSquared(player.Position) <= _dealerWantedReactionDistance * _dealerWantedReactionDistance;

            if (wantedReaction) {
                Ped policeTarget = FindNearestPoliceAttackingPlayer(dealer, player);
                if (policeTarget != null && policeTarget.Exists()) {
                    MaintainDealerPoliceDefense(dealer, player, policeTarget);
                } else {
                    StartDealerFlee(dealer, player);
                }
                continue;
            }

            // A dealer that was defending, once the wanted reaction ends, switches to fleeing
            // rather than going back to idle.
            if (_policeDefendingSupplierHandles.Contains(dealer.Handle)) {
                StartDealerFlee(dealer, player);
                continue;
            }

            if (_hostileSupplierHandles.Contains(dealer.Handle)) {
                MaintainDealerAttack(dealer, player);
                continue;
            }

            bool targetedByPlayer = false;
            bool damagedByPlayer = false;

            if (_dealerHostileWhenTargeted) {
                try { targetedByPlayer = Function.Call<bool>(Hash.IS_PLAYER_TARGETING_ENTITY, Game.Player.Handle, dealer.Handle); } catch { }
                if (!targetedByPlayer) {
                    try { targetedByPlayer = Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY, Game.Player.Handle, dealer.Handle); } catch { }
                }
            }

            if (_dealerHostileWhenAttacked) {
                try { damagedByPlayer = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, dealer.Handle, player.Handle, true); } catch { }
            }

            // Aiming wins over damage, so a dealer that is both aimed at and hit flees rather than
            // fights.
            if (targetedByPlayer) {
                // Flash dealers flee when the player targets or aims at them.
                StartDealerFlee(dealer, player);
            } else if (damagedByPlayer) MakeDealerExtremelyHostile(dealer, player);
        }

        // Hostility, flee and defense entries are dropped for handles no longer among the live
        // managed dealers.
        foreach (int handle in _hostileSupplierHandles.ToList()) {
            if (!stillActive.Contains(handle)) {
                _hostileSupplierHandles.Remove(handle);
                _dealerSuccessfulHitCounts.Remove(handle);
                _dealerLastCountedPlayerVitality.Remove(handle);
            }
        }

        foreach (int handle in _fleeingSupplierHandles.ToList()) {
            if (!stillActive.Contains(handle)) {
                _fleeingSupplierHandles.Remove(handle);
                _dealerSuccessfulHitCounts.Remove(handle);
                _dealerLastCountedPlayerVitality.Remove(handle);
            }
        }

        foreach (int handle in _policeDefendingSupplierHandles.ToList()) {
            if (!stillActive.Contains(handle)) {
                _policeDefendingSupplierHandles.Remove(handle);
                _dealerPoliceTargetHandles.Remove(handle);
                _dealerLastForcedShotTimes.Remove(handle);
            }
        }
    }

    /// <summary>
    /// Returns the nearest law-enforcement ped within range of the dealer that is in combat with
    /// the player, or null.
    /// </summary>
    private Ped FindNearestPoliceAttackingPlayer(Ped dealer, Ped player) {
        if (dealer == null || !dealer.Exists() || player == null || !player.Exists()) return null;

        // With the default 55, the squared threshold is 3025.
        float maxDistanceSquared = _dealerPoliceDefenseDistance * _dealerPoliceDefenseDistance;
        return World.GetAllPeds()
            .Where(p => p != null && p.Exists() && !p.IsDead && !p.IsPlayer && p.Handle != dealer.Handle)
            .Where(IsLawEnforcementPed)
            .Where(p => p.Position.DistanceToSquared(dealer.Position) <= maxDistanceSquared)
            .Where(p => {
                try { return Function.Call<bool>(Hash.IS_PED_IN_COMBAT, p.Handle, player.Handle); }
                catch { return false; }
            })
            .OrderBy(p => p.Position.DistanceToSquared(dealer.Position))
            .FirstOrDefault();
    }

    private static bool IsLawEnforcementPed(Ped ped)
    {
        if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer) return false;
        try
        {
            int pedType = Function.Call<int>(Hash.GET_PED_TYPE, ped.Handle);

            // Cop, SWAT and army ped types.
            return pedType == 6 || pedType == 27 || pedType == 29;
        }
        catch { return false; }
    }

    /// <summary>
    /// Arms and tunes a dealer to fight a police ped on the player's behalf, reissuing combat and a
    /// throttled shoot task each tick.
    /// </summary>
    private void MaintainDealerPoliceDefense(Ped dealer, Ped player, Ped policeTarget) {
        if (dealer == null || !dealer.Exists() || dealer.IsDead || player == null || !player.Exists() || player.IsDead ||
            policeTarget == null || !policeTarget.Exists() || policeTarget.IsDead) {
            // If any of the three peds is missing or dead, the dealer flees instead.
            if (dealer != null && dealer.Exists()) StartDealerFlee(dealer, player);
            return;
        }

        int dealerHandle = dealer.Handle;
        _hostileSupplierHandles.Remove(dealerHandle);
        _policeDefendingSupplierHandles.Add(dealerHandle);
        _dealerPoliceTargetHandles[dealerHandle] = policeTarget.Handle;

        ArmFlashDealer(dealer);
        try { Function.Call(Hash.SET_CURRENT_PED_WEAPON, dealer.Handle, _dealerWeaponHash, true); } catch { }
        // With 250 ammo, the dealer gets 250 in total and 36 in the clip; with 20 ammo, it gets 30
        // and 20.
        try { Function.Call(Hash.SET_PED_AMMO, dealer.Handle, _dealerWeaponHash, Math.Max(30, _dealerWeaponAmmo)); } catch { }
        try { Function.Call(Hash.SET_AMMO_IN_CLIP, dealer.Handle, _dealerWeaponHash, Math.Max(12, Math.Min(36, _dealerWeaponAmmo))); } catch { }
        try { Function.Call(Hash.SET_PED_DROPS_WEAPONS_WHEN_DEAD, dealer.Handle, false); } catch { }
        try { Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, dealer.Handle, true); } catch { }
        try { Function.Call(Hash.SET_PED_AS_ENEMY, dealer.Handle, true); } catch { }
        try { Function.Call(Hash.SET_PED_COMBAT_ABILITY, dealer.Handle, 2); } catch { }
        try { Function.Call(Hash.SET_PED_COMBAT_RANGE, dealer.Handle, 2); } catch { }
        try { Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, dealer.Handle, 2); } catch { }
        try { Function.Call(Hash.SET_PED_ACCURACY, dealer.Handle, 75); } catch { }
        try { Function.Call(Hash.SET_PED_SHOOT_RATE, dealer.Handle, 1000); } catch { }
        try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, dealer.Handle, 0, false); } catch { }
        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, dealer.Handle, 5, true); } catch { }
        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, dealer.Handle, 46, true); } catch { }
        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, dealer.Handle, 50, true); } catch { }
        try { Function.Call(Hash.SET_PED_KEEP_TASK, dealer.Handle, true); } catch { }

        bool inCombat = false;
        try { inCombat = Function.Call<bool>(Hash.IS_PED_IN_COMBAT, dealer.Handle, policeTarget.Handle); } catch { }
        if (!inCombat) {
            try { Function.Call(Hash.TASK_COMBAT_PED, dealer.Handle, policeTarget.Handle, 0, 16); } catch { }
        }

        // Re-issuing the shooting task too often interrupts it, so it is throttled.
        int lastForcedShot;
        // A missing entry counts as 0, so the first call shoots at once.
        if (!_dealerLastForcedShotTimes.TryGetValue(dealerHandle, out lastForcedShot)) lastForcedShot = 0;
        if (Game.GameTime - lastForcedShot >= 700) {
            _dealerLastForcedShotTimes[dealerHandle] = Game.GameTime;
            // If the shoot task throws, a combat task against the same police ped is issued
            // instead.
            try { Function.Call(Hash.TASK_SHOOT_AT_ENTITY, dealer.Handle, policeTarget.Handle, 1250, GetHash("FIRING_PATTERN_FULL_AUTO")); }
            catch { try { Function.Call(Hash.TASK_COMBAT_PED, dealer.Handle, policeTarget.Handle, 0, 16); } catch { } }
        }
    }

    /// <summary>
    /// Skipped when the weapon hash is 0; the weapon is given with the configured ammo, floored at
    /// 1.
    /// </summary>
    private void ArmFlashDealer(Ped dealer) {
        if (dealer == null || !dealer.Exists() || _dealerWeaponHash == 0) return;
        try { Function.Call(Hash.GIVE_WEAPON_TO_PED, dealer.Handle, _dealerWeaponHash, Math.Max(1, _dealerWeaponAmmo), false, false); }
        catch { }
    }

    /// <summary>
    /// Moves the dealer into the hostile state, drops any flee or defense state, and starts the
    /// attack.
    /// </summary>
    private void MakeDealerExtremelyHostile(Ped dealer, Ped player) {
        if (dealer == null || !dealer.Exists() || player == null || !player.Exists()) return;
        _hostileSupplierHandles.Add(dealer.Handle);
        _fleeingSupplierHandles.Remove(dealer.Handle);
        _policeDefendingSupplierHandles.Remove(dealer.Handle);
        _dealerPoliceTargetHandles.Remove(dealer.Handle);
        // The hit count and player-vitality baseline are reset, so the dealer needs two fresh hits
        // before it flees.
        _dealerSuccessfulHitCounts[dealer.Handle] = 0;
        _dealerLastCountedPlayerVitality[dealer.Handle] = player.Health + player.Armor;

        ArmFlashDealer(dealer);
        try { Function.Call(Hash.SET_CURRENT_PED_WEAPON, dealer.Handle, _dealerWeaponHash, true); } catch { }
        try { Function.Call(Hash.SET_PED_AS_ENEMY, dealer.Handle, true); } catch { }
        try { Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, dealer.Handle, GetHash("HATES_PLAYER")); } catch { }
        try { Function.Call(Hash.SET_PED_COMBAT_ABILITY, dealer.Handle, 2); } catch { }
        try { Function.Call(Hash.SET_PED_COMBAT_RANGE, dealer.Handle, 2); } catch { }
        try { Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, dealer.Handle, 3); } catch { }
        try { Function.Call(Hash.SET_PED_ACCURACY, dealer.Handle, 100); } catch { }
        try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, dealer.Handle, 0, false); } catch { }
        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, dealer.Handle, 5, true); } catch { }
        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, dealer.Handle, 46, true); } catch { }
        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, dealer.Handle, 50, true); } catch { }
        try { Function.Call(Hash.SET_PED_KEEP_TASK, dealer.Handle, true); } catch { }
        // Clears the record of the player's hit on the dealer.
        try { Function.Call(Hash.CLEAR_ENTITY_LAST_DAMAGE_ENTITY, dealer.Handle); } catch { }
        MaintainDealerAttack(dealer, player);
    }

    /// <summary>
    /// Keeps a hostile dealer in combat with the player and counts its hits; the second counted hit
    /// makes it flee.
    /// </summary>
    private void MaintainDealerAttack(Ped dealer, Ped player) {
        if (dealer == null || !dealer.Exists() || dealer.IsDead || player == null || !player.Exists() || player.IsDead) return;

        int dealerHandle = dealer.Handle;
        int currentPlayerVitality = player.Health + player.Armor;
        int previousPlayerVitality;
        if (!_dealerLastCountedPlayerVitality.TryGetValue(dealerHandle, out previousPlayerVitality))
            previousPlayerVitality = currentPlayerVitality;

        bool playerDamagedByDealer = false;
        try { playerDamagedByDealer = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, player.Handle, dealer.Handle, true); } catch { }

        // If the baseline is 250 and a hit by this dealer leaves 230, that is hit 1 and the
        // baseline becomes 230; a hit to 210 is hit 2 and the dealer flees.
        if (playerDamagedByDealer && currentPlayerVitality < previousPlayerVitality) {
            int successfulHits;
            _dealerSuccessfulHitCounts.TryGetValue(dealerHandle, out successfulHits);
            successfulHits++;
            _dealerSuccessfulHitCounts[dealerHandle] = successfulHits;
            _dealerLastCountedPlayerVitality[dealerHandle] = currentPlayerVitality;
            try { Function.Call(Hash.CLEAR_ENTITY_LAST_DAMAGE_ENTITY, player.Handle); } catch { }

            if (successfulHits >= 2) {
                StartDealerFlee(dealer, player);
                return;
            }
        } else if (currentPlayerVitality != previousPlayerVitality) {
            _dealerLastCountedPlayerVitality[dealerHandle] = currentPlayerVitality;
        }

        ArmFlashDealer(dealer);
        try { Function.Call(Hash.SET_CURRENT_PED_WEAPON, dealer.Handle, _dealerWeaponHash, true); } catch { }
        try { Function.Call(Hash.SET_PED_AS_ENEMY, dealer.Handle, true); } catch { }
        try { Function.Call(Hash.SET_PED_KEEP_TASK, dealer.Handle, true); } catch { }

        bool inCombat = false;
        try { inCombat = Function.Call<bool>(Hash.IS_PED_IN_COMBAT, dealer.Handle, player.Handle); } catch { }
        if (!inCombat) {
            try { Function.Call(Hash.TASK_COMBAT_PED, dealer.Handle, player.Handle, 0, 16); } catch { }
        }
    }

    /// <summary>
    /// Moves the dealer into the fleeing state, clears its other states and tasks, and sends it
    /// fleeing 250 units from the player with no time limit.
    /// </summary>
    private void StartDealerFlee(Ped dealer, Ped player) {
        if (dealer == null || !dealer.Exists()) return;
        int dealerHandle = dealer.Handle;

        _hostileSupplierHandles.Remove(dealerHandle);
        _policeDefendingSupplierHandles.Remove(dealerHandle);
        _dealerPoliceTargetHandles.Remove(dealerHandle);
        _dealerLastForcedShotTimes.Remove(dealerHandle);
        _fleeingSupplierHandles.Add(dealerHandle);

        try { Function.Call(Hash.CLEAR_PED_TASKS, dealer.Handle); } catch { }
        try { Function.Call(Hash.SET_PED_AS_ENEMY, dealer.Handle, false); } catch { }
        try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, dealer.Handle, 0, true); } catch { }
        try { Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, dealer.Handle, 1.35f); } catch { }
        try { Function.Call(Hash.TASK_SMART_FLEE_PED, dealer.Handle, player.Handle, 250.0f, -1, false, false); } catch { }
        try { Function.Call(Hash.SET_PED_KEEP_TASK, dealer.Handle, true); } catch { }
    }

    /// <summary>
    /// Keeps the faster movement rate, and re-issues the flee only when the ped has stopped
    /// fleeing.
    /// </summary>
    private void MaintainDealerFlee(Ped dealer, Ped player) {
        if (dealer == null || !dealer.Exists() || dealer.IsDead) return;

        try { Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, dealer.Handle, 1.35f); } catch { }
        try { Function.Call(Hash.SET_PED_KEEP_TASK, dealer.Handle, true); } catch { }

        bool fleeTaskActive = false;
        try { fleeTaskActive = Function.Call<bool>(Hash.IS_PED_FLEEING, dealer.Handle); } catch { }
        if (!fleeTaskActive && player != null && player.Exists()) {
            try { Function.Call(Hash.TASK_SMART_FLEE_PED, dealer.Handle, player.Handle, 250.0f, -1, false, false); }
            catch { }
        }
    }

    private void DeleteSupplierBlips() {
        foreach (Blip blip in _supplierBlips.Values) {
            try { if (blip != null && blip.Exists()) blip.Delete(); } catch { }
        }
        _supplierBlips.Clear();
    }

    /// <summary>
    /// Only spawned dealers qualify; hostile and fleeing dealers are skipped but defending ones are
    /// not. The range is compared squared.
    /// </summary>
    private Ped FindNearestSupplier(Vector3 playerPosition, float searchDistance) {
        return _dealerSpawns
            .Select(definition => definition.SpawnedPed)
            .Where(p => p != null && p.Exists() && !p.IsDead && !p.IsPlayer && !p.IsInVehicle())
            .Where(p => !_hostileSupplierHandles.Contains(p.Handle))
            .Where(p => !_fleeingSupplierHandles.Contains(p.Handle))
            .Where(p => p.Position.DistanceToSquared(playerPosition) <= searchDistance * searchDistance)
            .OrderBy(p => p.Position.DistanceToSquared(playerPosition))
            .FirstOrDefault();
    }

    /// <summary>
    /// Control disables last one frame, so this is called on every frame of the facing loops.
    /// </summary>
    private void DisableExchangeControlsWhileFacing() {
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, InteractionControl, true);
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 24, true);
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 25, true);
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 22, true);
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 23, true);
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 30, true);
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 31, true);
    }

    // Pauses normal player control while the two characters slowly line up,
    // using gradual manual turns.
    private bool FacePedsBeforeExchange(Ped player, Ped supplier) {
        if (player == null || !player.Exists() || player.IsDead ||
            supplier == null || !supplier.Exists() || supplier.IsDead) return false;

        // Tasks are cleared so neither ped resists the manual heading changes.
        supplier.Task.ClearAllImmediately();
        player.Task.ClearAllImmediately();

        const float completionTolerance = 2.0f;
        const int timeoutMs = 4000;
        const int turnDegreesPerSecond = 180;

        // When the player stands behind and very close to the supplier,
        // the supplier steps forward a little before both turn.
        Vector3 towardPlayer = player.Position - supplier.Position;
        float planarDistance = towardPlayer.Length();
        bool playerBehindSupplier = false;
        if (planarDistance > 0.01f) {
            towardPlayer.Normalize();
            // Only X and Y are used, so height does not affect the behind test; a dot product
            // below -0.25 means the player is behind the dealer's facing.
            float facingDot = supplier.ForwardVector.X * towardPlayer.X +
                              supplier.ForwardVector.Y * towardPlayer.Y;
            playerBehindSupplier = facingDot < -0.25f;
        }

        if (playerBehindSupplier && planarDistance < 0.95f) {
            // At 0.5 apart the dealer steps 0.60 forward; at 0.2 apart the raw 0.90 is clamped to
            // 0.80.
            float anchorDistance = 1.10f - planarDistance;
            anchorDistance = Math.Max(0.35f, Math.Min(0.80f, anchorDistance));
            Vector3 anchor = supplier.Position + supplier.ForwardVector * anchorDistance;

            Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, supplier.Handle,
                anchor.X, anchor.Y, anchor.Z, 0.75f, 2000, supplier.Heading, 0.05f);

            int movementStart = Game.GameTime;
            // Waits until 2 seconds pass or the player is at least 1 unit away.
            while (Game.GameTime < movementStart + 2000 &&
                   player.Exists() && !player.IsDead &&
                   supplier.Exists() && !supplier.IsDead &&
                   player.Position.DistanceTo(supplier.Position) < 1.0f)
            {
                DisableExchangeControlsWhileFacing();
                Script.Wait(0);
            }
            supplier.Task.ClearAllImmediately();
        }

        // Both peds are held in place for up to the timeout while they turn.
        Function.Call(Hash.TASK_STAND_STILL, supplier.Handle, timeoutMs);
        Function.Call(Hash.TASK_STAND_STILL, player.Handle, timeoutMs);

        int lastTurnUpdateTime = Game.GameTime;
        int endTime = Game.GameTime + timeoutMs;
        while (Game.GameTime < endTime && player.Exists() && !player.IsDead &&
               supplier.Exists() && !supplier.IsDead)
        {
            DisableExchangeControlsWhileFacing();

            int updateTime = Game.GameTime;
            // A 16 ms frame allows at most 2.88 degrees of turn; the elapsed time is floored at 1
            // ms.
            float elapsedSeconds = Math.Max(0.001f, (updateTime - lastTurnUpdateTime) / 1000.0f);
            lastTurnUpdateTime = updateTime;
            float maximumStepDegrees = turnDegreesPerSecond * elapsedSeconds;

            // Manual heading interpolation is applied every frame, so neither ped snaps.
            SmoothTurnPedToward(player, supplier.Position, maximumStepDegrees);
            SmoothTurnPedToward(supplier, player.Position, maximumStepDegrees);

            bool playerFacesSupplier = IsPedFacingPosition(player, supplier.Position, completionTolerance);
            bool supplierFacesPlayer = IsPedFacingPosition(supplier, player.Position, completionTolerance);
            // When both are within 2 degrees the method ends early, after a short stand-still and
            // a 150 ms wait so the turn settles.
            if (playerFacesSupplier && supplierFacesPlayer)
            {
                Function.Call(Hash.TASK_STAND_STILL, supplier.Handle, 500);
                Function.Call(Hash.TASK_STAND_STILL, player.Handle, 500);
                Script.Wait(150);
                return true;
            }

            Script.Wait(0);
        }

        // On timeout, the result is the final facing check.
        return player.Exists() && !player.IsDead && supplier.Exists() && !supplier.IsDead &&
               IsPedFacingPosition(player, supplier.Position, completionTolerance) &&
               IsPedFacingPosition(supplier, player.Position, completionTolerance);
    }

    /// <summary>
    /// Turns the ped at most the given number of degrees toward the target, the short way round.
    /// </summary>
    private static void SmoothTurnPedToward(Ped ped, Vector3 targetPosition, float maximumTurnDegrees) {
        if (ped == null || !ped.Exists()) return;
        Vector3 toTarget = targetPosition - ped.Position;
        if (toTarget.Length() <= 0.01f) return;

        float targetHeading = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, toTarget.X, toTarget.Y);
        // With heading 350 and target 10, the raw -340 becomes 20, so the ped turns +20 rather
        // than -340.
        float differenceDegrees = NormalizeHeadingDifference(targetHeading - ped.Heading);
        if (Math.Abs(differenceDegrees) <= maximumTurnDegrees)
            ped.Heading = targetHeading;
        else
            ped.Heading += Math.Sign(differenceDegrees) * maximumTurnDegrees;
        // Keeps the heading within 0 to 360.
        if (ped.Heading >= 360f) ped.Heading -= 360f;
        else if (ped.Heading < 0f) ped.Heading += 360f;
    }

    /// <summary>
    /// True when the ped's heading is within the tolerance of the direction to the target.
    /// </summary>
    private static bool IsPedFacingPosition(Ped ped, Vector3 targetPosition, float toleranceDegrees) {
        if (ped == null || !ped.Exists()) return false;
        Vector3 toTarget = targetPosition - ped.Position;
        // Coincident positions count as facing.
        if (toTarget.Length() <= 0.01f) return true;

        float targetHeading = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, toTarget.X, toTarget.Y);
        float differenceDegrees = Math.Abs(NormalizeHeadingDifference(ped.Heading - targetHeading));
        return differenceDegrees <= toleranceDegrees;
    }

    /// <summary>
    /// Loops, so an angle of any size ends up in the range -180 to 180.
    /// </summary>
    private static float NormalizeHeadingDifference(float angle) {
        while (angle > 180f) angle -= 360f;
        while (angle < -180f) angle += 360f;
        return angle;
    }

    private Prop CreateAttachedCashProp(Ped ped) {
        return CreateAttachedProp(ped, _exchangeCashPropModelHash, _cashPosX, _cashPosY, _cashPosZ, _cashRotX, _cashRotY, _cashRotZ);
    }

    /// <summary>
    /// Loads the model for up to 1000 ms, spawns the prop and attaches it to the ped's hand bone at
    /// the given offset; returns null on any load or spawn failure, which DeleteProp accepts.
    /// </summary>
    private static Prop CreateAttachedProp(Ped ped, int modelHash, float posX, float posY, float posZ, float rotX, float rotY, float rotZ) {
        if (ped == null || !ped.Exists() || modelHash == 0) return null;
        Model model = new Model(modelHash);
        if (!model.IsInCdImage || !model.IsValid) return null;
        model.Request(1000);
        if (!model.IsLoaded) return null;
        Prop prop = World.CreateProp(model, ped.Position, false, false);
        model.MarkAsNoLongerNeeded();
        if (prop == null || !prop.Exists()) return null;

        int handBone = Function.Call<int>(Hash.GET_PED_BONE_INDEX, ped.Handle, RightHandBoneId);

        Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY, prop.Handle, ped.Handle, handBone,
            posX, posY, posZ, rotX, rotY, rotZ,
            true, true, false, true, 1, true);
        return prop;
    }

    /// <summary>
    /// Returns on load or after the timeout without reporting which, so callers must check
    /// HAS_ANIM_DICT_LOADED; Script.Yield lets the game run between checks.
    /// </summary>
    private static void RequestAnimationDictionary(string dictionary, int timeoutMs) {
        Function.Call(Hash.REQUEST_ANIM_DICT, dictionary);
        int endTime = Game.GameTime + Math.Max(250, timeoutMs);
        while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dictionary) && Game.GameTime < endTime) Script.Yield();
    }

    /// <summary>
    /// Gives each player model its own dose count: on a model change, the old model's count is
    /// saved before the new one is loaded.
    /// </summary>
    private void UpdateActivePlayerModel(Ped player) {
        int currentModelHash = player.Model.Hash;
        if (_playerStateLoaded && currentModelHash == _activePlayerModelHash) return;
        if (_playerStateLoaded) SaveState();
        _activePlayerModelHash = currentModelHash;
        // Zeroed before loading so a model with no stored entry starts empty.
        _flashDoses = 0;
        LoadState();
        _playerStateLoaded = true;
    }

    /// <summary>
    /// A hash of 0x0000ABCD gives "Player_0000ABCD"; the uint cast prints negative hashes as eight
    /// hex digits.
    /// </summary>
    private string GetPlayerStateSection() { return "Player_" + ((uint)_activePlayerModelHash).ToString("X8"); }

    /// <summary>
    /// The stored count is clamped to the current maximum, and any error falls back to 0.
    /// </summary>
    private void LoadState() {
        try {
            ScriptSettings s = ScriptSettings.Load(SettingsFilePath);
            _flashDoses = Math.Max(0, Math.Min(_maximumDoses,
                s.GetValue<int>(GetPlayerStateSection(), "FlashDoses", 0)));
        } catch { _flashDoses = 0; }
    }

    private void SaveState() {
        // Skipped until the first load so the default of 0 cannot overwrite a stored count; errors
        // are ignored.
        if (!_playerStateLoaded) return;
        try {
            ScriptSettings s = ScriptSettings.Load(SettingsFilePath);
            s.SetValue(GetPlayerStateSection(), "FlashDoses", _flashDoses);
            s.Save();
        } catch { }
    }

    /// <summary>
    /// Rebuilds the single dealer spawn from values fixed in code and recomputes the prop and
    /// weapon hashes and sound paths from the current field values; no ini values are read here.
    /// </summary>
    private void LoadSettings(bool initialLoad) {
        _dealerSpawns.Clear();

        _dealerSpawns.Add(new FlashDealerSpawnDefinition { Index = 1, Enabled = true, PedModel = "ig_moodyman_02", PedModelHash = GetHash("ig_moodyman_02"), Position = new Vector3(-200.8279f, -1571.921f, 35.2483f), Heading = 321.8716f, SpawnRadius = 200f, SpawnedPed = null, WaitingForPlayerToLeaveAfterDeath = false });

        _exchangeCashPropModelHash = GetHash(_exchangeCashPropModel);
        _flashPropModelHash = GetHash(_flashPropModel);
        _dealerWeaponHash = GetHash(_dealerWeaponModel);
        RefreshDealerSoundFiles();
        PrepareRageAudioPath();

        // On a reload, the held doses are clamped to the maximum and saved.
        if (!initialLoad && _playerStateLoaded) {
            _flashDoses = Math.Max(0, Math.Min(_maximumDoses, _flashDoses));
            SaveState();
        }
    }

    /// <summary>
    /// Draws a help message for the current frame; callers repeat it on each tick the prompt should
    /// stay visible.
    /// </summary>
    private static void ShowHelpTextThisFrame(string text) {
        Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_HELP, "STRING");
        Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
        Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_HELP, 0, false, true, -1);
    }

    /// <summary>
    /// Posts a ticker notification to the feed.
    /// </summary>
    private static void ShowNotification(string text) {
        Function.Call(Hash.BEGIN_TEXT_COMMAND_THEFEED_POST, "STRING");
        Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
        Function.Call(Hash.END_TEXT_COMMAND_THEFEED_POST_TICKER, false, false);
    }

    private static void DisableInteractionControls() {
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, InteractionControl, true);
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, UseFlashControl, true);
    }

    private void ResetUseHold() { _useHoldActive = false; _useTriggered = false; _useHoldStarted = 0; }

    /// <summary>
    /// Detaches before deleting, ignores errors, and always nulls the reference, even for a prop
    /// that no longer exists.
    /// </summary>
    private static void DeleteProp(ref Prop prop) {
        if (prop != null && prop.Exists()) {
            try { Function.Call(Hash.DETACH_ENTITY, prop.Handle, true, true); } catch { }
            try { prop.Delete(); } catch { }
        }
        prop = null;
    }

    private void DeleteExchangeProps() {
        DeleteProp(ref _playerCashProp);
        DeleteProp(ref _supplierCashProp);
        DeleteProp(ref _supplierFlashProp);
        DeleteProp(ref _playerFlashProp);
    }

    /// <summary>
    /// Saves the dose count first, then removes props, sounds, blips and dealers and clears all
    /// dealer state; the audio channels are disposed last, after everything that may stop them.
    /// </summary>
    private void OnAborted(object sender, EventArgs e) {
        SaveState();
        DeleteExchangeProps();
        DeleteProp(ref _useFlashProp);
        StopUseSound();
        StopDealerSound();
        DeleteSupplierBlips();
        DeleteConfiguredDealers();
        _hostileSupplierHandles.Clear();
        _fleeingSupplierHandles.Clear();
        _policeDefendingSupplierHandles.Clear();
        _dealerPoliceTargetHandles.Clear();
        _dealerLastForcedShotTimes.Clear();
        _dealerSuccessfulHitCounts.Clear();
        _dealerLastCountedPlayerVitality.Clear();
        StopUniversalRage();
        _useAudio.Dispose();
        _dealerAudio.Dispose();
        _rageAudio.Dispose();
    }

}
