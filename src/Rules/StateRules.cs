/*
 * Declares the plain data that passes between the guards and the rule checks. That is a snapshot
 * of ship-phase flags, the driveable ship controls, one placement change with its limits, and the
 * fault-code strings. The guards pass some RuleNames values straight to Offenders.Report or
 * Offenders.Sample. Other fault codes come back from rule checks as a string, where null means no
 * fault.
 */
namespace LethalGuardPlus.Rules
{
    /// <summary>The host's ship-phase variables, copied out for the pure rules.</summary>
    internal struct ShipState
    {
        /// <summary>
        /// Every flag defaults to false, so a default ShipState reads as a game not yet started,
        /// with the ship neither landed nor leaving.
        /// </summary>
        public bool GameHasStarted;
        public bool InShipPhase;
        public bool TravellingToNewLevel;
        public bool BeganLoadingNewLevel;
        public bool ShipHasLanded;
        public bool ShipIsLeaving;
    }

    /// <summary>The ship controls a player can drive.</summary>
    public enum ShipControl
    {
        /// <summary>
        /// The values are explicit, so an integer cast to or from ShipControl keeps its meaning if
        /// members are reordered. Valid values run from 0 to 4.
        /// </summary>
        Doors = 0,
        Lights = 1,
        Magnet = 2,
        Teleporter = 3,
        Horn = 4,
    }

    /// <summary>One authoritative placement change being screened.</summary>
    internal struct PlacementInput
    {
        /// <summary>
        /// Sender and moved player are held as separate ints, so the two can differ and be
        /// compared.
        /// </summary>
        public int SenderIndex;
        public int PlayerWhoMoved;
        /// <summary>
        /// SenderDead, ShipIdle and TooSoon arrive already decided as flags, so whoever fills the
        /// struct determines them.
        /// </summary>
        public bool SenderDead;
        public bool ShipIdle;
        /// <summary>
        /// Pairs by name with PlacementLimits.MaxTiltDegrees. The shared constant
        /// Limits.MaxTiltDegrees is 2.
        /// </summary>
        public float TiltDegrees;
        public float Distance;
        public bool IsTerminal;
        public bool TerminalInsideRoom;
        public bool TooSoon;
    }

    /// <summary>Limits a placement change is measured against.</summary>
    internal struct PlacementLimits
    {
        /// <summary>
        /// The limits travel as a struct beside the input, so a caller can pass values other than
        /// the shared constants.
        /// </summary>
        public float MaxTiltDegrees;
        public float MaxDistance;
    }

