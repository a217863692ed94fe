/*
 * Answers a requester's control request, tagged grantControl when serialized as CommandIntent.
 */
namespace TalnoTia.Contracts;

public sealed record GrantControlIntent(
    string CommandId,
    string RequesterName,
    bool Granted) : CommandIntent(CommandId);
