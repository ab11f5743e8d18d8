/*
 * Defines four timeline event kinds, numbered zero to three in order.
 */
namespace Sytara.Shared.Contracts;

public enum ActivityType
{
    Mention,
    Reply,
    Reaction,
    Pin
}