    /// <summary>
    /// SpawnRateSample and TerminalUseSample go to Offenders.Sample in the guards, while the other
    /// codes used there go to Offenders.Report. The strings appear in what is reported, so changing
    /// a value changes that output.
    /// </summary>
    internal static class RuleNames
    {
        public const string FurnitureIdentity = "FURNITURE-IDENTITY";
        public const string FurnitureDead = "FURNITURE-DEAD";
        public const string FurnitureNotIdle = "FURNITURE-NOT-IDLE";
        public const string FurnitureAngle = "FURNITURE-ANGLE";
        public const string FurnitureDistance = "FURNITURE-DISTANCE";
        public const string FurnitureTerminalRoom = "FURNITURE-TERMINAL-ROOM";
        public const string FurnitureRate = "FURNITURE-RATE";
        public const string LeverState = "LEVER-STATE";
        public const string LeverWatchdog = "LEVER-WATCHDOG";
        public const string LeverStartEarly = "LEVER-START-EARLY";
        public const string EndGameIdentity = "ENDGAME-IDENTITY";
        /// <summary>
        /// The enemy-attack, terminal and vote guards report this when the sender has no player
        /// slot, with the RPC's name as the detail.
        /// </summary>
        public const string RpcUnknownSender = "RPC-UNKNOWN-SENDER";
        public const string RateLimit = "RATE-LIMIT";
        public const string FakeLength = "FAKE-LENGTH";
        public const string UnreadablePacket = "UNREADABLE-PACKET";
        public const string MalformedPacket = "MALFORMED-PACKET";
        public const string HandshakeCodec = "HANDSHAKE-CODEC";
        public const string HandshakeName = "HANDSHAKE-NAME";
        public const string ClientStateName = "CLIENTSTATE-NAME";
        public const string ClientStateCodec = "CLIENTSTATE-CODEC";
        public const string ClientStateRoom = "CLIENTSTATE-ROOM";
        public const string SpoofedPlayer = "SPOOFED-PLAYER";
        public const string DeltaSpoofedPlayer = "DELTA-SPOOFED-PLAYER";
        public const string DeltaRoom = "DELTA-ROOM";
        public const string RelayTargets = "RELAY-TARGETS";
        public const string RelayContent = "RELAY-CONTENT";
        public const string SpoofedVoice = "SPOOFED-VOICE";
        public const string SpoofedText = "SPOOFED-TEXT";
        public const string BeforeHandshake = "BEFORE-HANDSHAKE";
        public const string NetCrashPacket = "NET-CRASH-PACKET";
        public const string MessageFlood = "MESSAGE-FLOOD";
        public const string RpcOversize = "RPC-OVERSIZE";
        public const string RpcUnknownObject = "RPC-UNKNOWN-OBJECT";
        public const string RpcMalformed = "RPC-MALFORMED";
        public const string RpcBeforeSpawn = "RPC-BEFORE-SPAWN";
        public const string CustomMessageOversize = "CUSTOM-MESSAGE-OVERSIZE";
        public const string MessageRateSample = "MESSAGE-RATE-SAMPLE";
        public const string GiftRepeat = "GIFT-REPEAT";
        public const string GiftNotHolder = "GIFT-NOT-HOLDER";
        public const string MaskRepeat = "MASK-REPEAT";
        public const string MaskNotHolder = "MASK-NOT-HOLDER";
        public const string EnemyDespawn = "ENEMY-DESPAWN";
        public const string KillIdentity = "KILL-IDENTITY";
        public const string KillRepeat = "KILL-REPEAT";
        public const string EnemyAttackIdentity = "ENEMY-ATTACK-IDENTITY";
        public const string SpawnRateSample = "SPAWN-RATE-SAMPLE";
        public const string VoteAlive = "VOTE-ALIVE";
        public const string VoteRepeat = "VOTE-REPEAT";
        public const string ChatIdentity = "CHAT-IDENTITY";
        public const string ChatRate = "CHAT-RATE";
        public const string ChatRewriteSample = "CHAT-REWRITE-SAMPLE";
        public const string FurnitureStoreIdentity = "FURNITURE-STORE-IDENTITY";
        public const string ShopIndex = "SHOP-INDEX";
        public const string CreditFree = "CREDIT-FREE";
        public const string CreditOverspend = "CREDIT-OVERSPEND";
        public const string CreditPriceSample = "CREDIT-PRICE-SAMPLE";
        public const string JoinIdentity = "JOIN-IDENTITY";
        public const string JoinSlotFull = "JOIN-SLOT-FULL";
        public const string TerminalFar = "TERMINAL-FAR";
        public const string TerminalDead = "TERMINAL-DEAD";
        public const string TerminalRate = "TERMINAL-RATE";
        public const string TerminalAudioIndex = "TERMINAL-AUDIO-INDEX";
        public const string ShipControlRate = "SHIP-CONTROL-RATE";
        public const string ShipControlDead = "SHIP-CONTROL-DEAD";
        public const string DebugRpc = "DEBUG-RPC";
        public const string StorageIndex = "STORAGE-INDEX";
        public const string ItemDeleteHeld = "ITEM-DELETE-HELD";
        public const string ItemDeleteSlot = "ITEM-DELETE-SLOT";
        public const string ItemRemoteGrab = "ITEM-REMOTE-GRAB";
        public const string ItemNotHeld = "ITEM-NOT-HELD";
        public const string BagRemoteAdd = "BAG-REMOTE-ADD";
        public const string ItemThrowFar = "ITEM-THROW-FAR";
        public const string ItemSlotIndex = "ITEM-SLOT-INDEX";
        public const string FurnitureAngleSample = "FURNITURE-ANGLE-SAMPLE";
        public const string TerminalPosSample = "TERMINAL-POS-SAMPLE";
        public const string TerminalUseSample = "TERMINAL-USE-SAMPLE";
        public const string LeverTimingSample = "LEVER-TIMING-SAMPLE";
    }
}
