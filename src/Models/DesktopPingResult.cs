/*
 * Outcome of a desktop ping: whether it was accepted and whether modality switched.
 */
namespace FlowIn.Models;

public readonly record struct DesktopPingResult(bool Accepted, bool ModalitySwitched);
