/*
 * Packs one tick of player input into a fixed-order binary record through Nebula's writer and
 * reader. Button state sits in bit flags read by Jump, Fire and Sprint, and the flight axes are
 * stored as signed bytes and widened back by Flight.
 */
using UnityEngine;
using Nebula;

namespace Tellatia
{
    // One tick of player input. Move is local; Yaw and Pitch are the aim angles.
    // FireSeq increments once per fire request. Frame and AimTick stamp when the
    // client aimed. The flight axes travel as sbytes scaled by 127 (see Axis).
    // Tool, TractorDistance and TractorTurns carry the client's tool state.
    public struct GameInput : INetworkInput, INetworkSerializable
    {
        public Vector2 Move;
        public float Yaw, Pitch;
        public byte Buttons;
        public byte FireSeq;
        public byte Frame;
        public uint AimTick;
        /// <summary>
        /// These are bit flags: Buttons 6 means Fire and Sprint without Jump.
        /// </summary>
        public const byte JumpButton = 1, FireButton = 2, SprintButton = 4;
        public bool Jump => (Buttons & JumpButton) != 0;
        public bool Fire => (Buttons & FireButton) != 0;
        public bool Sprint => (Buttons & SprintButton) != 0;
        public sbyte Throttle, Strafe, Lift, FlightPitch, FlightYaw, FlightRoll;
        public byte Tool;
        public byte TractorDistance;
        public byte TractorTurns;

        /// <summary>
        /// Dividing by 127 maps the stored -127..127 back to -1..1; 64 gives about 0.504.
        /// </summary>
        public ShipController.PilotInput Flight => new ShipController.PilotInput
        {
            Throttle = Throttle / 127f, Strafe = Strafe / 127f, Lift = Lift / 127f,
            Pitch = FlightPitch / 127f, Yaw = FlightYaw / 127f, Roll = FlightRoll / 127f
        };

        /// <summary>
        /// Values are clamped to -1..1 first, so 0.5 becomes 64 and -2 becomes -127.
        /// </summary>
        public static sbyte Axis(float value) => (sbyte)Mathf.RoundToInt(Mathf.Clamp(value, -1f, 1f) * 127f);

        /// <summary>
        /// Fields are written in the same order Deserialize reads them; a field added or moved in
        /// only one of the two would shift every later field.
        /// </summary>
        public void Serialize(NetworkWriter writer)
        {
            writer.WriteVector2(Move);
            writer.WriteFloat(Yaw);
            writer.WriteFloat(Pitch);
            writer.WriteByte(Buttons);
            writer.WriteByte(FireSeq);
            writer.WriteByte(Frame);
            writer.WriteUInt(AimTick);
            writer.WriteSByte(Throttle); writer.WriteSByte(Strafe); writer.WriteSByte(Lift);
            writer.WriteSByte(FlightPitch); writer.WriteSByte(FlightYaw); writer.WriteSByte(FlightRoll);
            writer.WriteByte(Tool); writer.WriteByte(TractorDistance); writer.WriteByte(TractorTurns);
        }

        public void Deserialize(NetworkReader reader)
        {
            Move = reader.ReadVector2();
            Yaw = reader.ReadFloat();
            Pitch = reader.ReadFloat();
            Buttons = reader.ReadByte();
            FireSeq = reader.ReadByte();
            Frame = reader.ReadByte();
            AimTick = reader.ReadUInt();
            Throttle = reader.ReadSByte(); Strafe = reader.ReadSByte(); Lift = reader.ReadSByte();
            FlightPitch = reader.ReadSByte(); FlightYaw = reader.ReadSByte(); FlightRoll = reader.ReadSByte();
            Tool = reader.ReadByte(); TractorDistance = reader.ReadByte(); TractorTurns = reader.ReadByte();
        }
    }
}
