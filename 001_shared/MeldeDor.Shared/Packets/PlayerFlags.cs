/*
 * Player state bits packed into one byte; all eight bits are used.
 */
namespace MeldeDor.Shared.Packets;

[Flags]
public enum PlayerFlags : byte
{
    None = 0,
    IsGrounded = 1 << 0,
    IsSprinting = 1 << 1,
    IsCrouching = 1 << 2,
    IsStrafing = 1 << 3,
    IsDead = 1 << 4,
    IsAiming = 1 << 5,
    IsReloading = 1 << 6,
    IsShooting = 1 << 7,
}
