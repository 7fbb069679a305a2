/*
 * Carries a versioned list of display names, each paired with process names.
 */
namespace GarlaTix.Shared;


public sealed record GameRule(string Display, string[] Processes);
public sealed record GameRulesResponse(int Ver, GameRule[] Games);
