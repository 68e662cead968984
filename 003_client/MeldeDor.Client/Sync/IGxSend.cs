/*
 * Sends a typed payload tagged with a call id, returning a bool.
 */
namespace MeldeDor.Client.Sync;

internal delegate bool GxSend(ushort type, byte[] payload, uint callId);
