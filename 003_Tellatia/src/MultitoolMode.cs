/*
 * The four modes a multitool can be in, held in one byte.
 */
using UnityEngine;

namespace Tellatia
{
    public enum MultitoolMode : byte { Weapon, TractorBeam, MiningLaser, Build }
}
