/*
 * Errors whose message Dialoog shows as it is in its error line.
 */
namespace Connect.Kern;

/// <summary>De relay weigert het account of de aanmelding.</summary>
public sealed class AccountFout(string bericht) : Exception(bericht);

/// <summary>De relay is er niet, of antwoordt niet zoals verwacht.</summary>
public sealed class RelayFout(string bericht) : Exception(bericht);
