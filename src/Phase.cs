/*
 * Names seven phases, numbered zero to six in declaration order by default.
 */
namespace CastleBattle;

internal enum Phase { Check, Self, Fetch, Ready, Live, Offline, Error }
