namespace LethalGuardPlus.Rules
{
    // Low-level message structure: the caller extracts the payload length, the RPC's
    // spawned-object presence and the custom-message budget, then asks here what a
    // message of that shape means. null = allow, a rule code = would-deny.
    internal static class MessageRules
    {
        public const int MaxRpcPayloadBytes = 65536;

        // The kind tells the rule whether the by-id checks apply: RPCs carry a
        // NetworkObject id; custom messages don't, so they are only size-checked.
        public static string Check(
            MessageKind kind,
            int payloadBytes,
            ulong objectId,
            bool objectSpawned,
            int maxCustomBytes)
        {
            switch (kind)
            {
                case MessageKind.ServerRpc:
                    // Size is checked before spawn state, so an oversized RPC is always reported
                    // as oversize.
                    if (payloadBytes > MaxRpcPayloadBytes) return "RPC-OVERSIZE";
                    // A nonzero id that is not spawned names an unknown object; id 0 means the
                    // message arrived before spawn.
                    if (!objectSpawned)
                        return objectId != 0 ? "RPC-UNKNOWN-OBJECT" : "RPC-BEFORE-SPAWN";
                    return null;
                case MessageKind.Custom:
                    return payloadBytes <= maxCustomBytes ? null : "CUSTOM-MESSAGE-OVERSIZE";
                default:
                    // Any other kind passes unchecked.
                    return null;
            }
        }
    }
}
