using UnityEngine;

namespace Tellatia
{
    /// <summary>The six spectral classes, dimmest to brightest.</summary>
    public enum StarClass : byte { M, K, G, F, A, B }

    /// <summary>
    /// Unlike the enums next to it, this is int-backed.
    /// </summary>
    public enum SignInEventKind { Waiting, Token, Failed, SignedOut }
}
