/*
 * A one-byte choice of resume: at a town, a spot, or aboard.
 */
using UnityEngine;

namespace Tellatia
{
    public enum ResumeKind : byte { Town, Spot, Aboard }
}
