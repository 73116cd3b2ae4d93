namespace CysaVik
{
    /// <summary>
    /// Semantic audio cue identifiers used throughout the cysavik, so callers
    /// can refer to sounds in code without depending on file names or folder layout.
    ///
    /// Categories:
    ///   0–  9 — UI / Menu
    ///  10– 15 — Workshop ambience
    ///  16– 21 — Weather
    ///  22– 37 — Environment interactions (lamp, lightning, clock)
    ///  38– 46 — Cube / Routine Setter
    ///  47– 52 — Calculator
    ///  53– 60 — Pencil / Marker
    ///  61– 68 — Route puzzle
    ///  69– 74 — Pressure puzzle
    ///  75– 81 — Optical puzzle
    ///  82– 86 — Maze puzzle
    ///  87– 91 — Vault puzzle
    ///  92– 96 — Capsule puzzle
    ///  97–101 — Wake-up tools
    /// 102–108 — Stingers & endings
    /// 109–113 — Music tracks
    /// 114–117 — Expanded weather ambience
    /// 118–120 — Workshop micro-interactions
    /// 121–127 — Puzzle machine loops
    /// 128–129 — Unconscious breathing and heartbeat
    ///
    /// The gap 41–43 is unused.
    /// </summary>
    public enum WorkshopAudioCue
    {
        // --- UI / Menu ---
        MenuHover = 0,
        /// <summary>
        /// Every member has an explicit value, so adding or reordering entries never renumbers the
        /// others, and any number stored or set in the editor keeps naming the same sound.
        /// </summary>
        MenuSelect = 1,
        MenuBack = 2,
        MenuOpen = 3,
        MenuClose = 4,
        MenuError = 5,
        UiConfirm = 6,
        UiCancel = 7,
        UiFocus = 8,
        UiNotification = 9,

        // --- Workshop ambience ---
        WorkshopRoomTone = 10,
        /// <summary>
        /// The ambience range runs 10 to 15; a new ambience cue added here would collide with
        /// RainLightLoop at 16, so new cues belong after the highest value instead.
        /// </summary>
        WorkshopNightRoomTone = 11,
        WorkshopMachineHum = 12,
        WorkshopWoodCreak = 13,
        WorkshopMetalTick = 14,
        WorkshopDustRustle = 15,

        // --- Weather ---
        RainLightLoop = 16,
        RainHeavyLoop = 17,
        WindGust = 18,
        WindHowlLoop = 19,
        WindowRattle = 20,
        RoofDrip = 21,

        // --- Environment interactions ---
        LampSwitch = 22,
        LampFlickerStart = 23,
        LampFlickerLoop = 24,
        LampFlickerStop = 25,
        LampBuzzLoop = 26,
        LampPop = 27,
        LightningCrackle = 28,
        LightningStrike = 29,
        ThunderDistant = 30,
        ThunderNear = 31,
        ThunderRumbleLoop = 32,
        ClockTick = 33,
        ClockTock = 34,
        ClockHourChime = 35,
        ClockAlarm = 36,
        ClockWindUp = 37,

        // --- Cube / Routine Setter ---
        CubePickup = 38,
        CubeDrop = 39,
        /// <summary>
        /// Values 41 to 43 are skipped here, so CubeFaceTurn is 44 and not 41; filling the gap
        /// later must not shift the values that follow.
        /// </summary>
        CubePlace = 40,
        CubeFaceTurn = 44,
        CubeFaceSnap = 45,
        CubeHoverLoop = 46,

        // --- Calculator ---
        CalculatorKeyPress = 47,
        CalculatorKeyRelease = 48,
        CalculatorClear = 49,
        CalculatorResult = 50,
        CalculatorError = 51,
        CalculatorTapeFeedLoop = 52,

        // --- Pencil / Marker ---
        PencilWriteStart = 53,
        PencilWriteLoop = 54,
        PencilWriteStop = 55,
        PencilErase = 56,
        ChalkWriteLoop = 57,
        PageTurn = 58,
        MarkerCap = 59,
        PaperRustle = 60,

        // --- Route puzzle ---
        RouteNodePlace = 61,
        RouteNodeConnect = 62,
        RouteTraceLoop = 63,
        RouteComplete = 64,
        RouteFail = 65,
        SwitchToggle = 66,
        GateOpen = 67,
        GateClose = 68,

        // --- Pressure puzzle ---
        PressureBuildLoop = 69,
        PressureRelease = 70,
        ValveTurn = 71,
        SteamHissLoop = 72,
        SteamBurst = 73,
        GaugeTick = 74,

        // --- Optical puzzle ---
        LensFocus = 75,
        PrismRotate = 76,
        BeamActivateLoop = 77,
        BeamReflect = 78,
        BeamRefract = 79,
        BeamBlocked = 80,
        CrystalResonate = 81,

        // --- Maze puzzle ---
        MazeWallMove = 82,
        MazeGate = 83,
        MazeStep = 84,
        MazeSolve = 85,
        MazeFail = 86,

        // --- Vault puzzle ---
        VaultWheelLoop = 87,
        VaultLock = 88,
        VaultUnlock = 89,
        VaultDoorOpen = 90,
        VaultDoorClose = 91,

        // --- Capsule puzzle ---
        CapsuleOpen = 92,
        CapsuleClose = 93,
        CapsuleRattle = 94,
        CapsuleSpinLoop = 95,
        CapsuleReveal = 96,

        // --- Wake-up tools ---
        WakeBreath = 97,
        WakeRustle = 98,
        /// <summary>
        /// This heartbeat at 99 and UnconsciousHeartbeatLoop at 128 are separate values, so asking
        /// for one never plays the other.
        /// </summary>
        WakeHeartbeatLoop = 99,
        WakeAlarm = 100,
        WakeStart = 101,

        // --- Stingers & Resolution ---
        SuccessStinger = 102,
        FailureStinger = 103,
        ObjectiveComplete = 104,
        ObjectiveFailed = 105,
        EndingVictory = 106,
        EndingFailure = 107,
        EndingResolve = 108,

        // --- Music ---
        MenuMusic = 109,
        GameplayMusic = 110,
        EndingVictoryMusic = 111,
        EndingFailureMusic = 112,
        EndingResolveMusic = 113,

        // --- Expanded weather ambience ---
        RainMediumLoop = 114,
        /// <summary>
        /// These weather loops sit far from the first weather block at 16 to 21 because they were
        /// appended past the end; code that checks a range such as 16 to 21 for weather will not
        /// match them.
        /// </summary>
        WeatherWindLoop = 115,
        WeatherRainLoop = 116,
        WeatherWindGust = 117,

        // --- Workshop micro-interactions ---
        CubeInteractableHover = 118,
        /// <summary>
        /// Only PowerLeverPull in this group is not a cube sound.
        /// </summary>
        PowerLeverPull = 119,
        CubeInteractableClick = 120,

        // --- Puzzle machine loops ---
        PressureLiquidProgressLoop = 121,
        PressureCogSpinLoop = 122,
        OpticalDialSpinLoop = 123,
        /// <summary>
        /// Despite being grouped with the machine loops, this value and 126 and 127 are single
        /// sounds rather than loops.
        /// </summary>
        VaultWrongCode = 124,
        MazeBallRollingLoop = 125,
        MazeBallWallImpact = 126,
        MazeReleaseButtonPress = 127,

        // --- Unconscious breathing and heartbeat ---
        UnconsciousHeartbeatLoop = 128,
        /// <summary>
        /// The highest value is 129; a new cue should take 130 so that no existing number changes.
        /// </summary>
        UnconsciousBreathingLoop = 129,
    }
}
