/*
 * Outcomes of checking a voice token; Ok is 0, failures follow.
 */
namespace MeldeDor.Server.Voice;

public enum VoiceTokenResult
{
	Ok,
	Malformed,
	Unknown,
	Expired,
	WrongAddress,
}
