/*
 * Holds a channel's id, title, branch and two flags as an immutable record compared by value.
 */
namespace Obronix.Insider.Services;

public sealed record ChannelInfo(string Id, string Title, string Branch, bool Future, bool ServerAllowed);
